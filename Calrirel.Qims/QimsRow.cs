/*
 * Turns one database result row for an operation into the string values of one export line. The
 * static constructor fixes 136 column names in HeaderFields, and Build emits values for those
 * columns in the same order, then appends eight person and group values that have no header name.
 * Most values come straight from the row as trimmed text or as "1"/"0" flags. Previous-operation
 * counts, post-infarction VSD, procedure and diagnosis codes, and a fallback heart-catheter
 * finding come from IQimsLookup. Procedure and diagnosis lists are padded or cut to exactly 50
 * entries each, so the later columns stay aligned with the header.
 */
using System.Data;
using System.Globalization;
using Calrirel.Domain;

namespace Calrirel.Qims;

/// <summary>
/// Baut aus einer Such-Zeile der Qs-Statistik die Spaltenwerte in Headerreihenfolge.
/// </summary>
public static class QimsRow
{
    /// <summary>Die Spaltenreihenfolge der Kopf- und der gebundenen Zeilen.</summary>
    public static readonly string[] HeaderFields;

    // Kultur, mit der Feldwerte in Text umgewandelt werden.
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    // Eingriffscodes, die als Zusatzeingriff zur Bypassoperation gelten.
    private static readonly string[] BypassAdditions = ["12", "13", "15", "20", "23", "29", "30", "38", "40", "41", "49", "50", "92", "95", "96"];

    /// <summary>
    /// The header has 30 case and risk columns, then OPS_1 to OPS_50, then ICD_1 to ICD_50, then
    /// six trailing columns, which makes 136 names.
    /// </summary>
    static QimsRow()
    {
        var header = new List<string>
        {
            "IK", "Fallnummer", "Relakey", "Geschlecht",
            "Plz", "Entlassungsgrund", "Ater_Jahre", "Alter_Tage",
            "OP_Datum", "Notfall", "Notfall_nach_Ptca", "Anzahl_voroperationen",
            "Chronische_Lungenerkrankung", "Extrakardiale_Arteriopathie", "Neurologische_Dysfunktion", "fruehere_Herzoperation", "Serum_Kreatinin",
            "aktive_Endokarditis", "KritischerPraeoperativerStatus", "Instabile_Angina", "LVEF_1", "LVEF_2",
            "Kürzlicher_Myokardinfarkt", "Pulmonale_Hypertonie", "Zusatzeingriffe_zur_Bypassoperation", "Eingriff_an_der_thorakalen_Aorta", "Post_Infarkt_VSD",
            "Aristotle_Basic_Score", "Aristotle_Comprehensive_Score", "Risiko_Kategorie"
        };

        header.AddRange(Enumerable.Range(1, 50).Select(i => "OPS_" + i.ToString(CultureInfo.InvariantCulture)));
        header.AddRange(Enumerable.Range(1, 50).Select(i => "ICD_" + i.ToString(CultureInfo.InvariantCulture)));
        header.Add("OP_RELAKEY");
        header.Add("Diabetes_Mellitus");
        header.Add("Herzrhythmus");
        header.Add("Euroscore");
        header.Add("KCH_Score");
        header.Add("HLM");
        HeaderFields = header.ToArray();
    }

