/*
 * Default run settings: window shown, flags off, export path and connection string empty.
 */
namespace Calrirel.App;

public sealed class AppSettings
{
    public bool SaveThgTrigger { get; set; }
    public bool Debug { get; set; }
    public string ExportPath { get; set; } = "";
    public string QimsConnection { get; set; } = "";
    public bool AppShow { get; set; } = true;
}
