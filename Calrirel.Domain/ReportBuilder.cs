/*
 * Turns the imported cases into report data in memory. Build runs the herz distributor and the
 * vascular and thoracic groupers over the same case list. Each resulting item list then passes
 * through writer methods that append to shared lists of cell values, result-list rows, and summary
 * and listing lines. A single position counter is passed by ref: each item pass restarts it, and
 * the Voroperationen/Notfälle rows continue the numbering left by the herz pass on the herz result
 * sheet. The AD extra count assigns ItemFifth on operations as a side effect, while the raw THG
 * rows come straight from the cases, outside any grouping.
 */
using System.Globalization;

namespace Calrirel.Domain;

// Fills the workbook (as data, without touching Excel) and assembles the result rows and
// the text lists of the report.
public static class ReportBuilder
{
    // sheet indices of the result lists
    private const int HerzErgebnisSheet = 17;
    private const int GefaesseErgebnisSheet = 19;
    private const int ThoraxErgebnisSheet = 21;

    /// <summary>
    /// Order matters here. WriteAdZusatzDaten runs after the herz result rows are built, so the
    /// ItemFifth values it sets are not in those rows' already-built strings.
    /// WriteVoroperationenUndNotfaelle must follow the herz item pass so its rows continue that
    /// pass's position on the same sheet.
    /// </summary>
    public static ReportOutput Build(IReadOnlyList<Case> cases, string header, ISpecificationStore store, IDiagnosticLog log, IProgressReporter? progress = null)
    {
        var cells = new List<CellValue>();
        var resultRows = new List<ResultListRow>();
        var summaryLines = new List<string>();
        var listingLines = new List<string>();
        // Each WriteItemsToExport call sets this to 1 before use; only the value left after the
        // herz pass carries into WriteVoroperationenUndNotfaelle.
        var position = 1;

        // Each classifier receives the full case list together with its own export field set from
        // the store.
        var herz = HerzDistributor.Distribute(cases, store.GetExportFields(StatisticKind.Herzchirurgie), log, progress);
        var gefaesse = GefaesseGrouper.Group(cases, store.GetExportFields(StatisticKind.Gefaesse), progress);
        var thorax = ThoraxGrouper.Group(cases, store.GetExportFields(StatisticKind.Thorax), progress);

        // herzchirurgische Operationen
        WriteItemsToExport(cells, resultRows, summaryLines, listingLines, herz, HerzErgebnisSheet, op => op.ItemMain, ref position);
        // These five herz writers all read the same herz item list; of them, WriteAdZusatzDaten
        // assigns ItemFifth on operations.
        WriteBundeslandVerteilung(cells, summaryLines, herz);
        WriteAltersverteilung(cells, summaryLines, herz);
        WriteGesamtsummenGeschlecht(cells, herz);
        WriteVoroperationenUndNotfaelle(cells, resultRows, herz, ref position);
        WriteAdZusatzDaten(cells, herz);

        // Gefäßchirurgie
        WriteItemsToExport(cells, resultRows, summaryLines, listingLines, gefaesse, GefaesseErgebnisSheet, op => op.ItemGefaesse, ref position);
        // Vascular totals and the vascular age table both go to sheet 22; this list gets no
        // Bundesland or previous-operation breakdown.
        WriteGesamtsummenGefaesse(cells, gefaesse);
        WriteAltersverteilungGefaesse(cells, gefaesse);

        // Thoraxchirurgie
        WriteItemsToExport(cells, resultRows, summaryLines, listingLines, thorax, ThoraxErgebnisSheet, op => op.ItemMain, ref position);

        // The THG rows take every operation of every case, whether or not any item holds it.
        return new ReportOutput(header, cells, resultRows, summaryLines, listingLines, BuildThgListeRows(cases));
    }

    // Per item: cell values, result rows and summary lines; afterwards the listing of all items.
    private static void WriteItemsToExport(List<CellValue> cells, List<ResultListRow> resultRows,
        List<string> summaryLines, List<string> listingLines, IReadOnlyList<ExportItem> items,
        int resultSheet, Func<Operation, string> itemName, ref int position)
    {
        // The increment comes before each add, so the first row of each item list gets position 2.
        position = 1;
        foreach (var item in items)
        {
            // Cells come from the aggregate of all item operations, whereas the result rows below
            // cover only what ListedOperations returns for the item.
            WriteItemValues(cells, item);
            foreach (var op in ItemAggregator.ListedOperations(item.Field, item.Operations))
            {
                position++;
                // The first column comes from the caller's selector: ItemMain for herz and thorax,
                // ItemGefaesse for vascular. Item codes are left-padded with zeros to seven
                // characters, e.g. "54.1" becomes "00054.1", and longer codes stay whole.
                resultRows.Add(new ResultListRow(resultSheet, position,
                    ErgebnisListeColumns(op, itemName(op)), KeepZero: true));
            }

            // Summary counts use item.Operations in full, not the listed subset used for the rows.
            WriteValuesToFile(summaryLines, item);
        }

        foreach (var item in items)
        {
            WriteOperationenListeToFile(listingLines, item);
        }
    }

