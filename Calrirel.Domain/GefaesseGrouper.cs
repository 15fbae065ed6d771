/*
 * Assigns each operation of the given cases to at most one vascular item and collects it under
 * that item's export field. The fields are tested in their order, and the first one the operation
 * has hits for wins; its name is written to the operation's ItemGefaesse. Progress is reported
 * once per case, and the items come back in the order of the field definitions.
 */
namespace Calrirel.Domain;

public static class GefaesseGrouper
{
    public static IReadOnlyList<ExportItem> Group(
        IReadOnlyList<Case> cases,
        IReadOnlyList<ExportFieldDefinition> exportFields,
        IProgressReporter? progress = null)
    {
        Dictionary<string, ExportItem> items = ExportItem.Index(exportFields);
        long current = 0;

        foreach (Case gefaesseCase in cases)
        {
            current++;
            progress?.Report("Gefäßchirurgie", current, cases.Count);

            foreach (Operation operation in gefaesseCase.Operations)
            {
                ExportFieldDefinition? field = exportFields.FirstOrDefault(f => operation.IsGefaesse(f.Name));
                if (field is not null)
                {
                    operation.ItemGefaesse = field.Name;
                    items[field.Name].Add(operation);
                }
            }
        }

        return exportFields.Select(field => items[field.Name]).ToList();
    }
}
