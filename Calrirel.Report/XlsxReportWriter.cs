/*
 * Opens the template, writes the summary cells by sheet name and cell reference, then fills each
 * result row from column 1, and saves the workbook under the target path.
 */
using System.Globalization;
using ClosedXML.Excel;
using Calrirel.Domain;

namespace Calrirel.Report;

public static class XlsxReportWriter
{
    public static void Write(string templatePath, ReportOutput output, string targetPath)
    {
        using var wb = new XLWorkbook(templatePath);
        foreach (var cell in output.SummaryCells)
            wb.Worksheet(cell.Sheet).Cell(cell.Cell).Value = ToCellValue(cell.Value, cell.KeepZero);
        foreach (var row in output.ResultRows)
        {
            var ws = wb.Worksheet(row.Sheet);
            for (var i = 0; i < row.Columns.Count; i++)
                ws.Cell(row.Row, i + 1).Value = ToCellValue(row.Columns[i], row.KeepZero);
        }
        wb.SaveAs(targetPath);
    }

    /// <summary>Integers become numeric cells; a zero stays blank unless
    /// <paramref name="keepZero"/> is set.</summary>
    private static XLCellValue ToCellValue(string value, bool keepZero)
        => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? (n != 0 || keepZero ? n : Blank.Value)
            : value;  // text labels stay text, zero or not.
}
