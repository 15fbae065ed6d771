/*
 * Represents the two export filters as a closed set of records: a month number or an operator id.
 */
namespace Calrirel.Qims;

/// <summary>
/// Filtert auf das Monat und den Operator einer Statistikzeile: die zwei Dimensionen,
/// nach denen die Qs-Statistik auswertbar ist.
/// </summary>
public abstract record QimsFilter
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a filter is always one of
    /// these two kinds.
    /// </summary>
    private QimsFilter()
    {
    }

    /// <summary>Nur Operationen des angegebenen Monats (1 - 12).</summary>
    public sealed record Month : QimsFilter
    {
        /// <param name="value">Das Monat.</param>
        public Month(int value)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 12);
            Value = value;
        }

        /// <summary>Das Monat (1 - 12).</summary>
        public int Value { get; }
    }

    /// <summary>Nur Operationen des angegebenen Operators.</summary>
    public sealed record Operator(int Id) : QimsFilter;
}
