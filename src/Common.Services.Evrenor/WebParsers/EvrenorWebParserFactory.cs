/*
 * Drives a Chrome browser on a per-affiliate profile directory to load and place orders in a web
 * cart. OpenBrowserForSetup creates the profile directory and opens the site in it. OpenCart needs
 * that directory to already exist: it opens the cart page and clicks the upload-from-file button.
 * It then returns a cart object that owns the browser. Through that object, callers set a comment,
 * check row quantities, submit the order and check for the success message, then dispose it to
 * release the browser.
 */
using Common.Define.Services;
using Common.Define.Services.Logging;
using Common.Define.Services.Evrenor.WebParsers;
using Lib.ChromeBrowser;
using Lib.ChromeBrowser.Extensions;
using Lib.NetExtension.Extensions;
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Common.Services.Evrenor.WebParsers;

internal class EvrenorWebParserFactory : IEvrenorWebParserFactory, IDisposable
{
    private readonly IApplicationContext _applicationContext;
    private readonly ILogger _logger;

    [UsedByResolver]
    public EvrenorWebParserFactory(ILogService logService,
        IApplicationContext applicationContext)
    {
        _applicationContext = applicationContext;
        _logger = logService.ForContext(GetType());
    }

    /// <summary>
    /// The directory is combined from the cache folder and the affiliate, so "armavir" gives
    /// CacheFolder/EvrenorWebParser/armavir. Both open methods use it, which lets OpenCart reuse
    /// the profile prepared by OpenBrowserForSetup.
    /// </summary>
    private string GetBrowserProfileDirectory(string affiliate)
    {
        return Path.Combine(_applicationContext.CacheFolder, "EvrenorWebParser", affiliate);
    }

    public void OpenBrowserForSetup(string affiliate = "armavir")
    {
        var userDataDir = GetBrowserProfileDirectory(affiliate);
        if (!Directory.Exists(userDataDir))
        {
            Directory.CreateDirectory(userDataDir);
        }
        // Refuses to start a second browser on a profile directory that is already in use.
        if (ChromeManipulator.IsUserDataDirLocked(userDataDir))
        {
            throw new InvalidOperationException("Браузер для указанной директории уже открыт. Нельзя открыть несколько браузеров в одной директории");
        }

        var manipulator = new ChromeManipulator(new ChromeManipulatorLogger(_logger),
            ChromeManipulator.CreateChromeOptions(false, false, false), null, userDataDir);
        manipulator.Driver
            .GoToUrl($"https://{affiliate}.evrenorgroup.ru");
    }

    public IEvrenorWebCart OpenCart(string affiliate = "armavir")
    {
        var userDataDir = GetBrowserProfileDirectory(affiliate);
        // Unlike setup, this method does not create the directory, so OpenBrowserForSetup must
        // have run for this affiliate first.
        if (!Directory.Exists(userDataDir))
        {
            throw new InvalidOperationException("Директория профиля браузера не найдена");
        }

        var manipulator = new ChromeManipulator(new ChromeManipulatorLogger(_logger),
            ChromeManipulator.CreateChromeOptions(false, false, false), userDataDir: userDataDir);
        try
        {
            manipulator.Driver
                .GoToUrl($"https://{affiliate}.evrenorgroup.ru/cart");


            IWebElement? el = null;
            // Polls up to 10 times with a one-second sleep between misses, so it gives up after
            // roughly ten seconds plus lookup time.
            for (int i = 0; i < 10; i++)
            {
                el = manipulator.Driver.FindElements(By.XPath("//button[contains(@class,'button') and contains(text(),'Загрузить заказ из файла')]"))
                    .FirstOrDefault();
                if (el != null)
                    break;
                Thread.Sleep(1000);
            }
            if (el == null)
            {
                throw new InvalidOperationException("Не найдена кнопка 'Загрузить заказ из файла'");
            }
            el.ClickSafe(5000);
        }
        catch
        {
            // Any failure disposes the manipulator before rethrowing. On success the cart takes
            // ownership, and its Dispose releases the browser.
            manipulator.Dispose();
            throw;
        }
        return new EvrenorWebCart(manipulator);
    }

    public void Dispose()
    {
    }

    #region Nested

    /// <summary>
    /// Every method acts on whatever page the owned driver currently shows, with no navigation or
    /// waiting of its own.
    /// </summary>
    private class EvrenorWebCart : IEvrenorWebCart
    {
        private readonly ChromeManipulator _manipulator;

        public EvrenorWebCart(ChromeManipulator manipulator)
        {
            _manipulator = manipulator;
        }

        public void SetComment(string comment)
        {
            var el = _manipulator.Driver.FindElements(By.XPath("//textarea[contains(@name,'comment')]"))
                .FirstOrDefault();
            if (el == null)
            {
                throw new InvalidOperationException("Не найдено поле для комментария");
            }
            el.Clear();
            el.SendKeys(comment);
        }

        public void CheckQuantities(KeyValuePair<string, int>[] quantities)
        {
            var rows = _manipulator.Driver.FindElements(By.XPath("//tr[@class='cart-item']"));
            // Each input pair must account for exactly one cart row, so a count mismatch fails
            // before any row is read.
            if (rows.Count != quantities.Length)
            {
                throw new InvalidOperationException("Количество строк не совпадает");
            }
            // A copy is used so that each matched pair is removed and cannot match a second row.
            // For inputs [A:2, A:2], rows A 2 and A 2 pass, while rows A 2 and A 3 fail on the
            // second row.
            List<KeyValuePair<string, int>> remainingQuantities = quantities.ToList();

            foreach (var row in rows)
            {
                string value = row.FindElement(By.XPath(".//input[@name='quantity']")).GetAttribute("value");
                string offer = row.FindElement(By.XPath(".//div[contains(text(),'Арт. ')]")).Text
                    .Replace("Арт. ", "").Trim();
                // The quantity is compared as text against the input value's ToString, so a field
                // holding "02" would not match 2.
                var index = remainingQuantities.FirstIndex(s => s.Key == offer && s.Value.ToString() == value);
                if (index == -1)
                {
                    throw new InvalidOperationException($"строка '{offer}: {value} шт.' не найдена в исходных данных");
                }
                remainingQuantities.RemoveAt(index);
            }
        }

        public void CheckSuccess()
        {
            // Looks only once, so the success message must already be on the page when this is
            // called.
            var el = _manipulator.Driver.FindElements(By.XPath("//*[contains(text(),'Заказ успешно оформлен')]"))
                .FirstOrDefault();
            if (el == null)
            {
                throw new InvalidOperationException("Не найдено сообщение об успешном оформлении заказа");
            }
        }

        public void SubmitOrder()
        {
            var el = _manipulator.Driver.FindElement(By.XPath(".//input[(@type='checkbox') and (@name='terms')]"));
            // Clicks only when the box is unchecked, because clicking a checked box would clear
            // it.
            if (!el.Selected)
            {
                el.Click();
            }
            _manipulator.Driver.FindElement(By.XPath("//button[(@type='submit') and contains(text(),'Оформить заказ')]"))
                .ClickSafe(2000);
        }

        public void Dispose()
        {
            _manipulator.Dispose();
        }
    }

    #endregion
}
