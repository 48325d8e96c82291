using System.Numerics;

// A chunk's meshes, held in the driver. Drawing from the same buffers it was built into
// means nothing crosses the bus from one frame to the next.

namespace LateCraft.Client;

sealed class GpuChunk
{
    public Mesh Opaque, Cutout, Water, Glass;
    /// <summary>
    /// Stays at -1 until a version is recorded.
    /// </summary>
    public int Version = -1;
    public bool Meshing;
    public List<Vector3> Lights = new();       // where this mesh's emitters sit, for everyone else's lighting
}
