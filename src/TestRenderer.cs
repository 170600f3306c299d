using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// The <see cref="Renderer"/> used by <see cref="TestContext"/>. It hosts the
/// root components and the test overlay, and signals every completed render via
/// <see cref="NotifyWorkCompleted"/>.
/// </summary>
public sealed class TestRenderer : Renderer
{
    // --- Work tracking (signal-on-render-complete) ---
    //
    // Every operation that starts component work and then awaits `NextChange` follows
    // the same contract: (1) subscribe first, i.e. read `NextChange` *before* calling
    // `Dispatcher.InvokeAsync`; (2) once the awaited task completes, re-check the
    // triggering condition. This avoids missed signals (subscribing late) and/or
    // infinite wait loops (not re-checking after completion).
    //
    // The signal is a fresh `TaskCompletionSource` per render cycle (see
    // `NotifyWorkCompleted`): the single no-argument notification point raised in this
    // renderer (`HandleException`, `UpdateDisplayAsync`, and `UnmountAsync`). Completing
    // one source also releases any waiter still stuck on an older cycle, so the instance
    // used for `await` never has to reset -- unlike a reused source, which would throw if
    // a render exception completed it first. No check can fail just to have missed a signal.
    //
    // The renderer's own continuations run on the dispatcher thread with a custom
    // `SynchronizationContext`, so `RunContinuationsAsynchronously` is essential: it keeps
    // awaiting continuations off the completing thread, so the signalling render hands
    // control back promptly.

    /// <summary>
    /// Signalled by the renderer after each render cycle. Waiting for this task effectively
    /// waits for signals from all components, not only the TestPortalHost.
    /// </summary>
    private TaskCompletionSource _nextChange = NewSignal();

    /// <summary>
    /// Keyed by component id; each state removes itself on dispose, so only live components stay
    /// listed.
    /// </summary>
    private readonly Dictionary<int, TrackedComponentState> _states = [];
    private readonly TestPortalHost _overlayHost;
    private readonly int _overlayComponentId;

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The task to await for the next render cycle to finish.
    /// </summary>
    internal Task NextChange => Volatile.Read(ref _nextChange!).Task;

    /// <summary>
    /// Completes the current signal (releasing any task awaiting <see cref="NextChange" />)
    /// and swaps in a fresh one for the next change. Completing the displaced source too
    /// covers a waiter that began awaiting after this cycle started its render work.
    /// </summary>
    internal void NotifyWorkCompleted()
    {
        // The fresh source is swapped in before the old one completes, so a continuation that
        // reads NextChange again gets the next cycle's task.
        var fresh = NewSignal();
        // Interlocked keeps concurrent notifiers from completing the same source twice or losing
        // the replacement.
        var signal = Interlocked.Exchange(ref _nextChange, fresh);
        // TrySetResult is used because a source that is already complete must not throw.
        signal.TrySetResult();
    }

    /// <inheritdoc />
    public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();

    /// <inheritdoc />
    protected override ComponentState CreateComponentState(int componentId, IComponent component, ComponentState? parentComponentState)
    {
        var state = new TrackedComponentState(this, componentId, component, parentComponentState, id => _states.Remove(id));
        _states[componentId] = state;
        return state;
    }

    /// <summary>
    /// Gets the most recent RenderBatch.
    /// </summary>
    public RenderBatch? LatestBatch { get; private set; }

    /// <summary>
    /// Gets any unhandled render exception. This is saved to prevent throwing synchronously
    /// from the SynchronizationContext and causing the renderer to become unable to handle
    /// any events.
    /// </summary>
    public Exception? UnhandledException { get; private set; }

