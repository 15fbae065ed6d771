/*
 * Receives progress as a caption with current and total counts, which ThoraxGrouper reports per
 * case.
 */
namespace Calrirel.Domain;

public interface IProgressReporter
{
    void Report(string caption, long current, long total);
}
