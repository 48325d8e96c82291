/*
 * Generates one 16-wide chunk column at a time as a pure function of the seed, so any chunk can be
 * built in any order and still meet its neighbours. Generate drives a fixed pipeline: Column picks
 * a surface height and biome per column, FillColumn lays the block stack, Carve cuts caves, Ores
 * swaps stone for ores and rock strata, Decorate adds trees and plants, and Structures runs last
 * before sunlight is recomputed. Each step after FillColumn reads blocks the earlier steps wrote,
 * chiefly by testing for StoneId or Air. Column and VolcanoNear are public and are recomputed
 * freely, including for columns outside the chunk being built.
 */
using System;
using System.Linq;
using System.Numerics;

namespace LateCraft.Core;

/// <summary>
/// Terrain and features generator. Purely a function of the 64‑bit world seed, so
/// neighbouring chunks produce matching heightmaps.
/// </summary>
public sealed class WorldGen
{
    /// <summary>
    /// OreSeed feeds only the per-block ore roll, so ore layout can differ between worlds that
    /// share terrain.
    /// </summary>
    public readonly long Seed, OreSeed;

    /// <summary>Whether ores generate.</summary>
    public readonly bool HasOres;

    /// <summary>
    /// Column places its base land height at 62, and FillColumn floods every column up to and
    /// including this level.
    /// </summary>
    public const int SeaLevel = 62;

    /// <summary>
    /// Each field gets its own seed offset, so the noise layers stay independent of one another yet
    /// repeat exactly for the same seed.
    /// </summary>
    private readonly Noise _cont, _hill, _ridge, _temp, _wet, _cave1, _cave2, _cheese, _detail;
    private readonly Noise _rock;

    public WorldGen(long seed, long? oreSeed = null, bool ores = true)
    {
        Seed = seed;
        // With no ore seed given, ores use the terrain seed.
        OreSeed = oreSeed ?? seed;
        HasOres = ores;
        _cont = new Noise(seed);
        _hill = new Noise(seed + 1);
        _ridge = new Noise(seed + 2);
        _temp = new Noise(seed + 3);
        _wet = new Noise(seed + 4);
        _cave1 = new Noise(seed + 5);
        _cave2 = new Noise(seed + 6);
        _cheese = new Noise(seed + 7);
        _detail = new Noise(seed + 8);
        _rock = new Noise(seed + 9);
    }

    /// <summary>
    /// The three fields are sampled at different scales, and the moisture field is also shifted by
    /// ±100, so the fields do not line up with one another.
    /// </summary>
    public (double temp, double wet, double cont) Climate(int x, int z) =>
        (_temp.Fbm(x / 1600.0, z / 1600.0, 3), _wet.Fbm(x / 1300.0 + 100, z / 1300.0 - 100, 3),
         _cont.Fbm(x / 1100.0, z / 1100.0, 5));

