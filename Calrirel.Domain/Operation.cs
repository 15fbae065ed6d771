/*
 * Holds one operation's patient, risk and procedure fields as text, plus per-item hit counts in
 * five dictionaries keyed by exact item text. The Is* checks test whether an item is a key in
 * those dictionaries. The two bypass methods turn the counts in HerzHits into graft totals by
 * giving each item a multiplier from one to five. HerzHits must already be filled before
 * SetBypassKomplett or SetBypassArteriell runs, since both read it and rebuild their total from
 * zero.
 */
namespace Calrirel.Domain;

public sealed class Operation
{
    public long Age { get; set; }

    public string Ik { get; set; } = "";

    public string CaseNumber { get; set; } = "";

    public string Sex { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string DischargeReason { get; set; } = "";

    public string AgeInDays { get; set; } = "";

    public string OperationDateTime { get; set; } = "";

    /// <summary>
    /// Defaults to "N", but the row reader always overwrites it with the cell's text, even when
    /// that cell is empty.
    /// </summary>
    public string Emergency { get; set; } = "N";

    public string EmergencyAfterPtca { get; set; } = "N";

    public string PreviousOperations { get; set; } = "";

    /// <summary>
    /// Parsed from the same cell as PreviousOperations when that cell is non-empty, so both hold
    /// one value in two forms.
    /// </summary>
    public int PreviousOperationsOpenHeart { get; set; }

    public string ChronicLungDisease { get; set; } = "";

    public string ExtracardiacArteriopathy { get; set; } = "";

    public string NeurologicalDysfunction { get; set; } = "";

    public string PreviousHeartOperation { get; set; } = "";

    public string SerumCreatinine { get; set; } = "";

    public string ActiveEndocarditis { get; set; } = "";

    public string CriticalPreoperativeStatus { get; set; } = "";

    public string UnstableAngina { get; set; } = "";

    public string LeftVentricularDysfunctionLimited { get; set; } = "";

    public string LeftVentricularDysfunctionPoor { get; set; } = "";

    public string RecentMyocardialInfarction { get; set; } = "";

    public string PulmonaryHypertension { get; set; } = "";

    public string AdditionalBypassProcedures { get; set; } = "";

    public string ThoracicAortaProcedure { get; set; } = "";

    public string PostInfarctionVsd { get; set; } = "";

    public string OperationId { get; set; } = "";

    public string Emah { get; set; } = "";

    /// <summary>
    /// Row cells joined with ';' and each '#' replaced by a space; cut back to the leading columns
    /// when trailing name columns are read.
    /// </summary>
    public string ImportString { get; set; } = "";

    public string OpsCodes { get; set; } = "";

    public string Name { get; set; } = "";

    public string Surname { get; set; } = "";

    public string BirthDate { get; set; } = "";

    public string HamburgCode { get; set; } = "";

    public string HamburgText { get; set; } = "";

    public string OpGroupValue { get; set; } = "";

    public string OpGroupText { get; set; } = "";

    public string OldThgLstk { get; set; } = "";

    public string Bundesland { get; set; } = "";

    /// <summary>
    /// SetBypassKomplett only ever sets this to true through |=, so a true value survives later
    /// calls.
    /// </summary>
    public bool IsHlm { get; set; }

    /// <summary>
    /// The row reader copies this only onto the first operation it reads for a case.
    /// </summary>
    public bool Deceased { get; set; }

    public string ItemMain { get; set; } = "";

    public string ItemSecond { get; set; } = "";

    public string ItemThird { get; set; } = "";

    public string ItemFourth { get; set; } = "";

    public string ItemFifth { get; set; } = "";

    public string ItemGefaesse { get; set; } = "";

    public string ItemThorax { get; set; } = "";

    public bool CountMultiple { get; set; } = true;

    /// <summary>
    /// Keys are compared ordinally, so an item matches only with exact case and spelling; the
    /// values are hit counts that the bypass totals use as factors.
    /// </summary>
    public Dictionary<string, int> HerzHits { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, int> GefaesseHits { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, int> ThoraxHits { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, int> AhfJHits { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, int> AhfNHits { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Sum of count times multiplier over HerzHits, recomputed on each SetBypassKomplett call.
    /// </summary>
    public long BypassTotal { get; private set; }

    public long BypassArterial { get; private set; }

    /// <summary>
    /// Each table lists the items whose count is weighted by the number in its name; the five
    /// tables of a family share no item.
    /// </summary>
    private static readonly string[] OneBypass =
        ["31.11", "31.12", "31.13", "31.21"];

    private static readonly string[] TwoBypass =
        ["32.11", "32.12", "32.13", "32.21"];

    private static readonly string[] ThreeBypass =
        ["33.11", "33.12", "33.13", "33.21"];

    private static readonly string[] FourBypass =
        ["34.21", "34.11", "34.12", "34.13"];

    private static readonly string[] FiveBypass =
        ["35.21", "35.11", "35.12", "35.13"];

    private static readonly string[] OneArterial =
        ["36.11", "36.12", "36.13", "36.21"];

    private static readonly string[] TwoArterial =
        ["37.11", "37.12", "37.13", "37.21"];

    private static readonly string[] ThreeArterial =
        ["38.11", "38.12", "38.13", "38.21"];

    private static readonly string[] FourArterial =
        ["39.21", "39.11", "39.12", "39.13"];

    private static readonly string[] FiveArterial =
        ["40.21", "40.11", "40.12", "40.13"];

    /// <summary>
    /// Any of these present in HerzHits sets IsHlm.
    /// </summary>
    private static readonly string[] HlmCodes =
        ["103.1", "31.21", "32.21", "33.21", "34.21", "35.21"];

    public bool IsHerz(string item) => HerzHits.ContainsKey(item);

    public bool IsGefaesse(string item) => GefaesseHits.ContainsKey(item);

    public bool IsThorax(string item) => ThoraxHits.ContainsKey(item);

    public bool IsAhfJ(string item) => AhfJHits.ContainsKey(item);

    public bool IsAhfN(string item) => AhfNHits.ContainsKey(item);

    /// <summary>
    /// Example: HerzHits {"33.12": 2, "31.11": 1} gives 2*3 + 1*1 = 7; items in no table add 0, and
    /// an empty dictionary gives 0.
    /// </summary>
    public void SetBypassKomplett()
    {
        long total = 0;

        IsHlm |= HasAny(HlmCodes);

        foreach (var (item, count) in HerzHits)
        {
            long value = Multiplier(
                item,
                OneBypass,
                TwoBypass,
                ThreeBypass,
                FourBypass,
                FiveBypass);

            total += count * value;
        }

        BypassTotal = total;
    }

    /// <summary>
    /// Same sum as SetBypassKomplett but over the arterial tables, and IsHlm is left untouched; for
    /// example {"37.21": 1} gives 2.
    /// </summary>
    public void SetBypassArteriell()
    {
        long total = 0;

        foreach (var (item, count) in HerzHits)
        {
            long value = Multiplier(
                item,
                OneArterial,
                TwoArterial,
                ThreeArterial,
                FourArterial,
                FiveArterial);

            total += count * value;
        }

        BypassArterial = total;
    }

    private bool HasAny(string[] items) =>
        items.Any(IsHerz);

    /// <summary>
    /// Checks the tables in order with ordinal matching and returns the first multiplier found, or
    /// 0 when the item is in none of them.
    /// </summary>
    private static long Multiplier(
        string item,
        string[] one,
        string[] two,
        string[] three,
        string[] four,
        string[] five)
    {
        if (one.Contains(item, StringComparer.Ordinal)) return 1;
        if (two.Contains(item, StringComparer.Ordinal)) return 2;
        if (three.Contains(item, StringComparer.Ordinal)) return 3;
        if (four.Contains(item, StringComparer.Ordinal)) return 4;
        return five.Contains(item, StringComparer.Ordinal) ? 5 : 0;
    }
}
