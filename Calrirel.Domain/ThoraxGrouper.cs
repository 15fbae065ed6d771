/*
 * Assigns each operation of the given cases to at most one thorax catalogue item and collects it
 * under that item's export field. For every operation the IsThorax tests run in a fixed order, and
 * the first match wins. The chosen item name is written to the operation's ItemThorax, and the
 * operation is added to the matching ExportItem. Progress is reported once per case, and the
 * finished items come back in the order of the field definitions.
 */
namespace Calrirel.Domain;

public static class ThoraxGrouper
{
    public static IReadOnlyList<ExportItem> Group(
        IReadOnlyList<Case> cases,
        IReadOnlyList<ExportFieldDefinition> exportFields,
        IProgressReporter? progress = null)
    {
        Dictionary<string, ExportItem> items = ExportItem.Index(exportFields);
        // Counts cases, not operations. The report comes before a case is processed, so with 3
        // cases it reports 1, 2 and 3 of 3, and an empty list reports nothing.
        long current = 0;

        foreach (Case thoraxCase in cases)
        {
            current++;
            progress?.Report("Thoraxchirurgie", current, cases.Count);

            foreach (Operation operation in thoraxCase.Operations)
            {
                // The order of these tests sets precedence, not numeric order: an operation that
                // satisfies both "9.1" and "5.1" lands only in 9.1, so moving a line changes the
                // counts. An operation that matches none keeps its ItemThorax as it was and is
                // counted nowhere.
                if (operation.IsThorax("9.1"))
                    AddOpToList("9.1", operation, items);
                else if (operation.IsThorax("5.1"))
                    AddOpToList("5.1", operation, items);
                else if (operation.IsThorax("5.2"))
                    AddOpToList("5.2", operation, items);
                else if (operation.IsThorax("4.1"))
                    AddOpToList("4.1", operation, items);
                else if (operation.IsThorax("4.2"))
                    AddOpToList("4.2", operation, items);
                else if (operation.IsThorax("1.1"))
                    AddOpToList("1.1", operation, items);
                else if (operation.IsThorax("2.1"))
                    AddOpToList("2.1", operation, items);
                else if (operation.IsThorax("2.2"))
                    AddOpToList("2.2", operation, items);
                else if (operation.IsThorax("3.1"))
                    AddOpToList("3.1", operation, items);
                else if (operation.IsThorax("3.2"))
                    AddOpToList("3.2", operation, items);
                else if (operation.IsThorax("6.1"))
                    AddOpToList("6.1", operation, items);
                else if (operation.IsThorax("22.1"))
                    AddOpToList("22.1", operation, items);
                else if (operation.IsThorax("7.1"))
                    AddOpToList("7.1", operation, items);
                else if (operation.IsThorax("7.2"))
                    AddOpToList("7.2", operation, items);
                else if (operation.IsThorax("8.1"))
                    AddOpToList("8.1", operation, items);
                else if (operation.IsThorax("8.2"))
                    AddOpToList("8.2", operation, items);
                else if (operation.IsThorax("1.2"))
                    AddOpToList("1.2", operation, items);
                else if (operation.IsThorax("16.1"))
                    AddOpToList("16.1", operation, items);
                else if (operation.IsThorax("16.2"))
                    AddOpToList("16.2", operation, items);
                else if (operation.IsThorax("17.2"))
                    AddOpToList("17.2", operation, items);
                else if (operation.IsThorax("15.1"))
                    AddOpToList("15.1", operation, items);
                else if (operation.IsThorax("15.2"))
                    AddOpToList("15.2", operation, items);
                else if (operation.IsThorax("10.1"))
                    AddOpToList("10.1", operation, items);
                else if (operation.IsThorax("14.1"))
                    AddOpToList("14.1", operation, items);
                else if (operation.IsThorax("14.2"))
                    AddOpToList("14.2", operation, items);
                else if (operation.IsThorax("12.1"))
                    AddOpToList("12.1", operation, items);
                else if (operation.IsThorax("12.2"))
                    AddOpToList("12.2", operation, items);
                else if (operation.IsThorax("23.1"))
                    AddOpToList("23.1", operation, items);
                else if (operation.IsThorax("18.1"))
                    AddOpToList("18.1", operation, items);
                else if (operation.IsThorax("18.2"))
                    AddOpToList("18.2", operation, items);
                else if (operation.IsThorax("11.1"))
                    AddOpToList("11.1", operation, items);
                else if (operation.IsThorax("20.2"))
                    AddOpToList("20.2", operation, items);
                else if (operation.IsThorax("19.2"))
                    AddOpToList("19.2", operation, items);
                else if (operation.IsThorax("13.1"))
                    AddOpToList("13.1", operation, items);
                else if (operation.IsThorax("21.1"))
                    AddOpToList("21.1", operation, items);
                else if (operation.IsThorax("13.2"))
                    AddOpToList("13.2", operation, items);
            }
        }

        // Looks each field up by name, so the returned list follows exportFields rather than the
        // order of the chain above.
        return exportFields.Select(field => items[field.Name]).ToList();
    }

    /// <summary>
    /// Every item name passed here must be a key built from exportFields; otherwise the Dictionary
    /// indexer throws KeyNotFoundException and grouping stops.
    /// </summary>
    private static void AddOpToList(string item, Operation operation, Dictionary<string, ExportItem> items)
    {
        operation.ItemThorax = item;
        items[item].Add(operation);
    }
}
