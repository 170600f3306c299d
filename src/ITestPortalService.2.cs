namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Exposes the portal entries a test can inspect.
/// </summary>
public interface ITestPortalService
{
    IReadOnlyCollection<TestPortalEntry> Entries { get; }
}
