// Stand-in for the maker's Lib.NetExtension: only the members that this product calls.
using System.Text.Json.Nodes;

namespace Lib.NetExtension.Extensions.Json;

public static class JsonExtensions
{
    public static JsonNode GetValueOrThrow(this JsonNode? node)
    {
        return node ?? throw new InvalidOperationException("JSON value is null");
    }
}
