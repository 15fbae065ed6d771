/*
 * One export field together with the operations counted under it.
 */
namespace Calrirel.Domain;

public sealed class ExportItem
{
    private readonly List<Operation> _operations = [];

    public ExportItem(ExportFieldDefinition field) => Field = field;

    public ExportFieldDefinition Field { get; }

    public IReadOnlyList<Operation> Operations => _operations;

    public void Add(Operation operation) => _operations.Add(operation);

    /// <summary>One empty item per field, keyed by the field's name.</summary>
    public static Dictionary<string, ExportItem> Index(IReadOnlyList<ExportFieldDefinition> exportFields)
    {
        var items = new Dictionary<string, ExportItem>(StringComparer.Ordinal);
        foreach (var field in exportFields)
        {
            items[field.Name] = new ExportItem(field);
        }

        return items;
    }
}
