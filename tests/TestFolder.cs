namespace Common.Services.Evrenor.Tests;

/// <summary>A new temporary folder, deleted at the end of the test.</summary>
internal sealed class TestFolder : IDisposable
{
    /// <summary>
    /// The folder is created when the object is built, under a unique name.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("evrenor-test-").FullName;

    /// <summary>
    /// Recursive, so everything the test wrote is removed with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
