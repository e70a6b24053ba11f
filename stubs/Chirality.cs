// Stand-in for Renderite.Shared's Chirality, from the host engine, which no registry serves.
namespace Renderite.Shared;

/// <summary>
/// Which side of the body a limb is on.
/// </summary>
public enum Chirality
{
    Left,
    Right,
}
