/*
 * Log sink with two levels: informational messages and error messages.
 */
namespace Calrirel.Domain;

public interface IDiagnosticLog
{
    void Info(string message);

    void Error(string message);
}