    /// <summary>
    /// Blends continent, hill and ridge noise into a height, then picks a biome from height and
    /// climate in priority order: volcano, ocean depth, beach, mountains, then temperature and
    /// moisture bands, with plains as the fallback.
    /// </summary>
    public (int height, Biome biome) Column(int x, int z)
    {
        var c = Climate(x, z);
        var hill = _hill.Fbm(x / 180.0, z / 180.0, 5);
        var ridge = _ridge.Ridged(x / 420.0, z / 420.0, 4);
        // The mountain weight is nonzero only where the continent value exceeds 0.18 and the ridge
        // value exceeds 0.35. For example, cont 0.5 gives a factor of 1 after the clamp, and ridge
        // 0.6 gives 0.55, so mtn is 0.55 and adds about 50 blocks.
        var mtn = Math.Clamp((c.cont - 0.18) * 3.2, 0, 1) * Math.Clamp((ridge - 0.35) * 2.2, 0, 1);
        var shelf = c.cont * 70.0;
        // On land, cont 0.5 with hill 0 and mtn 0 gives 62 + 35 = 97.
        double h = 62 + shelf + hill * (8 + 10 * Math.Clamp(c.cont, 0, 1)) + mtn * 90;
        if (shelf < 0)
        {
            // Below sea level the shelf term is flattened and hills are damped. For example, cont
            // -0.3 gives shelf -21, so h is about 48.
            h = 62 + shelf * 0.65 + hill * 5;
            // Trenches start once the shelf drops below -6 and reach full strength at -20. At
            // shelf -21 the clamp gives 1.
            var trench = Math.Clamp((-shelf - 6) / 14.0, 0, 1);
            if (trench > 0)
            {
                // Cubing the ridged noise keeps the extra 60-block cut narrow, so it is strong
                // only near ridge crests.
                var t = Math.Pow(_ridge.Ridged(x / 260.0 + 31, z / 260.0 - 17, 3), 3);
                h -= trench * (22 + 25 * Math.Max(0, _hill.Fbm(x / 500.0 - 40, z / 500.0 + 40, 3) + 0.3) + 60 * t);
            }
        }

        // Volcano cone: a rare scattered buildup rising above the landmass.
        var vent = VolcanoNear(x, z);
        double vd = 0;
        // Cones are raised only where the shelf is positive. vd stays 0 elsewhere, which is why
        // the biome check below also requires shelf > 0.
        if (vent is { } v && shelf > 0)
        {
            vd = Math.Sqrt((x - v.cx) * (x - v.cx) + (z - v.cz) * (z - v.cz));
            var f = 1 - vd / v.r;
            // The 1.6 exponent steepens the flanks. Halfway out, f is 0.5 and adds about 0.33 of
            // the cone height.
            if (f > 0) h += Math.Pow(f, 1.6) * v.h;
            if (vd < 9) h -= (9 - vd) * 1.4; // central dip above the vent
        }

        // Clamping to 6..236 keeps the column inside the range that FillColumn and Carve expect.
        var hi = (int)Math.Clamp(h, 6, 236);
        // Only the inner three quarters of a cone's radius counts as volcano biome, so the outer
        // flanks keep their normal biome.
        if (vent is { } v2 && shelf > 0 && vd < v2.r * 0.75)
            return (hi, Biome.Volcano);
        if (hi < 44) return (hi, Biome.DeepOcean);
        if (hi < 61) return (hi, Biome.Ocean);
        if (hi <= SeaLevel + 2 && c.cont < 0.12)
            return (hi, c.temp > 0.25 ? Biome.Beach : Biome.Beach);
        if (mtn > 0.45 || hi > SeaLevel + 70)
            return (hi, Biome.Mountains);
        if (c.temp < -0.32)
            return (hi, c.wet > 0 ? Biome.Taiga : Biome.Snow);
        if (c.temp > 0.30 && c.wet < -0.08)
            return (hi, Biome.Desert);
        if (c.temp > 0.28 && c.wet > 0.20)
            return (hi, Biome.Jungle);
        if (c.temp > 0.22)
            return (hi, Biome.Savanna);
        if (c.wet > 0.12)
            return (hi, c.temp < 0.05 ? Biome.BirchForest : Biome.Forest);
        return (hi, Biome.Plains);
    }

    /// <summary>Vent positions for cones are deterministic per seed and survive chunk borders.</summary>
    public (int cx, int cz, double r, double h)? VolcanoNear(int x, int z, double extra = 0)
    {
        // A cone matches when the point lies within its radius widened by extra.
        int gx = (int)Math.Floor(x / 900.0), gz = (int)Math.Floor(z / 900.0);
        // The neighbouring cells are checked because a cone whose vent lies in the next cell can
        // still reach across the border.
        for (int gzi = gz - 1; gzi <= gz + 1; gzi++)
        for (int gxi = gx - 1; gxi <= gx + 1; gxi++)
        {
            if (Noise.Hash(Seed, gxi, 77, gzi, 21) <= 0.34) continue;
            // The vent is placed 150 blocks in from the cell corner plus a hash-scaled offset of
            // up to 600, which keeps it away from the cell edges.
            int cx = gxi * 900 + 150 + (int)(Noise.Hash(Seed, gxi, 78, gzi, 22) * 600);
            int cz = gzi * 900 + 150 + (int)(Noise.Hash(Seed, gxi, 79, gzi, 23) * 600);
            double r = 55 + Noise.Hash(Seed, gxi, 80, gzi, 24) * 30;
            double d2 = (x - cx) * (double)(x - cx) + (z - cz) * (double)(z - cz);
            if (d2 > (r + extra) * (r + extra)) continue;
            // The continent test runs only after the distance test, so the costlier noise call is
            // made only for cones that could match.
            if (_cont.Fbm(cx / 1100.0, cz / 1100.0, 5) < 0.08) continue; // not on land
            return (cx, cz, r, 55 + Noise.Hash(Seed, gxi, 81, gzi, 25) * 35);
        }
        return null;
    }

