namespace LateCraft.Core;

/// <summary>A hit along a ray of the world grid (DDA).</summary>
public readonly record struct RayHit(int X, int Y, int Z, int Face, ushort Block, float Distance)
{
    /// <summary>The neighbouring cell on the side of the face that was hit.</summary>
    public (int, int, int) Adjacent => Face switch
    {
        0 => (X + 1, Y, Z),
        1 => (X - 1, Y, Z),
        2 => (X, Y + 1, Z),
        3 => (X, Y - 1, Z),
        4 => (X, Y, Z + 1),
        _ => (X, Y, Z - 1),
    };
}
