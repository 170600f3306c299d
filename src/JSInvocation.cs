/*
 * Holds one recorded JS interop call with its arguments and token.
 */
namespace SELVILOR.MuiBlazor.Extensions.Testing;

public sealed record JSInvocation(string Identifier, object[] Arguments, CancellationToken CancellationToken);
