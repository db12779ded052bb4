namespace Velreza.Time;

/// <summary>
/// One cell of an event: its wire type name, whether it is null, and the value in the slot of that type.
/// </summary>
public sealed record TimeCell(
    string WireTypeName,
    bool IsNull,
    long? I64,
    ulong? U64,
    string? Utf8,
    double? F64,
    bool? Boolean);