    /// <summary>
    /// Step order matters. Ores and strata replace only StoneId, so they skip space the caves just
    /// cut. Sunlight is recomputed last because every step changes blocks.
    /// </summary>
    public Chunk Generate(ChunkPos pos)
    {
        var ch = new Chunk(pos);
        int bx = pos.X * 16, bz = pos.Z * 16;
        // Heights are kept per column at index z*16 + x, so Carve and Ores can reuse them without
        // calling Column again.
        var heights = new int[256];
        for (int lz = 0; lz < 16; lz++)
        for (int lx = 0; lx < 16; lx++)
        {
            int wx = bx + lx, wz = bz + lz;
            var (h, b) = Column(wx, wz);
            heights[(lz << 4) + lx] = h;
            ch.Biomes[(lz << 4) + lx] = b;
            FillColumn(ch, lx, lz, wx, wz, h, b);
        }

        Carve(ch, bx, bz, heights);
        Ores(ch, bx, bz, heights);
        Decorate(ch, bx, bz);
        Structures.Build(this, ch, bx, bz);
        ch.RecomputeSun();
        return ch;
    }

    /// <summary>
    /// Chooses the top and fill blocks by biome, then writes the stack from bedrock to height and
    /// floods with water up to sea level.
    /// </summary>
    private void FillColumn(Chunk ch, int x, int z, int wx, int wz, int height, Biome biome)
    {
        ushort top, fill;
        int fillDepth = 4;
        switch (biome)
        {
            case Biome.Desert: top = Blocks.Sand; fill = Blocks.Sand; fillDepth = 6; break;
            case Biome.Beach: top = Blocks.Sand; fill = Blocks.Sand; break;
            case Biome.Ocean or Biome.DeepOcean:
                top = _detail.At(wx / 30.0, wz / 30.0) > 0.25 ? Blocks.MudDirt :
                      _detail.At(wx / 20.0, wz / 20.0) > 0 ? Blocks.Sand : Blocks.Gravel;
                fill = Blocks.Sand; break;
            case Biome.Taiga or Biome.Snow:
                top = Blocks.SnowGrass; fill = Blocks.Dirt; break;
            case Biome.Volcano:
                {
                    // The null-forgiving access relies on Column returning Volcano only when
                    // VolcanoNear matched this same point.
                    var v = VolcanoNear(wx, wz)!.Value;
                    double d = Math.Sqrt((wx - v.cx) * (wx - v.cx) + (wz - v.cz) * (wz - v.cz));
                    // crater rock at the vent, lava streaks along ridges, else gravel or stone
                    double ang = Math.Atan2(wz - v.cz, wx - v.cx);
                    // Adding v.cx to the angle phase gives each cone its own streak pattern. Lava
                    // appears only where the sine is near zero, which is roughly six thin spokes
                    // per turn.
                    double ridge = Math.Abs(Math.Sin((ang + _detail.At(d / 18, 3.3) * 0.5) * 3 + v.cx));
                    top = d < 11 ? Blocks.Volcanic :
                          ridge < 0.05 && d < v.r * 0.6 ? Blocks.Lava :
                          _detail.At(wx / 9.0, wz / 9.0) > 0.35 ? Blocks.Gravel : Blocks.Stone;
                    fill = Blocks.Stone;
                    fillDepth = 8;
                    // Unlike the shared loop below, this case writes bedrock only at y 0.
                    for (int y = 0; y <= height; y++)
                        ch.Set(x, y, z, y == 0 ? Blocks.Bedrock : y == height ? top : y > height - fillDepth ? fill : Blocks.StoneId);
                    if (d < 9)
                    {
                        // lava fills the crater
                        int m = (int)(SeaLevel + v.h * 0.82);
                        for (int y = height + 1; y <= m; y++) ch.Set(x, y, z, Blocks.Lava);
                    }
                    // This pass runs after the lava pass, so any crater cell at or below sea level
                    // ends up as water.
                    for (int y = height + 1; y <= SeaLevel; y++) ch.Set(x, y, z, Blocks.Water);
                    return;
                }
            case Biome.Mountains:
                // Mountain tops get snow above 147, bare stone above 117, and grass below that.
                top = height > SeaLevel + 85 ? Blocks.Snow : height > SeaLevel + 55 ? Blocks.StoneId : Blocks.Grass;
                fill = top == Blocks.Grass ? Blocks.Dirt : Blocks.StoneId;
                break;
            default: top = Blocks.Grass; fill = Blocks.Dirt; break;
        }

        // Submerged grass is turned to dirt.
        if (height < SeaLevel && top == Blocks.Grass) top = Blocks.Dirt;
        for (int y = 0; y <= height; y++)
        {
            ushort id;
            // Bedrock is solid at y 0, and at y 1 and 2 each block is chosen by a per-block hash,
            // giving a ragged floor.
            if (y == 0 || (y < 3 && Noise.Hash(Seed, wx, y, wz, 1) < 0.5)) id = Blocks.Bedrock;
            else if (y == height) id = top;
            else if (y > height - fillDepth) id = fill;
            else if (biome == Biome.Desert && y > height - fillDepth - 4) id = Blocks.Sandstone;
            else id = Blocks.StoneId;
            ch.Set(x, y, z, id);
        }
        for (int y = height + 1; y <= SeaLevel; y++)
            ch.Set(x, y, z, biome == Biome.Snow && y == SeaLevel ? Blocks.Ice : Blocks.Water);
    }

