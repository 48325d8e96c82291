using System.Numerics;
using LateCraft.Client;
using LateCraft.Core;
using Xunit;

namespace LateCraft.Tests;

public class EntityTests
{
    const float Dt = 1 / 60f;

    // Empty chunks around the origin with a stone floor at y 9, so the ground top is y 10.
    static World Floor()
    {
        var w = new World(1, WorldType.Infinite);
        for (int cz = -1; cz <= 1; cz++)
            for (int cx = -1; cx <= 1; cx++)
                w.Chunks[new ChunkPos(cx, cz)] = new Chunk(new ChunkPos(cx, cz));
        for (int x = -12; x < 12; x++) for (int z = -12; z < 12; z++) w.SetBlock(x, 9, z, 1);
        return w;
    }

    static Action<int, int, int, ushort> Set(World w) => (x, y, z, b) => w.SetBlock(x, y, z, b);

    [Fact]
    public void CartIsBoostedByPoweredRailsAndFollowsTheCurve()
    {
        var w = Floor();
        // Power rails over a copper block, a straight along +X, then a turn onto +Z.
        for (int x = 0; x < 3; x++) w.SetBlock(x, 10, 0, Blocks.PowerRail);
        w.SetBlock(0, 9, 0, Blocks.CopperBlock);
        for (int x = 3; x <= 6; x++) w.SetBlock(x, 10, 0, Blocks.Rail);
        for (int z = 1; z <= 5; z++) w.SetBlock(6, 10, z, Blocks.Rail);
        var tech = new Tech();
        var veh = new Vehicles { IsPowered = (x, y, z) => tech.Powered.Contains((x, y, z)) };
        veh.Place(VehicleKind.Minecart, new Vector3(0.5f, 10.05f, 0.5f), MathF.PI / 2);
        var cart = veh.All[0];
        float top = 0, offArc = 0;
        for (int i = 0; i < 300; i++)
        {
            tech.Update(w, new Vector3(0, 10, 0), i * Dt, Dt, Set(w), true, (_, _, _) => 0);
            veh.Update(w, Dt, 0, 0);
            top = MathF.Max(top, cart.Speed);
            // On the curve the drawn cart keeps to the arc of radius 0.5 round the inner corner (6, 1).
            var drawn = cart.Pos + cart.Bend;
            if (MathF.Floor(cart.Pos.X) == 6 && MathF.Floor(cart.Pos.Z) == 0)
                offArc = MathF.Max(offArc, MathF.Abs(Vector2.Distance(new(drawn.X, drawn.Z), new(6, 1)) - 0.5f));
        }
        Assert.True(offArc < 0.01f, $"off the arc by {offArc}");
        Assert.Contains((2, 10, 0), tech.Powered);
        Assert.True(top > 3, $"top speed {top}");
        // It rounded the corner, rolled up the +Z leg and stopped at its end.
        Assert.True(cart.OnRail);
        Assert.Equal(6.5f, cart.Pos.X, 2);
        Assert.InRange(cart.Pos.Z, 5f, 6f);
        Assert.Equal(0, cart.Speed);
        Assert.Equal(Items.Minecart, cart.Item);
    }

    [Fact]
    public void UnpoweredPowerRailBrakesACart()
    {
        var w = Floor();
        for (int x = 0; x < 10; x++) w.SetBlock(x, 10, 0, x is 3 or 4 ? Blocks.PowerRail : Blocks.Rail);
        var veh = new Vehicles { IsPowered = (_, _, _) => false };
        veh.Place(VehicleKind.Minecart, new Vector3(0.5f, 10.05f, 0.5f), MathF.PI / 2);
        veh.All[0].Speed = 5;
        for (int i = 0; i < 240; i++) veh.Update(w, Dt, 0, 0);
        Assert.InRange(veh.All[0].Pos.X, 3, 7);   // unbraked it would run to the end at 9.5
    }

