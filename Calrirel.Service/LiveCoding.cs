namespace Calrirel.Service;

/// <summary>
/// The opt-in live cycle — its mode and the interval between runs.
/// </summary>
public sealed record LiveCoding(LiveMode Mode, TimeSpan Interval);
