using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Represents a root component tree mounted in the test renderer. The handle exposes the current
/// DOM and component state.
/// </summary>
public abstract class MountedComponent : IDisposable, IAsyncDisposable
{
    private readonly TestRenderer _renderer;
    private readonly int _componentId;
    private readonly bool _ownsRoot;
    private bool _disposed;
    private Task? _disposal;

    protected MountedComponent(TestRenderer renderer, int componentId, bool ownsRoot = true)
    {
        _renderer = renderer;
        _componentId = componentId;
        _ownsRoot = ownsRoot;
        // Root and OverlayRoot are filled here, so they are never null once the constructor
        // returns.
        Refresh();
    }

    /// <summary>Gets the root element for this component's own render output.</summary>
    public DomElement Root { get; private set; } = null!;

    /// <summary>Gets the overlay root.</summary>
    public DomElement OverlayRoot { get; private set; } = null!;

    /// <summary>Gets the component's current root markup.</summary>
    public string Markup
    {
        get
        {
            Refresh();
            return Root.InnerHtml;
        }
    }

    /// <summary>Finds a child element expected to exist immediately after the current state.</summary>
    public DomElement Find(string selector) =>
        FindAll(selector).FirstOrDefault()
        ?? throw new InvalidOperationException($"No element matched selector '{selector}'.");

    public IReadOnlyList<DomElement> FindAll(string selector)
    {
        Refresh();
        // Overlay matches follow the component's own matches, so Find prefers the component tree.
        return [.. Root.QuerySelectorAll(selector), .. OverlayRoot.QuerySelectorAll(selector)];
    }

    /// <summary>Synchronously checkpoints the current component output.</summary>
    public void Refresh()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The tree is read on the renderer dispatcher so it can't change halfway through. Blocking
        // here deadlocks if called from that dispatcher.
        _renderer.Dispatcher.InvokeAsync(() =>
        {
            // A render failure surfaces at the next read, not as a stale tree.
            _renderer.ThrowIfUnhandledException();
            Root = _renderer.GetRootDom(_componentId, DispatchEventAsync);
            OverlayRoot = _renderer.GetOverlayDom(DispatchEventAsync);
        }).GetAwaiter().GetResult();
    }

    /// <summary>Sets the root parameters and re-renders synchronously.</summary>
    public void SetParametersAndRender(params (string Name, object? Value)[] parameters)
    {
        _renderer.RenderRootComponent(_componentId, parameters);
        // The overlay is re-rendered after the root so content the root pushed there is present
        // before the refresh.
        _renderer.RenderOverlay();
        Refresh();
    }

    public async Task InvokeAsync(Action action)
    {
        await _renderer.Dispatcher.InvokeAsync(action);
        Refresh();
        // Completion is signalled after the refresh, so waiters see the updated tree.
        _renderer.NotifyWorkCompleted();
    }

    public async Task InvokeAsync(Func<Task> action)
    {
        await _renderer.Dispatcher.InvokeAsync(action);
        Refresh();
        _renderer.NotifyWorkCompleted();
    }

    public void WaitForAssertion(Action assertion, TimeSpan? timeout = null) =>
        WaitForAssertionAsync(assertion, timeout).GetAwaiter().GetResult();

    public async Task WaitForAssertionAsync(Action assertion, TimeSpan? timeout = null)
    {
        var duration = timeout ?? TestContext.DefaultWaitTimeout;
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // The change task is captured before the assertion runs, so a render that lands during
            // the assertion still wakes the loop.
            var changed = _renderer.NextChange;
            try
            {
                Refresh();
                await RunAssertionAsync(assertion);
                _renderer.ThrowIfUnhandledException();
                return;
            }
            catch (Exception) when (started.Elapsed < duration)
            {
                // A renderer exception ends the wait at once instead of being hidden by retries.
                _renderer.ThrowIfUnhandledException();
                try
                {
                    // Waits for the next render, bounded by the remaining time, instead of
                    // polling.
                    await changed.WaitAsync(duration - started.Elapsed);
                }
                catch (TimeoutException)
                {
                    break;
                }
            }
        }

        // One last attempt after the timeout, so the real assertion failure is what the caller
        // sees.
        Refresh();
        await RunAssertionAsync(assertion);
        _renderer.ThrowIfUnhandledException();
    }

    private static Task RunAssertionAsync(Action assertion)
    {
        // Run the assertion outside the synchronization context that delivered the wake-up.
        using (ExecutionContext.SuppressFlow()) return Task.Run(assertion);
    }

    /// <summary>Finds the first rendered child component of the given type.</summary>
    public MountedComponent<T> FindComponent<T>() where T : IComponent =>
        FindComponents<T>().FirstOrDefault()
        ?? throw new InvalidOperationException($"No child component of type {typeof(T).Name} was rendered.");

    /// <summary>Finds all currently rendered child components of a component type.</summary>
    public IReadOnlyList<MountedComponent<T>> FindComponents<T>() where T : IComponent =>
        _renderer.FindComponents<T>(_componentId);

    /// <summary>
    /// Unmounts this root component.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// The first call's task is cached, so repeated or concurrent disposes share a single unmount.
    /// </summary>
    public ValueTask DisposeAsync() => new(_disposal ?? (_disposal = UnmountAsync()));

    private async Task UnmountAsync()
    {
        // The flag is set only after the ownership check, so a non-owned handle keeps working
        // after a failed dispose.
        if (_disposed) return;
        if (!_ownsRoot)
        {
            // Handles for child components found through FindComponents share their parent's
            // lifetime.
            throw new InvalidOperationException("Only independently mounted roots can be unmounted.");
        }
        _disposed = true;
        await _renderer.UnmountAsync(_componentId);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Events raised from this handle's tree refresh this handle once dispatched.
    /// </summary>
    private Task DispatchEventAsync(ulong eventHandlerId, EventArgs eventArgs) =>
        _renderer.DispatchEventAndRefreshAsync(eventHandlerId, eventArgs, this);
}

/// <summary>Typed view of a mounted root component that exposes its instance.</summary>
public sealed class MountedComponent<TComponent> : MountedComponent where TComponent : IComponent
{
    public MountedComponent(TestRenderer renderer, int componentId, TComponent instance, bool ownsRoot = true)
        : base(renderer, componentId, ownsRoot)
    {
        // Instance is the object the renderer mounted and stays the same across re-renders.
        Instance = instance;
    }

    public TComponent Instance { get; }
}
