/*
 * Starts the host with the CALRIREL configuration section and the Worker, and registers it as a
 * Windows service only on Windows. QimsRunner does the database work for the worker. A scheduled
 * report is split into parts; each part is loaded, evaluated and exported into its own folder with
 * its own Fehler.txt, and optionally written back. A live tick loads today's or queued cases,
 * writes a THG list into the Live folder and writes the cases back. Each database step opens its
 * own connection from the given factory.
 */
using System.Data.Common;
using System.Globalization;

using Calrirel.Domain;
using Calrirel.Qims;
using Calrirel.Report;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calrirel.Service;

internal static class Program
{
    public const string ServiceName = "CALRIREL-Leistungsstatistik Dienst";

    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.Configure<ServiceConfiguration>(builder.Configuration.GetSection("CALRIREL"));
        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
        }

        builder.Services.AddHostedService<Worker>();
        builder.Build().Run();
    }
}

/// <summary>
/// Wertet einen QIMS-Bericht auf einer Server-Datenbankverbindung aus.
/// </summary>
public sealed class QimsRunner
{
    private readonly Func<DbConnection> _connect;
    private readonly ISpecificationStore _store;
    private readonly string _localAppDataRoot;
    private readonly int _plzType;
    private readonly bool _saveThgTrigger;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;

    public QimsRunner(
        Func<DbConnection> connect,
        ISpecificationStore store,
        string localAppDataRoot,
        int plzType,
        bool saveThgTrigger,
        TimeProvider clock,
        ILogger logger)
    {
        _connect = connect;
        _store = store;
        _localAppDataRoot = localAppDataRoot;
        _plzType = plzType;
        _saveThgTrigger = saveThgTrigger;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Jeder Teil eines Berichts (Monat oder Betreiber) läuft in seinem eigenen Ordner.
    /// </summary>
    public void Run(QimsJob job, string exportPath)
    {
        // The date is taken once, so every part of one report queries against the same day even if
        // the run crosses midnight.
        var date = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        foreach (var (part, filter) in Splits(job))
        {
            var outputPath = Path.Combine(exportPath, job.Name, part);
            // Each part has its own try, so a failing part is logged and the remaining parts still
            // run; the using disposes the part's log file in either case.
            try
            {
                using var log = new ErrorFileLog(outputPath);
                var source = new QimsOperationSource(_connect, job.Period.Query(date, filter), _plzType, _clock);
                StatisticsRunResult result = new StatisticsRun(_store, log, _localAppDataRoot, _plzType)
                    .Run(source, outputPath, job.ExcelExport);

                // Write-back only follows a successful evaluation, and only when the report asks
                // for it.
                if (result.Succeeded && job.WriteBack)
                {
                    WriteBack(result.Cases, log);
                }

                _logger.LogInformation(
                    "QIMS-Auftrag {Job}: {State}",
                    job.Name,
                    result.Succeeded ? outputPath : "nichts ausgewertet, siehe " + Path.Combine(outputPath, "Fehler.txt"));
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "QIMS-Auftrag {Job} ist nach {Output} fehlgeschlagen.", job.Name, outputPath);
            }
        }
    }

    /// <summary>
    /// Ein Live-Durchlauf: entweder die heutigen Fälle oder die in der Auftragsschlange
    /// vorgemerkten; das Ergebnis landet als THG-Liste im Ordner <c>Live</c> und in der Datenbank.
    /// </summary>
    public void LiveTick(LiveMode mode, string exportPath)
    {
        QimsQuery query;
        if (mode == LiveMode.Jobs)
        {
            IReadOnlyList<string> keys;
            // Queued keys are taken on a short-lived connection that is closed before the cases
            // are loaded.
            using (var connection = _connect())
            {
                connection.Open();
                keys = QimsJobQueue.Take(connection);
            }

            // With an empty queue the tick ends before the Live folder or its Fehler.txt is
            // touched.
            if (keys.Count == 0)
            {
                return;
            }

            query = new QimsQuery.OperationKeys(keys);
        }
        else
        {
            // Any mode other than Jobs evaluates today's cases.
            query = new QimsQuery.Today();
        }

        var outputPath = Path.Combine(exportPath, QimsSettings.LiveDirectory);
        // Each live tick recreates Live/Fehler.txt, so the file only holds the latest tick's
        // messages.
        using var log = new ErrorFileLog(outputPath);
        OperationLoadResult loaded = new QimsOperationSource(_connect, query, _plzType, _clock).Load(log);
        if (!loaded.Succeeded)
        {
            return;
        }

        ReportOutput evaluated = StatisticsRun.Evaluate(loaded.Cases, string.Join(";", loaded.HeaderFields), _store, log);
        TextReportWriter.WriteThgListe(evaluated, outputPath);
        WriteBack(loaded.Cases, log);
    }

    private void WriteBack(IReadOnlyList<Case> cases, IDiagnosticLog log)
    {
        try
        {
            using var connection = _connect();
            connection.Open();
            QimsWriteBack.Write(connection, cases, _saveThgTrigger, _clock, log);
        }
        catch (Exception exception)
        {
            // Write-back errors go to the run's Fehler.txt rather than the service log, with the
            // full exception text first.
            log.Error(exception.ToString());
            log.Error("Fehler beim Schreiben der Daten ins THGQIMS");
        }
    }

    private static IEnumerable<(string Part, QimsFilter? Filter)> Splits(QimsJob job)
    {
        // Months takes precedence over operators and gives twelve parts, Monat_01 to Monat_12,
        // each filtered to its month.
        if (job.Months)
        {
            return Enumerable.Range(1, 12).Select(month =>
                ($"Monat_{month.ToString("00", CultureInfo.InvariantCulture)}", (QimsFilter?)new QimsFilter.Month(month)));
        }

        if (job.Operators.Count == 0)
        {
            // Without a split there is one part with an empty name and no filter, so the output
            // lands in the report's own folder.
            return [("", null)];
        }

        // Otherwise there is one folder per operator id, formatted with invariant culture, so id
        // 42 gives folder 42.
        return job.Operators.Select(id =>
            (id.ToString(CultureInfo.InvariantCulture), (QimsFilter?)new QimsFilter.Operator(id)));
    }
}
