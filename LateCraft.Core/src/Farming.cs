using System.Collections.Concurrent;
using System.Numerics;

namespace LateCraft.Core;

public static class Farming
{
    /// <summary>Næste vækststadie for en afgrøde – 0 når den er moden eller ikke gror.</summary>
    public static ushort NextStage(ushort id)
    {
        // Vegetable stages 0..2 use consecutive ids, so id + 1 is the next stage; stage 2 ends
        // growth.
        if (Blocks.IsVeg(id)) return Blocks.VegStage(id) < 2 ? (ushort)(id + 1) : (ushort)0;
        return id switch
        {
            45 => 46, 46 => 47, 47 => 48,
            49 => 50, 50 => 51,
            59 => 60, 60 => 61,
            _ => 0,
        };
    }

    /// <summary>Den blok et frø eller en grønsag sås som – 0 ved alt andet.</summary>
    public static ushort PlantFor(ushort item)
    {
        int k = VegIndex(item);
        if (k >= 0) return Blocks.VegOf(k, 0);
        // Seeds map to the first block of their chain in NextStage.
        if (item == Items.Seeds) return 45;
        if (item == Items.Carrot) return 49;
        if (item == Items.Potato) return 59;
        return 0;
    }

    public static int VegIndex(ushort item) => item switch
    {
        _ when item == Items.Tomato => 0,
        _ when item == Items.Onion => 1,
        _ when item == Items.Cabbage => 2,
        _ when item == Items.Corn => 3,
        _ when item == Items.Pumpkin => 4,
        _ when item == Items.Banana => 5,
        _ when item == Items.Strawberry => 6,
        _ => -1,
    };

    /// <summary>
    /// Reverse of VegIndex; any index not listed, including 4, gives Pumpkin.
    /// </summary>
    static ushort VegItem(int k) => k switch { 0 => Items.Tomato, 1 => Items.Onion, 2 => Items.Cabbage,
        3 => Items.Corn, 5 => Items.Banana, 6 => Items.Strawberry, _ => Items.Pumpkin };

    /// <summary>
    /// Vækstfaktor for en afgrøde efter sæson (0..3). 1,0 er normal vækst.
    /// Under glas er faktoren mindst 1,0, undtagen i sæson 3.
    /// </summary>
    public static double SeasonFactor(ushort crop, int season, bool underGlass)
    {
        // Key 0 covers 45..48 and any other block; vegetables use 10 + their index so they never
        // overlap 1 and 2.
        int k = Blocks.IsVeg(crop) ? 10 + Blocks.VegK(crop)
              : crop is 49 or 50 ? 1
              : crop is 59 or 60 ? 2
              : 0; // 10..16 = grønsagerne
        double f = (season, k) switch
        {
            (0, 0) or (0, 1) => 1.3, (0, 10) or (0, 13) or (0, 15) => 0.6, (0, 11) or (0, 12) => 1.3, (0, 16) => 1.4,
            (1, 10) or (1, 13) or (1, 15) => 1.5, (1, 14) => 1.2, (1, 12) => 0.6,
            (2, 1) or (2, 2) or (2, 12) => 1.3, (2, 14) => 1.6, (2, 10) or (2, 15) or (2, 16) => 0.35,
            (3, _) => underGlass ? 0.35 : 0.0, // sneen lægger hætten; kun drivhuset redder
            _ => 1.0,
        };
        // Outside season 3, glass lifts the factor to at least 1.0; in season 3, glass gives 0.35
        // and open ground 0.
        return underGlass && season != 3 ? Math.Max(f, 1.0) : f;
    }

