using System.Numerics;
using System.Reflection;
using LateCraft.Client;
using LateCraft.Core;
using Xunit;

namespace LateCraft.Tests;

// Game.SkyAt (sound, weather, mob light) and Game.FluidCell (water and lava flow) read only the
// World, so they run without a window; they are private statics of Game, reached by reflection.
public class WorldViewTests
{
    static T Call<T>(string name, params object[] args) =>
        (T)typeof(Game).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, args.Select(a => a.GetType()).ToArray())!.Invoke(null, args)!;

    // Chunks -1..1 loaded and empty, then the given boxes of stone.
    static World With(params (int x0, int y0, int z0, int x1, int y1, int z1)[] boxes)
    {
        var w = new World(1, WorldType.Infinite);
        for (int cz = -1; cz <= 1; cz++)
            for (int cx = -1; cx <= 1; cx++)
                w.Chunks[new ChunkPos(cx, cz)] = new Chunk(new ChunkPos(cx, cz));
        foreach (var (x0, y0, z0, x1, y1, z1) in boxes)
            for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                w.Chunks[ChunkPos.Of(x, z)].Set(x & 15, y, z & 15, 1);
        foreach (var c in w.Chunks.Values) c.RecomputeSun();
        return w;
    }

    [Fact]
    public void SkyIsOpenOutsideHalfUnderARoofAndClosedInACave()
    {
        // a rock mass with a hollow at y 12..13, and a one-block roof over open ground beside it
        var w = With((-8, 10, -8, 8, 20, 8), (12, 15, 12, 12, 15, 12));
        for (int x = -3; x <= 3; x++) for (int z = -3; z <= 3; z++) for (int y = 12; y <= 13; y++) w.Chunks[ChunkPos.Of(x, z)].Set(x & 15, y, z & 15, 0);
        Assert.Equal(1f, Call<float>("SkyAt", w, new Vector3(0.5f, 21.2f, 0.5f)));
        Assert.True(Call<float>("SkyAt", w, new Vector3(0.5f, 12.5f, 0.5f)) < 0.5f);
        Assert.Equal(0.5f, Call<float>("SkyAt", w, new Vector3(12.5f, 13f, 12.5f)));
        // beyond the loaded chunks nothing is known to cover it
        Assert.Equal(1f, Call<float>("SkyAt", w, new Vector3(100, 5, 100)));
    }

    [Fact]
    public void FluidCellGivesTheBlockOrNullWhereTheChunkIsNotLoaded()
    {
        var w = With((-2, 10, -2, -2, 10, -2));
        Assert.Equal((ushort)1, Call<ushort?>("FluidCell", w, -2, 10, -2));
        Assert.Equal((ushort)0, Call<ushort?>("FluidCell", w, -2, 11, -2));
        Assert.Null(Call<ushort?>("FluidCell", w, 40, 10, 0));
    }
}
