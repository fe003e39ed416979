/*
 * Holds one report record: source file and marketplace are required, while the other text fields,
 * prices and deviation included, may be null.
 */
namespace Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;

public record EvrenorMinRetailPriceControlRecord(
    string SourceFileName,
    string MarketPlace,
    string? ProductName,
    string? OfferId,
    string? Seller,
    string? Affiliate,
    string? Url,
    string? SellerProductName,
    string? MinRetailPrice,
    string? SellerPrice,
    string? SellerPromoPrice,
    string? Deviation,
    DateTime DateTime,
    bool IsFictiveTime);
