namespace Velreza.Time;

/// <summary>
/// One sample of a series: a timestamp in Unix nanoseconds and its value.
/// </summary>
public readonly record struct TimeSample(long TimestampUnixNanos, double Value);
