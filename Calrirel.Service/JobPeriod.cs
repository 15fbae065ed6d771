/*
 * Turns a job's configured period into a QimsQuery, filling in a missing year from the today value
 * the caller passes at each call. Query switches over the nested records, so a new period shape
 * needs its own switch arm or Query throws InvalidOperationException naming the record type.
 * LastDays negates its count: LastDays(7) becomes SinceToday(-7).
 */
using Calrirel.Qims;

namespace Calrirel.Service;

/// <summary>
/// The period an export job covers — a closed set, folded back to a <see cref="QimsQuery"/>. The
/// open cases take today's date explicitly (<see cref="Query"/>), since "this year" is the one
/// that is true until the clock moves on.
/// </summary>
public abstract record JobPeriod
{
    /// <summary>
    /// The private constructor keeps the set closed, so only the nested records can derive from
    /// JobPeriod, and Query's switch can name every case.
    /// </summary>
    private JobPeriod() { }

    /// <summary>
    /// The query of a period. <paramref name="today"/> is the caller's notion of today — a
    /// construction-time default would read the clock once, when the config loads at startup.
    /// </summary>
    public QimsQuery Query(DateOnly today, QimsFilter filter) => this switch
    {
        Range r => new QimsQuery.Range(r.From, r.To, filter),
        Year y => new QimsQuery.OperationYear(y.Value ?? today.Year, filter),
        WholeYear y => new QimsQuery.WholeYear(y.Value ?? today.Year, filter),
        LastDays d => new QimsQuery.SinceToday(-d.Days),
        YearToLastMonth y => new QimsQuery.YearToEndOfLastMonth(y.Value ?? today.Year, filter),

        _ => throw new InvalidOperationException(GetType().Name),
    };

    /// <summary>An explicit range.</summary>
    public sealed record Range(DateOnly From, DateOnly To) : JobPeriod;

    /// <summary>A year, operation dates. Null is the year of today.</summary>
    public sealed record Year(int? Value) : JobPeriod;

    /// <summary>A whole year. Null is the year of today.</summary>
    public sealed record WholeYear(int? Value) : JobPeriod;

    /// <summary>The days ending today, today included.</summary>
    public sealed record LastDays(int Days) : JobPeriod;

    /// <summary>
    /// The year to date minus the open current month — January 1 to the last day of last month.
    /// Null is the year of today.
    /// </summary>
    public sealed record YearToLastMonth(int? Value) : JobPeriod;
}
