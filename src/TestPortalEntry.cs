using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Represents one portal entry rendered by the test overlay host.
/// </summary>
/// <param name="Slot">The host slot that the content is requested for (e.g. "popover").</param>
/// <param name="Key">The stable entry key used for tracking and removal.</param>
/// <param name="Fragment">The render fragment to be shown.</param>
/// <param name="ShowContent">Visibility hint tracked by the portal provider.</param>
/// <param name="Class">Custom class of the popover content wrapper.</param>
/// <param name="Style">Custom style of the popover content wrapper.</param>
/// <param name="Attributes">Extra HTML attributes applied when the popover is shown.</param>
public sealed record TestPortalEntry(
    string Slot,
    string Key,
    RenderFragment? Fragment,
    bool ShowContent = true,
    string? Class = null,
    string? Style = null,
    IReadOnlyDictionary<string, object>? Attributes = null);
