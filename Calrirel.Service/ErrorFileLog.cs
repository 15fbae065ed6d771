/*
 * Opens a fresh Fehler.txt in a given folder and writes every Info and Error message to it as a
 * plain line. Neither kind gets a level or time prefix, so both read as one running record of a
 * run.
 */
using System.Text;
using Calrirel.Domain;

namespace Calrirel.Service;

/// <summary>
/// Schreibt <c>Fehler.txt</c> in den Export-Ordner des QIMS-Statistiklaufs. <c>Info</c> steht
/// dort genauso wie <c>Error</c>, weil die Datei die komplette Chronik einer Auswertung ist,
/// nicht nur ihre Pannen.
/// </summary>
internal sealed class ErrorFileLog : IDiagnosticLog, IDisposable
{
    private readonly StreamWriter _writer;

    public ErrorFileLog(string outputDirectory)
    {
        // Missing folders are created first, so callers can pass a new per-part path;
        // FileMode.Create then truncates any Fehler.txt already there.
        Directory.CreateDirectory(outputDirectory);

        // Die Datei darf von anderer Stelle gleichzeitig geöffnet werden, solange dieser
        // Schreiber offen ist; deshalb FileShare.ReadWrite.
        _writer = new StreamWriter(
            File.Open(Path.Combine(outputDirectory, "Fehler.txt"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            // Each line reaches the disk at once, so the file can be read while a run is still
            // going.
            AutoFlush = true,
        };
    }

    public void Info(string message) => _writer.WriteLine(message);

    public void Error(string message) => _writer.WriteLine(message);

    public void Dispose() => _writer.Dispose();
}
