/*
 * Downloads a stock feed from an Evrenor store base address and turns it into supplier stock
 * items. The reply is parsed as a JSON array of [offerId, count] arrays, and the first occurrence
 * of each id becomes one item. Three fixed offer ids are then appended with fixed counts when the
 * feed lacks them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Common.Define.Domain.Misc.Suppliers;
using Common.Define.Services;
using Common.Define.Services.Evrenor.EvrenorConnector;
using Lib.NetExtension.Extensions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lib.NetExtension.Extensions.Json;

namespace Common.Services.Evrenor;

public class EvrenorConnector : IEvrenorConnector
{
    static EvrenorConnector()
    {
        // Runs once per process, before the first instance exists, and makes code-page encodings
        // available through Encoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    }

    [UsedByResolver]
    public EvrenorConnector()
    {

    }

    public IReadOnlyList<SupplierStockItem> GetStocks(string evrenorStore)
    {
        using HttpClient client = new();
        string reply = client.GetStringAsync($"{evrenorStore}/ajax/ost2.php").Result; //не работает без продвинутой настройки
        JsonNode jsonNode = JsonNode.Parse(reply).GetValueOrThrow();

        List<SupplierStockItem> result = new();
        HashSet<string> offerIds = new();
        // The root must be a JSON array or the cast throws; elements that are not arrays are
        // skipped silently.
        foreach (JsonNode node in (JsonArray)jsonNode)
        {
            if (node is JsonArray jsonArray)
            {
                string offerId = jsonArray[0].GetValueOrThrow().AsValue().GetValue<string>();
                // A null count becomes 0; otherwise the string is parsed with invariant culture,
                // so "3.5" means 3.5.
                double count = jsonArray[1] == null ? 0 : double.Parse(jsonArray[1].GetValueOrThrow().AsValue().GetValue<string>(), CultureInfo.InvariantCulture);

                // Only the first occurrence of an offer id is kept; later ones are only warned
                // about.
                if (offerIds.Contains(offerId))
                {
                    Trace.TraceWarning($"{nameof(EvrenorConnector)}: duplicated offer id {offerId}");
                }
                else
                {
                    // Convert.ToInt32 rounds to nearest with ties to even, so 3.5 gives 4 and 2.5
                    // gives 2.
                    int availableAmount = Convert.ToInt32(count);
                    result.Add(new(offerId, availableAmount));
                    offerIds.Add(offerId);
                }
            }
        }
        // Each fixed id is added with its amount only if the feed did not list it, so feed values
        // win.
        string hose50m = "73/7/2/31";
        if (result.All(x => x.OfferId != hose50m))
        {
            result.Add(new(hose50m, 2));
        }
        string om1800e = "75/23/1";
        if (result.All(x => x.OfferId != om1800e))
        {
            result.Add(new(om1800e, 2));
        }

        string kp50 = "74/7/4";
        if (result.All(x => x.OfferId != kp50))
        {
            result.Add(new(kp50, 9));
        }

        return result;
    }


}
