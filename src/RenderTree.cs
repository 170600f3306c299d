using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Entry point compatibility type. Tests should pass fragments directly to TestContext.RenderFragment.
/// </summary>
public static class RenderTree
{
    /// <summary>
    /// Returns the fragment unchanged and adds no wrapper component.
    /// </summary>
    public static RenderFragment Wrap(RenderFragment fragment) => fragment;
}
