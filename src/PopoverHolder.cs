using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor;

/// <summary>
/// The read side of what a popover service keeps for one popover.
/// </summary>
public interface IPopoverHolder
{
    Guid Id { get; }

    RenderFragment? Fragment { get; }

    string? Class { get; }

    string? Style { get; }

    bool ShowContent { get; }

    object? Tag { get; }

    IReadOnlyDictionary<string, object>? UserAttributes { get; }
}

/// <summary>
/// What a popover service keeps for one popover; each setter returns the holder, so they chain.
/// </summary>
public sealed class PopoverHolder : IPopoverHolder
{
    public PopoverHolder(Guid id)
    {
        Id = id;
    }

    public Guid Id { get; }

    public RenderFragment? Fragment { get; private set; }

    public string? Class { get; private set; }

    public string? Style { get; private set; }

    public bool ShowContent { get; private set; }

    public object? Tag { get; private set; }

    public IReadOnlyDictionary<string, object>? UserAttributes { get; private set; }

    public PopoverHolder SetFragment(RenderFragment? fragment)
    {
        Fragment = fragment;
        return this;
    }

    public PopoverHolder SetClass(string? @class)
    {
        Class = @class;
        return this;
    }

    public PopoverHolder SetStyle(string? style)
    {
        Style = style;
        return this;
    }

    public PopoverHolder SetShowContent(bool showContent)
    {
        ShowContent = showContent;
        return this;
    }

    public PopoverHolder SetTag(object? tag)
    {
        Tag = tag;
        return this;
    }

    public PopoverHolder SetUserAttributes(IReadOnlyDictionary<string, object>? userAttributes)
    {
        UserAttributes = userAttributes;
        return this;
    }
}

/// <summary>
/// The kind of change an observer is told of.
/// </summary>
public enum PopoverHolderOperation
{
    Create,
    Update,
    Destroy
}

/// <summary>
/// One change to a popover service's popovers: the operation and the holders it touched.
/// </summary>
public sealed record PopoverHolderContainer(PopoverHolderOperation Operation, IReadOnlyCollection<IPopoverHolder> Holders);
