/*
 * Immutable records carry report data: spreadsheet cells and rows addressed by sheet, per-case
 * list rows, the assembled output bundling these with text lines, and run options with their parse
 * result.
 */
using System.Collections.Generic;

namespace Calrirel.Domain;

public sealed record CellValue(int Sheet, string Cell, string Value, bool KeepZero = false);

public sealed record ResultListRow(int Sheet, int Row, IReadOnlyList<string> Columns, bool KeepZero = false);

public sealed record ThgListRow(
    string Main,
    string Second,
    string Third,
    string Gefaesse,
    string Thorax,
    string ImportString,
    bool Hlm);

public sealed record ReportOutput(
    string Header,
    IReadOnlyList<CellValue> SummaryCells,
    IReadOnlyList<ResultListRow> ResultRows,
    IReadOnlyList<string> SummaryLines,
    IReadOnlyList<string> ListingLines,
    IReadOnlyList<ThgListRow> ThgListRows);

public sealed record RunArguments
{
    public string InputPath { get; init; } = "";
    public string OutputPath { get; init; } = "";
    /// <summary>
    /// Display and export default to on, so options built without setting them enable both.
    /// </summary>
    public bool ShowUi { get; init; } = true;
    public bool ExcelExport { get; init; } = true;
    public int PlzType { get; init; }
}

public sealed record RunArgumentParseResult(RunArguments Arguments, string? Error)
{
    /// <summary>
    /// Any non-null Error, even an empty string, makes this false.
    /// </summary>
    public bool Succeeded => Error is null;
}