    /// <summary>
    /// Baut den Zeilenwert in Headerreihenfolge aus einer Such-Zeile.
    /// </summary>
    /// <param name="record">Die Such-Zeile.</param>
    /// <param name="lookup">Die Hilfsabfragen für die Felder neben der Zeile.</param>
    /// <param name="plzType">Der PLZ-Typ.</param>
    /// <returns>Die Werte in <see cref="HeaderFields"/>-Reihenfolge, gefolgt von den Personen- und Gruppenfeldern.</returns>
    public static string[] Build(IDataRecord record, IQimsLookup lookup, int plzType)
    {
        var patient = record.GetString(record.GetOrdinal("qs_stamm_relakey"));
        // Substring throws unless qs_op_relakey has at least 28 characters. The 28-character
        // prefix keys the procedure and diagnosis lookups and becomes OP_RELAKEY.
        var operation = record.GetString(record.GetOrdinal("qs_op_relakey")).Substring(0, 28);
        // A null GEP_OP reads as "", which matches none of the code checks below; padding is
        // trimmed, so " 92 " counts as 92.
        var operationCode = Str(record, "GEP_OP").Trim();
        var dringlich = Text(record, "dringlich").Trim();
        // Computed once up front because both LVEF_1 and LVEF_2 are taken from the same result.
        var (moderate, severe) = Lvef(record, lookup, patient);

        // The capacity of 144 is the 136 header columns plus the eight trailing values added at
        // the end.
        var row = new List<string>(144)
        {
            "IK",                                                                                   // IK
            Text(record, "aufn_num2"),                                                              // Fallnummer
            Text(record, "qs_stamm_relakey").Trim(),                                                // Relakey
            Text(record, "geschlecht").Trim(),                                                      // Geschlecht
            PlzNormalizer.Normalize(Text(record, "plzneu").Trim(), Text(record, "pat_telfon").Trim(), plzType),                                                                    // Plz
            Text(record, "ent_gr_kl").Trim(),                                                       // Entlassungsgrund
        };
        // Age always returns two entries, so the columns stay aligned even when dates are missing.
        row.AddRange(Age(record));                                                                 // Ater_Jahre, Alter_Tage
        row.Add(OperationDateTime(record));                                                        // OP_Datum
        row.Add(Flag(dringlich == "3" || dringlich == "4"));                                       // Notfall
        // Set whenever Notfall is set, and also when komp_eing is "4".
        row.Add(Flag(dringlich == "3" || dringlich == "4" || Text(record, "komp_eing").Trim() == "4"));          // Notfall_nach_Ptca
        row.Add(PreviousOperations(record, lookup, patient));                                      // Anzahl_voroperationen
        row.Add(Flag(Str(record, "beglcopd").Trim() == "2"));                                      // Chronische_Lungenerkrankung
        // In the HERZVOROP pattern, `and` binds tighter than `or`, so it matches 90 to 94 or
        // exactly 19, 29 or 49. For example, 92 or 29 sets the flag and 95 does not.
        row.Add(Flag(
            Str(record, "a_pavk_e") == "J" ||
            Str(record, "beglcerva") == "J" ||
            Str(record, "A_AOANEU") == "J" ||
            Str(record, "A_SOART") == "J" ||
            operationCode is "19" or "29" or "49" or "90" or "91" or "92" or "93" or "94" ||
            Int(record, "HERZVOROP") is >= 90 and <= 94 or 19 or 29 or 49));                       // Extrakardiale_Arteriopathie
        // Values 2 through 8 count; 1 and 9 do not.
        row.Add(Flag(Int(record, "A_NEURE_R") is > 1 and < 9));                                    // Neurologische_Dysfunktion
        // The HERZVOROP pattern reads as 10 to 16, 19 to 29, 40 or 41, so 17 fails and 25 passes.
        row.Add(Flag(
            Int(record, "herzvoanz") > 0 ||
            Str(record, "HVOP_KLJN") == "J" ||
            Int(record, "HERZVOROP") is >= 10 and <= 16 or >= 19 and <= 29 or 40 or 41));          // fruehere_Herzoperation
        // Either unit triggers the flag: 2.3 in KREA_PRAE or 201 in KREA_MMOL sets it. KREA_PRAE
        // is read with GetFloat and must not be null.
        row.Add(Flag(record.GetFloat(record.GetOrdinal("KREA_PRAE")) > 2.2 ||
                     Int(record, "KREA_MMOL") > 200));                                             // Serum_Kreatinin
        row.Add(Flag(
            Int(record, "INFEKT")  == 4 ||
            Int(record, "INFEKT2") == 4 ||
            Int(record, "INFEKT3") == 4));                                                         // aktive_Endokarditis
        row.Add(Flag(
            Int(record, "A_SCHOC_R") == 2 ||
            Int(record, "A_REAN_R")  == 2 ||
            Str(record, "A_PBEAT") == "J" ||
            Str(record, "M_INOTROP") == "J" ||
            Int(record, "BG_HRHY_R") == 4)); // KritischerPraeoperativerStatus
        row.Add(Flag(Str(record, "M_NITRATI") == "J" || Int(record, "NYHA_KORO") > 5));             // Instabile_Angina
        row.Add(Flag(moderate));                                                                   // LVEF_1
        row.Add(Flag(severe));                                                                     // LVEF_2
        row.Add(Flag(Int(record, "A_INFA_R") is 2 or 3));                                          // Kürzlicher_Myokardinfarkt
        row.Add(Flag(Str(record, "A_PUHYP") == "J"));                                              // Pulmonale_Hypertonie
        // The code was trimmed where it was read, so " 13 " still matches an entry of
        // BypassAdditions.
        row.Add(Flag(BypassAdditions.Contains(operationCode)));         // Zusatzeingriffe_zur_Bypassoperation
        row.Add(Flag(operationCode == "92"));                                                    // Eingriff_an_der_thorakalen_Aorta
        // Keyed by qs_base_relakey, unlike the other lookups, which use the patient key or the
        // 28-character operation key.
        row.Add(Flag(lookup.CountPostInfarctionVsd(record.GetString(record.GetOrdinal("qs_base_relakey"))) > 0)); // Post_Infarkt_VSD
        // The three score columns are emitted as constant zeros.
        row.AddRange(new[] { "0", "0", "0" });                                                    // Aristotle_Basic_Score, Aristotle_Comprehensive_Score, Risiko_Kategorie
        // Blank procedure codes are dropped before Fifty, so the "" padding only appears after the
        // real codes.
        row.AddRange(Fifty(lookup.Procedures(operation).Select(code => code.Trim()).Where(code => code.Length > 0)));                                   // OPS_1…OPS_50
        // Each diagnosis can give a main and an additional code, so 30 diagnoses that all have
        // additional codes yield 60 codes, of which Fifty keeps the first 50.
        row.AddRange(Fifty(lookup.Diagnoses(operation).SelectMany(Codes)));                       // ICD_1…ICD_50
        // Spaces inside the key become '#', so "A B" yields "A#B".
        row.Add(operation.Replace(' ', '#'));                                                      // OP_RELAKEY
        // The raw integer is written, not a flag.
        row.Add(Int(record, "BG_DIABET").ToString(CultureInfo.InvariantCulture));                  // Diabetes_Mellitus
        row.Add(Int(record, "BG_HRHY_R").ToString(CultureInfo.InvariantCulture));                  // Herzrhythmus
        row.Add("");                                                                               // Euroscore
        row.Add("");                                                                               // KCH_Score
        // "J" in OP_KINDOP wins; otherwise the trimmed TG_KINDOP text is taken as it is.
        row.Add(Text(record, "OP_KINDOP").Trim() == "J" ? "J" : Text(record, "TG_KINDOP").Trim()); // HLM
        // From here on come eight values that HeaderFields does not name, so consumers must read
        // them by position after index 135.
        row.Add(Text(record, "name").Trim());                                                      // Name
        row.Add(Text(record, "vorname").Trim());                                                   // Vorname
        row.Add(Text(record, "geb_datum").Trim());                                                 // Geb_Datum
        row.Add(Text(record, "hh_code").Trim());                                                   // HH_CODE
        row.Add("");                                                                               // NameModus
        row.Add(Text(record, "op__grupp").Trim());                                                 // OP_GRUPP
        row.Add("");                                                                               // OP_GRUPP_NACHAUFNAHME
        row.Add(Text(record, "thg_lstk").Trim());                                                  // THG_LSTK
        return row.ToArray();
    }

