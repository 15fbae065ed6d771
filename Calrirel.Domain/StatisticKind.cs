/*
 * Statistic kinds for catalogue and field lookup, plus the three report sections.
 */
namespace Calrirel.Domain;

public enum StatisticKind
{
    Herzchirurgie,
    Gefaesse,
    Thorax,
    AhfJ,
    AhfN
}

public enum StatisticSection
{
    Herz,
    Gefaesse,
    Thorax
}

public static class StatisticKindExtensions
{
    /// <summary>The text form that the specification's statistic column holds.</summary>
    public static string ToLiteral(this StatisticKind kind) => kind.ToString();
}
