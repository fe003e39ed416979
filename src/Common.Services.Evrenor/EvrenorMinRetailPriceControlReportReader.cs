/*
 * Reads an Excel report of marketplace offers priced against a minimum retail price and returns
 * one record per accepted data row. Each sheet is first recognised by its title cell and header
 * row. Its required columns are then located by header text, and every data row becomes a record
 * with a combined date and time. Per sheet, suspicious timestamps are flagged and out-of-range
 * dates are rejected, and only then is the optional filter applied. Progress, warnings and errors
 * go out through the LogMessage event as indented text.
 */
using System.Globalization;
using Common.Define.Domain.Misc;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Lib.Excel;
using Lib.NetExtension.Extensions;

namespace Common.Services.Evrenor;

class EvrenorMinRetailPriceControlReportReader : IEvrenorMinRetailPriceControlReportReader
{
    public event Action<string>? LogMessage;

    /// <summary>
    /// Each indent level adds four spaces, so level 2 prefixes eight; with no subscriber the
    /// message is dropped.
    /// </summary>
    private void WriteToLog(int indent, string message)
    {
        if (indent > 0)
        {
            message = new string(' ', indent * 4) + message;
        }

        LogMessage?.Invoke(message);
    }

    public IReadOnlyList<EvrenorMinRetailPriceControlRecord> Read(string fileName,
        Func<EvrenorMinRetailPriceControlRecord, bool>? filterFunc = null)
    {
        // Affiliate names are matched case-insensitively; names outside this set are only
        // reported, never rejected.
        HashSet<string> knownAffiliates =
            new(EvrenorConsts.KnownAffiliates, StringComparer.OrdinalIgnoreCase);
        List<EvrenorMinRetailPriceControlRecord> result = new();

        // The ru culture is used for all text date and time parsing below.
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("ru");

        string shortFileName = Path.GetFileName(fileName);
        using ExcelWorkbook workbook = new(fileName);
        WriteToLog(0, $@"Info: начата обработка файла {shortFileName}");

        if (workbook.SheetCount == 0)
        {
            WriteToLog(1, $"Warning: файл {shortFileName} не содержит ни одной страницы");
        }

        // Rows are addressed from 1 here. The title is read from row 1, the header from row 4, and
        // data from row 5 through RowCount inclusive.
        for (int i = 0; i < workbook.SheetCount; i++)
        {
            IExcelSheet sheet = workbook.GetSheet(i);
            // These auxiliary sheets are skipped without any log entry.
            if (IsSameText(sheet.Name, "ИНН")
                || IsSameText(sheet.Name,"Клиенты")
                || IsSameText(sheet.Name,"контрольные закупки"))
            {
                continue;
            }
            IExcelRow titleRow = sheet.GetRow(1);
            // Unlike the column lookup, this compares the whole string and ignores only case, so
            // extra spaces or line breaks make the sheet unrecognised.
            if (string.Equals(titleRow.GetCellValue<string>("A"), "Отклонение от цены компании по маркетплейсам", StringComparison.OrdinalIgnoreCase) is false)
            {
                WriteToLog(0, $"Warning: страница {sheet.Name} не распознана как страница с данными");
                continue;
            }

            WriteToLog(1, $"Info: начата обработка страницы {sheet.Name}");

            IExcelRow headerRow = sheet.GetRow(4);
            // This header check is exact and case-sensitive.
            if (headerRow.GetCellValue<string>("A") != "Маркетплейс")
            {
                WriteToLog(1, $"Error: не удалось найти все необходимые столбцы");
                continue;
            }

            int dateColumn = -1;
            int urlColumn = -1;
            int storeColumn = -1;
            int priceColumn = -1;
            int sellerPriceColumn = -1;
            int promoPriceColumn = -1;
            int devColumn = -1;

            // Only header columns 1 to 24 are searched. A later match overwrites an earlier one,
            // so if both link headers are present the rightmost wins; either company-name spelling
            // fills the store column.
            for (int c = 1; c < 25; c++)
            {
                string columnValue = headerRow.GetCellValue<string>(c);
                if (IsSameText(columnValue, "_НаОбщ"))
                {
                    dateColumn = c;
                }

                if (IsSameText(columnValue, "Ссылка"))
                {
                    urlColumn = c;
                }

                if (IsSameText(columnValue, "Карточка_Ссылка"))
                {
                    urlColumn = c;
                }

                if (IsSameText(columnValue, "Наименование Компании") || IsSameText(columnValue, "Наименование Компании.1"))
                {
                    storeColumn = c;
                }

                if (IsSameText(columnValue, "Цена Ресанта МРЦ"))
                {
                    priceColumn = c;
                }

                if (IsSameText(columnValue, "Цена_МПЛ"))
                {
                    sellerPriceColumn = c;
                }

                if (IsSameText(columnValue, "Цена по промокоду"))
                {
                    promoPriceColumn = c;
                }

                if (IsSameText(columnValue, "Отклонение_Цены_Рассочета"))
                {
                    devColumn = c;
                }
            }

            // A single missing column skips the whole sheet; rows are never read with partial
            // columns.
            if (dateColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Дата'");
                continue;
            }

            if (urlColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Ссылка'");
                continue;
            }

            if (storeColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Наименование Агрегатора'");
                continue;
            }

            if (priceColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Цена Ресанта МРЦ'");
                continue;
            }

            if (sellerPriceColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Цена компании'");
                continue;
            }

            if (promoPriceColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Цена по промокоду'");
                continue;
            }

            if (devColumn == -1)
            {
                WriteToLog(1, $"Error: не удалось найти столбец 'Цена по промокоду'");
                continue;
            }

            // Collected per sheet and reported once after all rows, rather than once per row.
            HashSet<string> unknownAffiliates = new(StringComparer.OrdinalIgnoreCase);
            List<EvrenorMinRetailPriceControlRecord> sheetRecords = new();

            for (int j = 5; j <= sheet.RowCount; j++)
            {
                IExcelRow dataRow = sheet.GetRow(j);
                string marketPlace = dataRow.GetCellValue<string>("A");

                // Rows from these sources are dropped before any other parsing.
                if (marketPlace is "с сайта" or "Onliner.by" or "kaspi")
                {
                    continue;
                }

                string? sellerOfferId = dataRow.GetCellValue<string>("B")?.Trim();
                string? name = dataRow.GetCellValue<string>("C")?.Trim();
                string? seller = dataRow.GetCellValue<string>("D")?.Trim();

                // One specific seller name is replaced by a fixed store name before the record is
                // built.
                if (seller?.Equals("ИП Сидоров Иван Петрович", StringComparison.OrdinalIgnoreCase) == true)
                {
                    seller = "Свой Дом";
                }

                // A blank affiliate cell becomes a fixed placeholder text. That text counts as
                // unknown unless the known list contains it.
                string affiliate = dataRow.GetCellValue<string>("F")?.Trim() ?? "не указан";
                if (knownAffiliates.Contains(affiliate) is false)
                {
                    unknownAffiliates.Add(affiliate);
                }

                string? url = dataRow.GetCellValue<string>(urlColumn)?.Trim();
                string? sellerProductName = dataRow.GetCellValue<string>(storeColumn)?.Trim();
                string? evrenorRetailPrice = dataRow.GetCellValue<string>(priceColumn)?.Trim();
                string? retailPrice = dataRow.GetCellValue<string>(sellerPriceColumn)?.Trim();
                string? retailPromoPrice = dataRow.GetCellValue<string>(promoPriceColumn)?.Trim();
                string? deviationPrice = dataRow.GetCellValue<string>(devColumn)?.Trim();

                bool isNoTime = false;
                DateTime date;
                try
                {
                    // The typed read may throw when the cell holds text; the catch then parses the
                    // text as dd.MM.yyyy instead.
                    date = dataRow.GetCellValue<DateTime>(dateColumn);
                    // For this file name the cell value is overridden with a fixed date.
                    if (shortFileName.Equals("07.01.2023.xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        date = new DateTime(2023, 1, 7);
                    }

                        if (date == DateTime.MinValue) //если приложение Excel сохранило файл без данных времени в столбце даты, она его поместит в значение MinValue
                        {
                            // The flag stays set for the record even when a file-name prefix
                            // supplies a date. If no prefix matches, the date stays MinValue; the
                            // row is then logged as having no date and later dropped by the year
                            // check.
                            isNoTime = true;
                        if (shortFileName.StartsWith("19.02.2024"))
                            date = new DateTime(2024, 02, 19);
                            else if (shortFileName.StartsWith("07.02.2024"))
                            date = new DateTime(2024, 02, 7);
                            else if (shortFileName.StartsWith("14.02.2024"))
                            date = new DateTime(2024, 02, 14);
                    }
                }
                catch
                {
                    string? rawDate = dataRow.GetCellValue<string>(dateColumn)?.Trim();
                    if (DateTime.TryParseExact(rawDate, "dd.MM.yyyy", cultureInfo, DateTimeStyles.None,
                            out date) is false)
                    {
                        WriteToLog(2, $"Error: строка: {j}: Невозможно разобрать дату {rawDate}");
                        // An unparsable date skips only this row; the sheet continues.
                        continue;
                    }
                }

                // The time is expected in the column right after the date column.
                string? rawTime = dataRow.GetCellValue<string>(dateColumn + 1)?.Trim();
                if (rawTime != null)
                {
                    //'07.03.2023 08:00
                    rawTime = rawTime.Split(" ").Last();
                }

                // Hours with or without a leading zero, and with or without seconds, are accepted
                // and normalised to HH:mm. For example "8:05:30" becomes "08:05", so seconds are
                // dropped. A null rawTime fails all four formats and falls through to the typed
                // read.
                if (DateTime.TryParseExact(rawTime, "HH:mm:ss", cultureInfo, DateTimeStyles.None, out DateTime time) ||
                    DateTime.TryParseExact(rawTime, "H:mm:ss", cultureInfo, DateTimeStyles.None, out time) ||
                    DateTime.TryParseExact(rawTime, "HH:mm", cultureInfo, DateTimeStyles.None, out time) ||
                    DateTime.TryParseExact(rawTime, "H:mm", cultureInfo, DateTimeStyles.None, out time))
                {
                    rawTime = time.ToString("HH:mm");
                }
                else
                {
                    //hack: for strange Excel files
                    try
                    {
                        // The typed cell value supplies the hour and minute; if that read throws,
                        // the row is skipped.
                        DateTime timeValue = dataRow.GetCellValue<DateTime>(dateColumn + 1);
                        rawTime = timeValue.ToString("HH:mm");
                    }
                    catch
                    {
                        WriteToLog(2, $"Error: строка: {j}: Невозможно разобрать время {rawTime}");
                        continue;
                    }
                }

                // rawTime is always HH:mm here, so "08:05" adds 8 hours 5 minutes to midnight of
                // the date.
                DateTime dateTime = date.Date.Add(TimeSpan.ParseExact(rawTime, "hh\\:mm", cultureInfo));
                if (dateTime.Date == DateTime.MinValue)
                {
                    // The row is still added after this error; the year check below then rejects
                    // it.
                    WriteToLog(2, $"Error: строка: {j}: Нет даты");
                }
                else if (isNoTime)
                {
                    WriteToLog(2, $"Warning: строка: {j}: Не удалось разобрать время. Установлено фиктивное время: {dateTime}");
                }

                EvrenorMinRetailPriceControlRecord record = new(shortFileName, marketPlace, name,
                 sellerOfferId, seller, affiliate, url, sellerProductName, evrenorRetailPrice, retailPrice, retailPromoPrice, deviationPrice, dateTime,
                    isNoTime);
                sheetRecords.Add(record);
            }

            if (unknownAffiliates.Any())
            {
                string affiliateNames = string.Join(", ", unknownAffiliates);
                WriteToLog(1, $"Warning: страница {shortFileName}/{sheet.Name} содержит неизвестные филиалы: {affiliateNames}");
            }

            // A sheet with over 1000 records that all share one timestamp is treated as having no
            // real times. Every record is rebuilt with the same fields but with the no-time flag
            // set. At 1000 records or fewer this check is not made.
            if (sheetRecords.Count > 1000)
            {
                DateTime[] times = sheetRecords.Select(x => x.DateTime).Distinct().ToArray();
                if (times.Count() == 1)
                {
                    WriteToLog(1, $"Warning: страница {shortFileName}/{sheet.Name} содержит {sheetRecords.Count} нарушений за одно и то же время: {times[0]}. Все записи помечены как имеющие фиктивное время");
                    sheetRecords = sheetRecords.Select(x => new EvrenorMinRetailPriceControlRecord(x.SourceFileName, x.MarketPlace, x.ProductName, x.OfferId, x.Seller, x.Affiliate, x.Url, x.SellerProductName, x.MinRetailPrice, x.SellerPrice, x.SellerPromoPrice, x.Deviation, x.DateTime, true)).ToList();
                }
            }

            // ExtractWhere picks records dated after the local current time or before 2023, and
            // these are logged as rejected.
            List<EvrenorMinRetailPriceControlRecord> incorrectDateRecords = sheetRecords.ExtractWhere(x => x.DateTime > DateTime.Now || x.DateTime.Year < 2023).ToList();
            if (incorrectDateRecords.Count > 0)
            {
                WriteToLog(1, $"Error: страница {shortFileName}/{sheet.Name} содержит {incorrectDateRecords.Count} записей с неверной датой в пределах {incorrectDateRecords.Min(x => x.DateTime)} - {incorrectDateRecords.Max(x => x.DateTime)}. Эти записи отклонены");
            }

            if (sheetRecords.Count > 0)
            {
                // This count is taken before filterFunc runs, so it can exceed what this sheet
                // adds to the result.
                WriteToLog(1, $"Info: со страницы {shortFileName}/{sheet.Name} импортировано {sheetRecords.Count} в пределах {sheetRecords.Min(x => x.DateTime)} - {sheetRecords.Max(x => x.DateTime)}"); 
            }

            foreach (EvrenorMinRetailPriceControlRecord sheetRecord in sheetRecords)
            {
                // With no filter, every remaining record is kept.
                if (filterFunc == null || filterFunc(sheetRecord))
                {
                    result.Add(sheetRecord);
                }
            }

        }

        return result;
    }

    /// <summary>
    /// Null text never matches. Both sides lose all CRLF pairs and spaces before a case-insensitive
    /// compare, so a header "Наименование\r\nКомпании" matches "Наименование Компании".
    /// </summary>
    internal static bool IsSameText(string? text, string value)
    {
        if (text == null)
        {
            return false;
        }

        text = text.Replace("\r\n", null).Replace(" ", null);
        value = value.Replace("\r\n", null).Replace(" ", null);
        return text.Equals(value, StringComparison.OrdinalIgnoreCase);
    }
}