    // Berechnet Alter in Jahren und Tagen: Tage zählen, wenn unter einem Jahr.
    private static string[] Age(IDataRecord record)
    {
        var birthOrdinal = record.GetOrdinal("geb_datum");
        var opOrdinal = record.GetOrdinal("op_datum");
        // If either date is missing, both age columns stay empty instead of throwing.
        if (record.IsDBNull(birthOrdinal) || record.IsDBNull(opOrdinal))
        {
            return ["", ""];
        }

        var birth = record.GetDateTime(birthOrdinal);
        var op = record.GetDateTime(opOrdinal);
        // This is the calendar-year difference, reduced below when the birthday has not yet come
        // in the operation year.
        var years = op.Year - birth.Year;
        // Only a difference above one year is given in whole years. A difference of 0 or 1 falls
        // through to the day count, so infants get their age in days.
        if (years > 1)
        {
            // For example, someone born in June and operated in March eight calendar years later
            // goes from 8 to 7 years.
            if (birth.Month > op.Month || (birth.Month == op.Month && birth.Day > op.Day))
            {
                years--;
            }

            return [years.ToString(CultureInfo.InvariantCulture), "0"];
        }

        var days = (op - birth).Days;
        // For example, someone born in December and operated 40 days later in January has a year
        // difference of 1 and 40 days, giving "0","40". A span of 400 days gives "1","0".
        return days < 365 ? ["0", days.ToString(CultureInfo.InvariantCulture)] : ["1", "0"];
    }

    // Bildet diesen Wert im Qs-Stil nach.
    private static string OperationDateTime(IDataRecord record)
    {
        var opOrdinal = record.GetOrdinal("op_datum");
        if (record.IsDBNull(opOrdinal))
        {
            return "";
        }

        // The op_anf text is split at the comma into an hour part and a minute part. Text uses the
        // German culture, so a decimal value also comes out with a comma.
        var parts = Text(record, "op_anf").Split(',');
        var time = parts.Length > 1 ? parts[1] : "";
        var date = record.GetDateTime(opOrdinal).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Builds yyyyMMddHHmmss: "8,30" appends "083000" to the date, and "14" alone appends
        // "140000".
        return date + parts[0].PadLeft(2, '0') + time.PadRight(2, '0') + "00";
    }

