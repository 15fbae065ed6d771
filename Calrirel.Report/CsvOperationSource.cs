/*
 * Reads the semicolon-separated export: the first line holds the header fields, every further
 * non-empty line one operation. A line with fewer fields than the header is logged and skipped;
 * the others go to OperationRows. A header that names the column after HLM marks the emah layout.
 */
using Calrirel.Domain;

namespace Calrirel.Report;

public sealed class CsvOperationSource(string path, int plzType) : IOperationSource
{
    public OperationLoadResult Load(IDiagnosticLog log, Func<Operation, bool>? include = null)
    {
        if (!File.Exists(path))
        {
            log.Error("Eingabedatei nicht gefunden: " + path);
            return new OperationLoadResult([], [], false);
        }

        var lines = File.ReadAllLines(path);
        var header = lines.Length > 0 ? lines[0].Split(';') : [];
        var rows = new List<SourceRow>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            var fields = lines[i].Split(';');
            if (fields.Length < header.Length)
            {
                log.Error("Zeile " + (i + 1) + " hat " + fields.Length + " statt " + header.Length + " Spalten und wird übergangen: " + path);
                continue;
            }

            rows.Add(new SourceRow(fields, fields));
        }

        return OperationRows.Build(rows, header, header.Length > 135, plzType, log, path, include);
    }
}