    /// <inheritdoc />
    public TestRenderer(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        : base(serviceProvider, loggerFactory)
    {
        // Element references are only wired up when the container registers a JS runtime;
        // otherwise the base context stays.
        if (serviceProvider.GetService<Microsoft.JSInterop.IJSRuntime>() is { } jsRuntime)
        {
            ElementReferenceContext = new WebElementReferenceContext(jsRuntime);
        }

        // The overlay host is created and given a root id in every renderer, so portal content
        // always has a place to render.
        _overlayHost = (TestPortalHost)InstantiateComponent(typeof(TestPortalHost));
        _overlayComponentId = AssignRootComponentId(_overlayHost);
    }

    /// <inheritdoc />
    public TestRenderer(IServiceProvider serviceProvider, ILoggerFactory loggerFactory, IComponentActivator componentActivator)
        : base(serviceProvider, loggerFactory, componentActivator)
    {
        if (serviceProvider.GetService<Microsoft.JSInterop.IJSRuntime>() is { } jsRuntime)
        {
            ElementReferenceContext = new WebElementReferenceContext(jsRuntime);
        }

        _overlayHost = (TestPortalHost)InstantiateComponent(typeof(TestPortalHost));
        _overlayComponentId = AssignRootComponentId(_overlayHost);
    }

    /// <inheritdoc />
    protected override void HandleException(Exception exception)
    {
        // Only the first exception is kept; later ones are dropped so the original cause is the
        // one rethrown.
        UnhandledException ??= exception;
        // Waiters are released even on failure, so they can observe the exception instead of
        // hanging.
        NotifyWorkCompleted();
    }

    /// <inheritdoc />
    protected override Task UpdateDisplayAsync(in RenderBatch renderBatch)
    {
        LatestBatch = renderBatch;
        NotifyWorkCompleted();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Mounts a component as a root component and renders it, together with the
    /// test overlay.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component.</typeparam>
    /// <param name="parameters">The parameters to pass to this instance.</param>
    /// <returns>
    /// The mounted component with its root component ID.
    /// </returns>
    public MountedComponent<TComponent> MountComponent<TComponent>(params (string, object?)[] parameters)
        where TComponent : IComponent
    {
        var component = (TComponent)InstantiateComponent(typeof(TComponent));
        var componentId = AssignRootComponentId(component);
        // The overlay is rendered after the root so it picks up any portal entries the root
        // registered during its first render.
        RenderRootComponent(componentId, parameters);
        RenderOverlay();

        return new(this, componentId, component, true);
    }

    internal void RenderRootComponent(int componentId, params (string, object?)[] parameters)
    {
        // ToDictionary throws on duplicate parameter names.
        var dictionary = parameters.ToDictionary(parameter => parameter.Item1, parameter => parameter.Item2);
        // Blocks until the render completes on the dispatcher, then surfaces any saved exception
        // on the calling thread.
        Dispatcher.InvokeAsync(async () =>
        {
            await RenderRootComponentAsync(componentId, ParameterView.FromDictionary(dictionary));
        }).GetAwaiter().GetResult();
        ThrowIfUnhandledException();
    }

    internal void RenderOverlay()
    {
        Dispatcher.InvokeAsync(async () =>
        {
            await RenderRootComponentAsync(_overlayComponentId);
        }).GetAwaiter().GetResult();
        ThrowIfUnhandledException();
    }

    internal DomElement GetRootDom(int componentId, Func<ulong, EventArgs, Task> dispatchEventAsync) =>
        RenderTreeParser.ParseToDom(GetFrames(componentId), GetFrames, dispatchEventAsync);

    internal DomElement GetOverlayDom(Func<ulong, EventArgs, Task> dispatchEventAsync) =>
        RenderTreeParser.ParseToDom(GetFrames(_overlayComponentId), GetFrames, dispatchEventAsync);

    internal async Task DispatchEventAndRefreshAsync(ulong eventHandlerId, EventArgs eventArgs, MountedComponent mountedComponent)
    {
        // After the event, the overlay is rendered again and the component refreshed, so both
        // views reflect what the handler changed.
        await Dispatcher.InvokeAsync(() => DispatchEventAsync(eventHandlerId, null, eventArgs));
        RenderOverlay();
        mountedComponent.Refresh();
        ThrowIfUnhandledException();
    }

    internal IReadOnlyList<MountedComponent<T>> FindComponents<T>(int componentId)
        where T : IComponent
    {
        List<MountedComponent<T>> found = [];

        // Frames are walked on the dispatcher so the tree cannot change during the recursive
        // search.
        Dispatcher.InvokeAsync(() => AddComponents(componentId)).GetAwaiter().GetResult();

        return found;

        void AddComponents(int id)
        {
            foreach (var frame in GetFrames(id))
            {
                if (frame.FrameType == RenderTreeFrameType.Component)
                {
                    if (frame.Component is T t)
                    {
                        // Found components are marked non-root, unlike those from MountComponent.
                        found.Add(new(this, frame.ComponentId, t, false));
                    }
                    AddComponents(frame.ComponentId);
                }
            }
        }
    }

    internal async Task UnmountAsync(int componentId)
    {
        // Assigned inside the dispatcher callback and awaited only after that callback completes.
        Task[] disposals = [];

        await Dispatcher.InvokeAsync(() =>
        {
            // Collect the states of the root and its descendants before they are removed.
            var affected = _states.Values
                .Where(state => IsDescendantOrSelf(state, componentId))
                .ToArray();

            // Root removal disposes the subtree; the states were collected beforehand because
            // disposal removes them from _states.
            RemoveRootComponent(componentId);
            // A null Disposal means that state was never disposed, so it is treated as already
            // complete.
            disposals = affected.Select(state => state.Disposal ?? Task.CompletedTask).ToArray();
        });

        await Task.WhenAll(disposals);
        // Unmount is also a render outcome for any waiter, not only an exceptional path.
        NotifyWorkCompleted();
        ThrowIfUnhandledException();
    }

    private IReadOnlyList<RenderTreeFrame> GetFrames(int componentId)
    {
        // The frames are copied because the renderer reuses its buffers and later renders would
        // change a live view.
        var range = GetCurrentRenderTreeFrames(componentId);
        var buffer = new RenderTreeFrame[range.Count];
        Array.Copy(range.Array, buffer, range.Count);
        return buffer;
    }

    internal void ThrowIfUnhandledException()
    {
        if (UnhandledException is not null)
        {
            // ExceptionDispatchInfo keeps the original stack trace when the exception is rethrown.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(UnhandledException).Throw();
        }
    }

    internal static bool IsDescendantOrSelf(ComponentState? state, int id)
    {
        // Walks up the parent chain, so a component counts as its own descendant as well.
        for (var current = state; current is not null; current = current.ParentComponentState)
        {
            if (current.ComponentId == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A <see cref="ComponentState"/> that removes itself from the renderer's
    /// tracking on dispose, so descendant teardown can't leave a stale entry to
    /// be found and re-unmounted later.
    /// </summary>
    private sealed class TrackedComponentState : ComponentState
    {
        public TrackedComponentState(Renderer renderer, int componentId, IComponent component, ComponentState? parent, Action<int> onDisposing)
            : base(renderer, componentId, component, parent) => _onDisposing = onDisposing;

        private readonly Action<int> _onDisposing;

        public Task Disposal { get; private set; } = null!;

        public override ValueTask DisposeAsync()
        {
            // Memoise: repeated callers all await the one disposal and _onDisposing
            // fires exactly once.
            if (Disposal is null)
            {
                try
                {
                    // The finally block removes the tracking entry even when the base dispose
                    // throws synchronously.
                    Disposal = base.DisposeAsync().AsTask();
                }
                finally
                {
                    _onDisposing(ComponentId);
                }
            }
            return new ValueTask(Disposal);
        }
    }
}
