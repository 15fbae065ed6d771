namespace Calrirel.Service;

/// <summary>
/// One export job — its period, when it runs, and how it is delivered.
/// </summary>
public sealed record QimsJob(
    string Name,
    JobPeriod Period,
    TimeOnly RunAt,
    bool ExcelExport,
    bool Months,
    IReadOnlyList<int> Operators,
    bool WriteBack);
