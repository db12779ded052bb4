namespace Velreza.Time;

/// <summary>
/// How an event field's values are indexed.
/// </summary>
public enum TimeEventFieldIndexKind
{
    Unsigned,
    AsciiString,
    Utf8String
}