    [Fact]
    public void DropFallsIsPickedUpWhenItFitsAndOnlineAsksTheServer()
    {
        var w = Floor();
        var drops = new Drops();
        drops.Add(new Vector3(0.5f, 12, 0.5f), 1, 3);
        for (int i = 0; i < 60; i++) Assert.Empty(drops.Update(w, new Vector3(8, 10, 8), Dt, _ => true));
        Assert.Equal(10f, drops.All[0].Pos.Y, 2);   // resting on the floor
        var at = drops.All[0].Pos;
        Assert.Empty(drops.Update(w, at, Dt, _ => false));   // a full inventory leaves it lying
        var got = drops.Update(w, at, Dt, _ => true).ToList();
        Assert.Equal((ushort)1, got.Single().Id);
        Assert.Equal(3, got.Single().Count);
        Assert.Empty(drops.All);

        // Online: the pickup only asks (the server hands the stack over), and our echo is no new drop.
        Drops.Drop? asked = null;
        drops.OnTake = d => asked = d;
        drops.NetBase = 3 << 20;
        Drops.Drop? made = null;
        drops.OnMade = d => made = d;
        drops.Add(at, 1, 1);
        drops.AddRemote(made!.Id, made.Pos, made.Vel, made.Stack);
        Assert.Single(drops.All);
        for (int i = 0; i < 60; i++) Assert.Empty(drops.Update(w, at, Dt, _ => true));
        Assert.Equal(made, asked);
        Assert.Empty(drops.All);
    }

    [Fact]
    public void DropsSplitIntoWholeStacksAndAThrowIsNotTakenBackAtOnce()
    {
        var drops = new Drops();
        drops.Add(Vector3.Zero, 1, 130);
        drops.Add(Vector3.Zero, 0, 5);
        drops.Add(Vector3.Zero, 1, 0);
        Assert.Equal(new[] { 64, 64, 2 }, drops.All.Select(d => d.Stack.Count));

        var w = Floor();
        var thrown = new Drops();
        var me = new Vector3(0.5f, 10, 0.5f);
        thrown.Throw(me + new Vector3(0, 1, 0), new ItemStack(1, 1), Vector3.Zero);
        int frames = 0;
        while (!thrown.Update(w, me, Dt, _ => true).Any()) frames++;
        Assert.InRange(frames * Dt, 1.4f, 1.7f);
    }

    [Fact]
    public void PowerRunsThroughWireAndASwitchedLeverToALamp()
    {
        var w = Floor();
        // generator, wire, lever (off), wire up a step, lamp; the generator's slot holds 2 fuel items
        w.SetBlock(0, 10, 0, 71);
        w.SetBlock(1, 10, 0, Blocks.Wire);
        w.SetBlock(2, 10, 0, Blocks.Lever);
        w.SetBlock(3, 10, 0, Blocks.Wire);
        w.SetBlock(4, 11, 0, Blocks.Wire);
        w.SetBlock(5, 11, 0, 74);
        int slot = 2;
        var tech = new Tech();
        double t = 0;
        void Tick() { tech.Update(w, new Vector3(0, 10, 0), t += 1, 1, Set(w), true, (_, _, _) => slot-- > 0 ? 3 : 0); }

        Tick();
        Assert.Equal((ushort)72, w.GetBlock(0, 10, 0));   // took a fuel item and started
        Assert.Equal(3f, tech.Fuel(0, 10, 0));
        Assert.DoesNotContain((5, 11, 0), tech.Powered);
        Assert.Equal((ushort)74, w.GetBlock(5, 11, 0));

        Assert.True(Tech.Use(w, 2, 10, 0, Set(w)));
        Tick();
        Assert.Contains((5, 11, 0), tech.Powered);
        Assert.NotEqual((ushort)74, w.GetBlock(5, 11, 0));   // lit

        // Burns through both items, then stops and the lamp goes out.
        for (int i = 0; i < 6; i++) Tick();
        Assert.Equal((ushort)71, w.GetBlock(0, 10, 0));
        Assert.Equal((ushort)74, w.GetBlock(5, 11, 0));
        Assert.False(Tech.Use(w, 0, 9, 0, Set(w)));   // stone is not used
    }

    [Fact]
    public void FelledTreeLeavesAStumpAndLandsAlongItsDirection()
    {
        var w = Floor();
        Assert.Null(FallingTree.Cut(w, 0, 10, 0, Vector3.UnitZ, Set(w)));
        for (int y = 10; y < 16; y++) w.SetBlock(0, y, 0, 6);
        w.SetBlock(0, 16, 0, 7);
        var tree = FallingTree.Cut(w, 0, 10, 0, Vector3.UnitZ, Set(w))!;
        Assert.Equal(6, tree.Parts.Count);
        Assert.Equal((ushort)6, w.GetBlock(0, 10, 0));
        Assert.Equal((ushort)0, w.GetBlock(0, 11, 0));
        int frames = 0;
        while (!tree.Update(Dt)) frames++;
        Assert.InRange(frames, 30, 300);
        var land = tree.Landing().ToList();
        Assert.All(land, l => Assert.Equal(10, l.Y));
        Assert.Equal(Enumerable.Range(1, 6), land.Select(l => l.Z).Order());
    }
}