    /// <summary>
    /// Marks a block as cave where either of two noise tests passes, and fills it with water, lava
    /// or air by depth.
    /// </summary>
    private void Carve(Chunk ch, int bx, int bz, int[] heights)
    {
        for (int lz = 0; lz < 16; lz++)
        for (int lx = 0; lx < 16; lx++)
        {
            int wx = bx + lx, wz = bz + lz;
            int surf = heights[(lz << 4) + lx];
            bool underwater = surf <= SeaLevel;
            // Columns with a surface below 42 are carved right up to their surface and flooded.
            // Other underwater columns stop 6 below the surface, and land stops 1 below, so the
            // seabed is not opened.
            bool floods = surf < 42; // deep sea floor: carved space floods with water
            // spaghetti tunnels: thin 3D iso‑sheets
            for (int y = 4; y < (floods ? surf + 1 : surf - (underwater ? 6 : 1)); y++)
            {
                double n1 = _cave1.At(wx / 48.0, y / 32.0, wz / 48.0);
                double n2 = _cave2.At(wx / 48.0, y / 32.0, wz / 48.0);
                // Both noises must be near zero at once, which picks out where two noise sheets
                // meet and forms thin tubes. The threshold widens below y 40.
                bool tunnel = n1 * n1 + n2 * n2 < 0.0032 + (y < 40 ? 0.002 : 0);
                // Large "cheese" caverns form only below y 50, and their threshold rises by 0.002
                // per level, so they shrink toward the top.
                bool cheese = y < 50 && _cheese.At(wx / 70.0, y / 40.0, wz / 70.0) > 0.42 + y * 0.002;
                if (tunnel || cheese)
                {
                    // Non-flooded caves below y 11 are filled with lava instead of air.
                    if (floods) ch.Set(lx, y, lz, Blocks.Water);
                    else if (y < 11) ch.Set(lx, y, lz, Blocks.Lava);
                    else ch.Set(lx, y, lz, Blocks.Air);
                }
            }
        }
    }

