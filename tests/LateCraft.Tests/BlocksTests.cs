using LateCraft.Core;
using Xunit;

namespace LateCraft.Tests;

public class BlocksTests
{
    static ushort Get(Dictionary<(int, int, int), ushort> m, int x, int y, int z) => m.TryGetValue((x, y, z), out var b) ? b : (ushort)0;

    [Fact]
    public void ItemsAndRecipesBuildTheirTablesFromBlocks()
    {
        Assert.True(Blocks.Count <= 2048 && Blocks.Defs.Length == Blocks.Count);
        Assert.Equal(("iron_window", "energy_slab"), (Blocks.Defs[Blocks.IronWindowClosed].Name, Blocks.Defs[Blocks.EnergySlab].Name));
        Assert.All(Recipes.All, r => Assert.NotNull(Items.Get(r.Output)));
        // every block a recipe asks for is a block that has an item
        Assert.All(Recipes.All.SelectMany(r => r.Inputs), i => Assert.NotNull(Items.Get(i.Item)));
        Assert.Equal(Items.Ingot2Of(1), Recipes.All.First(r => r.Output == Blocks.Metal2First + 1).Inputs[0].Item);
        // registry tiles stay in the free atlas slots, one look each
        Assert.All(Blocks.Arts, a => Assert.InRange(a.Tile, 76, 255));
        Assert.Equal(Blocks.Arts.Count, Blocks.Arts.Select(a => a.Tile).Distinct().Count());
        Assert.Null(Items.Get(Blocks.Bedrock));
        Assert.Null(Items.Get(Blocks.VegOf(0, 2)));
        Assert.Null(Items.Get(Blocks.StairOf(1, 2)));
        Assert.Equal("Wooden stairs", Items.Get(Blocks.StairOf(0, 0))!.Name);
    }

    [Fact]
    public void AGeneratedWorldHoldsTheBlocksWorldGenPlaces()
    {
        var w = new World(20261127, WorldType.Infinite);
        var seen = new HashSet<ushort>();
        // a stretch of forest, where trees and plants grow
        int fx = 0;
        while (w.Gen.Column(fx, 0).biome != Biome.Forest) fx += 16;
        for (int cz = -3; cz < 3; cz++)
            for (int cx = -3; cx < 3; cx++)
                foreach (var b in w.GetOrBuild(new ChunkPos((fx >> 4) + cx, cz)).Blocks) seen.Add(b);
        Assert.All(seen, b => Assert.True(b < Blocks.Count && Blocks.Defs[b] != null));
        Assert.Contains(Blocks.Bedrock, seen);
        Assert.Contains(Blocks.StoneId, seen);
        Assert.Contains(seen, b => b >= Blocks.OreFirst && b < Blocks.OreFirst + Blocks.OreList.Length);
        Assert.Contains(seen, b => b >= Blocks.StoneFirst && b < Blocks.StoneFirst + Blocks.Stones.Length * 3);
        Assert.Contains(seen, b => Blocks.IsLog(b));
        Assert.Contains(seen, b => Blocks.IsLeaves(b));
        Assert.Contains(Blocks.Grass2, seen);
    }

    [Fact]
    public void DoorPartsKeepTheirStyleAndOnlyTheBottomDrops()
    {
        ushort top = Blocks.DoorOf(1, 66), open = Blocks.DoorOf(1, 64);
        Assert.Equal((66, 1), (Blocks.DoorPart(top), Blocks.DoorStyle(top)));
        Assert.Equal((0, -1), (Blocks.DoorPart(36), Blocks.DoorStyle(36)));
        Assert.Equal((Blocks.IronDoorFirst, 1), Items.DropFor(open));
        Assert.Equal(0, Items.DropFor(top).Count);
        Assert.True(Blocks.IsVariant(open) && !Blocks.IsVariant(Blocks.IronDoorFirst));
        // the top takes its axis from the bottom part below it
        var m = new Dictionary<(int, int, int), ushort> { [(0, 0, 0)] = 63, [(0, 1, 0)] = 66 };
        var box = Blocks.ShapeBox((x, y, z) => Get(m, x, y, z), 0, 1, 0, 66)!.Value;
        Assert.True(box.Max.X < 0.5f && box.Max.Z == 1);
        m[(0, 0, 0)] = 65; m[(0, 1, 0)] = 67; m[(0, 2, 0)] = 67;   // an open tall door swings the other way
        box = Blocks.ShapeBox((x, y, z) => Get(m, x, y, z), 0, 2, 0, 67)!.Value;
        Assert.True(box.Max.X == 1 && box.Max.Z < 0.5f);
    }

    [Fact]
    public void AStairKeepsItsFacingAndHasItsStepOnThatSide()
    {
        ushort s = Blocks.StairOf(4, 2, true);
        Assert.Equal((4, 2, true, false), (Blocks.StairKind(s), Blocks.StairDir(s), Blocks.IsStairUp(s), Blocks.IsStairDown(s)));
        var m = new Dictionary<(int, int, int), ushort> { [(0, 0, 0)] = Blocks.StairOf(1, 0) };
        ulong gone = Blocks.StairGone(m[(0, 0, 0)], Blocks.StairTop((x, y, z) => Get(m, x, y, z), 0, 0, 0));
        // upright, step toward +X: only the upper −X half is empty
        for (int v = 0; v < 64; v++) Assert.Equal(v / 16 >= 2 && v % 4 < 2, (gone >> v & 1) != 0);
        // a crosswise stair behind the step (at +X) leaves only the corner quarter
        m[(1, 0, 0)] = Blocks.StairOf(1, 2);
        Assert.Equal(0b1000, Blocks.StairTop((x, y, z) => Get(m, x, y, z), 0, 0, 0));
    }

    [Fact]
    public void ChestsInARowPairOffBothWays()
    {
        var m = new Dictionary<(int, int, int), ushort> { [(0, 0, 0)] = 36, [(1, 0, 0)] = Blocks.Faced(36, 1), [(2, 0, 0)] = 36 };
        Func<int, int, int, ushort> get = (x, y, z) => Get(m, x, y, z);
        Assert.Equal((1, 0), Blocks.ChestPartner(get, 0, 0, 0));
        Assert.Equal((-1, 0), Blocks.ChestPartner(get, 1, 0, 0));
        Assert.Equal((0, 0), Blocks.ChestPartner(get, 2, 0, 0));
        Assert.True(Blocks.IsChest(m[(1, 0, 0)]) && Items.Get(m[(1, 0, 0)]) == null);
    }

    [Fact]
    public void LogsDropThemselvesAndFacedFurnacesStayFaced()
    {
        for (int k = 0; k < Blocks.Woods.Length; k++)
        {
            Assert.Equal((Blocks.WoodOf(k, 0), 1), Items.DropFor(Blocks.WoodOf(k, 0)));
            Assert.Equal(0, Items.DropFor(Blocks.WoodOf(k, 1)).Count);
        }
        Assert.Equal((9, 1), Items.DropFor(1));
        ushort f = Blocks.Faced(29, 5), lit = Blocks.FurnaceState(f, true);
        Assert.True(Blocks.IsLitFurnace(lit) && Blocks.Faced(Blocks.FurnaceLit, 5) == lit);
        Assert.Equal(f, Blocks.FurnaceState(lit, false));
        Assert.Equal(29, Blocks.FurnaceState(Blocks.FurnaceLit, false));
        Assert.Equal((29, 1), Items.DropFor(lit));
    }
}
