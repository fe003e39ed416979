namespace Common.Define.Services;

public interface IApplicationContext
{
    /// <summary>Folder for local caches, e.g. browser profiles.</summary>
    string CacheFolder { get; }

    /// <summary>Folder for data shared between runs, e.g. local databases.</summary>
    string SharedFolder { get; }
}
