namespace SELVILOR.MuiBlazor;

/// <summary>
/// Keeps the popovers of the page and tells its observers of each change.
/// </summary>
public interface IPopoverService : IAsyncDisposable
{
    PopoverOptions PopoverOptions { get; }

    IEnumerable<IPopoverHolder> ActivePopovers { get; }

    bool IsInitialized { get; }

    void Subscribe(IPopoverObserver observer);

    void Unsubscribe(IPopoverObserver observer);

    Task CreatePopoverAsync(IPopover popover);

    /// <summary>
    /// Returns false when the popover is unknown to the service.
    /// </summary>
    Task<bool> UpdatePopoverAsync(IPopover popover);

    /// <summary>
    /// Returns false when the popover is unknown to the service.
    /// </summary>
    Task<bool> DestroyPopoverAsync(IPopover popover);

    ValueTask<int> GetProviderCountAsync();
}

/// <summary>
/// Settings of a popover service.
/// </summary>
public sealed class PopoverOptions
{
    /// <summary>
    /// Whether a second popover provider on the page is an error.
    /// </summary>
    public bool ThrowOnDuplicateProvider { get; init; }
}
