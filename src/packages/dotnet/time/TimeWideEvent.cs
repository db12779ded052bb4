namespace Velreza.Time;

/// <summary>
/// A stored event: its id, timestamp and cells in field order.
/// </summary>
public sealed record TimeWideEvent(ulong EventId, long TimestampUnixNanos, IReadOnlyList<TimeCell> Cells);
