// Stand-in for the maker's Lib.ChromeBrowser: only the members that this product calls, handing on to Selenium.
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace Lib.ChromeBrowser;

/// <summary>Chromium driven through ChromeDriver. Extra Chromium arguments come from the CHROME_ARGS environment variable.</summary>
public class ChromeManipulator : IDisposable
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception exception);
        void Error(Exception exception);
    }

    private readonly ILogger _logger;
    private readonly ChromeDriver _driver;

    public ChromeManipulator(ILogger logger, ChromeOptions options, string? driverDirectory = null,
        string? userDataDir = null)
    {
        _logger = logger;
        driverDirectory ??= FindDriverDirectory();
        if (userDataDir != null)
            options.AddArgument($"--user-data-dir={userDataDir}");
        options.AddArguments(GetEnvironmentArguments());

        ChromeDriverService service = ChromeDriverService.CreateDefaultService(driverDirectory, "chromedriver");
        service.HideCommandPromptWindow = true;
        _logger.Debug($"Запуск браузера, профиль: {userDataDir}");
        _driver = new ChromeDriver(service, options);
    }

    public IWebDriver Driver => _driver;

    public static ChromeOptions CreateChromeOptions(bool headless, bool incognito, bool disableGpu)
    {
        ChromeOptions options = new();
        if (headless)
            options.AddArgument("--headless=new");
        if (incognito)
            options.AddArgument("--incognito");
        if (disableGpu)
            options.AddArgument("--disable-gpu");
        return options;
    }

    /// <summary>True while a Chromium holds the profile: its SingletonLock link names a live process.</summary>
    public static bool IsUserDataDirLocked(string userDataDir)
    {
        string? target = new FileInfo(Path.Combine(userDataDir, "SingletonLock")).LinkTarget;
        return target != null
               && int.TryParse(target[(target.LastIndexOf('-') + 1)..], out int pid)
               && Directory.Exists($"/proc/{pid}");
    }

    private static string FindDriverDirectory()
    {
        string[] paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        return paths.FirstOrDefault(x => File.Exists(Path.Combine(x, "chromedriver")))
               ?? throw new InvalidOperationException("chromedriver не найден в PATH");
    }

    /// <summary>CHROME_ARGS split on spaces; a part that does not start with '-' continues the argument before it.</summary>
    private static List<string> GetEnvironmentArguments()
    {
        List<string> arguments = new();
        foreach (string part in (Environment.GetEnvironmentVariable("CHROME_ARGS") ?? "")
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith('-') || arguments.Count == 0)
                arguments.Add(part);
            else
                arguments[^1] += " " + part;
        }
        return arguments;
    }

    public void Dispose()
    {
        _logger.Debug("Закрытие браузера");
        _driver.Quit();
        _driver.Dispose();
    }
}
