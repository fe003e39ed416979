using Common.Define.Domain.Misc.Suppliers;

namespace Common.Define.Services.Evrenor.EvrenorConnector;

public interface IEvrenorConnector
{
    /// <summary>Reads the stocks of an Evrenor store site, e.g. https://armavir.evrenorgroup.ru</summary>
    IReadOnlyList<SupplierStockItem> GetStocks(string evrenorStore);
}
