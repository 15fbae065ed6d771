/*
 * Turns the CALRIREL configuration section into the list of daily QIMS jobs and the live coding
 * setting, checking every key. Parse first collects the settings that jobs and live coding both
 * need, then hands each QimsJobs child to ParseJob, which uses ParsePeriod and the Value, Bool and
 * Date readers. Each problem is appended to a reasons list instead of stopping at the first one. A
 * job with any reason is dropped and reported through the error callback with all its reasons
 * joined, while ParseLive falls back to Off.
 */
using System.Globalization;

using Microsoft.Extensions.Configuration;

namespace Calrirel.Service;

/// <summary>Die Hintergrundaufträge unter CALRIREL:QimsJobs und CALRIREL:LiveCoding.</summary>
/// <remarks>
/// Eine ungültige Angabe gibt den <em>Auftrag</em> auf – eine andere Angabe taugt als Ersatz nicht.
/// Die Dateiläufe bleiben unberührt.
/// </remarks>
public sealed record QimsSettings(IReadOnlyList<QimsJob> Jobs, LiveCoding Live)
{
    /// <summary>Der Unterordner des Live-Kodierung-Ziels – ein Auftragsname wäre derselbe Ordner; das ist der Grund, warum "Live" kein Auftragsname ist.</summary>
    public const string LiveDirectory = "Live";

    /// <summary>Alles, was unter einem Auftrag angegeben sein kann.</summary>
    private static readonly string[] JobKeys =
    [
        "Name", "Period", "Year", "From", "To", "Days", "RunAt", "ExcelExport", "Months", "Operators", "WriteBack",
    ];

    private static readonly string[] LiveKeys = ["Mode", "IntervalSeconds"];

