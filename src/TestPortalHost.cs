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

        // Each entry's frames keep the same sequence numbers 3 to 9 whichever entries come
        // before it and whichever optional attributes it has, so the diff keeps its content.
        foreach (var entry in PortalService.Entries)
        {
            builder.OpenElement(3, "div");
            // Keys are applied per entry, so adding or removing one popover keeps the other
            // entries' elements in place.
            builder.SetKey(entry.Key);

            builder.AddAttribute(4, "data-overlay-slot", entry.Slot);
            builder.AddAttribute(5, "data-overlay-key", entry.Key);

            // Blank class or style values are left out rather than rendered as empty attributes.
            if (!string.IsNullOrWhiteSpace(entry.Class))
            {
                builder.AddAttribute(6, "class", entry.Class);
            }

            if (!string.IsNullOrWhiteSpace(entry.Style))
            {
                builder.AddAttribute(7, "style", entry.Style);
            }

            if (entry.Attributes is not null)
            {
                // User attributes come after class and style, so matching names in the dictionary
                // can override them.
                builder.AddMultipleAttributes(
                    8,
                    entry.Attributes.Select(attribute =>
                        new KeyValuePair<string, object>(attribute.Key, attribute.Value)));
            }

            // A hidden entry still renders its wrapper div with its attributes, but no content.
            if (entry.ShowContent && entry.Fragment is not null)
            {
                builder.AddContent(9, entry.Fragment);
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
