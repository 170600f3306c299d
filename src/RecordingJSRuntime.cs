/*
 * A JS runtime whose calls are recorded and answered by registered handlers.
 */
using Microsoft.JSInterop;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public sealed class RecordingJSRuntime : RecordingJSCalls, IJSRuntime;
