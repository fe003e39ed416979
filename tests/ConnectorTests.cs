using Common.Define.Services.Evrenor.EvrenorConnector;
using Common.Services.Evrenor.Example;
using Microsoft.Extensions.DependencyInjection;

namespace Common.Services.Evrenor.Tests;

public class ConnectorTests
{
    [Fact]
    public void GetStocks_ReadsTheStoreStocksAndAddsTheFixedOffers()
    {
        using TestFolder folder = new();
        using StoreSite site = new(folder.Path, "10/1;5\n10/2;2.6\n10/3;\n10/1;7\n74/7/4;4\n", "");
        using ServiceProvider provider = ExampleHost.Build(folder.Path);

        // The connector gets the site's plain http address, so no certificate or host mapping is
        // involved here.
        var stocks = provider.GetRequiredService<IEvrenorConnector>().GetStocks($"http://127.0.0.1:{site.HttpPort}");

        // 2.6 must come out as 3 and the empty count of 10/3 as 0. The second 10/1 line (7) must
        // be dropped in favour of the first (5). Two offers that are not in the file must be
        // appended with 2 each.
        Assert.Equal([("10/1", 5), ("10/2", 3), ("10/3", 0), ("74/7/4", 4), ("73/7/2/31", 2), ("75/23/1", 2)],
            stocks.Select(x => (x.OfferId, x.AvailableAmount)));
    }
}
