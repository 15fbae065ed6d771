/*
 * Shared by windowed and headless runs: builds a StatisticsRun and chooses the output directory.
 */
using Calrirel.Domain;
using Calrirel.Report;

namespace Calrirel.App;

internal static class RunSetup
{
    public static string LocalAppDataRoot=>Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static StatisticsRun Create(RunArguments arguments,ISpecificationStore store,IDiagnosticLog log,IProgressReporter? progress)=>new(store,log,LocalAppDataRoot,arguments.PlzType,progress);

    public static string OutputDirectory(AppSettings settings,RunArguments arguments,string inputPath)
    {
        // Precedence: explicit output argument, then configured export path, then the folder
        // holding the input file.
        if(arguments.OutputPath.Length>0)return arguments.OutputPath;
        if(settings.ExportPath.Length>0)return settings.ExportPath;
        return Path.GetDirectoryName(Path.GetFullPath(inputPath))??"";
    }
}