    // The aggregated cell values of an item, only for items that have a sheet.
    private static void WriteItemValues(List<CellValue> cells, ExportItem item)
    {
        // Items with a zero or negative sheet number still get result rows and text lines, only no
        // cells.
        if (item.Field.ExcelSheet <= 0) return;
        var values = ItemAggregator.Aggregate(item.Field, item.Operations).Cells;
        foreach (var (cell, value) in values)
        {
            // Invariant culture keeps the written number format independent of the machine's
            // regional settings.
            cells.Add(new CellValue(item.Field.ExcelSheet, cell, value.ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }
    }

    // One result-list row: item, patient and case data, then the item columns of the operation.
    private static string[] ErgebnisListeColumns(Operation op, string itemName) => new[]
    {
        itemName.PadLeft(7, '0'),
        op.Name + ", " + op.Surname,
        op.CaseNumber,
        Formatting.TransformDateTimeStringToOutput(op.OperationDateTime),
        op.Sex,
        op.PostalCode,
        op.Age.ToString(CultureInfo.InvariantCulture),
        op.AgeInDays,
        op.Deceased ? "J" : "",
        op.IsHlm ? "J" : "N",
        op.OpsCodes,
        op.OpGroupValue + "-" + op.OpGroupText,
        op.HamburgCode + "-" + op.HamburgText,
        op.ItemMain.PadLeft(7, '0'),
        op.ItemSecond.PadLeft(7, '0'),
        op.ItemThird.PadLeft(7, '0'),
        op.ItemFourth.PadLeft(7, '0'),
        op.ItemFifth.PadLeft(7, '0'),
        op.ItemThorax.PadLeft(7, '0'),
        op.ItemGefaesse.PadLeft(7, '0'),
    };

    // The item summary.
    private static void WriteValuesToFile(List<string> lines, ExportItem item)
    {
        var name = item.Field.Name;
        // Kongenital-1: twelve counts, with and without HLM, by age group.
        if (item.Field.Kind == ExportFieldKind.Kongenital1)
        {
            // The entries are read by position, HLM group first, each age band followed by its
            // deceased count; fewer than twelve entries would throw an index error.
            var values = ItemAggregator.Aggregate(item.Field, item.Operations).Cells; // twelve entries
            lines.Add("Item: " + name + " Älter 17 mit HLM Anzahl: " + values[0].Count);
            lines.Add("Item: " + name + "  Älter 17 mit HLM verstorben: " + values[1].Count);
            lines.Add("Item: " + name + " 1 - 17 mit HLM: " + values[2].Count);
            lines.Add("Item: " + name + " 1 - 17 mit HLM verstorben: " + values[3].Count);
            lines.Add("Item: " + name + " unter 1 mit HLM: " + values[4].Count);
            lines.Add("Item: " + name + " unter 1 mit HLM verstorben: " + values[5].Count);
            lines.Add("Item: " + name + " Älter 17 ohne HLM: " + values[6].Count);
            lines.Add("Item: " + name + " Älter 17 ohne HLM verstorben: " + values[7].Count);
            lines.Add("Item: " + name + " 1 - 17 ohne HLM: " + values[8].Count);
            lines.Add("Item: " + name + " 1 - 17 ohne HLM verstorben: " + values[9].Count);
            lines.Add("Item: " + name + " unter 1 ohne HLM: " + values[10].Count);
            lines.Add("Item: " + name + " unter 1 ohne HLM verstorben: " + values[11].Count);
            return;
        }

        // Every non-Kongenital-1 item gets the count line. For example, 5 operations with 2
        // deceased under a NormalVerstorben item give "... Anzahl: 5" and "... verstorben Anzahl:
        // 2".
        lines.Add("Item: " + name + " Anzahl: " + item.Operations.Count.ToString(CultureInfo.InvariantCulture));
        if (item.Field.Kind == ExportFieldKind.NormalVerstorben)
        {
            lines.Add("Item: " + name + " verstorben Anzahl: "
                      + item.Operations.LongCount(op => op.Deceased).ToString(CultureInfo.InvariantCulture));
        }
    }

    // WriteOperationenListeToFile — the operation listing per item.
    private static void WriteOperationenListeToFile(List<string> lines, ExportItem item)
    {
        var name = item.Field.Name;
        // Kongenital-1: no count on the item line.
        if (item.Field.Kind == ExportFieldKind.Kongenital1)
        {
            // A null description leaves only the trailing space after the item name.
            lines.Add("Item: " + name + " " + (item.Field.Description ?? ""));
            foreach (var op in item.Operations)
            {
                lines.Add(ResultListeLine(op));
            }

            return;
        }

        // The header ends in the operation count, e.g. "Item: 54.1 Desc[3]" for three operations,
        // with no space before the bracket.
        lines.Add("Item: " + name + " " + (item.Field.Description ?? "") + "["
                  + item.Operations.Count.ToString(CultureInfo.InvariantCulture) + "]");
        foreach (var op in item.Operations)
        {
            lines.Add(ResultListeLine(op));
        }

        // Deceased operations are listed again under their own header, so each of them appears
        // twice in this listing.
        if (item.Field.Kind == ExportFieldKind.NormalVerstorben)
        {
            lines.Add("Item: " + name + " " + (item.Field.Description ?? "") + " verstorbene ["
                      + item.Operations.LongCount(op => op.Deceased).ToString(CultureInfo.InvariantCulture) + "]");
            foreach (var op in item.Operations.Where(op => op.Deceased))
            {
                lines.Add(ResultListeLine(op));
            }
        }
    }

    private static string ResultListeLine(Operation op)
    {
        // Seven fields, each followed by a semicolon, so the line also ends in one after the OPS
        // codes.
        return op.Name + ", " + op.Surname + ";" + op.CaseNumber + ";"
               + Formatting.TransformDateTimeStringToOutput(op.OperationDateTime) + ";" + op.PostalCode + ";"
               + op.Age.ToString(CultureInfo.InvariantCulture) + ";" + op.OpGroupValue + ";" + op.OpsCodes + ";";
    }

    // WriteBundeslandVerteilung: own criteria, only over the herz list, counted by Bundesland.
    private static void WriteBundeslandVerteilung(List<CellValue> cells, List<string> summaryLines, IReadOnlyList<ExportItem> herzItems)
    {
        // Ordinal sorting fixes the order of the summary lines regardless of culture. Every
        // Bundesland value seen goes to the summary, including values not in Bundeslaender.
        var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (var item in herzItems)
        {
            foreach (var op in item.Operations.Where(op => CountsInHerzDistribution(item.Field, op)))
            {
                // An operation listed under several herz items is counted once per item.
                counts[op.Bundesland] = counts.TryGetValue(op.Bundesland, out var existing) ? existing + 1 : 1;
            }
        }

        summaryLines.Add("Verteilung der Herz-Patienten nach Bundesländern");
        foreach (var (bundesland, count) in counts)
        {
            summaryLines.Add(bundesland + " Anzahl: " + count.ToString(CultureInfo.InvariantCulture));
        }

        // Only labels in Bundeslaender reach sheet 5, at row 4 plus their index
        // (Schleswig-Holstein D4, Hamburg D5, Ausland D20). A label with no operations gets no
        // cell rather than a zero.
        for (var i = 0; i < Bundeslaender.Length; i++)
        {
            if (!counts.TryGetValue(Bundeslaender[i], out var count)) continue;
            cells.Add(new CellValue(5, "D" + (4 + i).ToString(CultureInfo.InvariantCulture),
                count.ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }
    }

    // WriteAltersverteilung: age-bucket count, Sheet 4, D21-D30.
    private static void WriteAltersverteilung(List<CellValue> cells, List<string> summaryLines, IReadOnlyList<ExportItem> herzItems)
    {
        // Ten bands filled by AgeBucket, using the same operation filter as the Bundesland count.
        var ageTable = new long[10];
        foreach (var item in herzItems)
        {
            foreach (var op in item.Operations.Where(op => CountsInHerzDistribution(item.Field, op)))
            {
                AgeBucket(ageTable, op.Age);
            }
        }

        for (var i = 0; i < ageTable.Length; i++)
        {
            // The row is 21 + i, so the bands land in D21 (unter 1) through D30 (über 79); unlike
            // the Bundesland cells, empty bands are written as 0.
            cells.Add(new CellValue(4, "D" + (21 + i).ToString(CultureInfo.InvariantCulture),
                ageTable[i].ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }

        // Labels are indexed like ageTable and joined directly to the count, without a separator.
        string[] buckets = { "unter 1 ", "1 bis 9", "10 bis 19", "20 bis 29", "30 bis 39", "40 bis 49", "50 bis 59", "60 bis 69", "70 bis 79", "über 79" };
        summaryLines.Add("Altersverteilung ");
        for (var i = 0; i < ageTable.Length; i++)
        {
            summaryLines.Add(buckets[i] + ageTable[i].ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void AgeBucket(long[] buckets, long age)
    {
        // Thresholds are checked from the top down, so each age falls into the first band it
        // exceeds: 80 gives band 9, 10 gives band 2 and 9 gives band 1, while 0 and negative ages
        // land in band 0.
        if (age > 79) { buckets[9]++; return; }
        if (age > 69) { buckets[8]++; return; }
        if (age > 59) { buckets[7]++; return; }
        if (age > 49) { buckets[6]++; return; }
        if (age > 39) { buckets[5]++; return; }
        if (age > 29) { buckets[4]++; return; }
        if (age > 19) { buckets[3]++; return; }
        if (age > 9) { buckets[2]++; return; }
        if (age > 0) { buckets[1]++; return; }
        buckets[0]++;
    }

    // WriteAltersverteilungGefaesse: count over all Gefäße operations, Sheet 22, D17-D26.
    private static void WriteAltersverteilungGefaesse(List<CellValue> cells, IReadOnlyList<ExportItem> gefaesseItems)
    {
        var ageTable = new long[10];
        foreach (var item in gefaesseItems)
        {
            // Unlike the herz table, no sheet filter applies: every operation of every vascular
            // item is counted, once per item it appears in.
            foreach (var op in item.Operations)
            {
                AgeBucket(ageTable, op.Age);
            }
        }

        for (var i = 0; i < ageTable.Length; i++)
        {
            // The row is 17 + i, giving D17 for unter 1 through D26 for über 79.
            cells.Add(new CellValue(22, "D" + (17 + i).ToString(CultureInfo.InvariantCulture),
                ageTable[i].ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }
    }

    // WriteGesamtsummenGeschlecht: Sheet 4, counters over the male patients of the herz items.
    private static void WriteGesamtsummenGeschlecht(List<CellValue> cells, IReadOnlyList<ExportItem> herzItems)
    {
        // Each counter feeds one cell: the …Hlm counters go to column D and their partners to
        // column F, rows 7 to 14.
        long anzHlm = 0, anz = 0, anz1BisUnter17Hlm = 0, anz1BisUnter17 = 0, anzSHlm = 0, anzS = 0;
        long anzAHlm = 0, anzA = 0, anzWeitereHlm = 0, anzWeitere = 0;
        long anzAndereHlm = 0, anzAndere = 0, anzAortenHlm = 0, anzAorten = 0, anzWeitereKonHlm = 0, anzWeitereKon = 0;

        foreach (var item in herzItems)
        {
            // Sex must equal "M" exactly under the default string comparison; any other value is
            // skipped.
            foreach (var op in item.Operations.Where(op => op.Sex == "M"))
            {
                switch (item.Field.ExcelSheet)
                {
                    case 6:
                        if (op.IsHlm) anzHlm++; else anz++;
                        break;
                    case 7:
                        if (op.IsHlm) anz1BisUnter17Hlm++; else anz1BisUnter17++;
                        break;
                    case 11:
                        // Sheet 11 is split by item list rather than by IsHlm. The lists are tried
                        // in order, the first match wins, and an item in none of them is not
                        // counted.
                        if (SmHlmItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzSHlm++;
                        else if (SmItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzS++;
                        else if (WeitereHlmItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzWeitereHlm++;
                        else if (WeitereItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzWeitere++;
                        break;
                    case 12:
                        // Sheet-12 operations whose main item is not in AdItems are not counted at
                        // all.
                        if (AdItems.Contains(op.ItemMain, StringComparer.Ordinal))
                        {
                            if (op.IsHlm) anzAHlm++; else anzA++;
                        }
                        break;
                    case 13:
                        // KongenitalWeitere items share the Weitere counters with sheet 11, so
                        // both sheets add to D14/F14; all other sheet-13 items go to D9/F9.
                        if (KongenitalWeitere.Contains(op.ItemMain, StringComparer.Ordinal))
                        {
                            if (op.IsHlm) anzWeitereHlm++; else anzWeitere++;
                        }
                        else
                        {
                            if (op.IsHlm) anzWeitereKonHlm++; else anzWeitereKon++;
                        }
                        break;
                    default:
                        // Every other sheet, including 8, 9 and 10, is tested against the Andere
                        // lists first; only sheet 10 then falls through to the Aorten lists.
                        if (AndereHlmItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzAndereHlm++;
                        else if (AndereItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzAndere++;
                        else if (item.Field.ExcelSheet == 10 && AortenHlmItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzAortenHlm++;
                        else if (item.Field.ExcelSheet == 10 && AortenItems.Contains(op.ItemMain, StringComparer.Ordinal)) anzAorten++;
                        break;
                }
            }
        }

        (string Cell, long Value)[] set =
        {
            ("D7", anzHlm), ("D8", anz1BisUnter17Hlm), ("D9", anzWeitereKonHlm), ("D10", anzAortenHlm), ("D11", anzAndereHlm),
            ("D12", anzAHlm), ("D13", anzSHlm), ("D14", anzWeitereHlm),
            ("F7", anz), ("F8", anz1BisUnter17), ("F9", anzWeitereKon), ("F10", anzAorten), ("F11", anzAndere),
            ("F12", anzA), ("F13", anzS), ("F14", anzWeitere),
        };
        foreach (var (cell, value) in set)
        {
            // These sex counter cells are flagged KeepZero, unlike the item, age and
            // Bundesland cells.
            cells.Add(new CellValue(4, cell, value.ToString(CultureInfo.InvariantCulture), KeepZero: true));
        }
    }

    // WriteVoroperationenUndNotfaelle: counts on Sheet 4, one result row per second/third/fourth-OP,
    // one per emergency, one per emergency after PTCA.
    private static void WriteVoroperationenUndNotfaelle(List<CellValue> cells, List<ResultListRow> resultRows,
        IReadOnlyList<ExportItem> herzItems, ref int position)
    {
        long notfall = 0, anzViertOp = 0, anzDrittOp = 0, anzZweitOp = 0;
        var zweitOps = new List<string[]>();
        var drittOps = new List<string[]>();
        var viertOps = new List<string[]>();
        var notfaelle = new List<string[]>();
        var nachPtca = new List<string[]>();

        foreach (var item in herzItems)
        {
            foreach (var op in item.Operations.Where(op => CountsInHerzDistribution(item.Field, op)))
            {
                // Only the highest matching tier counts: 3 or more previous open-heart operations
                // gives Viert-OP, 2 gives Dritt-OP and 1 gives Zweit-OP. The emergency test below
                // is independent, so one operation can yield up to three rows.
                if (op.PreviousOperationsOpenHeart > 2) { viertOps.Add(ZusatzRow("Viert-OP und mehr", op)); anzViertOp++; }
                else if (op.PreviousOperationsOpenHeart > 1) { drittOps.Add(ZusatzRow("Dritt-OP", op)); anzDrittOp++; }
                else if (op.PreviousOperationsOpenHeart > 0) { zweitOps.Add(ZusatzRow("Zweit-OP", op)); anzZweitOp++; }

                // Emergency flags are compared as the string "1". Emergency after PTCA is only
                // checked for emergencies, and it gets rows but no cell of its own.
                if (op.Emergency == "1")
                {
                    notfall++;
                    notfaelle.Add(ZusatzRow("Notfall", op));
                    if (op.EmergencyAfterPtca == "1") nachPtca.Add(ZusatzRow("Notfall nach PTCA", op));
                }
            }
        }

        cells.Add(new CellValue(4, "A22", anzZweitOp.ToString(CultureInfo.InvariantCulture), KeepZero: true));
        cells.Add(new CellValue(4, "A24", anzDrittOp.ToString(CultureInfo.InvariantCulture), KeepZero: true));
        cells.Add(new CellValue(4, "A26", anzViertOp.ToString(CultureInfo.InvariantCulture), KeepZero: true));
        cells.Add(new CellValue(4, "F22", notfall.ToString(CultureInfo.InvariantCulture), KeepZero: true));

        // Rows are written group by group in this fixed order, continuing the position left by the
        // herz item pass on the same result sheet.
        foreach (var group in new[] { zweitOps, drittOps, viertOps, notfaelle, nachPtca })
        {
            foreach (var row in group)
            {
                position++;
                // The twenty-column row mirrors ErgebnisListeColumns. ZusatzRow columns 0 to 6
                // keep their place and 7 to 11 shift one to the right, leaving index 7 (age in
                // days there) empty and the item columns 13 to 19 blank.
                var zusatzRow = Enumerable.Repeat(string.Empty, 20).ToArray();
                zusatzRow[0] = row[0];
                zusatzRow[1] = row[1];
                zusatzRow[2] = row[2];
                zusatzRow[3] = row[3];
                zusatzRow[4] = row[4];
                zusatzRow[5] = row[5];
                zusatzRow[6] = row[6];
                zusatzRow[8] = row[7];
                zusatzRow[9] = row[8];
                zusatzRow[10] = row[9];
                zusatzRow[11] = row[10];
                zusatzRow[12] = row[11];
                resultRows.Add(new ResultListRow(HerzErgebnisSheet, position, zusatzRow, KeepZero: false));
            }
        }
    }

    // Twelve columns for the Voroperationen/Notfälle rows; column 7 of the result row stays empty.
    private static string[] ZusatzRow(string label, Operation op) => new[]
    {
        label,
        op.Name + ", " + op.Surname,
        op.CaseNumber,
        Formatting.TransformDateTimeStringToOutput(op.OperationDateTime),
        op.Sex,
        op.PostalCode,
        op.Age.ToString(CultureInfo.InvariantCulture),
        op.Deceased ? "J" : "",
        op.IsHlm ? "J" : "N",
        op.OpsCodes,
        op.OpGroupValue + " - " + op.OpGroupText,
        op.HamburgCode + " - " + op.HamburgText,
    };

    // WriteAdZusatzDaten: own criteria, only over the herz list.
    private static void WriteAdZusatzDaten(List<CellValue> cells, IReadOnlyList<ExportItem> herzItems)
    {
        // Every AdZusatz item starts at zero, so each map lookup below finds its key and items
        // without hits are written as 0.
        var counters = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (main, _) in AdZusatz)
        {
            counters[main] = 0;
        }

        foreach (var item in herzItems)
        {
            // sheets 8 and 9 are skipped entirely
            if (item.Field.ExcelSheet == 8 || item.Field.ExcelSheet == 9) continue;
            foreach (var op in item.Operations)
            {
                foreach (var (hit, fifth) in AdZusatz)
                {
                    // Only operations for which IsHerz holds for the searched item are considered.
                    // Those whose main item is that item or its SecondOf pair are excluded, e.g.
                    // for "54.1" those with ItemMain "54.1" or "54.2", and for "311.2" those with
                    // "311.2" or "311.1".
                    if (!op.IsHerz(hit)) continue;
                    if (op.ItemMain == hit || op.ItemMain == SecondOf(hit)) continue;
                    counters[hit]++;
                    // ItemFifth is overwritten on each hit, so with several hits the last pair in
                    // AdZusatz order remains. An operation listed under several items is counted
                    // for each.
                    op.ItemFifth = fifth;
                }
            }
        }

        (string Cell, string Main)[] map =
        {
            ("D24", "54.1"), ("D25", "55.1"), ("D26", "56.1"), ("D27", "57.1"), ("D28", "58.1"),
            ("D29", "58a.1"), ("D30", "59.1"), ("D31", "60a.1"), ("D32", "60b.1"), ("D33", "60c.1"), ("D34", "60.1"),
            ("D39", "311.2"), ("D40", "312.2"), ("D41", "313.2"), ("D42", "314.2"), ("D43", "315.2"),
            ("D44", "316.2"), ("D45", "317.2"), ("D46", "318.2"),
            ("D47", "321.2"), ("D48", "322.2"), ("D49", "323.2"), ("D50", "324.2"), ("D51", "325.2"),
            ("D52", "326.2"), ("D53", "327.2"), ("D54", "328.2"), ("D55", "330.2"),
        };
        // Cells follow the map order on sheet 12, covering D24 to D34 and D39 to D55, with D35 to
        // D38 left untouched.
        foreach (var (cell, main) in map)
        {
            cells.Add(new CellValue(12, cell, counters[main].ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }
    }

    // A trailing "1" becomes "2"; any other last character becomes "1".
    private static string SecondOf(string hit) =>
        hit.EndsWith('1') ? hit[..^1] + "2" : hit[..^1] + "1";

    // WriteGesamtsummenGefaesse: Sheet 22, counts and male counts per vascular sheet, plus emergencies.
    private static void WriteGesamtsummenGefaesse(List<CellValue> cells, IReadOnlyList<ExportItem> gefaesseItems)
    {
        // Sheets 23 to 25 give a plain total with a male subset each. Sheet 26 splits by the
        // IsGefaesse checks for 69.1 and 70.1 into C10/D10, with the rest going to C11/D11.
        long anzBPlasty = 0, anzBPlastyM = 0, anzEndo = 0, anzEndoM = 0, anzMAoEurOp = 0, anzMAoEurOpM = 0;
        long anzIAoHloA = 0, anzIAoHloAM = 0, anzAndere = 0, anzAndereM = 0, notfall = 0;
        foreach (var item in gefaesseItems)
        {
            foreach (var op in item.Operations)
            {
                // Emergencies are counted before the sheet switch, so operations on any vascular
                // sheet, including ones outside 23 to 26, add to G20.
                if (op.Emergency == "1") notfall++;
                switch (item.Field.ExcelSheet)
                {
                    case 23:
                        anzBPlasty++;
                        if (op.Sex == "M") anzBPlastyM++;
                        break;
                    case 24:
                        anzEndo++;
                        if (op.Sex == "M") anzEndoM++;
                        break;
                    case 25:
                        anzMAoEurOp++;
                        if (op.Sex == "M") anzMAoEurOpM++;
                        break;
                    case 26:
                        if (op.IsGefaesse("69.1") || op.IsGefaesse("70.1")) { anzIAoHloA++; if (op.Sex == "M") anzIAoHloAM++; }
                        else { anzAndere++; if (op.Sex == "M") anzAndereM++; }
                        break;
                }
            }
        }

        (string Cell, long Value)[] set =
        {
            ("C7", anzBPlasty), ("D7", anzBPlastyM),
            ("C8", anzEndo), ("D8", anzEndoM),
            ("C9", anzMAoEurOp), ("D9", anzMAoEurOpM),
            ("C10", anzIAoHloA), ("D10", anzIAoHloAM),
            ("C11", anzAndere), ("D11", anzAndereM),
            ("G20", notfall),
        };
        foreach (var (cell, value) in set)
        {
            // Unlike the herz sex counters, these cells are not flagged KeepZero.
            cells.Add(new CellValue(22, cell, value.ToString(CultureInfo.InvariantCulture), KeepZero: false));
        }
    }

    private static bool CountsInHerzDistribution(ExportFieldDefinition field, Operation op)
    {
        // Sheets 6, 7, 10 and 12 count fully and 11 only with HLM. Sheet 13 counts everything
        // except non-HLM KongenitalWeitere items, and any other sheet, 8 and 9 among them, not at
        // all.
        return field.ExcelSheet switch
        {
            6 or 7 or 10 => true,
            11 => op.IsHlm,
            12 => true,
            13 => !KongenitalWeitere.Contains(op.ItemMain, StringComparer.Ordinal) || op.IsHlm,
            _ => false,
        };
    }

    // BuildThgListeRows: one raw row per imported operation — no grouping run.
    private static List<ThgListRow> BuildThgListeRows(IReadOnlyList<Case> cases)
    {
        var rows = new List<ThgListRow>();
        // Rows keep case order and, within a case, operation order.
        foreach (var c in cases)
        {
            foreach (var op in c.Operations)
            {
                // ItemFourth and ItemFifth are not part of the raw row.
                rows.Add(new ThgListRow(op.ItemMain, op.ItemSecond, op.ItemThird, op.ItemGefaesse, op.ItemThorax, op.ImportString, op.IsHlm));
            }
        }

        return rows;
    }

    // ---- literal item lists ----

    // Further congenital items, counted apart on Sheet 4 and in the HLM distribution test.
    private static readonly string[] KongenitalWeitere =
    {
        "98d.1", "98e.1", "98f.1", "98g.1", "98h.1", "98i.1",
    };

    /// <summary>
    /// Sheet-11 items counted as HLM for the sex totals, tested first.
    /// </summary>
    private static readonly string[] SmHlmItems =
    {
        "61.10", "62.10", "63.10", "61.11", "62.11", "63.11", "61.12", "62.12", "63.12", "61.13", "62.13", "63.13",
        "66.10", "64.11", "65.11", "66.11", "64.12", "65.12", "66.12", "64.13", "65.13", "66.13",
        "67.1", "68.1", "69.1", "70.1", "71.1",
    };

    /// <summary>
    /// Non-HLM counterpart for sheet 11, tested second.
    /// </summary>
    private static readonly string[] SmItems =
    {
        "61.20", "62.20", "63.20", "61.21", "62.21", "63.21", "61.22", "62.22", "63.22", "61.23", "62.23", "63.23",
        "66.20", "64.21", "65.21", "66.21", "64.22", "65.22", "66.22", "64.23", "65.23", "66.23",
        "67.2", "68.2", "69.2", "70.2", "71.2",
    };

    /// <summary>
    /// Tested third on sheet 11; its counter is shared with the HLM KongenitalWeitere items of
    /// sheet 13.
    /// </summary>
    private static readonly string[] WeitereHlmItems =
    {
        "47.1", "48.1", "59.1", "104.1",
        "99.1", "102.1",
    };

    /// <summary>
    /// Tested last on sheet 11; its counter is shared with the non-HLM KongenitalWeitere items of
    /// sheet 13.
    /// </summary>
    private static readonly string[] WeitereItems =
    {
        "47.2", "48.2", "59.2",
        "100.2", "101.2", "102.2", "104.2", "99.2",
    };

    /// <summary>
    /// Sheet-12 items that enter the sex totals; the HLM split comes from IsHlm, not from the list.
    /// </summary>
    private static readonly string[] AdItems =
    {
        "54.1", "54.2", "55.1", "55.2", "56.1", "56.2", "57.1", "57.2", "58.1", "58.2", "58a.1", "58a.2",
        "60a.1", "60b.1", "60c.1", "60a.2", "60b.2", "60c.2", "60.1", "60.2",
    };

    /// <summary>
    /// Tested on every sheet other than 6, 7, 11, 12 and 13, before the Aorten lists.
    /// </summary>
    private static readonly string[] AndereHlmItems =
    {
        "200.1",
        "50.1", "51.1", "52.1", "53.11", "53a.1", "53aa.1", "53b.1", "53c.1",
        "311.1", "312.1", "313.1", "314.1", "315.1", "316.1", "317.1", "318.1", "321.1", "322.1", "323.1",
        "324.1", "325.1", "326.1", "327.1", "328.1", "330.1",
    };

    /// <summary>
    /// Non-HLM counterpart, tested right after AndereHlmItems.
    /// </summary>
    private static readonly string[] AndereItems =
    {
        "200.2",
        "52.2", "53aa.2", "53.21", "53c.2",
        "311.2", "312.2", "313.2", "314.2", "315.2", "316.2", "317.2", "318.2",
        "321.2", "322.2", "323.2", "324.2", "325.2", "326.2", "327.2", "328.2", "330.2",
    };

    /// <summary>
    /// Consulted only for sheet 10, after both Andere lists miss.
    /// </summary>
    private static readonly string[] AortenHlmItems =
    {
        "41.1", "42a.1", "42b.1", "42c.1", "42d.1", "42e.1", "43.1", "44.1", "45.1", "46.1", "49.1",
    };

    /// <summary>
    /// Non-HLM counterpart for sheet 10, tested last.
    /// </summary>
    private static readonly string[] AortenItems =
    {
        "45.2", "46.2", "49.2",
    };

    // Item to look for and the value then set as ItemFifth of the operation.
    private static readonly (string Hit, string Fifth)[] AdZusatz =
    {
        ("54.1", "54.1x"), ("55.1", "55.1x"), ("56.1", "56.1x"), ("57.1", "57.1x"), ("58a.1", "58a.1x"),
        ("58.1", "58.1x"), ("59.1", "59.1x"), ("60.1", "60.1x"), ("60a.1", "60a.1x"), ("60b.1", "60b.1x"),
        ("60c.1", "60c.1x"), ("311.2", "311.1x"), ("312.2", "312.1x"), ("313.2", "313.1x"), ("314.2", "314.1x"),
        ("315.2", "315.1x"), ("316.2", "316.1x"), ("317.2", "317.1x"), ("318.2", "318.1x"), ("321.2", "321.1x"),
        ("322.2", "322.1x"), ("323.2", "323.1x"), ("324.2", "324.1x"), ("325.2", "325.1x"), ("326.2", "326.1x"),
        ("327.2", "327.1x"), ("328.2", "328.1x"), ("330.2", "330.1x"),
    };

    // Bundesland labels in the row order of the distribution sheet.
    private static readonly string[] Bundeslaender =
    {
        "Schleswig-Holstein", "Hamburg", "Niedersachsen", "Bremen", "Nordrhein-Westfalen", "Hessen",
        "Rheinland-Pfalz", "Saarland", "Baden-Württemberg", "Bayern", "Berlin", "Brandenburg",
        "Sachsen-Anhalt", "Sachsen", "Mecklenburg-Vorpommern", "Thüringen", "Ausland",
    };
}
