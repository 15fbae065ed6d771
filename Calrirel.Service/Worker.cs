/*
 * Runs the background loop. At startup it reports retired CALRIREL keys and parses the job and live
 * coding settings; when live coding is on, it starts a separate live loop with its own
 * specification store. Then, once at startup and on every poll tick, it evaluates new or changed
 * CSV files in the input directory and lets the job schedule run whatever jobs are due. File runs
 * and scheduled jobs share one lazily opened store, _store, on the polling loop, the live loop
 * uses _liveStore, and Dispose releases both.
 */
using Calrirel.Domain;
using Calrirel.Qims;
using Calrirel.Report;
using Calrirel.Specification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calrirel.Service;

public sealed class Worker : BackgroundService
{
    private static readonly string LocalAppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private readonly IOptions<ServiceConfiguration> _options;

    private readonly IConfiguration _configurationRoot;

    private readonly ILogger<Worker> _logger;

    /// <summary>
    /// Maps each full CSV path to the UTC last-write ticks recorded when that file was last handed
    /// to RunFile. Paths compare case-sensitively.
    /// </summary>
    private readonly Dictionary<string, long> _processed = new(StringComparer.Ordinal);

    private SqliteSpecificationStore? _store;

    private SqliteSpecificationStore? _liveStore;

    public Worker(IOptions<ServiceConfiguration> options, IConfiguration configurationRoot, ILogger<Worker> logger)
    {
        _options = options;
        _configurationRoot = configurationRoot;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var configuration = _options.Value;

        // Only the presence of these keys is checked; ServiceConfiguration has no property for any
        // of them.
        foreach (var (key, replacement) in ServiceConfiguration.ReplacedKeys.Where(entry => _configurationRoot.GetSection($"CALRIREL:{entry.Key}").Exists()))
            _logger.LogError("CALRIREL:{Key} wird nicht mehr unterstützt und ignoriert; stattdessen {Replacement} verwenden.", key, replacement);

        var qims = QimsSettings.Parse(_configurationRoot.GetSection("CALRIREL"), message => _logger.LogError("{Message}", message));

        if (string.IsNullOrWhiteSpace(configuration.QimsConnection))
            _logger.LogWarning("Die QIMS-Datenquelle ist nicht konfiguriert (CALRIREL:QimsConnection); es werden nur Dateien aus {InputDirectory} verarbeitet.", configuration.InputDirectory);

        var live = Task.CompletedTask;
        if (qims.Live.Mode != LiveMode.Off)
        {
            // The live loop runs on another thread through Task.Run, so it gets its own store
            // instead of sharing _store with the polling loop.
            _liveStore = SqliteSpecificationStore.OpenExtracted(LocalAppDataRoot);
            var liveRunner = Runner(configuration, _liveStore, configuration.SaveThgTrigger);
            live = Task.Run(() => RunLiveAsync(liveRunner, qims.Live, configuration.ExportPath, stoppingToken), stoppingToken);
        }

        // Without jobs no schedule exists, and RunDueJobs returns at once.
        var schedule = qims.Jobs.Count > 0 ? new JobSchedule(configuration.ExportPath, TimeProvider.System, _logger) : null;

        // RunOnStartup controls only the first file scan; due jobs are checked immediately in
        // either case.
        if (configuration.RunOnStartup)
            ProcessInputDirectory(configuration);
        RunDueJobs(configuration, qims, schedule);

        // A PollIntervalSeconds of 0 or less is raised to one second, because PeriodicTimer
        // rejects a zero or negative period.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, configuration.PollIntervalSeconds)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            ProcessInputDirectory(configuration);
            RunDueJobs(configuration, qims, schedule);
        }