    /// <summary>
    /// Rolls one hash per stone block for ores, then runs two strata passes that swap remaining
    /// stone for rock variants.
    /// </summary>
    private void Ores(Chunk ch, int bx, int bz, int[] heights)
    {
        for (int lz = 0; lz < 16; lz++)
        for (int lx = 0; lx < 16; lx++)
        {
            int wx = bx + lx, wz = bz + lz;
            int surf = heights[(lz << 4) + lx];
            // The top 3 blocks below the surface are never given ores.
            for (int y = 2; HasOres && y < surf - 3; y++)
            {
                if (ch.Get(lx, y, lz) != Blocks.StoneId) continue;
                // Each ore tier takes the next slice of this single roll, and a tier applies only
                // below its y cap. If a roll fails a tier's y cap, the roll falls through to the
                // later tiers.
                double r = Noise.Hash(OreSeed, wx, y, wz, 7);
                if (r < 0.012 && y < 130) ch.Set(lx, y, lz, Blocks.GoldOre);
                else if (r < 0.018 && y < 90) ch.Set(lx, y, lz, Blocks.EmeraldOre);
                else if (r < 0.024 && y < 70) ch.Set(lx, y, lz, Blocks.LapisOre);
                else if (r < 0.0265 && y < 40) ch.Set(lx, y, lz, Blocks.CrystalOre);
                else if (r < 0.0285 && y < 32) ch.Set(lx, y, lz, Blocks.DiamondOre);
                else if (r < 0.0295 && y < 18) ch.Set(lx, y, lz, Blocks.RubyOre);
                else
                {
                    // The list tiers continue the running total from 0.0295, and each entry adds
                    // its Item7 width. For example, a roll of 0.015 at y 100 fails every fixed
                    // tier on height, reaches this loop, and falls in the first entry's slice.
                    double cum = 0.0295;
                    bool placed = false;
                    for (int o = 0; o < Blocks.OreList.Length; o++)
                    {
                        cum += Blocks.OreList[o].Item7;
                        if (r < cum)
                        {
                            if (y < Blocks.OreList[o].Item6) ch.Set(lx, y, lz, Blocks.OreOf(o));
                            // The loop stops at the first slice containing the roll, even if that
                            // entry's height bound (Item6) blocks the placement, so no later entry
                            // gets a second chance.
                            placed = true;
                            break;
                        }
                    }
                    // The second list picks up the total where the first list ended.
                    if (!placed)
                        for (int o = 0; o < Blocks.OreList2.Length; o++)
                        {
                            cum += Blocks.OreList2[o].Item7;
                            if (r >= cum) continue;
                            if (y < Blocks.OreList2[o].Item6) ch.Set(lx, y, lz, Blocks.Ore2Of(o));
                            break;
                        }
                }
            }

            // stone strata
            for (int y = 2; y < heights[(lz << 4) + lx] - 2; y++)
            {
                if (ch.Get(lx, y, lz) != Blocks.StoneId) continue;
                // Only blocks where the rock noise is high become strata.
                if (_rock.At(wx * 0.045, y * 0.07, wz * 0.045) < 0.32) continue;
                // The variant is hashed from 32×16×32 cells, so one rock type fills a whole band
                // rather than single blocks.
                int band = (int)(Noise.Hash(Seed, wx >> 5, y >> 4, wz >> 5, 11) * Blocks.Stones.Length);
                ch.Set(lx, y, lz, Blocks.StoneOf(band));
            }
            // The second pass sees only blocks the first pass left as plain stone, so its variants
            // fill the gaps between the first set.
            for (int y = 2; y < heights[(lz << 4) + lx] - 2; y++)
            {
                if (ch.Get(lx, y, lz) != Blocks.StoneId) continue;
                if (_rock.At(wx * 0.05 + 700, y * 0.08, wz * 0.05 + 700) < 0.36) continue;
                int band = (int)(Noise.Hash(Seed, wx >> 5, y >> 4, wz >> 5, 23) * Blocks.Stones2.Length);
                ch.Set(lx, y, lz, Blocks.Stone2Of(band));
            }
        }
    }