    /// <summary>
    /// Lader afgrøder i de ændrede blokke vokse tilfældigt, når blokken under er 44.
    /// Returnerer ændringerne, serveren sætter og sender dem.
    /// chance er sandsynligheden pr. kald; sæsonen og glas ændrer den bagefter.
    /// </summary>
    public static List<(int x, int y, int z, ushort id)> Grow(
        ConcurrentDictionary<ChunkPos, ConcurrentDictionary<int, ushort>> deltas, Random r,
        double chance = 0.04, int season = 1, Func<int, int, int, bool>? underGlass = null)
    {
        var o = new List<(int, int, int, ushort)>();
        foreach (var (pos, d) in deltas)
            foreach (var (idx, id) in d)
            {
                // Rolls at chance*1.6 and then factor/1.6, so the net odds are chance*factor; with
                // 0.04 and 1.5 that is 0.064*0.9375 = 0.06.
                if (NextStage(id) == 0 || r.NextDouble() >= chance * 1.6) continue;
                // Index is y*256 + z*16 + x, so minus 256 is one block lower; the soil must itself
                // be a changed block here.
                int key = idx - 16 * 16; // én blok under
                if (!d.TryGetValue(key, out var below) || below != 44) continue;
                int x = pos.X * 16 + (idx & 15), y = idx >> 8, z = pos.Z * 16 + (idx >> 4 & 15);
                if (r.NextDouble() >= SeasonFactor(id, season, underGlass?.Invoke(x, y, z) ?? false) / 1.6) continue;
                o.Add((x, y, z, NextStage(id)));
            }
        return o;
    }

    /// <summary>Sand hvis den første faste blok inden for otte blokke over er glas eller gennemskinnelig.</summary>
    public static bool UnderGlass(World w, int x, int y, int z)
    {
        for (int k = 1; k <= 8; k++)
        {
            var o = w.GetBlock(x, y + k, z);
            // Air and non-solid blocks are passed over; the first solid block decides, and nothing
            // within eight gives false.
            if (o == 0 || !Blocks.IsSolid(o)) continue;
            return o == 30 || Blocks.Defs[o].Translucent;
        }
        return false;
    }

    public static List<(ushort item, int count)> Harvest(ushort block, Random r)
    {
        // (item, antal) som serveren lægger i rygsækken pr. stilk
        var o = new List<(ushort item, int count)>();
        if (Blocks.IsVeg(block))
        {
            int k = Blocks.VegK(block), stage = Blocks.VegStage(block);
            // Ripe yields 1..2 for indices 2 and 4 and 2..4 otherwise; unripe stages give back 1.
            o.Add((VegItem(k), stage == 2 ? (k is 2 or 4 ? 1 + r.Next(2) : 2 + r.Next(3)) : 1));
            return o;
        }
        switch (block)
        {
            // Ripe 48 gives one wheat plus 1..3 seeds; unripe stages return a single seed.
            case 48: o.Add((Items.Wheat, 1)); o.Add((Items.Seeds, 1 + r.Next(3))); break;
            case 45: case 46: case 47: o.Add((Items.Seeds, 1)); break;
            case 51: o.Add((Items.Carrot, 2 + r.Next(3))); break;
            case 49: case 50: o.Add((Items.Carrot, 1)); break;
            case 61: o.Add((Items.Potato, 2 + r.Next(3))); break;
            case 59: case 60: o.Add((Items.Potato, 1)); break;
            case Blocks.Grass2: case Blocks.FernShrub:
                // Each roll is independent, so tall grass and ferns may drop nothing or several items.
                if (r.NextDouble() < 0.4) o.Add((Items.GrassSeeds, 1 + r.Next(2)));
                if (r.NextDouble() < 0.12) o.Add((Items.Seeds, 1));
                if (r.NextDouble() < 0.04) o.Add((Items.Potato, 1));
                if (r.NextDouble() < 0.07) { ushort[] g = { Items.Tomato, Items.Onion, Items.Cabbage, Items.Corn, Items.Pumpkin, Items.Banana, Items.Strawberry }; o.Add((g[r.Next(g.Length)], 1)); }
                break;
            case Blocks.Rose: case 40: o.Add((Items.FlowerSeeds, 1 + r.Next(2))); break;
        }
        return o;
    }
}
