/*
 * Converts Time-domain cells and event-field index kinds to and from their protobuf wire forms.
 * Cells are dispatched on their wire type name string: Int64, UInt64, Double and Boolean each
 * select a typed slot, and any other name is carried as UTF-8 text. ToWire and FromWire use the
 * same dispatch, so a value comes back in the slot it went out in. Null cells carry only the type
 * name and the null flag.
 */
using System;
using Velreza.Time;
using WireTimeCell = Lorrovex.Nexus.Wire.V1.TimeCellWire;
using WireTimeIndexKind = Lorrovex.Nexus.Wire.V1.TimeEventFieldIndexKind;

namespace Velreza.Nexus.Client.Time;

/// <summary>
/// Static conversion between the public Time-domain cell model and its
/// protobuf wire representation. Internal to <see cref="Velreza.Nexus.Client"/>;
/// callers never see the wire shapes.
/// </summary>
internal static class TimeWireMapping
{
    internal static WireTimeCell ToWire(TimeCell cell)
    {
        var wire = new WireTimeCell
        {
            WireTypeName = cell.WireTypeName,
            IsNull = cell.IsNull
        };

        // A null cell leaves every value slot at its protobuf default, but the type name is still
        // sent so FromWire can rebuild the cell.
        if (cell.IsNull)
            return wire;

        switch (cell.WireTypeName)
        {
            case "Int64":
                // A non-null cell with no typed value is sent as 0 here (false for Boolean)
                // instead of failing.
                wire.I64 = cell.I64.GetValueOrDefault();
                break;
            case "UInt64":
                wire.U64 = cell.U64.GetValueOrDefault();
                break;
            case "Double":
                wire.F64 = cell.F64.GetValueOrDefault();
                break;
            case "Boolean":
                wire.Boolean = cell.Boolean.GetValueOrDefault();
                break;
            default:
                // Any unrecognised type name falls here, and a null string becomes empty, so the
                // Utf8 slot is never assigned null.
                wire.Utf8 = cell.Utf8 ?? string.Empty;
                break;
        }

        return wire;
    }

    internal static TimeCell FromWire(WireTimeCell wire)
    {
        if (wire.IsNull)
            return new TimeCell(wire.WireTypeName, true, null, null, null, null, null);

        switch (wire.WireTypeName)
        {
            case "Int64":
                return new TimeCell(wire.WireTypeName, false, wire.I64, null, null, null, null);
            case "UInt64":
                return new TimeCell(wire.WireTypeName, false, null, wire.U64, null, null, null);
            case "Double":
                return new TimeCell(wire.WireTypeName, false, null, null, null, wire.F64, null);
            case "Boolean":
                return new TimeCell(wire.WireTypeName, false, null, null, null, null, wire.Boolean);
            default:
                // Mirrors the default branch of ToWire: the text goes in the fifth argument, the
                // Utf8 slot.
                return new TimeCell(wire.WireTypeName, false, null, null, wire.Utf8, null, null);
        }
    }

    internal static WireTimeIndexKind ToWire(TimeEventFieldIndexKind kind)
    {
        // Any value outside the three named kinds maps to Unsigned.
        return kind switch
        {
            TimeEventFieldIndexKind.Unsigned => WireTimeIndexKind.Unsigned,
            TimeEventFieldIndexKind.AsciiString => WireTimeIndexKind.AsciiString,
            TimeEventFieldIndexKind.Utf8String => WireTimeIndexKind.Utf8String,
            _ => WireTimeIndexKind.Unsigned
        };
    }

}
