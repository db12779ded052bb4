namespace Velreza.Time;

/// <summary>
/// Shape of an event table: its name and ordered fields.
/// </summary>
public sealed record TimeEventTableSchema(string TableName, IReadOnlyList<TimeEventField> Fields);