    /// <summary>
    /// Plants trees and ground plants for every column within 4 blocks of the chunk. Trees may come
    /// from outside columns, while plants are placed only inside the chunk.
    /// </summary>
    private void Decorate(Chunk ch, int bx, int bz)
    {
        // features
        var villages = Structures.VillagesNear(this, bx, bz);
        // The scan reaches 4 blocks past each edge so that trees rooted in neighbouring chunks
        // still put trunks and leaves here; Put clips them to this chunk. Column is recomputed
        // because heights covers only this chunk.
        for (int wz = bz - 4; wz < bz + 16 + 4; wz++)
        for (int wx = bx - 4; wx < bx + 16 + 4; wx++)
        {
            var (h, biome) = Column(wx, wz);
            // Columns below sea level get no decoration.
            if (h < SeaLevel) continue;
            double r = Noise.Hash(Seed, wx, 0, wz, 3);
            double density = biome switch
            { Biome.Forest => 0.045, Biome.BirchForest => 0.040, Biome.Jungle => 0.080, Biome.Taiga => 0.04, Biome.Plains => 0.004, Biome.Savanna => 0.006, Biome.Beach => 0.0025, Biome.Desert => 0.004, Biome.Mountains => 0.006, Biome.Snow => 0.003, _ => 0.0 };
            // 1156 is 34 squared, so no tree grows within 34 blocks of a village.
            if (r < density && !villages.Any(v => (v.Item1 - wx) * (v.Item1 - wx) + (v.Item2 - wz) * (v.Item2 - wz) < 1156))
            {
                Tree(ch, bx, bz, wx, h + 1, wz, biome, Noise.Hash(Seed, wx, 1, wz, 4));
                // A column that grows a tree gets no plant.
                continue;
            }

            int lx = wx - bx, lz = wz - bz;
            if ((uint)lx >= 16 || (uint)lz >= 16) continue;
            var top = ch.Get(lx, h, lz);
            // Plants are placed only where the block above the surface is still air.
            if (ch.Get(lx, h + 1, lz) != Blocks.Air) continue;
            double r2 = Noise.Hash(Seed, wx, 2, wz, 5);

            if (top == Blocks.Grass)
            {
                // tall grass density
                double gd = biome is Biome.Plains or Biome.Savanna ? 0.16 : biome == Biome.Jungle ? 0.3 : 0.1;
                if (r2 < 0.02) // flower
                {
                    var f = new[] { Blocks.Rose, (ushort)40, Blocks.Tulip, Blocks.Daisy, Blocks.Lavender, Blocks.Bluebell };
                    ch.Set(lx, h + 1, lz, f[(int)(Noise.Hash(Seed, wx, 3, wz, 13) * f.Length)]);
                }
                else if (r2 < 0.026 && (biome is Biome.Forest or Biome.Jungle or Biome.Taiga))
                    // wild berry patches
                    ch.Set(lx, h + 1, lz, Blocks.BerryBush);
                else if (r2 < 0.03 && (biome is Biome.Forest or Biome.Jungle or Biome.Taiga))
                    ch.Set(lx, h + 1, lz, r2 < 0.028 ? Blocks.BrownMushroom : Blocks.RedMushroom);
                else if (r2 < gd)
                    ch.Set(lx, h + 1, lz, r2 > gd * 0.75 && (biome == Biome.Forest || biome == Biome.Jungle) ? Blocks.FernShrub : Blocks.Grass2);
            }
            else if (top == Blocks.SnowGrass && r2 < 0.08) ch.Set(lx, h + 1, lz, Blocks.FernShrub);
            else if (top == Blocks.Sand && biome == Biome.Desert && r2 < 0.010) ch.Set(lx, h + 1, lz, 31);
            else if (top == Blocks.Sand && biome == Biome.Beach && r2 < 0.035 && h <= SeaLevel + 2) ch.Set(lx, h + 1, lz, Blocks.Reeds);
        }
    }

