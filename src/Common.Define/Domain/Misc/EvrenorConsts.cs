/*
 * Holds a fixed list of known affiliate names, with one entry.
 */
namespace Common.Define.Domain.Misc;

public static class EvrenorConsts
{
    public static readonly IReadOnlyList<string> KnownAffiliates = ["armavir"];
}
