/*
 * Tests the min-retail-price control service built by the example host. The first test writes an
 * xlsx report with ClosedXML, reads it back, and checks which rows become records and which log
 * lines the reader emits. The second fills the local database in two merges and reopens it in a
 * new host to check loading, filtering and the marketplace and seller lists. It then deletes a
 * dictionary file to check the integrity error, and that clearing still empties the database.
 */
using ClosedXML.Excel;
using Common.Define.Services.Evrenor.EvrenorMinRetailPriceControl;
using Common.Services.Evrenor.Example;
using Microsoft.Extensions.DependencyInjection;

namespace Common.Services.Evrenor.Tests;

public class MinRetailPriceControlTests
{
    [Fact]
    public void Read_TakesTheDataRowsAndLogsWhatItRejects()
    {
        using TestFolder folder = new();
        // The file name carries a date, 19.02.2024, and the row with a blank date below is
        // expected to take that date.
        string fileName = Path.Combine(folder.Path, "19.02.2024.xlsx");
        using (XLWorkbook workbook = new())
        {
            IXLWorksheet sheet = workbook.AddWorksheet("Отчёт");
            sheet.Cell("A1").Value = "Отклонение от цены компании по маркетплейсам";
            // Headers go in row 4 under a title in A1, and data starts at row 5. Log lines
            // therefore name sheet rows: rows[3] ('вчера') is row 8 and rows[4] (blank date) is
            // row 9.
            string[] headers = ["Маркетплейс", "Артикул", "Наименование", "Продавец", "", "Филиал", "_НаОбщ", "Время",
                "Ссылка", "Наименование Компании", "Цена Ресанта МРЦ", "Цена_МПЛ", "Цена по промокоду", "Отклонение_Цены_Рассочета"];
            // The kaspi row fills only eight columns and is expected to be absent from the result.
            // No log line is asserted for it.
            XLCellValue[][] rows =
            [
                ["Ozon", "12/3/4", "Пила", "ИП Сидоров Иван Петрович", "", "armavir", new DateTime(2024, 3, 5), "08:30", "https://ozon.ru/1", "Пила дисковая", "100", "90", "85", "10%"],
                ["Wildberries", "5/6", "Дрель", "Продавец 2", "", "ARMAVIR", "06.03.2024", "9:15:00", "https://wb.ru/2", "Дрель ударная", "200", "150", "", "25%"],
                ["kaspi", "7/8", "Шуруповёрт", "Продавец 3", "", "armavir", new DateTime(2024, 3, 5), "10:00"],
                ["Ozon", "9/9", "Лобзик", "Продавец 4", "", "armavir", "вчера", "10:00"],
                ["Ozon", "1/1", "Болгарка", "Продавец 5", "", "armavir", Blank.Value, "11:00"],
                ["Ozon", "2/2", "Рубанок", "Продавец 6", "", "sochi", new DateTime(2024, 3, 5), "12:00"],
            ];
            for (int c = 0; c < headers.Length; c++)
                sheet.Cell(4, c + 1).Value = headers[c];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 5, c + 1).Value = rows[r][c];
            // A second sheet holding only a summary cell must be reported as not a data sheet
            // rather than read.
            workbook.AddWorksheet("Прочее").Cell("A1").Value = "Сводка";
            workbook.SaveAs(fileName);
        }
        using ServiceProvider provider = ExampleHost.Build(folder.Path);
        IEvrenorMinRetailPriceControlReportReader reader = provider.GetRequiredService<IEvrenorMinRetailPriceControl>().CreateReportReader();
        List<string> log = new();
        // Each log message arrives as one string. Its leading spaces are part of the expected text
        // below: none for the workbook level, four for a sheet, eight for a row.
        reader.LogMessage += log.Add;

        // The filter drops the sochi row, yet the reader must still warn that the sheet holds an
        // unknown affiliate named sochi.
        IReadOnlyList<EvrenorMinRetailPriceControlRecord> records = reader.Read(fileName, x => x.Affiliate != "sochi");

