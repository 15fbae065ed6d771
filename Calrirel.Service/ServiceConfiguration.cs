/*
 * Holds the flat CALRIREL settings that the worker reads through IOptions for file runs, job
 * runners and live coding. ReplacedKeys lists retired keys together with what replaces them.
 */
namespace Calrirel.Service;

public sealed class ServiceConfiguration
{
    public string ExportPath { get; set; } = "";

    public string InputDirectory { get; set; } = "";

    public int PlzType { get; set; }

    public bool Months { get; set; }

    public string QimsConnection { get; set; } = "";

    /// <summary>
    /// Seconds between polls of the input directory and the job schedule; the worker raises any
    /// value below 1 to one second.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 30;

    public bool RunOnStartup { get; set; } = true;

    public bool SaveThgTrigger { get; set; }

    public bool ExcelExport { get; set; } = true;

    /// <summary>
    /// Schlüssel, die früher direkt unter dem CALRIREL-Präfix standen, und ihr Ersatz. Der Dienst prüft sie beim Start
    /// gegen die rohe Konfiguration und meldet einen vorhandenen Schlüssel im Ereignisprotokoll (Error).
    /// </summary>
    public static readonly Dictionary<string, string> ReplacedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Operators"] = "CALRIREL:QimsJobs:<n>:Operators",
        ["DirektInQimsSchreiben"] = "CALRIREL:QimsJobs:<n>:WriteBack",
        ["NurBeiOPSAenderungen"] = "CALRIREL:LiveCoding:Mode=Jobs",
    };
}
