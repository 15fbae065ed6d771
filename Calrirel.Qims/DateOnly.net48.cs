/*
 * net48 has no DateOnly/TimeOnly and no served package supplies them: the few members that the
 * Qims files call, over DateTime. Compiled for .NET Framework only.
 */
#if NETFRAMEWORK
namespace System;

public readonly record struct TimeOnly(TimeSpan Time)
{
    public static TimeOnly MinValue => default;
}

public readonly record struct DateOnly
{
    private readonly DateTime _date;

    public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

    public int Year => _date.Year;
    public int Month => _date.Month;
    public int Day => _date.Day;

    public DateOnly AddDays(int days) => FromDateTime(_date.AddDays(days));

    public DateTime ToDateTime(TimeOnly time) => _date + time.Time;

    public static DateOnly FromDateTime(DateTime value) => new(value.Year, value.Month, value.Day);
}
#endif
