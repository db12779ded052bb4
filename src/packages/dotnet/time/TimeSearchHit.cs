namespace Velreza.Time;

/// <summary>
/// An event found by full-text search, with its relevance score.
/// </summary>
public sealed record TimeSearchHit(ulong EventId, long TimestampUnixNanos, double Score);
