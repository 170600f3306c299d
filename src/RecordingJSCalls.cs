/*
 * Records JS interop calls and answers them from handlers keyed by identifier. Each InvokeAsync
 * call is logged and its handler looked up under one lock, then the handler runs after the lock is
 * released. SetResult is shorthand for a handler that returns a fixed value. Subclasses expose
 * this behaviour through the interop interfaces.
 */
using System.Diagnostics.CodeAnalysis;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public abstract class RecordingJSCalls
{
    private const DynamicallyAccessedMemberTypes JsonMembers =
        DynamicallyAccessedMemberTypes.PublicConstructors |
        DynamicallyAccessedMemberTypes.PublicFields |
        DynamicallyAccessedMemberTypes.PublicProperties;

    private readonly object _sync = new();
    private readonly List<JSInvocation> _invocations = [];
    /// <summary>
    /// Ordinal keys, so "Focus" and "focus" are separate handlers.
    /// </summary>
    private readonly Dictionary<string, Func<JSInvocation, ValueTask<object?>>> _handlers = new(StringComparer.Ordinal);

    public IReadOnlyList<JSInvocation> Invocations
    {
        get
        {
            lock (_sync)
            {
                // Returns a copy, so callers can enumerate it while new calls are still being
                // recorded.
                return _invocations.ToArray();
            }
        }
    }

    /// <summary>
    /// When false, calls with no handler are still recorded and return default.
    /// </summary>
    public bool ThrowOnUnhandledCalls { get; set; } = true;

    public void Handle(string identifier, Func<JSInvocation, ValueTask<object?>> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_sync)
        {
            // The indexer replaces any earlier handler for the same identifier, so the last
            // registration wins.
            _handlers[identifier] = handler;
        }
    }

    public void SetResult(string identifier, object? result) =>
        Handle(identifier, _ => ValueTask.FromResult(result));

    public ValueTask<TValue?> InvokeAsync<[DynamicallyAccessedMembers(JsonMembers)] TValue>(
        string identifier,
        object?[]? args)
        => InvokeAsync<TValue>(identifier, default, args);

    public async ValueTask<TValue?> InvokeAsync<[DynamicallyAccessedMembers(JsonMembers)] TValue>(
        string identifier,
        CancellationToken cancellationToken,
        object?[]? args)
    {
        // A token that is already cancelled throws before the call is recorded.
        cancellationToken.ThrowIfCancellationRequested();
        // The arguments are copied, so later changes to the caller's array do not alter the
        // record; null becomes an empty array.
        var invocation = new JSInvocation(identifier, args?.ToArray() ?? [], cancellationToken);
        Func<JSInvocation, ValueTask<object?>>? handler;
        lock (_sync)
        {
            _invocations.Add(invocation);
            _handlers.TryGetValue(identifier, out handler);
        }

        if (handler is null && ThrowOnUnhandledCalls)
        {
            throw new InvalidOperationException($"No JS handler was configured for '{identifier}'.");
        }

        // The handler runs outside the lock, so it may itself register handlers or make further
        // calls.
        var result = handler is null ? null : await handler(invocation);
        // A null result gives default; otherwise the boxed value must cast to TValue, so a handler
        // returning int 5 works for int but throws for long.
        return result is null ? default : (TValue)result;
    }
}
