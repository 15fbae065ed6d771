/*
 * Parses the command line and then either shows the main window or runs the statistics once
 * without it. Exit code 2 means bad arguments, a missing input path or a failed run; 0 means
 * success or a closed window.
 */
using Calrirel.Domain;
using Calrirel.Specification;

namespace Calrirel.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var parsed=RunArgumentParser.Parse(args);
        // Parse errors also get a message box only when arguments were given and standard error is
        // not redirected.
        if(!parsed.Succeeded){Report(parsed.Error!,args.Length>0&&!Console.IsErrorRedirected);return 2;}
        var settings=new AppSettings();
        var arguments=parsed.Arguments;
        // The window appears only when both the settings and the arguments allow it.
        if(settings.AppShow&&arguments.ShowUi)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(settings,arguments));
            return 0;
        }
        return RunWithoutForm(settings,arguments);
    }

    private static int RunWithoutForm(AppSettings settings,RunArguments arguments)
    {
        if(arguments.InputPath.Length==0){Report("Es ist keine Eingabedatei angegeben.",false);return 2;}
        var output=RunSetup.OutputDirectory(settings,arguments,arguments.InputPath);
        using var log=new ErrorFileWriter(output);
        using var store=SqliteSpecificationStore.OpenExtracted(RunSetup.LocalAppDataRoot);
        var result=RunSetup.Create(arguments,store,log,null).Run(arguments.InputPath,output,arguments.ExcelExport);
        if(result.Succeeded)return 0;
        Report("Die Datei konnte nicht eingelesen werden; siehe "+Path.Combine(output,ErrorFileWriter.FileName),false);
        return 2;
    }

    private static void Report(string message,bool showDialog)
    {
        Console.Error.WriteLine(message);
        if(showDialog)MessageBox.Show(message,"CALRIREL - Leistungsstatistik",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
}
