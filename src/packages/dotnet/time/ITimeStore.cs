using Velreza.Results;

namespace Velreza.Time;

/// <summary>
/// Opens time databases and hands out sessions on them.
/// </summary>
public interface ITimeStore
{
    Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0);

    Result<ITimeSession> Open(string databaseFilePath);

    Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0);
}
