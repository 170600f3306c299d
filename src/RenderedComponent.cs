using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Represents a fragment or component after it has been rendered by the test harness.
/// </summary>
public sealed class RenderedComponent<TComponent> where TComponent : IComponent
{
    private readonly DomElement _root;
    private readonly MountedComponent? _mountedComponent;

    /// <summary>
    /// With no mounted component behind it, the root is a fixed snapshot.
    /// </summary>
    public RenderedComponent(RenderFragment fragment, DomElement root)
    {
        Fragment = fragment ?? throw new ArgumentNullException(nameof(fragment));
        _root = root ?? throw new ArgumentNullException(nameof(root));
    }

    internal RenderedComponent(RenderFragment fragment, MountedComponent mountedComponent)
        : this(fragment, mountedComponent.Root) => _mountedComponent = mountedComponent;

    public RenderFragment Fragment { get; }

    /// <summary>
    /// Reads the mounted handle's last refreshed Root; FindAll refreshes first, so it can be newer.
    /// </summary>
    public DomElement Root => _mountedComponent?.Root ?? _root;

    /// <summary>
    /// Gets the component instance captured while rendering.
    /// </summary>
    public TComponent Instance { get; internal set; } = default!;

    public DomElement? Find(string selector) => FindAll(selector).FirstOrDefault();

    /// <summary>
    /// The mounted path includes overlay matches; the static path searches the root alone.
    /// </summary>
    public IEnumerable<DomElement> FindAll(string selector) =>
        _mountedComponent?.FindAll(selector) ?? Root.QuerySelectorAll(selector);
}
