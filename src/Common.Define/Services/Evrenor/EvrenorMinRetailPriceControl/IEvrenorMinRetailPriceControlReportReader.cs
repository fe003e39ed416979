/*
 * Declares a reader that turns a report file into records, optionally filtered, and raises text
 * messages through an event.
 */
namespace Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;

public interface IEvrenorMinRetailPriceControlReportReader
{
    event Action<string>? LogMessage;

    IReadOnlyList<EvrenorMinRetailPriceControlRecord> Read(string fileName,
        Func<EvrenorMinRetailPriceControlRecord, bool>? filterFunc = null);
}
