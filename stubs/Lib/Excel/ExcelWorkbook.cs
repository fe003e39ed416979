// Stand-in for the maker's Lib.Excel: only the members that this product calls, handing on to ClosedXML.
using ClosedXML.Excel;

namespace Lib.Excel;

public interface IExcelSheet
{
    string Name { get; }

    /// <summary>Number of the last used row.</summary>
    int RowCount { get; }

    /// <summary>Row by its number, from 1.</summary>
    IExcelRow GetRow(int number);
}

public interface IExcelRow
{
    /// <summary>Value of the cell by its column number, from 1; default(T) for an empty cell.</summary>
    T GetCellValue<T>(int column);

    /// <summary>Value of the cell by its column letters; default(T) for an empty cell.</summary>
    T GetCellValue<T>(string column);
}

public class ExcelWorkbook : IDisposable
{
    private readonly XLWorkbook _workbook;

    public ExcelWorkbook(string fileName)
    {
        _workbook = new XLWorkbook(fileName);
    }

    public int SheetCount => _workbook.Worksheets.Count;

    /// <summary>Sheet by its index, from 0.</summary>
    public IExcelSheet GetSheet(int index) => new ExcelSheet(_workbook.Worksheet(index + 1));

    public void Dispose() => _workbook.Dispose();

    private class ExcelSheet(IXLWorksheet sheet) : IExcelSheet
    {
        public string Name => sheet.Name;

        public int RowCount => sheet.LastRowUsed()?.RowNumber() ?? 0;

        public IExcelRow GetRow(int number) => new ExcelRow(sheet.Row(number));
    }

    private class ExcelRow(IXLRow row) : IExcelRow
    {
        public T GetCellValue<T>(int column) => GetValue<T>(row.Cell(column));

        public T GetCellValue<T>(string column) => GetValue<T>(row.Cell(column));

        private static T GetValue<T>(IXLCell cell)
        {
            if (cell.Value.IsBlank)
                return default!;
            if (typeof(T) == typeof(string))
                return (T)(object)cell.GetFormattedString();
            if (typeof(T) == typeof(DateTime))
            {
                return (T)(object)(cell.Value.IsNumber
                    ? DateTime.FromOADate(cell.Value.GetNumber())
                    : cell.Value.GetDateTime());
            }
            throw new NotSupportedException($"Тип {typeof(T).Name} не поддерживается");
        }
    }
}
