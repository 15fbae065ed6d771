/*
 * Turns source rows into operations and groups them into cases by case number. Build calls
 * ReadOperation for each row, which maps fixed cell positions onto an Operation, parses the
 * numeric cells, collects the code columns and reads trailing personal columns at positions set by
 * the emah flag. The first kept operation of a case fills that case's header fields. Cases come
 * back in ordinal case-number order with their operations sorted by date text, and an empty
 * outcome is logged and reported as failed.
 */
using System.Globalization;
using System.Text;

namespace Calrirel.Domain;

public static class OperationRows
{
    /// <summary>
    /// Index of the first cell past the fixed columns; a row longer than this holds an operation id
    /// at this position.
    /// </summary>
    public const int RequiredColumnCount = 130;

    public static OperationLoadResult Build(
        IEnumerable<SourceRow> rows,
        string[] headerFields,
        bool emah,
        int plzType,
        IDiagnosticLog log,
        string sourceName,
        Func<Operation, bool>? include = null)
    {
        var builders = new Dictionary<string, CaseBuilder>(
            StringComparer.Ordinal);

        foreach (var (raw, row) in rows)
        {
            var operation = ReadOperation(
                raw,
                row,
                emah,
                plzType);

            // The filter runs after parsing, so a row it would drop can still throw from
            // ReadOperation.
            if (include is not null && !include(operation))
            {
                continue;
            }

            if (!builders.TryGetValue(
                    operation.CaseNumber,
                    out var builder))
            {
                // Only the first kept operation of a case sets name, birth date, postal code, sex
                // and the deceased flag; later operations are only appended.
                builder = new CaseBuilder();
                builder.Case.CaseNumber = operation.CaseNumber;
                builder.Case.Name = operation.Name;
                builder.Case.Surname = operation.Surname;
                builder.Case.BirthDate = operation.BirthDate;
                builder.Case.PostalCode = operation.PostalCode;
                builder.Case.Sex = operation.Sex;
                // A discharge reason of "07" or "7" marks the case deceased; any other text,
                // including empty, leaves it false.
                builder.Case.Deceased =
                    operation.DischargeReason is "07" or "7";
                operation.Deceased = builder.Case.Deceased;
                builders.Add(operation.CaseNumber, builder);
            }

            builder.Operations.Add(operation);
        }

        var cases = new List<Case>(builders.Count);

        // Ordering is by ordinal text, so case "10" comes before "9".
        foreach (var entry in builders.Values
            .OrderBy(entry => entry.Case.CaseNumber, StringComparer.Ordinal))
        {
            // Each key joins the date text with the 1-based read position, padded to ten digits so
            // that position 10 follows 2, so the sort depends on date text whose ordinal order
            // follows time order.
            entry.Case.Operations = entry.Operations
                .Select((op, index) => (
                    SortKey:
                        op.OperationDateTime +
                        "-" +
                        (index + 1).ToString(
                            "D10", CultureInfo.InvariantCulture),
                    Operation: op))
                .OrderBy(
                    entry => entry.SortKey,
                    StringComparer.Ordinal)
                .Select(entry => entry.Operation)
                .ToList();

            cases.Add(entry.Case);
        }

        // Reached when no rows were given or the filter kept none; the log text says which of the
        // two applied.
        if (cases.Count == 0)
        {
            log.Error(
                (include is null
                    ? "Eingabedatei enthält keine Datenzeilen: "
                    : "Keine Operationen im ausgewählten Zeitraum: ") +
                sourceName);

            // Header fields are still passed back, with Succeeded false and no cases.
            return new OperationLoadResult(
                Array.Empty<Case>(),
                headerFields,
                false);
        }

        return new OperationLoadResult(
            cases,
            headerFields,
            true);
    }

