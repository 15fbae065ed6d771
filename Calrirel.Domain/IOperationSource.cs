/*
 * Loads operations into a result, logging to the given log, with an optional operation predicate.
 */
namespace Calrirel.Domain;

public interface IOperationSource
{
    OperationLoadResult Load(
        IDiagnosticLog log,
        Func<Operation, bool>? include = null);
}
