/*
 * Supplies catalogue items and export fields per statistic kind, and maps postal codes to
 * Bundesland.
 */
namespace Calrirel.Domain;

public interface ISpecificationStore
{
    IReadOnlyList<SpecificationItem> GetItems(StatisticKind kind);

    IReadOnlyList<ExportFieldDefinition> GetExportFields(StatisticKind kind);

    string GetBundesland(string postalCode);
}
