/*
 * Fills export items with operations. The export field definitions are indexed by name, and every
 * operation of every case is added to the items named in its three item slots. The filled items
 * come back in the order of the definitions. Names not found in the index are logged as errors,
 * and so is an operation whose main slot is empty.
 */
namespace Calrirel.Domain;

/// <summary>
/// Distributes operations among the export items, reporting each item an
/// operation is assigned to.
/// </summary>
public static class HerzDistributor
{
    public static IReadOnlyList<ExportItem> Distribute(
        IReadOnlyList<Case> cases, IReadOnlyList<ExportFieldDefinition> exportFields,
        IDiagnosticLog log, IProgressReporter? progress = null)
    {
        var items = ExportItem.Index(exportFields);
        var done = 0L;
        foreach (var c in cases)
        {
            done++;
            // Progress is reported once per case, before its operations are handled, so the count
            // reaches cases.Count with the last case.
            progress?.Report("Operationen der Exportliste zuweisen", done, cases.Count);
            foreach (var op in c.Operations)
            {
                // Only an empty main slot is reported, because empty second and third slots are
                // normal. One operation can therefore land in up to three items.
                Assign(op.ItemMain, op, items, log, reportWhenEmpty: true);
                Assign(op.ItemSecond, op, items, log, reportWhenEmpty: false);
                Assign(op.ItemThird, op, items, log, reportWhenEmpty: false);
            }
        }

        return exportFields.Select(field => items[field.Name]).ToList();
    }

    private static void Assign(string name, Operation op,
        Dictionary<string, ExportItem> items, IDiagnosticLog log, bool reportWhenEmpty)
    {
        if (name.Length > 0)
        {
            if (items.TryGetValue(name, out var item))
            {
                item.Add(op);
            }
            else
            {
                log.Error("Zugewiesener Name: " + name + " nicht in der Exportliste vorhanden");
            }
        }
        else if (reportWhenEmpty)
        {
            // The birth date is padded with spaces or cut to exactly ten characters, so a value
            // shorter than ten characters cannot make the range throw.
            log.Error("OP wurde keinem Spezifikationsitem zugewiesen " + op.Name + ", "
                + op.Surname + " Geb.Datum: " + op.BirthDate.PadRight(10, ' ')[..10]
                + " OPDatum: " + Formatting.TransformDateTimeStringToOutput(op.OperationDateTime)
                + " OP Gruppe: " + op.OpGroupValue + " OPS Kodes: " + op.OpsCodes);
        }
    }
}
