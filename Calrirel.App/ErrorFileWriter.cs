/*
 * Writes every info and error message as one line to a text file in the export directory, flushing
 * each line at once.
 */
using Calrirel.Domain;
using System.Text;

namespace Calrirel.App;

public sealed class ErrorFileWriter: IDiagnosticLog,IDisposable
{
    public const string FileName="Fehler.txt";
    private readonly StreamWriter _writer;

    public ErrorFileWriter(string exportDirectory)
    {
        Directory.CreateDirectory(exportDirectory);
        // Create truncates an earlier file, shared access lets others read it during a run, and no
        // byte-order mark is written.
        _writer=new(new FileStream(Path.Combine(exportDirectory,FileName),FileMode.Create,FileAccess.Write,FileShare.ReadWrite),new UTF8Encoding(false));
    }

    public void Info(string message)=>Write(message);
    public void Error(string message)=>Write(message);
    public void Dispose()=>_writer.Dispose();

    private void Write(string message)
    {
        _writer.WriteLine(message);
        _writer.Flush();
    }
}
