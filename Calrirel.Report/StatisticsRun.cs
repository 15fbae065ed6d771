/*
 * Evaluates operation records into a report. Each call loads an operation source, assigns items to
 * each case's operations, classifies each case, assigns federal states over the whole case list
 * and builds the report output. That output is written as text files and, when requested, into a
 * copy of an embedded Excel template. A failed load returns an unsuccessful result before any
 * directory is created or any file is written. MonthFanOut repeats this over one source twelve
 * times, keeping one month per run and writing each month to its own subdirectory.
 */
using System.Globalization;
using Calrirel.Domain;

namespace Calrirel.Report;

public static class MonthFanOut
{
    public static IReadOnlyList<StatisticsRunResult> Run(
        Func<string, StatisticsRun> runFactory, IOperationSource source,
        string baseOutputDirectory, bool excelExport)
    {
        var results = new List<StatisticsRunResult>(12);
        for (var month = 1; month <= 12; month++)
        {
            // The key is two digits, so March gives "03" and the directory "Monat_03". The filter
            // compares the fifth and sixth characters of OperationDateTime with it. Values shorter
            // than six characters fall into no month.
            var key = month.ToString("00", CultureInfo.InvariantCulture);
            var dir = Path.Combine(baseOutputDirectory, "Monat_" + key);
            // A fresh run is built per month directory. The loop continues when a month fails, and
            // that month's result carries Succeeded false. Results keep month order, so index 0 is
            // January.
            results.Add(runFactory(dir).Run(source, dir, excelExport, include: op =>
                op.OperationDateTime.Length >= 6 && op.OperationDateTime.Substring(4, 2) == key));
        }
        return results;
    }
}

public static class ReportTemplate
{
    public const string EmbeddedResourceName = "Calrirel.Report.Resources.Spezifikation.xlsx";

    /// <summary>Extracts the embedded workbook under
    /// &lt;localAppDataRoot&gt;\CALRIREL\Spezifikation\ and returns its path -- the writer needs a real
    /// file to open rather than a stream.</summary>
    public static string Extract(string localAppDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localAppDataRoot);
        return EmbeddedResourceExtraction.Extract(typeof(ReportTemplate).Assembly,
            EmbeddedResourceName, Path.Combine(localAppDataRoot, "CALRIREL"), "Spezifikation");
    }
}

/// <summary>
/// A failed load yields a null Output and an empty Cases array.
/// </summary>
public sealed record StatisticsRunResult(bool Succeeded, string OutputDirectory,
    ReportOutput? Output, IReadOnlyList<Case> Cases);

/// <summary>One complete statistics run: load → assign → classify → build →
/// write. A thin orchestrator only.</summary>
public sealed class StatisticsRun
{
    /// <summary>
    /// This is the file name the Excel writer saves to inside each output directory. The text
    /// writer uses .txt names, so the two do not collide.
    /// </summary>
    public const string ReportFileName = "ThgReportResult.xlsx";

    private readonly ISpecificationStore _store;
    private readonly IDiagnosticLog _log;
    private readonly string _localAppDataRoot;
    private readonly int _plzType;
    private readonly IProgressReporter? _progress;

    public StatisticsRun(ISpecificationStore store, IDiagnosticLog log,
        string localAppDataRoot, int plzType = 0, IProgressReporter? progress = null)
    {
        _store = store;
        _log = log;
        _localAppDataRoot = localAppDataRoot;
        _plzType = plzType;
        _progress = progress;
    }

    /// <summary>
    /// This is a convenience overload that reads a CSV file with the configured postcode type and
    /// passes no include filter.
    /// </summary>
    public StatisticsRunResult Run(string inputPath, string outputDirectory,
        bool excelExport, CancellationToken cancellationToken = default)
        => Run(new CsvOperationSource(inputPath, _plzType), outputDirectory, excelExport,
            cancellationToken);

    /// <summary>Evaluates one operation source into <paramref name="outputDirectory"/>.</summary>
    public StatisticsRunResult Run(IOperationSource source, string outputDirectory,
        bool excelExport, CancellationToken cancellationToken = default,
        Func<Operation, bool>? include = null)
    {
        // The include predicate is handed to the source. MonthFanOut uses it to keep a single
        // month.
        var loaded = source.Load(_log, include);
        if (!loaded.Succeeded)
        {
            return new StatisticsRunResult(Succeeded: false, OutputDirectory: outputDirectory,
                Output: null, Cases: Array.Empty<Case>());
        }

        // The header fields are rejoined with ';' so they can extend the semicolon-separated
        // ThgListe header line.
        var output = Evaluate(loaded.Cases, string.Join(";", loaded.HeaderFields),
            _store, _log, _progress, cancellationToken);
        // The directory is only created after evaluation. A cancellation inside Evaluate throws
        // before anything is written.
        Directory.CreateDirectory(outputDirectory);
        TextReportWriter.Write(output, outputDirectory);
        if (excelExport)
        {
            var template = ReportTemplate.Extract(_localAppDataRoot);
            XlsxReportWriter.Write(template, output, Path.Combine(outputDirectory, ReportFileName));
        }
        // Reporting 1 of 1 marks the run as finished.
        _progress?.Report($"Fertig: {outputDirectory}", 1, 1);
        return new StatisticsRunResult(Succeeded: true, OutputDirectory: outputDirectory,
            Output: output, Cases: loaded.Cases);
    }

    /// <summary>assign → classify → bundesland → build, over an already-loaded case list.
    /// No file handling, no writer.</summary>
    public static ReportOutput Evaluate(IReadOnlyList<Case> cases, string header,
        ISpecificationStore store, IDiagnosticLog log,
        IProgressReporter? progress = null, CancellationToken cancellationToken = default)
    {
        // The indexes are built once per evaluation and reused for every operation.
        var indexes = ItemAssignment.BuildIndexes(store);
        var done = 0L;
        foreach (var c in cases)
        {
            // Cancellation is checked before each case, so it takes effect between cases.
            cancellationToken.ThrowIfCancellationRequested();
            // The counter is pre-incremented, so three cases report 1, 2 and 3 of 3.
            progress?.Report("Auswertung", ++done, cases.Count);
            // Every operation of a case is assigned before that case is classified.
            foreach (var o in c.Operations) ItemAssignment.AssignAll(o, indexes);
            OpClassifier.Classify(c, log);
        }
        // This runs once over the complete list, after the per-case loop.
        BundeslandAssigner.Assign(cases, store, log);
        return ReportBuilder.Build(cases, header, store, log, progress);
    }
}
