namespace Velreza.Time;

/// <summary>
/// Health report of a time database: where it lives, what it holds and its on-disk sizes and formats.
/// </summary>
public sealed record TimeDoctorReport(
    string PrimaryPath,
    string WalPath,
    long ActiveSeriesCount,
    long TotalSampleCount,
    long ActiveEventTableCount,
    long TotalEventCount,
    ulong PrimaryLengthBytes,
    ulong WalLengthBytes,
    ulong IndexLengthBytes,
    ushort PrimaryFormatVersion,
    ushort WalFormatVersion);
