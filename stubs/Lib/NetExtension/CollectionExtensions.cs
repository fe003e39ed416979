// Stand-in for the maker's Lib.NetExtension: only the members that this product calls.
namespace Lib.NetExtension.Extensions;

public static class CollectionExtensions
{
    public static T[] ToArrayNotNull<T>(this IEnumerable<T?> source) where T : class
    {
        return source.Where(x => x != null).Select(x => x!).ToArray();
    }

    /// <summary>Removes the matching items from the list and returns them.</summary>
    public static List<T> ExtractWhere<T>(this List<T> source, Func<T, bool> predicate)
    {
        List<T> extracted = source.Where(predicate).ToList();
        source.RemoveAll(x => predicate(x));
        return extracted;
    }

    /// <summary>Index of the first matching item, -1 when none.</summary>
    public static int FirstIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        int index = 0;
        foreach (T item in source)
        {
            if (predicate(item))
                return index;
            index++;
        }
        return -1;
    }
}
