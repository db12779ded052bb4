namespace Velreza.Graph;

/// <summary>
/// A graph database handle.
/// </summary>
public interface IGraphStore
{
}
