// Stand-in for the maker's Lib.ChromeBrowser: only the members that this product calls, handing on to Selenium.
using OpenQA.Selenium;

namespace Lib.ChromeBrowser.Extensions;

public static class WebDriverExtensions
{
    public static void GoToUrl(this IWebDriver driver, string url)
    {
        driver.Navigate().GoToUrl(url);
    }

    /// <summary>Clicks, retrying while the element can't take the click, until the timeout.</summary>
    public static void ClickSafe(this IWebElement element, int timeoutMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try
            {
                element.Click();
                return;
            }
            catch (ElementNotInteractableException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }
}
