/*
 * Carries the grouped cases, the header fields and whether any case was built.
 */
namespace Calrirel.Domain;

public sealed record OperationLoadResult(
    IReadOnlyList<Case> Cases,
    string[] HeaderFields,
    bool Succeeded);
