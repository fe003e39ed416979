/*
 * Registers the Evrenor connector, price-control service and web-parser factory as singletons, so
 * each interface resolves to one shared instance.
 */
using Common.Define.Services.Evrenor.EvrenorConnector;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Common.Services.Evrenor.WebParsers;
using Common.Define.Services.Evrenor.WebParsers;
using Common.Define.Services.Resolver;
using Lib.NetExtension.Attributes.Code;

namespace Common.Services.Evrenor;

[ExportedType]
public static class Initializer
{
    /// <summary>
    /// Written as an extension method, so it is called as container.Add() on a registrar.
    /// </summary>
    public static void Add(this ITypeRegistrar container)
    {
        container.RegisterSingleton<IEvrenorConnector, EvrenorConnector>();
        container.RegisterSingleton<IEvrenorMinRetailPriceControl, EvrenorMinRetailPriceControl>();
        container.RegisterSingleton<IEvrenorWebParserFactory, EvrenorWebParserFactory>();
    }
}
