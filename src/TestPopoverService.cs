/*
 * Keeps popovers in memory, keyed by id, and reports them both to subscribed observers and, as
 * portal entries, to the test overlay host. Create, update and destroy first change the holder map
 * and then notify every observer with a container holding that one holder. Update and destroy
 * return false for an unknown id. Each create or update copies the popover's content, class,
 * style, open flag, tag and attributes into its holder.
 */
namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// In-memory <see cref="IPopoverService"/> implementation for tests. It does not
/// animate or manage timers, so tests can render-tree assert on the composite
/// content directly.
/// </summary>
public sealed class TestPopoverService : IPopoverService, ITestPortalService
{
    /// <summary>
    /// Duplicate-provider checking is turned off; GetProviderCountAsync always reports one
    /// provider.
    /// </summary>
    public PopoverOptions PopoverOptions { get; } = new()
    {
        ThrowOnDuplicateProvider = false
    };

    private readonly Dictionary<Guid, PopoverHolder> _holders = [];
    /// <summary>
    /// Keyed by observer Id, so subscribing the same id twice replaces the earlier observer instead
    /// of notifying it twice.
    /// </summary>
    private readonly Dictionary<Guid, IPopoverObserver> _observers = [];

    public IEnumerable<IPopoverHolder> ActivePopovers => _holders.Values;

    public bool IsInitialized => true;

    /// <inheritdoc />
    public IReadOnlyCollection<TestPortalEntry> Entries => _holders.Values
        .Select(holder => new TestPortalEntry(
            Slot: "popover",
            Key: holder.Id.ToString(),
            Fragment: holder.Fragment,
            ShowContent: holder.ShowContent,
            Class: holder.Class,
            Style: holder.Style,
            Attributes: holder.UserAttributes))
        .ToArray();

    public void Subscribe(IPopoverObserver observer)
    {
        _observers[observer.Id] = observer;
    }

    public void Unsubscribe(IPopoverObserver observer)
    {
        _observers.Remove(observer.Id);
    }

    public async Task CreatePopoverAsync(IPopover popover)
    {
        var holder = CreateHolder(popover);
        // Creating a popover whose id is already present replaces its holder, and observers still
        // receive a Create for it.
        _holders[holder.Id] = holder;
        await NotifyAsync(PopoverHolderOperation.Create, holder);
    }

    public async Task<bool> UpdatePopoverAsync(IPopover popover)
    {
        if (!_holders.TryGetValue(popover.Id, out var holder))
        {
            return false;
        }
        UpdateHolder(holder, popover);
        await NotifyAsync(PopoverHolderOperation.Update, holder);
        return true;
    }

    public async Task<bool> DestroyPopoverAsync(IPopover popover)
    {
        // Remove hands back the removed holder, so the Destroy notification still carries its last
        // state.
        if (!_holders.Remove(popover.Id, out var holder))
        {
            return false;
        }
        await NotifyAsync(PopoverHolderOperation.Destroy, holder);
        return true;
    }

    public ValueTask<int> GetProviderCountAsync()
    {
        return ValueTask.FromResult(1);
    }

    /// <summary>
    /// Returns at once, because each create, update and destroy call already applies and notifies
    /// its change.
    /// </summary>
    public Task OnBatchTimerElapsedAsync(IReadOnlyCollection<PopoverHolder> items, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _holders.Clear();
        _observers.Clear();
        return ValueTask.CompletedTask;
    }

    private static PopoverHolder CreateHolder(IPopover popover)
    {
        var holder = new PopoverHolder(popover.Id);
        UpdateHolder(holder, popover);
        return holder;
    }

    private static void UpdateHolder(PopoverHolder holder, IPopover popover)
    {
        holder
            .SetFragment(popover.ChildContent)
            .SetClass(popover.PopoverClass)
            .SetStyle(popover.PopoverStyles)
            // Open is the single visibility signal: there are no enter/exit animations under the test host.
            .SetShowContent(popover.Open)
            .SetTag(popover.Tag)
            .SetUserAttributes(popover.UserAttributes);
    }

    private Task NotifyAsync(PopoverHolderOperation operation, PopoverHolder holder)
    {
        // With no observers, no container is built and the call finishes immediately.
        if (_observers.Count == 0)
        {
            return Task.CompletedTask;
        }
        var container = new PopoverHolderContainer(operation, [holder]);
        // The returned task completes when every observer's notification completes, and it faults
        // if any of them fails.
        return Task.WhenAll(_observers.Values.Select(
            observer => observer.PopoverCollectionUpdatedNotificationAsync(container)));
    }
}
