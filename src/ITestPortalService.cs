namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Defines a test-only portal service capable of enumerating all active test entries.
/// </summary>
public interface ITestPortalService
{
    /// <summary>
    /// Gets all currently active test portal entries.
    /// </summary>
    IReadOnlyCollection<TestPortalEntry> Entries { get; }
}

/// <summary>
/// Default no-op provider used when no <see cref="ITestPortalService"/> is registered.
/// </summary>
internal sealed class EmptyTestPortalService : ITestPortalService
{
    /// <summary>
    /// A single shared empty array, so the host renders only its root container.
    /// </summary>
    public IReadOnlyCollection<TestPortalEntry> Entries { get; } = [];
}
