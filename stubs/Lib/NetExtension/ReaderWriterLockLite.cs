// Stand-in for the maker's Lib.NetExtension: only the members that this product calls.
namespace Lib.NetExtension.Misc;

/// <summary>A reader-writer lock whose Enter methods return a releaser for <c>using</c>.</summary>
public class ReaderWriterLockLite
{
    private readonly ReaderWriterLockSlim _lock = new();

    public IDisposable EnterRead()
    {
        _lock.EnterReadLock();
        return new Releaser(_lock.ExitReadLock);
    }

    public IDisposable EnterWrite()
    {
        _lock.EnterWriteLock();
        return new Releaser(_lock.ExitWriteLock);
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
