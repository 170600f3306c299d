using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor;

/// <summary>
/// A popover handed to an <see cref="IPopoverService"/>, which renders its content elsewhere.
/// </summary>
public interface IPopover
{
    Guid Id { get; }

    RenderFragment? ChildContent { get; }

    string? PopoverClass { get; }

    string? PopoverStyles { get; }

    bool Open { get; }

    object? Tag { get; }

    IReadOnlyDictionary<string, object>? UserAttributes { get; }
}

/// <summary>
/// Receives each change that an <see cref="IPopoverService"/> makes to its popovers.
/// </summary>
public interface IPopoverObserver
{
    Guid Id { get; }

    Task PopoverCollectionUpdatedNotificationAsync(PopoverHolderContainer container);
}