    // Zählt die Vor-Operationen des Patienten.
    private static string PreviousOperations(IDataRecord record, IQimsLookup lookup, string patient)
    {
        var previousOrdinal = record.GetOrdinal("anf_datum");
        var previous = 0;
        if (!record.IsDBNull(previousOrdinal))
        {
            // Without anf_datum the count stays 0 and herzvoanz alone decides. For example, a
            // lookup count of 1 and herzvoanz 2 give "2".
            previous = lookup.CountPreviousOperations(patient, record.GetDateTime(previousOrdinal));
        }

        // Der größere Wert aus gezählten Vor-OPs und HERZVOANZ zählt.
        return Math.Max(previous, Int(record, "herzvoanz")).ToString(CultureInfo.InvariantCulture);
    }

    // Ordnet die Pumpfunktion ein: zuerst aus den Feldern der Zeile, sonst aus der letzten
    // Herzkatheteruntersuchung zum OP-Datum.
    private static (bool Moderate, bool Severe) Lvef(IDataRecord record, IQimsLookup lookup, string patient)
    {
        // The row's own values win when they classify. For example, VENTFUNK 0 with LVEF 45 gives
        // moderate without any lookup.
        var stationClass = LvefCategory(Int(record, "VENTFUNK"), Int(record, "LVEF"));
        if (stationClass is not null)
        {
            return stationClass.Value;
        }

        // Reached only when the row's values do not classify. Without op_datum there is no
        // catheter finding to date, so neither flag is set.
        var opOrdinal = record.GetOrdinal("op_datum");
        if (record.IsDBNull(opOrdinal))
        {
            return (false, false);
        }

        var catheter = lookup.LatestHeartCatheter(patient, record.GetDateTime(opOrdinal));
        if (catheter is null)
        {
            return (false, false);
        }

        // A catheter finding that also does not classify yields neither flag.
        return LvefCategory(catheter.Value.Ventfunk, catheter.Value.Lvef) ?? (false, false);
    }

    /// <summary>
    /// VENTFUNK 3 or 4 decides on its own. Otherwise LVEF 30 to 50 is moderate and 1 to 29 is
    /// severe. Zero, negative values or values above 50 give null, so the caller tries the next
    /// source.
    /// </summary>
    private static (bool Moderate, bool Severe)? LvefCategory(int ventfunk, int lvef) => ventfunk switch
    {
        3 => (true, false),
        4 => (false, true),
        _ => lvef is >= 30 and <= 50 ? (true, false) : lvef is > 0 and < 30 ? (false, true) : null,
    };

    // Gibt Haupt- und Zusatzcode einer Diagnose zurück.
    private static IEnumerable<string> Codes((string Icd10, string SecondaryCode) diagnosis)
    {
        var code = diagnosis.Icd10.Trim();
        // An empty main code drops the whole diagnosis, including any additional code. For
        // example, (" ", "X") yields nothing and ("A", " ") yields only "A".
        if (code.Length == 0)
        {
            yield break;
        }

        yield return code;
        var secondary = diagnosis.SecondaryCode.Trim();
        if (secondary.Length > 0)
        {
            yield return secondary;
        }
    }

    // Nimmt die ersten 50 Codes und füllt auf 50 Einträge auf.
    private static IEnumerable<string> Fifty(IEnumerable<string> codes)
    {
        // Take stops enumeration after 50 codes. The padding then brings 3 codes up to 3 plus 47
        // empty strings, and 50 or more codes need none.
        var firstFifty = codes.Take(50).ToList();
        firstFifty.AddRange(Enumerable.Repeat("", 50 - firstFifty.Count));
        return firstFifty;
    }

    // Wandelt einen Wahrheitswert in "1" oder "0" um.
    private static string Flag(bool value) => value ? "1" : "0";

    // Gibt den Feldwert als Text zurück.
    private static string Text(IDataRecord record, string column) => Convert.ToString(record.GetValue(record.GetOrdinal(column)), German) ?? "";

    // Liefert das Textfeld oder einen leeren Text bei DBNull.
    private static string Str(IDataRecord record, string column)
    {
        var ordinal = record.GetOrdinal(column);

        // GetString needs a text column. DBNull maps to "", so comparisons with "J" simply fail.
        return !record.IsDBNull(ordinal) ? record.GetString(ordinal) : "";
    }

    // Liefert das Ganzzahlfeld.
    private static int Int(IDataRecord record, string column) => record.GetInt32(record.GetOrdinal(column));
}
