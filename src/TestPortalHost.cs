using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Renders all currently registered portal entries inside a test-only container.
/// </summary>
public sealed class TestPortalHost : ComponentBase
{
    [Inject]
    private ITestPortalService PortalService { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-testid", "overlay-root");
        builder.AddAttribute(2, "class", "wf-mui-test-overlay-root");

        // The three fixed frames use sequence numbers 0 to 2, and dynamic ones follow from 3 in
        // loop order.
        var sequence = 3;

        foreach (var entry in PortalService.Entries)
        {
            builder.OpenElement(sequence++, "div");
            // Keys are applied per entry, so adding or removing one popover keeps the other
            // entries' elements in place.
            builder.SetKey(entry.Key);

            builder.AddAttribute(sequence++, "data-overlay-slot", entry.Slot);
            builder.AddAttribute(sequence++, "data-overlay-key", entry.Key);

            // Blank class or style values are left out rather than rendered as empty attributes.
            if (!string.IsNullOrWhiteSpace(entry.Class))
            {
                builder.AddAttribute(sequence++, "class", entry.Class);
            }

            if (!string.IsNullOrWhiteSpace(entry.Style))
            {
                builder.AddAttribute(sequence++, "style", entry.Style);
            }

            if (entry.Attributes is not null)
            {
                // User attributes come after class and style, so matching names in the dictionary
                // can override them.
                builder.AddMultipleAttributes(
                    sequence++,
                    entry.Attributes.Select(attribute =>
                        new KeyValuePair<string, object>(attribute.Key, attribute.Value)));
            }

            // A hidden entry still renders its wrapper div with its attributes, but no content.
            if (entry.ShowContent && entry.Fragment is not null)
            {
                builder.AddContent(sequence++, entry.Fragment);
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
