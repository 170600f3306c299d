/*
 * Holds a statically parsed fragment and its DOM; queries run on that fixed tree, which never
 * reflects later renders.
 */
using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public sealed class RenderedFragment
{
    public RenderedFragment(RenderFragment fragment, DomElement root)
    {
        Fragment = fragment ?? throw new ArgumentNullException(nameof(fragment));
        Root = root ?? throw new ArgumentNullException(nameof(root));
    }

    public RenderFragment Fragment { get; }

    public DomElement Root { get; }

    /// <summary>
    /// Returns null when no element matches.
    /// </summary>
    public DomElement? Find(string selector) => Root.QuerySelector(selector);

    public IEnumerable<DomElement> FindAll(string selector) => Root.QuerySelectorAll(selector);
}
