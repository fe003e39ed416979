/*
 * Pairs an offer identifier with the amount available for it.
 */
namespace Common.Define.Domain.Misc.Suppliers;

public record SupplierStockItem(string OfferId, int AvailableAmount);
