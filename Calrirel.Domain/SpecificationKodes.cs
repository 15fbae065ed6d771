/*
 * Catalogue item: a name with its list of paired codes.
 */
namespace Calrirel.Domain;

public sealed record SpecificationKode(string Kode1, string Kode2);

public sealed record SpecificationItem(string Name, IReadOnlyList<SpecificationKode> Kodes);
