using System.Numerics;
using LateCraft.Core;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

/// <summary>Placed light (torches, lava, lamps) in a 128×64×128 box round the camera, as a 3-D
/// texture the block shaders sample (uLightVol at unit 6, uLightOrigin = Origin). Stored y-major:
/// rows of z, layers of y. R = light 0..1, falling off a step a block through open cells;
/// G = 1 in open cells where carried light may reach, 0 inside walls.
/// Filled on a worker from Update, uploaded on the GL thread.</summary>
public sealed class LightVolume
{
    public const int SX = 128, SY = 64, SZ = 128;
    private readonly GL _gl;
    public readonly uint Texture;
    /// <summary>Set when blocks change: the next Update fills the volume again.</summary>
    public bool Dirty;
    private sealed record Snap(byte[] Data, Vector3 Origin);
    private Snap? _shown;               // what the texture holds
    private volatile Snap? _ready;      // a finished fill waiting for upload
    private volatile bool _working;
    private Vector3 _center = new(float.NaN);
    private int _chunks = -1;           // chunks loaded round the camera at the last fill: new ones bring their light

    /// <summary>The world position of the texture's first cell.</summary>
    public Vector3 Origin => _shown?.Origin ?? new Vector3(1e6f);

    public unsafe LightVolume(GL gl)
    {
        _gl = gl;
        Texture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture3D, Texture);
        gl.TexImage3D(TextureTarget.Texture3D, 0, InternalFormat.RG8, SX, SZ, SY, 0, PixelFormat.RG, PixelType.UnsignedByte, null);
        gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)GLEnum.ClampToEdge);
    }

    /// <summary>Placed light 0..1 at a world position; 0 outside the volume.</summary>
    public float At(Vector3 p)
    {
        var s = _shown;
        if (s == null) return 0;
        int x = (int)MathF.Floor(p.X - s.Origin.X), y = (int)MathF.Floor(p.Y - s.Origin.Y), z = (int)MathF.Floor(p.Z - s.Origin.Z);
        if ((uint)x >= SX || (uint)y >= SY || (uint)z >= SZ) return 0;
        return s.Data[((y * SZ + z) * SX + x) * 2] / 255f;
    }

    /// <summary>Once a frame on the GL thread: uploads a finished fill, and starts a new one when
    /// blocks changed, chunks came or went, or the camera left the middle of the box.</summary>
    public unsafe void Update(World w, Vector3 cam)
    {
        if (_ready is { } r)
        {
            _ready = null;
            _gl.BindTexture(TextureTarget.Texture3D, Texture);
            fixed (byte* p = r.Data)
                _gl.TexSubImage3D(TextureTarget.Texture3D, 0, 0, 0, 0, SX, SZ, SY, PixelFormat.RG, PixelType.UnsignedByte, p);
            _shown = r;
        }
        bool moved = !(MathF.Abs(cam.X - _center.X) < 16 && MathF.Abs(cam.Z - _center.Z) < 16 && MathF.Abs(cam.Y - _center.Y) < 8);
        int loaded = 0;
        var cc = ChunkPos.Of((int)MathF.Floor(cam.X), (int)MathF.Floor(cam.Z));
        for (int dz = -4; dz <= 4; dz++) for (int dx = -4; dx <= 4; dx++) if (w.TryGetChunk(new ChunkPos(cc.X + dx, cc.Z + dz), out _)) loaded++;
        if (_working || !(Dirty || moved || loaded != _chunks)) return;
        Dirty = false; _working = true; _center = cam; _chunks = loaded;
        var origin = new Vector3(MathF.Floor(cam.X) - SX / 2, Math.Clamp(MathF.Floor(cam.Y) - SY / 2, 0, Chunk.Height - SY), MathF.Floor(cam.Z) - SZ / 2);
        Task.Run(() => { try { _ready = new Snap(Fill(w, origin), origin); } finally { _working = false; } });
    }

    private static byte[] Fill(World w, Vector3 origin)
    {
        int ox = (int)origin.X, oy = (int)origin.Y, oz = (int)origin.Z;
        var data = new byte[SX * SY * SZ * 2];
        var queue = new Queue<int>();
        // copy what blocks the light, and seed every emitter at its level
        for (int bz = oz >> 4; bz <= (oz + SZ - 1) >> 4; bz++)
            for (int bx = ox >> 4; bx <= (ox + SX - 1) >> 4; bx++)
            {
                if (!w.TryGetChunk(new ChunkPos(bx, bz), out Chunk ch)) continue;
                for (int y = 0; y < SY; y++)
                    for (int lz = 0; lz < 16; lz++)
                    {
                        int z = bz * 16 + lz - oz;
                        if ((uint)z >= SZ) continue;
                        for (int lx = 0; lx < 16; lx++)
                        {
                            int x = bx * 16 + lx - ox;
                            if ((uint)x >= SX) continue;
                            ushort b = ch.Blocks[Chunk.Index(lx, y + oy, lz)];
                            int i = ((y * SZ + z) * SX + x) * 2;
                            bool wall = b != 0 && Blocks.IsOpaque(b) && Blocks.Defs[b].Shape == BlockShape.Cube;
                            data[i + 1] = wall ? (byte)0 : (byte)255;
                            if (b != 0 && Blocks.Defs[b] is { Light: > 0 } d) { data[i] = (byte)Math.Min(255, d.Light * 17); queue.Enqueue(i); }
                        }
                    }
            }
        // spread one step (17 of 255) a block through open cells
        while (queue.Count > 0)
        {
            int i = queue.Dequeue(), l = data[i] - 17;
            if (l <= 0) continue;
            int c = i / 2, x = c % SX, z = c / SX % SZ, y = c / (SX * SZ);
            for (int f = 0; f < 6; f++)
            {
                int nx = x + (f == 0 ? 1 : f == 1 ? -1 : 0), ny = y + (f == 2 ? 1 : f == 3 ? -1 : 0), nz = z + (f == 4 ? 1 : f == 5 ? -1 : 0);
                if ((uint)nx >= SX || (uint)ny >= SY || (uint)nz >= SZ) continue;
                int j = ((ny * SZ + nz) * SX + nx) * 2;
                if (data[j + 1] == 0 || data[j] >= l) continue;
                data[j] = (byte)l;
                queue.Enqueue(j);
            }
        }
        return data;
    }
}
