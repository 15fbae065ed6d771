/*
 * Turns the operations collected for one export field into counts addressed to spreadsheet cells,
 * with the layout chosen by the field's kind: no cells, one total, a total plus deaths, or a
 * twelve-cell congenital grid. A separate method picks the operations to list by name. For the
 * total-plus-deaths kind it also consumes each operation's CountMultiple flag, so an operation is
 * listed at most once across calls.
 */
namespace Calrirel.Domain;

/// <summary>
/// One export cell value: absolute cell reference ("AC89") and count.
/// </summary>
public sealed record ItemCounts(string Name, IReadOnlyList<(string Cell, long Count)> Cells);

/// <summary>
/// Aggregates the operations of one export list line into cell counts.
/// </summary>
public static class ItemAggregator
{
    /// <summary>
    /// Computes the count cells for one export field.
    /// </summary>
    public static ItemCounts Aggregate(ExportFieldDefinition field,
        IReadOnlyList<Operation> operations) => field.Kind switch
        {
            ExportFieldKind.NichtZugeordnet => new ItemCounts(field.Name, Array.Empty<(string, long)>()),
            ExportFieldKind.Normal =>
                new ItemCounts(field.Name, [(field.CellNormal, (long)operations.Count)]),
            ExportFieldKind.NormalVerstorben => new ItemCounts(field.Name,
            [
                (field.CellNormal, (long)operations.Count),
                (field.CellDeceased, operations.LongCount(op => op.Deceased)),
            ]),
            ExportFieldKind.Kongenital1 => Kongenital(field, operations),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field.Kind, null),
        };

    /// <summary>
    /// The operations that are listed name by name: every operation that was
    /// assigned via its mainitem slot. For a NormalVerstorben field only the
    /// first occurrence counts (countMultiple), and the flag is cleared on it.
    /// </summary>
    public static IReadOnlyList<Operation> ListedOperations(ExportFieldDefinition field,
        IReadOnlyList<Operation> operations)
    {
        // Other kinds list every operation with a non-blank main slot. Blank is judged after
        // trimming, so a slot holding only spaces is not listed.
        if (field.Kind != ExportFieldKind.NormalVerstorben)
        {
            return operations.Where(op => op.ItemMain.Trim().Length > 0).ToList();
        }

        var list = new List<Operation>();
        foreach (var op in operations)
        {
            // Clearing the flag changes the shared operation. A later call, for this field or
            // another field holding the same operation, skips it, so the first field processed is
            // the one that lists it.
            if (op.ItemMain.Trim().Length > 0 && op.CountMultiple)
            {
                op.CountMultiple = false;
                list.Add(op);
            }
        }

        return list;
    }

    /// <summary>
    /// Column letters for the twelve counters. Letter i labels counts[i], so both must keep twelve
    /// entries in the same order.
    /// </summary>
    private static readonly char[] KongenitalColumns = ['C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N'];

    private static ItemCounts Kongenital(ExportFieldDefinition field, IReadOnlyList<Operation> operations)
    {
        // Counters come in pairs of (all, deceased). Pairs 0-1, 2-3 and 4-5 cover IsHlm operations
        // with age over 17, age above 0 up to 17, and age 0 or less. Pairs 6-7, 8-9 and 10-11
        // cover the same three bands without IsHlm.
        var counts = new long[KongenitalColumns.Length];
        foreach (var op in operations)
        {
            if (op.Age > 17)
            {
                if (op.IsHlm)
                {
                    counts[0]++;
                    if (op.Deceased)
                    {
                        counts[1]++;
                    }
                }
                else
                {
                    if (op.Deceased)
                    {
                        counts[7]++;
                    }

                    counts[6]++;
                }
            }
            else if (op.Age > 0)
            {
                if (op.IsHlm)
                {
                    if (op.Deceased)
                    {
                        counts[3]++;
                    }

                    counts[2]++;
                }
                else
                {
                    if (op.Deceased)
                    {
                        counts[9]++;
                    }

                    counts[8]++;
                }
            }
            else if (op.IsHlm)
            {
                if (op.Deceased)
                {
                    counts[5]++;
                }

                counts[4]++;
            }
            else
            {
                if (op.Deceased)
                {
                    counts[11]++;
                }

                counts[10]++;
            }
        }

        // CellNormal is appended to each column letter as the row. With CellNormal "89", a
        // deceased 18-year-old IsHlm operation adds one to C89 and one to D89, while a 17-year-old
        // falls into E89/F89.
        var cells = new (string Cell, long Count)[KongenitalColumns.Length];
        for (var i = 0; i < KongenitalColumns.Length; i++)
        {
            cells[i] = (KongenitalColumns[i] + field.CellNormal, counts[i]);
        }

        return new ItemCounts(field.Name, cells);
    }
}