        // The first seller must come back replaced by another name. The date cell (a DateTime) and
        // the time text '08:30' must combine into 8:30. The text date '06.03.2024' with '9:15:00'
        // gives 9:15 on the 6th, and upper-case ARMAVIR is kept. The row with a blank date gets
        // the file's date with its own 11:00, marked as fictive time.
        Assert.Equal(
            [("12/3/4", "Пила", "Свой Дом", new DateTime(2024, 3, 5, 8, 30, 0), false),
             ("5/6", "Дрель", "Продавец 2", new DateTime(2024, 3, 6, 9, 15, 0), false),
             ("1/1", "Болгарка", "Продавец 5", new DateTime(2024, 2, 19, 11, 0, 0), true)],
            records.Select(x => (x.OfferId, x.ProductName, x.Seller, x.DateTime, x.IsFictiveTime)));
        // The remaining columns of the first row are expected as the cell text, e.g. the price
        // stays the string "100".
        Assert.Equal(("Ozon", "https://ozon.ru/1", "Пила дисковая", "100", "90", "85", "10%"),
            (records[0].MarketPlace, records[0].Url, records[0].SellerProductName, records[0].MinRetailPrice,
                records[0].SellerPrice, records[0].SellerPromoPrice, records[0].Deviation));
        Assert.Contains("        Error: строка: 8: Невозможно разобрать дату вчера", log);
        Assert.Contains(log, x => x.StartsWith("        Warning: строка: 9: Не удалось разобрать время. Установлено фиктивное время"));
        Assert.Contains("    Warning: страница 19.02.2024.xlsx/Отчёт содержит неизвестные филиалы: sochi", log);
        Assert.Contains("Warning: страница Прочее не распознана как страница с данными", log);
    }

    [Fact]
    public void LocalDatabase_MergesLoadsListsAndClears()
    {
        using TestFolder folder = new();
        // The first host only writes; the second, separate host below must see the same data, so
        // the merges have to reach the files under the folder.
        using (ServiceProvider provider = ExampleHost.Build(folder.Path))
        {
            IEvrenorMinRetailPriceControl control = provider.GetRequiredService<IEvrenorMinRetailPriceControl>();
            control.MergeToLocalDatabase([Record("Ozon", "Продавец 1", 5, 8), Record("Ozon", "Продавец 2", 5, 12),
                Record("Wildberries", "Продавец 1", 5, 18), Record("Ozon", "Продавец 1", 6, 9)]);
            // the second merge replaces 12:00 of the 5th, keeps 8:00 and 18:00 outside its range, leaves the 6th alone
            control.MergeToLocalDatabase([Record("Ozon", "Продавец 3", 5, 11), Record("Ozon", "Продавец 3", 5, 13)]);
        }

        using (ServiceProvider provider = ExampleHost.Build(folder.Path))
        {
            IEvrenorMinRetailPriceControl control = provider.GetRequiredService<IEvrenorMinRetailPriceControl>();
            // Records come back ordered by time, not by merge: 8, 11, 13 and 18 on the 5th, then 9
            // on the 6th. The 12:00 record of seller 2 is gone.
            Assert.Equal([8, 11, 13, 18, 9], control.LoadFromLocalDatabase(new DateTime(2024, 3, 5), new DateTime(2024, 3, 6, 23, 59, 0))
                .Select(x => x.DateTime.Hour));
            List<EvrenorMinRetailPriceControlRecord> target = new();
            // This overload appends to a given list and applies a filter. 9:00 to 23:00 on the 5th
            // leaves 11, 13 and 18, and the filter on seller 3 keeps 11 and 13.
            control.LoadFromLocalDatabase(new DateTime(2024, 3, 5, 9, 0, 0), new DateTime(2024, 3, 5, 23, 0, 0), target, x => x.Seller == "Продавец 3");
            Assert.Equal([11, 13], target.Select(x => x.DateTime.Hour));
            Assert.Equal(["Ozon", "Wildberries"], control.GetAllMarketplaces().Order());
            // Seller 2 is still listed although its only record was replaced, so the seller
            // dictionary keeps names whose records are gone.
            Assert.Equal(["Продавец 1", "Продавец 2", "Продавец 3"], control.GetAllSellers().Order());
        }

        // The database is expected under the host's Shared folder.
        string databaseFolder = Path.Combine(folder.Path, "Shared", "DB", "EvrenorMrpControl");
        // Removing the seller dictionary must make a later load fail with an integrity error that
        // names that file.
        File.Delete(Path.Combine(databaseFolder, "Dictionary.Seller.dat"));
        using (ServiceProvider provider = ExampleHost.Build(folder.Path))
        {
            IEvrenorMinRetailPriceControl control = provider.GetRequiredService<IEvrenorMinRetailPriceControl>();
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => control.LoadFromLocalDatabase(DateTime.MinValue, DateTime.MaxValue));
            Assert.Contains("нарушена целостность БД, файл Dictionary.Seller.dat", error.Message);

            // Clearing must work on the broken database and leave no .csv files, which is where
            // the records are expected to be kept.
            control.ClearLocalDatabase();
            Assert.Empty(control.LoadFromLocalDatabase(DateTime.MinValue, DateTime.MaxValue));
            Assert.Empty(Directory.GetFiles(databaseFolder, "*.csv"));
        }
    }

    /// <summary>
    /// Every field is fixed except the marketplace, the seller, and the day and hour in March 2024;
    /// the time is never fictive.
    /// </summary>
    private static EvrenorMinRetailPriceControlRecord Record(string marketPlace, string seller, int day, int hour)
    {
        return new("report.xlsx", marketPlace, "Пила", "12/3/4", seller, "armavir", "https://ozon.ru/1", "Пила дисковая",
            "100", "90", "85", "10%", new DateTime(2024, 3, day, hour, 0, 0), false);
    }
}
