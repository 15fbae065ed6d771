/*
 * Writes three UTF-8 text files without a byte order mark into the export directory: the summary
 * lines, the listing lines, and ThgListe.txt. ThgListe.txt begins with fixed code columns followed
 * by the input header, then one semicolon-separated line per list row. Each write replaces an
 * existing file of the same name.
 */
using System.Text;
using Calrirel.Domain;

namespace Calrirel.Report;

public static class TextReportWriter
{
    private const string ThgListeHeader =
        "THG_KODE1;THG_KODE2;THG_KODE3;THG_KODEGEFAESS;THG_KODETHORAX;";

    public static void Write(ReportOutput output, string exportDirectory)
    {
        Directory.CreateDirectory(exportDirectory);
        WriteLines(Path.Combine(exportDirectory, "ThgReportResult.txt"), output.SummaryLines);
        WriteLines(Path.Combine(exportDirectory, "ThgReportResultListe.txt"), output.ListingLines);
        WriteThgListe(output, exportDirectory);
    }

    /// <summary>ThgListe.txt -- header line followed by one line per list row.</summary>
    public static void WriteThgListe(ReportOutput output, string exportDirectory)
    {
        Directory.CreateDirectory(exportDirectory);
        // The fixed header ends with ';', so the input header fields follow as further columns.
        var lines = new List<string> { ThgListeHeader + output.Header };
        lines.AddRange(output.ThgListRows.Select(ThgListeLine));
        WriteLines(Path.Combine(exportDirectory, "ThgListe.txt"), lines);
    }

    /// <summary>
    /// Each row yields seven fields, with Hlm written as J or N.
    /// </summary>
    private static string ThgListeLine(ThgListRow row) => row.Main + ";" + row.Second + ";"
        + row.Third + ";" + row.Gefaesse + ";" + row.Thorax + ";"
        + row.ImportString + ";" + (row.Hlm ? "J" : "N");

    private static void WriteLines(string path, IReadOnlyList<string> lines)
    {
        var sb = new StringBuilder();
        // Every line, including the last, ends with a newline. An empty list gives an empty file.
        foreach (var line in lines)
            sb.Append(line).Append(Environment.NewLine);
        File.WriteAllText(path, sb.ToString(), Utf8NoBom);
    }

    /// <summary>UTF-8 without BOM.</summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
