using System.IO.Compression;
using System.Numerics;
using LateCraft.Client;
using LateCraft.Core;
using Xunit;

namespace LateCraft.Tests;

public class RenderTests
{
    const int Floats = 10, Quad = 6 * Floats;

    // An empty world of hand-placed chunks, so a mesh shows only what the test put there.
    static World Flat(params (int x, int y, int z, ushort b)[] blocks)
    {
        var w = new World(1, WorldType.Infinite);
        for (int cz = -1; cz <= 1; cz++)
            for (int cx = -1; cx <= 2; cx++)
                w.Chunks[new ChunkPos(cx, cz)] = new Chunk(new ChunkPos(cx, cz));
        foreach (var (x, y, z, b) in blocks)
        {
            var c = w.Chunks[ChunkPos.Of(x, z)];
            c.Set(x & 15, y, z & 15, b);
            c.RecomputeSun();
        }
        return w;
    }

    // (face, position) of every vertex of a mesh
    static IEnumerable<(int face, Vector3 p, float flags)> Verts(float[] m)
    {
        for (int i = 0; i < m.Length; i += Floats) yield return ((int)m[i + 6], new Vector3(m[i], m[i + 1], m[i + 2]), m[i + 7]);
    }

    [Fact]
    public void AFaceBetweenTwoSolidBlocksIsNotEmitted()
    {
        var w = Flat((4, 10, 4, 1), (5, 10, 4, 1));
        var m = Mesher.Build(w, new ChunkPos(0, 0))!;
        Assert.Equal(w.Chunks[new ChunkPos(0, 0)].Version, m.Version);
        Assert.Equal(10 * Quad, m.Opaque.Length);
        // neither the +X face of the first nor the -X face of the second lies on the shared plane x = 5
        Assert.DoesNotContain(Verts(m.Opaque), v => v.face is 0 or 1 && v.p.X == 5);
        Assert.Empty(m.Cutout); Assert.Empty(m.Water); Assert.Empty(m.Glass);
    }

    [Fact]
    public void AChunkEdgeUsesItsNeighbour()
    {
        // x 15 is the last column of chunk 0; x 16 the first of chunk 1
        var alone = Mesher.Build(Flat((15, 10, 4, 1)), new ChunkPos(0, 0))!;
        var joined = Mesher.Build(Flat((15, 10, 4, 1), (16, 10, 4, 1)), new ChunkPos(0, 0))!;
        Assert.Contains(Verts(alone.Opaque), v => v.face == 0 && v.p.X == 16);
        Assert.DoesNotContain(Verts(joined.Opaque), v => v.face == 0);
        Assert.Equal(5 * Quad, joined.Opaque.Length);
        Assert.Null(Mesher.Build(new World(1, WorldType.Infinite), new ChunkPos(0, 0)));
    }

    [Fact]
    public void WaterBobsOnlyAtItsSurfaceAndTorchesAreLights()
    {
        var w = Flat((3, 20, 3, 5), (3, 21, 3, 5), (8, 30, 8, 35));
        var m = Mesher.Build(w, new ChunkPos(0, 0))!;
        // the two water cells show 10 faces; the flag 3 sits on the corners at the surface only
        Assert.Equal(10 * Quad, m.Water.Length);
        Assert.All(Verts(m.Water), v => Assert.Equal(v.p.Y == 22 ? 3f : 0f, v.flags));
        Assert.Equal(new Vector3(8.5f, 30.92f, 8.5f), Assert.Single(m.Lights));
        Assert.NotEmpty(m.Cutout);
    }

    [Fact]
    public void APngDecodesBackToItsPixels()
    {
        var px = new byte[5 * 3 * 4];
        new Random(7).NextBytes(px);
        Assert.Equal(px, DecodePng(Png.Encode(px, 5, 3)));
        // flipY turns rows read bottom-first the right way up
        var flipped = DecodePng(Png.Encode(px, 5, 3, true));
        Assert.Equal(px.AsSpan(2 * 20, 20).ToArray(), flipped.AsSpan(0, 20).ToArray());
        Assert.Equal(px.AsSpan(0, 20).ToArray(), flipped.AsSpan(2 * 20, 20).ToArray());
    }

    [Fact]
    public void HighPassNoiseWithHighDampingStaysFiniteAndAudible()
    {
        // the sand, leaves, hiss and rain sounds: q 0.5 at a cutoff near the filter's cap
        var burst = typeof(Audio).GetMethod("Burst", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var s = (float[])burst.Invoke(null, [140, 0.18f, 5000f, 0.5f, 2, 22f, 0f, 0f, 0.2f])!;
        Assert.All(s, v => Assert.True(float.IsFinite(v)));
        Assert.True(s.Max(MathF.Abs) > 0.1f);
    }

    // RGBA8 PNG decoder: IDAT through zlib, then the five row filters undone.
    internal static byte[] DecodePng(byte[] f)
    {
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, f[..8]);
        int Be(int o) => f[o] << 24 | f[o + 1] << 16 | f[o + 2] << 8 | f[o + 3];
        int w = 0, h = 0; var idat = new MemoryStream();
        for (int o = 8; o < f.Length;)
        {
            int len = Be(o); string type = System.Text.Encoding.ASCII.GetString(f, o + 4, 4);
            if (type == "IHDR") { w = Be(o + 8); h = Be(o + 12); Assert.Equal(8, f[o + 16]); Assert.Equal(6, f[o + 17]); }
            if (type == "IDAT") idat.Write(f, o + 8, len);
            o += 12 + len;
        }
        var raw = new MemoryStream();
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        byte[] r = raw.ToArray(), o2 = new byte[w * h * 4];
        int row = w * 4;
        for (int y = 0; y < h; y++)
        {
            int ft = r[y * (row + 1)];
            for (int x = 0; x < row; x++)
            {
                int a = x >= 4 ? o2[y * row + x - 4] : 0, b = y > 0 ? o2[(y - 1) * row + x] : 0, c = x >= 4 && y > 0 ? o2[(y - 1) * row + x - 4] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int pred = ft switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                o2[y * row + x] = (byte)(r[y * (row + 1) + 1 + x] + pred);
            }
        }
        return o2;
    }
}
