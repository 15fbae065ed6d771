/*
 * Pairs a row's raw cells, read for codes, with its field cells.
 */
namespace Calrirel.Domain;

public sealed record SourceRow(
    string[] Raw,
    string[] Cells);
