/*
 * Declares a disposable service that creates report readers, merges read records into a local
 * database, loads them back by date range and optional filter, lists marketplaces and sellers, and
 * clears the database.
 */
namespace Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;

public interface IEvrenorMinRetailPriceControl : IDisposable
{
    IEvrenorMinRetailPriceControlReportReader CreateReportReader();

    IReadOnlyList<string> GetAllMarketplaces();

    IReadOnlyList<string> GetAllSellers();

    void LoadFromLocalDatabase(DateTime startDateTime, DateTime endDateTime,
        List<EvrenorMinRetailPriceControlRecord> targetList,
        Func<EvrenorMinRetailPriceControlRecord, bool>? whereFunc = null);

    void MergeToLocalDatabase(IReadOnlyList<EvrenorMinRetailPriceControlRecord> data);

    void ClearLocalDatabase();
}