    /// <summary>
    /// Writes one block of a tree shape, dropping anything outside the chunk or the height range,
    /// so shapes can be drawn in world coordinates across borders.
    /// </summary>
    private static void Put(Chunk ch, int bx, int bz, int wx, int y, int wz, ushort id,
        bool replaceSolid = false)
    {
        int lx = wx - bx, lz = wz - bz;
        // Casting to uint rejects negative and too-large values in a single comparison.
        if ((uint)lx >= 16 || (uint)lz >= 16 || (uint)y >= Chunk.Height) return;
        var cur = ch.Get(lx, y, lz);
        // fills air and cross plants; cube blocks also replace cutout blocks
        if (cur == 0 || Blocks.Defs[cur].Shape == BlockShape.Cross || replaceSolid ||
            (Blocks.Defs[cur].Shape == BlockShape.Cutout && Blocks.Defs[id].Shape == BlockShape.Cube))
            ch.Set(lx, y, lz, id);
    }

    /// <summary>
    /// Chooses a tree type by biome and a hash roll. Type -1 uses the built-in shapes per biome,
    /// and other types use WoodOf blocks with their own shape.
    /// </summary>
    private void Tree(Chunk ch, int bx, int bz, int x, int y, int z, Biome biome, double r)
    {
        double v = Noise.Hash(Seed, x, 9, z, 12);
        int type = biome switch
        {
            Biome.Forest when v < 0.18 => 0,
            Biome.Plains or Biome.Savanna when v < 0.35 => 1,
            Biome.BirchForest when v < 0.22 => 2,
            Biome.Taiga or Biome.Snow or Biome.Mountains when v < 0.15 => 3,
            Biome.Jungle when v < 0.15 => 4,
            _ => -1
        };
        if (type < 0)
        {
            if (biome == Biome.Desert)
            {
                // Cacti are 2 to 4 blocks tall.
                int h = 2 + (int)(r * 3);
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x, y + i, z, Blocks.Cactus);
            }
            else if (biome == Biome.Beach)
            {
                // palm
                int h = 6 + (int)(r * 4), lean = r < 0.5 ? 1 : -1;
                // Above half height, the trunk shifts one block in the lean direction, and the
                // crown is centred on that shifted column.
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x + (i > h / 2 ? lean : 0), y + i, z, Blocks.PalmWood);
                int tx = x + lean, ty = y + h;
                Put(ch, bx, bz, tx, ty, z, Blocks.PalmLeaves);
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    for (int j = 1; j <= 3; j++)
                        Put(ch, bx, bz, tx + dx * j, ty - (j == 3 ? 1 : 0), z + dz * j, Blocks.PalmLeaves);
            }
            else if (biome is Biome.Taiga or Biome.Snow or Biome.Mountains)
            {
                // pine
                int h = 7 + (int)(r * 6);
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x, y + i, z, Blocks.PineWood);
                for (int i = 2; i <= h; i++)
                {
                    // The leaf radius shrinks toward the top and grows by one on even levels,
                    // which gives a layered look. For example, with h 10 at level 4, 6/3 + 1 gives
                    // 3.
                    int rr = i == h ? 0 : Math.Max(0, (h - i) / 3 + ((i & 1) == 0 ? 1 : 0));
                    for (int dz = -rr; dz <= rr; dz++) for (int dx = -rr; dx <= rr; dx++)
                            if (Math.Abs(dx) + Math.Abs(dz) <= rr + 1 && (dx != 0 || dz != 0 || i >= h - 1))
                                Put(ch, bx, bz, x + dx, y + i, z + dz, Blocks.PineLeaves);
                }
                Put(ch, bx, bz, x, y + h, z, Blocks.PineLeaves);
            }
            else if (biome == Biome.Jungle)
            {
                int h = 10 + (int)(r * 10);
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x, y + i, z, 20);
                Blob(ch, bx, bz, x, y + h - 1, z, 3, 2, 21, r);
            }
            else if (biome == Biome.Savanna)
            {
                int h = 5 + (int)(r * 2);
                // The trunk steps one block sideways above its third block, and the crown sits
                // over that offset.
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x + (i > 2 ? 1 : 0), y + i, z, 6);
                Blob(ch, bx, bz, x + 1, y + h, z, 3, 0, 7, r);
            }
            else
            {
                bool birch = biome == Biome.BirchForest || (biome == Biome.Forest && r > 0.75);
                double q = Noise.Hash(Seed, x, 7, z, 8);
                // Squaring q skews most trees short, with an occasional tall one up to 6 blocks
                // taller.
                int h = (birch ? 5 : 3) + (int)(r * 3) + (int)(q * q * 6);
                for (int i = 0; i < h; i++) Put(ch, bx, bz, x, y + i, z, birch ? (ushort)22 : (ushort)6);
                // When q exceeds 0.8 the crown is wider and taller.
                Blob(ch, bx, bz, x, y + h - 1, z, q > 0.8 ? 3 : 2, q > 0.8 ? 3 : 2, birch ? (ushort)23 : (ushort)7, r);
            }
            return;
        }

        {
            // Type 3 gets the tallest trunks, at 14 to 23 blocks.
            int trunk = type switch { 3 => 14 + (int)(r * 10), 1 => 5 + (int)(r * 2), 4 => 8 + (int)(r * 5), _ => 5 + (int)(r * 4) };
            var wood = Blocks.WoodOf(type, 0);
            var leaf = Blocks.WoodOf(type, 1);
            for (int i = 0; i < trunk; i++) Put(ch, bx, bz, x, y + i, z, wood);
            if (type == 3)
            {
                // The conifer cone covers the top third of the trunk, narrowing by one block every
                // 4 levels to a single tip.
                for (int i = trunk * 2 / 3; i <= trunk; i++)
                {
                    int rr = i == trunk ? 0 : 1 + (trunk - i) / 4;
                    for (int dz = -rr; dz <= rr; dz++) for (int dx = -rr; dx <= rr; dx++)
                            if (Math.Abs(dx) + Math.Abs(dz) <= rr) Put(ch, bx, bz, x + dx, y + i, z + dz, leaf);
                }
            }
            else
                Blob(ch, bx, bz, x, y + trunk - 1, z, type == 1 ? 3 : 2, 1, leaf, r);

            if (type == 1)
            {
                // savanna branches
                for (int i = 0; i < 12; i++)
                {
                    // Twelve steps of 0.52 radians go nearly once around. Each sets an offset of
                    // radius 3, rounded to the grid, and from there a strand 2 to 4 blocks long
                    // hangs down from just below the trunk top.
                    int dx = (int)MathF.Round(MathF.Cos(i * 0.52f) * 3), dz = (int)MathF.Round(MathF.Sin(i * 0.52f) * 3);
                    int len = 2 + (int)(Noise.Hash(Seed, x + i, 5, z, 14) * 3);
                    for (int k = 1; k <= len; k++) Put(ch, bx, bz, x + dx, y + trunk - 1 - k, z + dz, leaf);
                }
            }
        }
    }

    /// <summary>
    /// Draws a rounded leaf crown from one level below y up to y + up. The top layer is one
    /// narrower, and about half of the square's corners are dropped by hash. For example, rad 2
    /// with up 2 gives three layers of radius 2 and a top layer of radius 1.
    /// </summary>
    private void Blob(Chunk ch, int bx, int bz, int x, int y, int z, int rad, int up, ushort leaves, double r)
    {
        for (int dy = -1; dy <= up; dy++)
        {
            int rr = dy >= up ? rad - 1 : rad;
            for (int dz = -rr; dz <= rr; dz++)
                for (int dx = -rr; dx <= rr; dx++)
                {
                    // Allowing rr² + 1 keeps the cells just off the axes at the rim, which rounds
                    // the disc rather than cutting it square.
                    if (dx * dx + dz * dz > rr * rr + 1) continue;
                    if (Math.Abs(dx) == rr && Math.Abs(dz) == rr && Noise.Hash(Seed, x + dx, y + dy, z + dz, 9) < 0.5) continue;
                    Put(ch, bx, bz, x + dx, y + dy, z + dz, leaves);
                }
        }
    }
}
