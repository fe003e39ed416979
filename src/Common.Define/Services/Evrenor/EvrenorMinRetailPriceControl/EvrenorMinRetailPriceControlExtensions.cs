/*
 * Wraps the list-filling LoadFromLocalDatabase: it creates an empty list, passes it with the date
 * range and optional filter to the interface method, and returns that list.
 */
namespace Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;

public static class EvrenorMinRetailPriceControlExtensions
{
    public static IReadOnlyList<EvrenorMinRetailPriceControlRecord> LoadFromLocalDatabase(
        this IEvrenorMinRetailPriceControl control,
        DateTime startDateTime,
        DateTime endDateTime,
        Func<EvrenorMinRetailPriceControlRecord, bool>? whereFunc = null)
    {
        List<EvrenorMinRetailPriceControlRecord> result = new();
        control.LoadFromLocalDatabase(startDateTime, endDateTime, result, whereFunc);
        return result;
    }
}
