// Stand-in for the maker's Lib.NetExtension: only the members that this product calls.
namespace Lib.NetExtension.Helpers;

public static class FileHelper
{
    public static void EnsureFileDirectoryExists(string fileName)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
        if (directory != null)
            Directory.CreateDirectory(directory);
    }
}
