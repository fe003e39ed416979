/*
 * Builds the example host over an empty temporary folder and checks that each of the three Evrenor
 * service interfaces resolves to one shared instance.
 */
using Common.Define.Services.Evrenor.EvrenorConnector;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Common.Define.Services.Evrenor.WebParsers;
using Common.Services.Evrenor.Example;
using Microsoft.Extensions.DependencyInjection;

namespace Common.Services.Evrenor.Tests;

public class RegistrationTests
{
    [Fact]
    public void Add_RegistersTheThreeServicesAsSingletons()
    {
        using TestFolder folder = new();
        using ServiceProvider provider = ExampleHost.Build(folder.Path);

        // Assert.Same compares references, so a transient registration, which gives a new object
        // per request, would fail here.
        Assert.Same(provider.GetRequiredService<IEvrenorConnector>(), provider.GetRequiredService<IEvrenorConnector>());
        Assert.Same(provider.GetRequiredService<IEvrenorMinRetailPriceControl>(), provider.GetRequiredService<IEvrenorMinRetailPriceControl>());
        Assert.Same(provider.GetRequiredService<IEvrenorWebParserFactory>(), provider.GetRequiredService<IEvrenorWebParserFactory>());
    }
}
