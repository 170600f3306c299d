/*
 * A recordable JS module reference that counts its disposals and awaits an optional callback on
 * each one.
 */
using Microsoft.JSInterop;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public sealed class RecordingJSModule : RecordingJSCalls, IJSObjectReference
{
    public int DisposeCount { get; private set; }

    public Func<ValueTask>? OnDispose { get; set; }

    public async ValueTask DisposeAsync()
    {
        DisposeCount++;
        if (OnDispose is not null)
        {
            await OnDispose();
        }
    }
}