        await live;
    }

    /// <summary>Jeder Auftrag einmal täglich zu seiner Uhrzeit.</summary>
    private void RunDueJobs(ServiceConfiguration configuration, QimsSettings qims, JobSchedule? schedule)
    {
        if (schedule is null)
            return;

        try
        {
            // The store is opened on first need. If opening throws, _store stays null and the next
            // tick tries again.
            _store ??= SqliteSpecificationStore.OpenExtracted(LocalAppDataRoot);
            var runner = Runner(configuration, _store, configuration.SaveThgTrigger);
            // JobSchedule decides which jobs are due; a fresh runner is built on each call.
            schedule.RunDue(qims.Jobs, job => runner.Run(job, configuration.ExportPath));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Die QIMS-Aufträge konnten nicht gestartet werden.");
        }
    }

    private async Task RunLiveAsync(QimsRunner runner, LiveCoding live, string exportPath, CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(live.Interval);
        string? reported = null;
        // The do-while runs the first tick immediately instead of waiting one interval.
        do
        {
            try
            {
                runner.LiveTick(live.Mode, exportPath);
                if (reported is not null)
                {
                    _logger.LogInformation("Live-Kodierung ({Mode}) läuft wieder.", live.Mode);
                    reported = null;
                }
            }
            catch (Exception exception)
            {
                // Gleicher Fehler: das Ereignisprotokoll bekommt ihn einmal je Ursache, nicht bei jedem Takt.
                if (exception.Message != reported)
                {
                    // For example, failures A, A, B followed by a success log A, then B, then one
                    // recovery message; only the message text is compared.
                    _logger.LogError(exception, "Live-Kodierung ({Mode}) ist fehlgeschlagen; gleiche Fehler werden bis zur Erholung nicht wiederholt.", live.Mode);
                    reported = exception.Message;
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private QimsRunner Runner(ServiceConfiguration configuration, SqliteSpecificationStore store, bool saveThgTrigger) =>
        new(QimsOperationSource.AdsConnections(configuration.QimsConnection), store, LocalAppDataRoot,
            configuration.PlzType, saveThgTrigger, TimeProvider.System, _logger);

    private void ProcessInputDirectory(ServiceConfiguration configuration)
    {
        // Each guard returns without touching _processed, so files are picked up once the
        // directory or export path becomes available.
        if (string.IsNullOrWhiteSpace(configuration.InputDirectory))
            return;
        if (!Directory.Exists(configuration.InputDirectory))
        {
            _logger.LogWarning("Das Eingabeverzeichnis {InputDirectory} existiert nicht.", configuration.InputDirectory);
            return;
        }
        if (string.IsNullOrWhiteSpace(configuration.ExportPath))
        {
            _logger.LogError("CALRIREL:ExportPath ist nicht gesetzt; Dateien in {InputDirectory} werden nicht verarbeitet.", configuration.InputDirectory);
            return;
        }

        // Only *.csv files directly in the input directory are read; subfolders are not searched.
        var files = Directory.EnumerateFiles(configuration.InputDirectory, "*.csv").ToList();
        PruneProcessed(files);
        foreach (var file in files)
        {
            var lastWriteUtcTicks = File.GetLastWriteTimeUtc(file).Ticks;
            // A file is skipped while its last write time equals the stored one, so writing to it
            // again triggers a new run.
            if (_processed.TryGetValue(file, out var ticks) && ticks == lastWriteUtcTicks)
                continue;

            // The time is recorded before the run, so a file that throws is not retried on every
            // tick, only after it is written again.
            _processed[file] = lastWriteUtcTicks;

            try
            {
                RunFile(configuration, file);
            }
            catch (Exception exception)
            {
                // Der Hintergrunddienst muss nach einem Fehler in einer CSV-Datei weiterlaufen.
                _logger.LogError(exception, "{File} konnte nicht verarbeitet werden.", file);
            }
        }
    }

    /// <summary>Vergisst Dateien, die nicht mehr im Eingabeverzeichnis liegen.</summary>
    private void PruneProcessed(IReadOnlyCollection<string> files)
    {
        // Dropping missing paths means a file that is removed and later restored with the same
        // timestamp is evaluated again. It also stops the dictionary growing with deleted files.
        foreach (var path in _processed.Keys.Where(path => !files.Contains(path)).ToList())
            _processed.Remove(path);
    }

    /// <summary>Wertet eine CSV-Datei aus, mit Months je Kalendermonat.</summary>
    private void RunFile(ServiceConfiguration configuration, string file)
    {
        // Results go to a folder named after the file: an input ops.csv with ExportPath X writes
        // to X\ops.
        var outputDirectory = Path.Combine(configuration.ExportPath, Path.GetFileNameWithoutExtension(file));

        if (!configuration.Months)
        {
            using var log = new ErrorFileLog(outputDirectory);
            var result = CreateRun(configuration, log).Run(file, outputDirectory, configuration.ExcelExport);
            _logger.LogInformation("{File}: {State}", file, result.Succeeded ? result.OutputDirectory : "nicht eingelesen");
        }
        else
        {
            // Je Monat eine eigene Fehlerdatei; sie werden erst nach dem vollständigen Lauf geschlossen.
            var logs = new List<ErrorFileLog>();
            try
            {
                // For each month directory it passes, MonthFanOut calls this factory, which opens
                // that month's error log and adds it to logs.
                var results = MonthFanOut.Run(
                    monthDirectory =>
                    {
                        var log = new ErrorFileLog(monthDirectory);
                        logs.Add(log);
                        return CreateRun(configuration, log);
                    },
                    new CsvOperationSource(file, configuration.PlzType),
                    outputDirectory,
                    configuration.ExcelExport);
                _logger.LogInformation("{File}: {Months} Monate mit Operationen ausgewertet", file, results.Count(result => result.Succeeded));
            }
            finally
            {
                // The logs are disposed in finally, so every month's error file is closed even
                // when the fan-out throws part way through.
                foreach (var log in logs)
                    log.Dispose();
            }
        }
    }

    private StatisticsRun CreateRun(ServiceConfiguration configuration, IDiagnosticLog log)
    {
        // Shares the lazily opened _store with RunDueJobs; both run on the polling loop.
        _store ??= SqliteSpecificationStore.OpenExtracted(LocalAppDataRoot);
        return new StatisticsRun(_store, log, LocalAppDataRoot, configuration.PlzType);
    }

    public override void Dispose()
    {
        // The stores are opened lazily, or only when live coding is on, so either may still be
        // null.
        _store?.Dispose();
        _liveStore?.Dispose();
        base.Dispose();
    }
}
