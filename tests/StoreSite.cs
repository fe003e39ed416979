using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Common.Services.Evrenor.Tests;

/// <summary>Runs stubs/EvrenorSite on free ports over a stock file and an order file; Dispose ends it.</summary>
internal sealed class StoreSite : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = new();
    private bool _disposed;

    public StoreSite(string folder, string stock, string order)
    {
        OrderFile = Path.Combine(folder, "order.txt");
        string stockFile = Path.Combine(folder, "stock.txt");
        File.WriteAllText(stockFile, stock);
        File.WriteAllText(OrderFile, order);

        // EvrenorSite.dll is expected beside the test assembly. Port "0" lets Kestrel pick any
        // free port for http and for https.
        ProcessStartInfo startInfo = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "EvrenorSite.dll"), stockFile, OrderFile, "0", "0"])
            { RedirectStandardOutput = true };
        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_output)
                _output.Add(e.Data ?? "");
        };
        _process.BeginOutputReadLine();

        Stopwatch stopwatch = Stopwatch.StartNew();
        // Only the https port ends the wait early. The whole output is rescanned each round, so
        // lines that arrived before the regex ran still count. After 30 s the loop gives up.
        while (HttpsPort == 0 && stopwatch.Elapsed < TimeSpan.FromSeconds(30))
        {
            Thread.Sleep(100);
            lock (_output)
            {
                foreach (Match match in _output.Select(x => Regex.Match(x, @"Now listening on: (https?)://127\.0\.0\.1:(\d+)")).Where(x => x.Success))
                {
                    if (match.Groups[1].Value == "http")
                        HttpPort = int.Parse(match.Groups[2].Value);
                    else
                        HttpsPort = int.Parse(match.Groups[2].Value);
                }
            }
        }
        // A missing port kills the half-started process before throwing, since the caller never
        // gets an object to dispose.
        if (HttpPort == 0 || HttpsPort == 0)
        {
            Dispose();
            throw new InvalidOperationException("The store site stand-in did not start");
        }
    }

    public string OrderFile { get; }

    public int HttpPort { get; private set; }

    public int HttpsPort { get; private set; }

    /// <summary>Whether the site's log has a line with the text, e.g. a request it took.</summary>
    public bool HasLogged(string text)
    {
        lock (_output)
            return _output.Any(x => x.Contains(text));
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Kill(true) ends the site's child processes too, and WaitForExit holds until the process
        // is gone.
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
