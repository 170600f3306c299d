using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// A component used to pass in arbitrary content, like a <see cref="RenderFragment"/>, that is the nearest
/// component to the content from which to retrieve services.
/// </summary>
public sealed class ContainerFragment : ComponentBase
{
    /// <summary>
    /// Gets/sets the content to be rendered.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence 0 is the only frame this component emits; a null ChildContent renders nothing.
        builder.AddContent(0, ChildContent);
    }

    /// <summary>
    /// Wraps a RenderFragment in a ContainerFragment to capture/use services from the container.
    /// </summary>
    public static RenderFragment Wrap(RenderFragment fragment) => builder =>
    {
        // Wrapping places a ContainerFragment between the caller and the fragment, so the
        // fragment's nearest component is one this library controls.
        builder.OpenComponent<ContainerFragment>(0);
        builder.AddAttribute(1, nameof(ChildContent), fragment);
        builder.CloseComponent();
    };
}
