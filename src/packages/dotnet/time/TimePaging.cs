namespace Velreza.Time;

/// <summary>
/// Page-size rule shared by time queries: a non-positive limit takes the default of 1000.
/// </summary>
public static class TimePaging
{
    public static int Normalize(int limit) => limit < 1 ? 1000 : limit;
}
