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