    private static readonly string[] DateFormats = ["yyyy-MM-dd", "dd.MM.yyyy"];

    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "HH:mm:ss"];

    /// <summary>Groß-/Kleinschreibung wird akzeptiert; welche Angaben ein Period braucht, entscheidet dieser Schlüssel.</summary>
    private static readonly Dictionary<string, string[]> PeriodKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Range"] = ["From", "To"],
        ["Year"] = ["Year"],
        ["WholeYear"] = ["Year"],
        ["LastDays"] = ["Days"],
        ["YearToLastMonth"] = ["Year"],
    };

    /// <param name="calrirel">Die Sektion "CALRIREL".</param>
    /// <param name="error">Wird mit der Meldung aufgerufen; der Aufrufer protokolliert sie (im Dienst im Ereignisprotokoll ab Error).</param>
    public static QimsSettings Parse(IConfiguration calrirel, Action<string> error)
    {
        // Each job's reasons start as a copy of this list, so a missing connection or export path
        // rejects every job. ParseLive also gets it and uses it to reject any mode other than Off.
        var missingSettings = new List<string>();
        if (string.IsNullOrWhiteSpace(calrirel["QimsConnection"]))
            missingSettings.Add("CALRIREL:QimsConnection ist nicht gesetzt");
        if (string.IsNullOrWhiteSpace(calrirel["ExportPath"]))
            missingSettings.Add("CALRIREL:ExportPath ist nicht gesetzt");

        var jobs = new List<QimsJob>();
        // Names compare case-insensitively, so "Daily" and "daily" collide: the first valid job
        // keeps the name and later ones are rejected. A rejected job never adds its name, so it
        // blocks no later job.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in calrirel.GetSection("QimsJobs").GetChildren())
        {
            var reasons = new List<string>(missingSettings);
            var job = ParseJob(section, reasons);
            if (job is not null && !names.Add(job.Name))
                reasons.Add($"Name „{job.Name}“ ist mehrfach vergeben");
            if (reasons.Count > 0)
                error($"QIMS-Auftrag CALRIREL:QimsJobs:{section.Key}{Label(section)} wird nicht ausgeführt: {string.Join("; ", reasons)}.");
            else
                jobs.Add(job!);
        }

        return new(jobs, ParseLive(calrirel.GetSection("LiveCoding"), missingSettings, error));
    }

    private static QimsJob? ParseJob(IConfigurationSection section, List<string> reasons)
    {
        // Any key outside JobKeys rejects the job; keys are compared case-insensitively.
        UnknownKeys(section, JobKeys, reasons);

        var name = Value(section, "Name");
        if (name is null)
            reasons.Add("Name fehlt");
        else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || name.Trim('.').Length == 0)
            reasons.Add($"Name „{name}“ ist kein gültiger Ordnername");
        else if (string.Equals(name, LiveDirectory, StringComparison.OrdinalIgnoreCase))
            reasons.Add($"Name „{LiveDirectory}“ ist für die Live-Kodierung reserviert");

        var period = ParsePeriod(section, reasons);

        TimeOnly runAt = default;
        var time = Value(section, "RunAt");
        if (time is null)
            reasons.Add("RunAt fehlt (Uhrzeit, z. B. 02:00)");
        else if (!TimeOnly.TryParseExact(time, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out runAt))
            reasons.Add($"RunAt „{time}“ ist keine Uhrzeit (z. B. 02:00)");

        // An absent or blank flag takes its fallback. An unreadable flag adds a reason, so its
        // fallback is never used by a job that runs.
        var excelExport = Bool(section, "ExcelExport", fallback: true, reasons);
        var months = Bool(section, "Months", fallback: false, reasons);
        var writeBack = Bool(section, "WriteBack", fallback: false, reasons);

        var operators = new List<int>();
        foreach (var child in section.GetSection("Operators").GetChildren())
        {
            // NumberStyles.None allows only digits, so "-5", "+5" and " 5" are rejected. The raw
            // child value is used here, without the trimming that Value applies.
            if (int.TryParse(child.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                operators.Add(number);
            else
                reasons.Add($"Operators enthält „{child.Value}“, erlaubt sind Operateur-Nummern");
        }

        if (months && operators.Count > 0)
            reasons.Add("Months und Operators schließen einander aus");
        if (period is JobPeriod.LastDays && (months || operators.Count > 0))
            reasons.Add("Period LastDays lässt sich nicht nach Months oder Operators aufteilen");

        // Returns null whenever reasons is non-empty, including the reasons copied in from Parse.
        // Name and period are therefore dereferenced only when every check passed, and a period
        // built from default values after a failed read never leaves this method.
        return reasons.Count > 0 ? null : new(name!, period!, runAt, excelExport, months, operators, writeBack);
    }

    private static JobPeriod? ParsePeriod(IConfigurationSection section, List<string> reasons)
    {
        var type = Value(section, "Period");
        // Period is looked up case-insensitively. Without a known period, no other period key can
        // be judged, so the method stops here.
        if (type is null || !PeriodKeys.TryGetValue(type, out var allowed))
        {
            reasons.Add((type is null ? "Period fehlt" : $"Period „{type}“ ist unbekannt")
                + $" (erlaubt: {string.Join(", ", PeriodKeys.Keys)})");
            return null;
        }

        // Keys belonging to other periods are errors; for example, Period Year together with a
        // Days entry adds "Days gilt nicht für Period Year".
        foreach (var key in new[] { "Year", "From", "To", "Days" }.Except(allowed).Where(key => Value(section, key) is not null))
            reasons.Add($"{key} gilt nicht für Period {type}");

        // Upper-casing makes the labels match however the period was spelled, and the lookup above
        // guarantees that type is one of the five PeriodKeys names.
        switch (type.ToUpperInvariant())
        {
            case "RANGE":
                var from = Date(section, "From", reasons);
                var to = Date(section, "To", reasons);
                if (from > to)
                    reasons.Add("From liegt nach To");
                return new JobPeriod.Range(from, to);

            case "LASTDAYS":
                var days = Value(section, "Days");
                // A missing, non-numeric or zero value adds a reason; count then stays 0 and the
                // job is dropped.
                if (!int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 1)
                    reasons.Add(days is null ? "Days fehlt" : $"Days „{days}“ ist keine positive Zahl");
                return new JobPeriod.LastDays(count);

            // The three year-based periods share this branch. Year is optional and stays null when
            // absent; a value outside 1900 to 9999, or one with a sign, is rejected.
            default:
                int? year = null;
                var yearText = Value(section, "Year");
                if (yearText is not null)
                    if (int.TryParse(yearText, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1900 and <= 9999)
                        year = value;
                    else
                        reasons.Add($"Year „{yearText}“ ist keine Jahreszahl");

                return type.ToUpperInvariant() switch
                {
                    "YEAR" => new JobPeriod.Year(year),
                    "WHOLEYEAR" => new JobPeriod.WholeYear(year),
                    _ => new JobPeriod.YearToLastMonth(year),
                };
        }
    }

    private static LiveCoding ParseLive(IConfigurationSection section, List<string> missing, Action<string> error)
    {
        // This is the result whenever anything is wrong: Off with the default three-second
        // interval.
        var off = new LiveCoding(LiveMode.Off, TimeSpan.FromSeconds(3));
        var reasons = new List<string>();
        UnknownKeys(section, LiveKeys, reasons);

        // An absent Mode means Off, so live coding stays disabled unless it is configured.
        var modeText = Value(section, "Mode") ?? nameof(LiveMode.Off);
        var mode = LiveMode.Off;
        // The letters-only check refuses numeric or comma-separated text such as "2" or
        // "Off,Jobs", which Enum.TryParse would otherwise accept. On failure, mode is left Off.
        if (!modeText.All(char.IsLetter) || !Enum.TryParse(modeText, true, out mode))
            reasons.Add($"Mode „{modeText}“ ist unbekannt (erlaubt: {string.Join(", ", Enum.GetNames<LiveMode>())})");

        var intervalText = Value(section, "IntervalSeconds");
        var seconds = 3;
        // An absent value keeps three seconds; "0", "-1" or "abc" each add a reason.
        if (intervalText is not null && (!int.TryParse(intervalText, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) || seconds < 1))
            reasons.Add($"IntervalSeconds „{intervalText}“ ist keine positive Zahl");

        // The connection and export path only matter when live coding would actually run.
        if (mode is not LiveMode.Off)
            reasons.AddRange(missing);

        // Any reason switches live coding off and is reported once, even an unknown key when Mode
        // is absent.
        if (reasons.Count > 0)
        {
            error($"CALRIREL:LiveCoding ist ausgeschaltet: {string.Join("; ", reasons)}.");
            return off;
        }

        return new(mode, TimeSpan.FromSeconds(seconds));
    }

    private static void UnknownKeys(IConfigurationSection section, string[] known, List<string> reasons)
    {
        // Keys compare case-insensitively, matching how IConfiguration resolves keys.
        foreach (var child in section.GetChildren().Where(child => !known.Contains(child.Key, StringComparer.OrdinalIgnoreCase)))
            reasons.Add($"unbekannter Schlüssel {child.Key}");
    }

    private static string Label(IConfigurationSection section) =>
        Value(section, "Name") is { } name ? $" („{name}“)" : "";

    /// <summary>
    /// Blank or whitespace-only values count as absent, and surrounding spaces are trimmed, so "
    /// 02:00 " reads as "02:00".
    /// </summary>
    private static string? Value(IConfigurationSection section, string key) =>
        string.IsNullOrWhiteSpace(section[key]) ? null : section[key]!.Trim();

    private static bool Bool(IConfigurationSection section, string key, bool fallback, List<string> reasons)
    {
        var text = Value(section, key);
        if (text is null)
            return fallback;
        // bool.TryParse takes "true" or "false" in any casing; "1", "yes" and "ja" are rejected.
        if (bool.TryParse(text, out var value))
            return value;

        reasons.Add($"{key} „{text}“ ist weder true noch false");
        return fallback;
    }

    private static DateOnly Date(IConfigurationSection section, string key, List<string> reasons)
    {
        var text = Value(section, key);
        // Only two exact patterns are accepted: year-month-day with dashes, or day.month.year with
        // dots. A missing or unreadable value returns default and leaves the job rejected.
        if (text is not null && DateOnly.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            return value;

        reasons.Add(text is null ? $"{key} fehlt" : $"{key} „{text}“ ist kein Datum (JJJJ-MM-TT oder TT.MM.JJJJ)");
        return default;
    }
}
