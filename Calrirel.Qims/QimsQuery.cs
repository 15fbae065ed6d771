/*
 * Query kinds form a closed set: the private constructor lets only the nested records derive, and
 * each is an immutable record compared by value.
 */
namespace Calrirel.Qims;

// Input to the reader.
// A query names the window to read and may carry a filter (null = read everything in the window).
public abstract record QimsQuery
{
    private QimsQuery()
    {
    }

    public sealed record Range(
        DateOnly From,
        DateOnly To,
        QimsFilter? Filter = null) : QimsQuery;

    public sealed record OperationYear(
        int Year,
        QimsFilter? Filter = null) : QimsQuery;

    public sealed record WholeYear(
        int Year,
        QimsFilter? Filter = null) : QimsQuery;

    /// <summary>
    /// Unlike Range and the year kinds, SinceToday and Today take no filter.
    /// </summary>
    public sealed record SinceToday(
        int OffsetDays) : QimsQuery;

    public sealed record YearToEndOfLastMonth(
        int Year,
        QimsFilter? Filter = null) : QimsQuery;

    public sealed record Today : QimsQuery;

    public sealed record OperationKeys : QimsQuery
    {
        public OperationKeys(IReadOnlyList<string> relakeys)
        {
            ArgumentNullException.ThrowIfNull(relakeys);
            // The caller's list is kept as given, not copied.
            if (relakeys.Count == 0) throw new ArgumentException("At least one OP relakey is required.", nameof(relakeys));
            Relakeys = relakeys;
        }

        public IReadOnlyList<string> Relakeys { get; }

        /// <summary>
        /// Joins the keys, so ["A","B"] gives "OperationKeys { A, B }", since a list's default
        /// ToString shows only its type name.
        /// </summary>
        public override string ToString() => "OperationKeys { " + string.Join(", ", Relakeys) + " }";
    }
}
