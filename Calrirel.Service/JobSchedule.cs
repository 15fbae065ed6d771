/*
 * Decides which configured reports are due and records, per report name, the date each last ran in
 * a JSON file in the export folder. The file is read once in the constructor and rewritten after
 * each report that runs, so a restart later the same day does not repeat finished reports.
 */
using System.Text.Json;

using Calrirel.Domain;
using Calrirel.Qims;

using Microsoft.Extensions.Logging;

namespace Calrirel.Service;

/// <summary>
/// Merkt sich, welcher QIMS-Bericht heute schon gelaufen ist, und hält den Zustand über einen
/// Neustart des Dienstes hinweg fest.
/// </summary>
public sealed class JobSchedule
{
    public const string FileName = "Dienst-Zeitplan.json";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    /// <summary>
    /// Maps report name to last run date, matched case-insensitively both for loaded and for new
    /// entries.
    /// </summary>
    private readonly Dictionary<string, DateOnly> _lastRun;

    public JobSchedule(string exportPath, TimeProvider clock, ILogger logger)
    {
        _path = Path.Combine(exportPath, FileName);
        _clock = clock;
        _logger = logger;
        _lastRun = Load();
    }

    /// <summary>
    /// Lässt jeden Bericht laufen, dessen Tageszeit erreicht ist, und nur dann einmal am Tag.
    /// Ein fehlgeschlagener Bericht wird protokolliert und gilt für heute trotzdem als gelaufen.
    /// </summary>
    public void RunDue(IEnumerable<QimsJob> jobs, Action<QimsJob> run)
    {
        foreach (var job in jobs)
        {
            // The clock is read again for each job, so a long earlier report can make a later one
            // due in the same pass. Example: with RunAt 06:00 a job is skipped at 05:59 and runs
            // at 06:00; once today is stored, it is skipped until the date changes.
            var now = _clock.GetLocalNow().DateTime;
            var today = DateOnly.FromDateTime(now);
            if (TimeOnly.FromDateTime(now) < job.RunAt || _lastRun.GetValueOrDefault(job.Name) == today)
            {
                continue;
            }

            try
            {
                run(job);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "QIMS-Auftrag {Job} ist fehlgeschlagen.", job.Name);
            }

            // This is recorded even after a failure, so a failing report is retried no earlier
            // than the next day. Saving after each job keeps the finished entries if a later job
            // stops the process.
            _lastRun[job.Name] = today;
            Save();
        }
    }

    /// <summary>
    /// Ist die Datei nicht lesbar, laufen im schlimmsten Fall heute alle Aufträge erneut.
    /// Wer die Ausgabe nicht doppelt will, schaut ins Log.
    /// </summary>
    private Dictionary<string, DateOnly> Load()
    {
        var empty = new Dictionary<string, DateOnly>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_path))
        {
            return empty;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, DateOnly>>(File.ReadAllText(_path));
            // A JSON null falls back to an empty schedule; otherwise the entries are copied into a
            // case-insensitive dictionary.
            return stored is null ? empty : new(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "{Path} ist nicht lesbar; fällige QIMS-Aufträge laufen heute erneut.", _path);
            return empty;
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temporary file and moving it over the target keeps the previous schedule
            // intact if writing stops halfway.
            var temporary = $"{_path}.tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_lastRun, Indented));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the in-memory dates still block reruns until the
            // service restarts.
            _logger.LogError(exception, "{Path} konnte nicht geschrieben werden.", _path);
        }
    }
}
