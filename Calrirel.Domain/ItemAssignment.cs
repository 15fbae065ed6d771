/*
 * Records, for each operation, how many times it matches the specification items of each statistic
 * kind. A KodeIndex maps each upper-cased code to the items that list it, together with an
 * optional partner code. The operation's semicolon-separated code string is parsed once into
 * per-code counts. Each kind's index then adds those counts into the matching hit dictionary on
 * the operation, and a fixed rule for code 5-363.4 adds two further cardiac hits on top.
 */
namespace Calrirel.Domain;

/// <summary>
/// statistic code index that maps every individual OPS code of a specification
/// item to that item, so assigning an operation is a lookup per operation
/// instead of a scan of every item for every operation
/// </summary>
public sealed class KodeIndex
{
    /// <summary>
    /// The key is the upper-cased code. Each entry is one item line, with its partner code
    /// upper-cased, or null when no partner is required.
    /// </summary>
    private readonly Dictionary<string, List<(string Item, string? Required)>> _byKode =
        new(StringComparer.Ordinal);

    /// <param name="items">Specification items of one kind</param>
    public KodeIndex(IReadOnlyList<SpecificationItem> items)
    {
        foreach (var item in items)
        {
            foreach (var kode in item.Kodes)
            {
                var key = kode.Kode1.ToUpperInvariant();
                if (!_byKode.TryGetValue(key, out var list))
                {
                    // A code listed by several items, or twice by one item, gets one entry per
                    // line, and each entry adds hits.
                    _byKode[key] = list = [];
                }

                list.Add((item.Name, string.IsNullOrEmpty(kode.Kode2) ? null : kode.Kode2.ToUpperInvariant()));
            }
        }
    }

    /// <summary>
    /// Adds the operation's code multiset into the hit totals of the
    /// specification items it contains. Each (code-line, item) pair counts
    /// once per code occurrence, so two distinct specification codes of the
    /// same item both register as hits. A code line that requires a second
    /// code (Kode2) counts only when that partner code is also part of the
    /// operation.
    /// </summary>
    /// <param name="opsCodes">OPS code counts of the operation (upper-cased)</param>
    /// <param name="hits">Running hit totals, indexed by the item's Name</param>
    public void Assign(IReadOnlyDictionary<string, int> opsCodes, Dictionary<string, int> hits)
    {
        // Lookups are ordinal, so opsCodes keys must already be upper-cased. Example: with codes
        // {A:2, B:1}, an item X with line A and a line B that requires A adds 2 + 1 = 3 to
        // hits[X]. Without A in the operation, the B line adds nothing.
        foreach (var (code, count) in opsCodes)
        {
            if (_byKode.TryGetValue(code, out var lines))
            {
                foreach (var (item, required) in lines)
                {
                    if (required is null || opsCodes.ContainsKey(required))
                    {
                        hits[item] = hits.GetValueOrDefault(item) + count;
                    }
                }
            }
        }
    }
}

/// <summary>
/// Assigns an operation to the specification items it falls into. Only the
/// hit total per item is recorded.
/// </summary>
public static class ItemAssignment
{
    /// <summary>
    /// Assigns the operation to the specification items of a single kind.
    /// </summary>
    public static void Assign(Operation operation, IReadOnlyList<SpecificationItem> items, StatisticKind kind)
    {
        // Builds a new index on every call. When assigning many operations, the AssignAll overload
        // that takes prebuilt indexes reuses one index per kind.
        new KodeIndex(items).Assign(CountCodes(operation.OpsCodes), Hits(operation, kind));
    }

    /// <summary>
    /// Adds the cardiac 36.1x and 31.1x hits for every occurrence of code
    /// 5-363.4; the variant depends on whether 5-986 or 5-987 is present.
    /// </summary>
    public static void AssignHerz01(Operation operation)
    {
        AssignHerz01(operation, CountCodes(operation.OpsCodes));
    }

    /// <summary>
    /// One code index per statistic kind. Built once per specification for
    /// fast bulk assignment.
    /// </summary>
    public static IReadOnlyDictionary<StatisticKind, KodeIndex> BuildIndexes(ISpecificationStore store)
    {
        // AssignAll reads five kinds by key, so an index dictionary supplied from elsewhere must
        // contain all of them.
        return Enum.GetValues<StatisticKind>()
            .ToDictionary(kind => kind, kind => new KodeIndex(store.GetItems(kind)));
    }

    /// <summary>
    /// Assigns the operation to every specification item it falls into - all
    /// statistic kinds plus the cardiac 5-363.4 combination.
    /// </summary>
    public static void AssignAll(Operation operation, ISpecificationStore store)
    {
        AssignAll(operation, BuildIndexes(store));
    }

    /// <summary>
    /// Assigns using prebuilt indexes and a single operation code parse.
    /// </summary>
    public static void AssignAll(Operation operation, IReadOnlyDictionary<StatisticKind, KodeIndex> indexes)
    {
        // One parse serves all five kinds. Every addition accumulates into the operation's
        // existing hit dictionaries instead of replacing them, so assigning the same operation
        // twice doubles its totals.
        var codes = CountCodes(operation.OpsCodes);
        indexes[StatisticKind.Herzchirurgie].Assign(codes, operation.HerzHits);
        AssignHerz01(operation, codes);
        indexes[StatisticKind.Gefaesse].Assign(codes, operation.GefaesseHits);
        indexes[StatisticKind.Thorax].Assign(codes, operation.ThoraxHits);
        indexes[StatisticKind.AhfJ].Assign(codes, operation.AhfJHits);
        indexes[StatisticKind.AhfN].Assign(codes, operation.AhfNHits);
    }

    private static Dictionary<string, int> CountCodes(string opsCodes)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Codes are upper-cased once and counted per occurrence, without trimming. An empty string
        // yields a single empty key with count 1.
        foreach (var code in opsCodes.ToUpperInvariant().Split(';'))
        {
            result[code] = result.GetValueOrDefault(code) + 1;
        }

        return result;
    }

    private static void AssignHerz01(Operation operation, Dictionary<string, int> codes)
    {
        var count = codes.GetValueOrDefault("5-363.4");
        if (count <= 0)
        {
            return;
        }

        string code36;
        string code31;
        // 5-986 is checked first, so when both partner codes are present the .12 pair is used.
        // Example: 5-363.4 appearing twice together with 5-987 adds 2 to 36.13 and 2 to 31.13.
        if (codes.ContainsKey("5-986"))
        {
            code36 = "36.12";
            code31 = "31.12";
        }
        else if (codes.ContainsKey("5-987"))
        {
            code36 = "36.13";
            code31 = "31.13";
        }
        else
        {
            code36 = "36.11";
            code31 = "31.11";
        }

        operation.HerzHits[code36] = operation.HerzHits.GetValueOrDefault(code36) + count;
        operation.HerzHits[code31] = operation.HerzHits.GetValueOrDefault(code31) + count;
    }

    /// <summary>
    /// Maps a kind to the operation's hit dictionary. A kind outside the five throws.
    /// </summary>
    private static Dictionary<string, int> Hits(Operation operation, StatisticKind kind) => kind switch
    {
        StatisticKind.Herzchirurgie => operation.HerzHits,
        StatisticKind.Gefaesse => operation.GefaesseHits,
        StatisticKind.Thorax => operation.ThoraxHits,
        StatisticKind.AhfJ => operation.AhfJHits,
        StatisticKind.AhfN => operation.AhfNHits,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
