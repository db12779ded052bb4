namespace Velreza.Time;

/// <summary>
/// One field of an event table: name, wire type name and how it is indexed.
/// </summary>
public sealed record TimeEventField(string Name, string WireTypeName, TimeEventFieldIndexKind IndexKind);
