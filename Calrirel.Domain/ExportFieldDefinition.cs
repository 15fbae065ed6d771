/*
 * Export field: its kind, description, Excel sheet number, and two cell references.
 */
namespace Calrirel.Domain;

public enum ExportFieldKind
{
    Normal,
    NormalVerstorben,
    Kongenital1,
    NichtZugeordnet
}

public sealed record ExportFieldDefinition(
    string Name,
    ExportFieldKind Kind,
    string Description,
    int ExcelSheet,
    string CellNormal,
    string CellDeceased);
