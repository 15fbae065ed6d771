/*
 * Runs the whole statistics pipeline on sample.csv and checks the classified items, the text
 * reports, the list and chosen workbook cells. Further tests cover the classifier on hand-built
 * operations, the twelve-month fan-out, Evaluate without file output, and a missing CSV path.
 */
using Calrirel.Domain;
using Calrirel.Report;
using ClosedXML.Excel;

namespace Calrirel.Tests;

public class StatisticsRunTests
{
    [Fact]
    public void CsvRunWritesAllReportsWithTheSpecifiedCounts()
    {
        using var dir = new TempDir();
        using var store = Spec.Open(dir);
        var log = new ListLog();
        var output = dir.Combine("out");

        var result = new StatisticsRun(store, log, dir.Path).Run(Spec.Sample, output, excelExport: true);

        Assert.True(result.Succeeded);
        Assert.Equal(["1001", "1002", "1003", "1004"], result.Cases.Select(c => c.CaseNumber));
        Assert.Contains(log.Messages, m => m.StartsWith("Zeile 6 hat 7 statt 136 Spalten"));
        // 99999 without a leading "+" is not placed, unlike "+99999" in SpecificationTests.
        Assert.Contains(log.Messages, m => m.StartsWith("Keine Zuordnung zu einem Bundesland für PLZ: 99999"));

        // ToDictionary throws on a duplicate key, so this also requires exactly one operation per
        // case number.
        var ops = result.Cases.SelectMany(c => c.Operations).ToDictionary(o => o.CaseNumber);
        Assert.Equal(("57.1", true), (ops["1001"].ItemMain, ops["1001"].IsHlm));
        Assert.Equal(("102.2", "5.1"), (ops["1002"].ItemMain, ops["1002"].ItemThorax));
        Assert.Equal("98cb.1", ops["1003"].ItemMain);
        Assert.Equal(("102.1", "69.1"), (ops["1004"].ItemMain, ops["1004"].ItemGefaesse));

        var summary = File.ReadAllLines(Path.Combine(output, "ThgReportResult.txt"));
        Assert.Contains("Item: 57.1 Anzahl: 1", summary);
        Assert.Contains("Item: 5.1 verstorben Anzahl: 1", summary);
        Assert.Contains("Bayern Anzahl: 1", summary);
        Assert.Contains(File.ReadAllLines(Path.Combine(output, "ThgReportResultListe.txt")), l => l.StartsWith("Item: 57.1 HIM links mit HLM"));
        var liste = File.ReadAllLines(Path.Combine(output, "ThgListe.txt"));
        // Five lines: the header plus one line for each of the four operations.
        Assert.Equal(5, liste.Length);
        Assert.StartsWith("THG_KODE1;THG_KODE2;THG_KODE3;THG_KODEGEFAESS;THG_KODETHORAX;IK;Fallnummer", liste[0]);

        using var workbook = new XLWorkbook(Path.Combine(output, StatisticsRun.ReportFileName));
        // ClosedXML numbers worksheets from 1.
        Assert.Equal(1, workbook.Worksheet(12).Cell("D5").GetValue<int>());
        Assert.Equal(1, workbook.Worksheet(14).Cell("E6").GetValue<int>());
        Assert.Equal(1, workbook.Worksheet(5).Cell("D13").GetValue<int>());
    }

    [Fact]
    public void ClassifierReachesPacerAndMinimallyInvasiveAorticItems()
    {
        var pacer = new Operation { Age = 60, OpsCodes = "5-546.3;5-896.1b" };
        var lung = new Operation { Age = 60, OpsCodes = "5-546.3" };
        var aortic = new Operation { Age = 60 };
        // Hits are set directly, so no specification store is needed. The hits 27.1 and 105
        // together lead to 27.2.
        aortic.HerzHits["27.1"] = 1;
        aortic.HerzHits["105"] = 1;

        OpClassifier.Classify(new Case { Operations = [pacer, lung, aortic] }, new ListLog());

        // pacer and lung differ only by 5-896.1b. That code turns ZE.017 into ZE.019 and sets
        // ItemMain to 102.2.
        Assert.Equal(("102.2", "ZE.019"), (pacer.ItemMain, pacer.ItemFourth));
        Assert.Equal("ZE.017", lung.ItemFourth);
        Assert.Equal("27.2", aortic.ItemMain);
    }

    [Fact]
    public void MonthFanOutWritesOneFolderPerMonthWithOperations()
    {
        using var dir = new TempDir();
        using var store = Spec.Open(dir);
        var log = new ListLog();

        // Every month's run shares one store and one log; the factory ignores its argument.
        var results = MonthFanOut.Run(d => new StatisticsRun(store, log, dir.Path),
            new CsvOperationSource(Spec.Sample, 0), dir.Path, excelExport: false);

        // One result per month, January to December. Only March to May hold operations.
        Assert.Equal([false, false, true, true, true, false, false, false, false, false, false, false],
            results.Select(r => r.Succeeded));
        // Index 2 is March.
        Assert.Equal(2, results[2].Cases.Count);
        Assert.True(File.Exists(dir.Combine("Monat_03", "ThgListe.txt")));
        Assert.False(Directory.Exists(dir.Combine("Monat_01")));
        Assert.Contains(log.Messages, m => m.StartsWith("Keine Operationen im ausgewählten Zeitraum"));
    }

    [Fact]
    public void EvaluateTurnsRowsIntoReportOutput()
    {
        using var dir = new TempDir();
        using var store = Spec.Open(dir);
        var log = new ListLog();
        var loaded = new CsvOperationSource(Spec.Sample, 0).Load(log);

        // Evaluate returns the report data without writing files, and passes the header through
        // unchanged.
        var output = StatisticsRun.Evaluate(loaded.Cases, "H", store, log);

        Assert.Equal("H", output.Header);
        Assert.Equal(4, output.ThgListRows.Count);
        Assert.Contains(output.SummaryCells, c => c is { Sheet: 26, Cell: "D5", Value: "1" });
        // Item 57.1 appears in the result row zero-padded as 00057.1.
        Assert.Contains(output.ResultRows, r => r.Sheet == 17 && r.Columns.Contains("00057.1"));
    }
}

public class CsvSourceTests
{
    [Fact]
    public void MissingFileFailsTheLoad()
    {
        var log = new ListLog();
        // A missing file fails the load through the log and does not throw.
        Assert.False(new CsvOperationSource("/kein/pfad.csv", 0).Load(log).Succeeded);
        Assert.StartsWith("Eingabedatei nicht gefunden", log.Messages[0]);
    }
}