    /// <summary>
    /// The cell array needs at least 27 entries and the raw array at least 80, otherwise indexing
    /// throws.
    /// </summary>
    private static Operation ReadOperation(
        string[] rawRow,
        string[] row,
        bool emah,
        int plzType)
    {
        var operation = new Operation
        {
            Ik = row[0],
            CaseNumber = row[1],
            Sex = row[3],
            AgeInDays = row[7],
            PostalCode = PlzNormalizer.Normalize(row[4], "", plzType),
            DischargeReason = row[5],
            OperationDateTime = row[8],
            Emergency = row[9],
            EmergencyAfterPtca = row[10],
            PreviousOperations = row[11],
            ChronicLungDisease = row[12],
            ExtracardiacArteriopathy = row[13],
            NeurologicalDysfunction = row[14],
            PreviousHeartOperation = row[15],
            SerumCreatinine = row[16],
            ActiveEndocarditis = row[17],
            CriticalPreoperativeStatus = row[18],
            UnstableAngina = row[19],
            LeftVentricularDysfunctionLimited = row[20],
            LeftVentricularDysfunctionPoor = row[21],
            RecentMyocardialInfarction = row[22],
            PulmonaryHypertension = row[23],
            AdditionalBypassProcedures = row[24],
            ThoracicAortaProcedure = row[25],
            PostInfarctionVsd = row[26],
        };

        // An empty age cell leaves Age at 0; non-numeric text makes long.Parse throw
        // FormatException.
        if (row[6].Length > 0)
        {
            operation.Age = long.Parse(
                row[6],
                CultureInfo.InvariantCulture);
        }

        if (row[11].Length > 0)
        {
            operation.PreviousOperationsOpenHeart = int.Parse(
                row[11],
                CultureInfo.InvariantCulture);
        }

        // Codes come from the raw array, while every other field comes from the cell array.
        operation.OpsCodes = BuildOpsCodes(rawRow);
        operation.ImportString = string.Join(
            ";",
            row).Replace('#', ' ');

        if (row.Length > RequiredColumnCount)
        {
            operation.OperationId = row[RequiredColumnCount].Trim();
        }

        // With emah, cell 135 holds the Emah value and the name block starts one column later at
        // 136, adding OldThgLstk at 143.
        if (emah)
        {
            if (row.Length > 135)
            {
                operation.Emah = row[135].Trim();
            }

            // The import text is cut back only when a name cell exists; a row ending at cell 135
            // keeps the full join.
            if (row.Length > 136)
            {
                operation.Name = row[136].Trim();

                if (row.Length > 137)
                {
                    operation.Surname = row[137].Trim();
                }

                if (row.Length > 138)
                {
                    operation.BirthDate = row[138].Trim();
                }

                if (row.Length > 139)
                {
                    operation.HamburgCode = row[139].Trim();
                }

                if (row.Length > 140)
                {
                    operation.HamburgText = row[140].Trim();
                }

                if (row.Length > 141)
                {
                    operation.OpGroupValue = row[141].Trim();
                }

                if (row.Length > 142)
                {
                    operation.OpGroupText = row[142].Trim();
                }

                if (row.Length > 143)
                {
                    operation.OldThgLstk = row[143].Trim();
                }

                operation.ImportString = string.Join(
                    ";",
                    row,
                    0,
                    136).Replace('#', ' ');
            }
        }
        else if (row.Length > 135)
        {
            // Without emah, the name block starts at 135 and ends with OpGroupText at 141.
            operation.Name = row[135].Trim();

            if (row.Length > 136)
            {
                operation.Surname = row[136].Trim();
            }

            if (row.Length > 137)
            {
                operation.BirthDate = row[137].Trim();
            }

            if (row.Length > 138)
            {
                operation.HamburgCode = row[138].Trim();
            }

            if (row.Length > 139)
            {
                operation.HamburgText = row[139].Trim();
            }

            if (row.Length > 140)
            {
                operation.OpGroupValue = row[140].Trim();
            }

            if (row.Length > 141)
            {
                operation.OpGroupText = row[141].Trim();
            }

            operation.ImportString = string.Join(
                ";",
                row,
                0,
                135).Replace('#', ' ');
        }

        return operation;
    }

    /// <summary>
    /// Scans raw columns 30 to 79, upper-cases each non-empty cell, keeps the text before its first
    /// space and joins the results with ';'. For example, cells " ab c" and "d1" give "AB;D1". A
    /// cell of only spaces passes the length check and adds an empty entry.
    /// </summary>
    private static string BuildOpsCodes(string[] rawRow)
    {
        var codes = new StringBuilder();

        for (var index = 30; index < 80; index++)
        {
            if (rawRow[index].Length == 0)
            {
                continue;
            }

            var code = rawRow[index].Trim().ToUpperInvariant();
            var spaceIndex = code.IndexOf(' ');

            if (spaceIndex >= 0)
            {
                code = code[..spaceIndex];
            }

            codes.Append(code.Trim()).Append(';');
        }

        // Drops the trailing separator; with no codes the result is the empty string.
        if (codes.Length > 0)
        {
            codes.Length--;
        }

        return codes.ToString();
    }

    /// <summary>
    /// Collects a case's operations in read order until Build sorts them into Case.Operations.
    /// </summary>
    private sealed class CaseBuilder
    {
        public Case Case { get; } = new();

        public List<Operation> Operations { get; } = new();
    }
}
