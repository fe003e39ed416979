using System.Diagnostics;
using Common.Define.Services.Evrenor.WebParsers;
using Common.Services.Evrenor.Example;
using Lib.ChromeBrowser;
using Microsoft.Extensions.DependencyInjection;
using OpenQA.Selenium;

namespace Common.Services.Evrenor.Tests;

/// <summary>Chromium through ChromeDriver (on PATH) against the stand-in site; each test ends the drivers and browsers it started.</summary>
public class WebParserTests
{
    [Fact]
    public void OpenBrowserForSetup_OpensTheSiteWithTheProfileOnce()
    {
        using TestFolder folder = new();
        using StoreSite site = new(folder.Path, "", "");
        using ServiceProvider provider = Build(folder.Path, site);
        IEvrenorWebParserFactory factory = provider.GetRequiredService<IEvrenorWebParserFactory>();
        try
        {
            factory.OpenBrowserForSetup("armavir");

            Assert.True(Directory.Exists(Path.Combine(folder.Path, "Cache", "EvrenorWebParser", "armavir")));
            // The site logs the request under the mapped host name, which shows the browser
            // reached it over https through the mapping. The trailing space matches only the root
            // path.
            Eventually(() => Assert.True(site.HasLogged("GET https://armavir.evrenorgroup.ru/ ")));
            // The first browser is still open on the same profile, so a second setup must throw
            // rather than start another browser.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => factory.OpenBrowserForSetup("armavir"));
            Assert.Contains("уже открыт", error.Message);
        }
        finally
        {
            EndStartedDrivers();
        }
    }

    [Fact]
    public void OpenCart_PlacesTheOrderOfTheFile()
    {
        using TestFolder folder = new();
        using StoreSite site = new(folder.Path, "", "10/1;2\n10/2;3\n");
        using ServiceProvider provider = Build(folder.Path, site);
        IEvrenorWebParserFactory factory = provider.GetRequiredService<IEvrenorWebParserFactory>();
        // OpenCart needs an existing profile folder, as the sochi case below shows, so the test
        // creates the one setup would leave.
        Directory.CreateDirectory(Path.Combine(folder.Path, "Cache", "EvrenorWebParser", "armavir"));
        try
        {
            using (IEvrenorWebCart cart = factory.OpenCart("armavir"))
            {
                // Before the order is placed, the success check must fail.
                Assert.Throws<InvalidOperationException>(cart.CheckSuccess);
                // The expected quantities are given in an order other than the file's, so the
                // check must match lines by offer id. Eventually waits for the cart to be loaded
                // from the file.
                Eventually(() => cart.CheckQuantities([new("10/2", 3), new("10/1", 2)]));
                // A quantity that differs from the cart's (4 instead of 3 for 10/2) must be
                // reported as not found in the source data.
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => cart.CheckQuantities([new("10/1", 2), new("10/2", 4)]));
                Assert.Contains("не найдена в исходных данных", error.Message);

                cart.SetComment("Заказ для теста");
                cart.SubmitOrder();
                Eventually(cart.CheckSuccess);
            }

            // The site writes the .placed file only when the terms box was sent and the cart was
            // not empty. The comment comes first, then the cart lines.
            Assert.Equal(["Заказ для теста", "10/1;2", "10/2;3"], File.ReadAllLines(site.OrderFile + ".placed"));
            // Disposing the cart must have ended its chromedriver.
            Assert.Empty(StartedDrivers());
            InvalidOperationException noProfile = Assert.Throws<InvalidOperationException>(() => factory.OpenCart("sochi"));
            Assert.Contains("Директория профиля браузера не найдена", noProfile.Message);

            site.Dispose(); // the site is down: the browser ends with the error and leaves the profile free
            // Nothing listens on the mapped port any more. OpenCart must fail with a
            // WebDriverException, end its driver and leave the profile unlocked, as the next two
            // asserts check.
            Assert.ThrowsAny<WebDriverException>(() => factory.OpenCart("armavir"));
            Assert.Empty(StartedDrivers());
            Assert.False(ChromeManipulator.IsUserDataDirLocked(Path.Combine(folder.Path, "Cache", "EvrenorWebParser", "armavir")));
        }
        finally
        {
            EndStartedDrivers();
        }
    }

    /// <summary>The host, with CHROME_ARGS mapping *.evrenorgroup.ru to the site's https port.</summary>
    private static ServiceProvider Build(string folder, StoreSite site)
    {
        // The variable is process-wide and must be set before a browser starts. It holds several
        // arguments, including one with spaces, which the ChromeManipulator stub joins back into
        // one argument.
        Environment.SetEnvironmentVariable("CHROME_ARGS",
            $"--host-resolver-rules=MAP *.evrenorgroup.ru 127.0.0.1:{site.HttpsPort} --ignore-certificate-errors --headless=new --no-sandbox "
            + "--disable-gpu --disable-dev-shm-usage --disable-background-networking --disable-component-update --disable-sync --no-first-run");
        return ExampleHost.Build(folder);
    }

    /// <summary>Calls the check until it passes: the page that a click opens may load after the click returns.</summary>
    private static void Eventually(Action check)
    {
        // Any exception is retried every 200 ms for 10 s. After that the filter no longer matches,
        // so the last failure reaches the test.
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                check();
                return;
            }
            catch (Exception) when (stopwatch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>The live chromedriver processes that this test process started.</summary>
    private static List<Process> StartedDrivers()
    {
        return Process.GetProcessesByName("chromedriver").Where(x =>
        {
            string stat;
            try
            {
                stat = File.ReadAllText($"/proc/{x.Id}/stat");
            }
            catch (IOException)
            {
                return false; // ended meanwhile
            }
            // The command name in /proc/<pid>/stat is in parentheses and may contain spaces, so
            // fields are taken after the last ')'. The first is the state, where Z marks a zombie,
            // and the second is the parent pid.
            string[] fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return fields[0] != "Z" && int.Parse(fields[1]) == Environment.ProcessId;
        }).ToList();
    }

    /// <summary>Ends by process id each started chromedriver with the browser under it.</summary>
    private static void EndStartedDrivers()
    {
        // Kill(true) ends each chromedriver together with the browser processes under it.
        foreach (Process process in StartedDrivers())
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
