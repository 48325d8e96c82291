using System.Numerics;
using LateCraft.Core;

namespace LateCraft.Client;

// Partial breaking of blocks. A block is split into 4x4x4 cells. Blows remove cells
// near where they land, small cracks heal over time, and the remaining cells are drawn
// in place of the block. World.Pieces holds the missing cells of each damaged block.
public sealed class BlockDamage
{
    public readonly Dictionary<(int, int, int), Hurt> All = new();
    private readonly Random _r = new();

    public sealed class Hurt
    {
        public ushort Block;
        // The cells that are missing before anything got hit, such as the open half
        // of a stair.
        public ulong Base;
        public ulong Gone;
        public float Progress;
        public readonly int[] FaceHits = new int[6];
        public double LastHit;
        // Last computed sky level (0 dark .. 1 open). Refreshed at most every couple of
        // seconds, because the flood fill in there is not free.
        public float Sky = -1f;
        public double SkyAt;
        public bool Remote;
    }

    // Raised when our own damage to a block changes; the record is null once it is forgotten.
    public Action<int, int, int, Hurt>? Changed;

    /// <summary>
    /// Seconds from the system tick count, so changes to the wall clock do not affect it.
    /// </summary>
    public static double Clock => Environment.TickCount64 / 1000.0;

    public void SetRemote(World w, int x, int y, int z, ushort block, ulong gone)
    {
        if (gone == 0)
        {
            // Clears only a mirrored crack; our own damage to the same block stays.
            if (All.TryGetValue((x, y, z), out var h) && h.Remote) Forget(w, x, y, z);
            return;
        }
        // If the block itself is gone there is nothing to crack.
        if (w.GetBlock(x, y, z) != block) return;
        var k = (x, y, z);
        if (!All.TryGetValue(k, out var hh) || hh.Block != block)
        {
            All[k] = hh = new Hurt { Block = block, Base = Missing(w, x, y, z, block) };
            w.Damaged[k] = true;
            w.Touch(x, y, z);
        }
        hh.Remote = true;
        // Gone always includes Base.
        hh.Gone = gone | hh.Base;
        hh.LastHit = Clock;
        // Uses the same scale as Work, but is capped below 1 so a mirrored crack never counts as
        // finished. With 29 of 58 cells gone, Progress is 0.5.
        hh.Progress = MathF.Min(0.99f, Count(hh.Gone & ~hh.Base) / ((64 - Count(hh.Base)) * 58f / 64f));
        w.Pieces[k] = hh.Gone;
    }

    private static ulong Missing(World w, int x, int y, int z, ushort block)
        => Blocks.IsStair(block) ? Blocks.StairGone(block, Blocks.StairTop(w.GetBlock, x, y, z)) : 0UL;

    /// <summary>
    /// Clears the lowest set bit each round, so it loops once per set bit.
    /// </summary>
    private static int Count(ulong g) { int n = 0; for (; g != 0; g &= g - 1) n++; return n; }

    /// <summary>
    /// Bit index of a cell, with x fastest, then z, then y, so every index is 0..63. For example,
    /// Cell(1, 2, 3) = (2*4 + 3)*4 + 1 = 45.
    /// </summary>
    private static int Cell(int x, int y, int z) => (y * 4 + z) * 4 + x;

    // Takes a blow at a block and dirties anything that can see it. Returns the record
    // so whoever swung the tool can keep going until the last cell is broken.
    public Hurt Work(World w, int bx, int by, int bz, ushort block, Vector3 hitLocal, int face, float dp, bool notch = false)
    {
        var k = (bx, by, bz);
        if (!All.TryGetValue(k, out var h) || h.Block != block)
        {
            All[k] = h = new Hurt { Block = block, Base = Missing(w, bx, by, bz, block) };
            h.Gone = h.Base;
            w.Damaged[k] = true;
            w.Touch(bx, by, bz); // the chunk's outline changes once cracked
        }
        h.FaceHits[face]++;
        h.LastHit = Clock;
        // A blow of ours takes over a mirrored record, so its later changes are reported.
        h.Remote = false;
        float old = h.Progress;
        h.Progress = MathF.Min(1f, h.Progress + dp);
        // Cells are lost in proportion to how far along the break is, counted against
        // the cells the block had to begin with.
        var solid = (64 - Count(h.Base)) * 58 / 64;
        // This is a difference of floored totals, so fractions carry over between blows. With
        // solid 58, going from 0.3 to 0.5 removes 29 - 17 = 12 cells.
        int n = (int)(h.Progress * solid) - (int)(old * solid);
        var hit = hitLocal * 4; // into cell space
        for (int k2 = 0; k2 < n; k2++)
        {
            int best = -1;
            float bd = float.MaxValue;
            for (int y = 0; y < 4; y++)
            for (int z = 0; z < 4; z++)
            for (int x = 0; x < 4; x++)
            {
                int i = Cell(x, y, z);
                if ((h.Gone & (1UL << i)) != 0 || !Reachable(h.Gone, x, y, z)) continue;
                // A notch stretches vertical distance so the break runs across the
                // block rather than up and down it.
                var dc = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) - hit;
                if (notch) dc.Y *= 3.2f;
                // The small random term breaks ties and roughens the edge of the break.
                float d = dc.Length() + (float)_r.NextDouble() * 0.25f;
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) break; // nothing left that can go
            h.Gone |= 1UL << best;
        }
        w.Pieces[k] = h.Gone;
        Changed?.Invoke(bx, by, bz, h);
        return h;
    }

    // A cell can go if it is on the surface of the block or next to a cell already gone.
    private static bool Reachable(ulong gone, int x, int y, int z)
    {
        // Surface cells return here, so the neighbour indices below are only built for interior
        // coordinates 1..2 and stay within 0..3.
        if (x == 0 || y == 0 || z == 0 || x == 3 || y == 3 || z == 3) return true;
        foreach (var (dx, dy, dz) in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
            if ((gone & (1UL << Cell(x + dx, y + dy, z + dz))) != 0) return true;
        return false;
    }

    // Something that would go back on as this block: the block itself, its drop, or
    // an input of the recipe that makes it. Planks also mend logs.
    public bool Repairs(ushort block, ushort item)
    {
        if (item == block) return true;
        // A Drop of 0 is never matched.
        if (Blocks.Defs[block].Drop != 0 && item == Blocks.Defs[block].Drop) return true;
        // Only the first recipe that makes this block is checked.
        var recipe = Recipes.All.FirstOrDefault(r => r.Output == block);
        if (recipe != null && recipe.Inputs.Any(i => i.Item1 == item)) return true;
        return Blocks.IsLog(block) && Blocks.IsBlockId(item) && Blocks.IsPlanks(item);
    }

    // Fills the block back up. Returns true once nothing of the crack is left.
    public bool Mend(World w, int x, int y, int z, float amount)
    {
        if (!All.TryGetValue((x, y, z), out var h)) return true;
        // At a frame time of 1/60, Heal passes 0.01 here, which rounds up to one cell a frame.
        int give = (int)MathF.Ceiling(amount * 64);
        // Restores the lowest indices first, so the bottom layer fills back before the ones above
        // it. Base cells are never put back.
        for (int i = 0; i < 64 && give > 0; i++)
            if ((h.Gone & ~h.Base & (1UL << i)) != 0) { h.Gone &= ~(1UL << i); give--; }
        h.Progress = MathF.Max(0, h.Progress - amount);
        w.Pieces[(x, y, z)] = h.Gone;
        // Progress reaching about zero also ends the record, even if some cells are still missing.
        if (h.Gone == h.Base || h.Progress <= 0.001f) { Forget(w, x, y, z); return true; }
        if (!h.Remote) Changed?.Invoke(x, y, z, h);
        return false;
    }

    // Our own small cracks left alone for five seconds heal; cracks from others are
    // dropped after two minutes without a hit.
    public void Heal(World w, float dt)
    {
        // Copied first, because Mend and Forget remove entries from All during the walk.
        foreach (var (k, h) in All.ToList())
        {
            var (x, y, z) = k;
            if (!h.Remote && h.Progress <= 0.25f && Clock - h.LastHit > 5)
                Mend(w, x, y, z, dt * 0.6f);
            else if (h.Remote && Clock - h.LastHit > 120)
                Forget(w, x, y, z); // their crack, not ours
        }
    }

    // The block was hit within the last ten seconds.
    public bool Fresh(int x, int y, int z)
        => All.TryGetValue((x, y, z), out var h) && Clock - h.LastHit < 10;

    public void Forget(World w, int x, int y, int z)
    {
        if (!All.Remove((x, y, z), out var h)) return;
        w.Damaged.TryRemove((x, y, z), out _);
        w.Pieces.TryRemove((x, y, z), out _);
        w.Touch(x, y, z);
        // Mirrored records raise nothing, so damage from others is not reported back out.
        if (!h.Remote) Changed?.Invoke(x, y, z, null);
    }

    // ---- drawing ----

    // Each remaining cell is drawn on its open faces as 4x4 small quads, coloured from
    // the pixels of the block's tiles.
    public void Draw(List<float> v, World w, Vector3 camPos)
    {
        // Copied first, because a block that changed under its record is forgotten during the
        // walk.
        foreach (var ((x, y, z), h) in All.ToList())
        {
            if (w.GetBlock(x, y, z) != h.Block) { Forget(w, x, y, z); continue; }
            var def = Blocks.Defs[h.Block];
            var bo = new Vector3(x, y, z) - camPos;
            if (h.Sky < 0 || Clock - h.SkyAt > 2)
            {
                h.Sky = SkyLight(w, x, y, z);
                h.SkyAt = Clock;
            }
            // Runs from 1 under open sky up to 2 in the dark, and it is carried only as the length
            // of the normal.
            float light = 1f + (1f - h.Sky);
            const float s = 0.25f;
            const float ov = 0.0625f; // size of one small quad
            for (int cy = 0; cy < 4; cy++)
            for (int cz = 0; cz < 4; cz++)
            for (int cx = 0; cx < 4; cx++)
            {
                if ((h.Gone & (1UL << Cell(cx, cy, cz))) != 0) continue;
                for (int f = 0; f < 6; f++)
                {
                    var (dx, dy, dz) = f switch
                    {
                        0 => (1, 0, 0), 1 => (-1, 0, 0), 2 => (0, 1, 0),
                        3 => (0, -1, 0), 4 => (0, 0, 1), _ => (0, 0, -1)
                    };
                    int nx = cx + dx, ny = cy + dy, nz = cz + dz;
                    bool inside = (uint)nx < 4 && (uint)ny < 4 && (uint)nz < 4;
                    if (inside && (h.Gone & (1UL << Cell(nx, ny, nz))) == 0) continue;
                    // A face against a solid full block is hidden.
                    if (!inside && Blocks.IsOpaque(w.GetBlock(x + dx, y + dy, z + dz))
                                && Blocks.Defs[w.GetBlock(x + dx, y + dy, z + dz)].Shape == BlockShape.Cube) continue;
                    // Flat shading by direction.
                    float face = f switch
                    {
                        2 => 1.00f, 3 => 0.55f, 0 or 1 => 0.80f, _ => 0.90f,
                    };
                    for (int u = 0; u < 4; u++)
                    for (int vv = 0; vv < 4; vv++)
                    {
                        // Positive faces sit at quad offset 3, so with the 1/16 step added in Face
                        // they land on the far side of the cell.
                        int pu = f is 0 or 2 or 4 ? 3 : 0;
                        int plu = f is 0 or 1 ? pu : u, pv = f is 2 or 3 ? pu : vv;
                        int pw = f is 0 or 1 ? u : f is 2 or 3 ? vv : pu;
                        // Texel coordinates run 0..15: the cell's position times 4 plus the
                        // quad's, mirrored on some faces.
                        int tx = f switch { 0 => (3 - cz) * 4 + (3 - pw), 1 => cz * 4 + pw, _ => cx * 4 + plu };
                        int ty = f switch { 2 => cz * 4 + pw, 3 => (3 - cz) * 4 + (3 - pw), _ => (3 - cy) * 4 + (3 - pv) };
                        // A pixel the atlas does not give falls back to the tile's average colour.
                        var samp = Atlas.TilePixel(def.Tiles[f], tx, ty) ?? Atlas.TileAvg[def.Tiles[f]];
                        Face(v, bo + new Vector3(cx, cy, cz) * s + new Vector3(plu, pv, pw) / 16f, f,
                            samp * face, ov, light);
                    }
                }
            }
        }
    }

    /// <summary>Breadth-first search through open blocks around this one for a block
    /// with open sky above it; the closer it is, the more light. Gives up after 14
    /// steps or 6000 visited blocks.</summary>
    private static float SkyLight(World w, int bx, int by, int bz)
    {
        static bool Open(World w, int x, int y, int z)
            => !Blocks.IsOpaque(w.GetBlock(x, y, z)) || Blocks.Defs[w.GetBlock(x, y, z)].Shape != BlockShape.Cube;

        int Top(World w, int x, int z)
        {
            if (!w.TryGetChunk(ChunkPos.Of(x, z), out var c)) return -1;
            // Column index inside a 16x16 chunk. The masks also work for negative coordinates, so
            // x = -1 gives 15.
            return c.SunTop[((z & 15) << 4) | (x & 15)];
        }

        var q = new Queue<(int, int, int, int)>();
        var seen = new HashSet<(int, int, int)>();
        foreach (var (dx, dy, dz) in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
        {
            int nx = bx + dx, ny = by + dy, nz = bz + dz;
            if (Open(w, nx, ny, nz) && seen.Add((nx, ny, nz))) q.Enqueue((nx, ny, nz, 1));
        }
        while (q.Count > 0 && seen.Count < 6000)
        {
            var (x, y, z, d) = q.Dequeue();
            if (y > Top(w, x, z)) // straight up to open sky from here
            {
                // d runs 1..14. At d = 1, t is 0.933 and the light is about 0.94; at d = 14 it is
                // about 0.059.
                float t = (15 - d) / 15f;
                return MathF.Max(0, t * t * (3 - 2 * t) * 0.15f + t * 0.85f);
            }
            // Blocks past 14 steps are still tested for sky, but their neighbours are not queued.
            if (d >= 14) continue;
            foreach (var (dx, dy, dz) in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
            {
                int nx = x + dx, ny = y + dy, nz = z + dz;
                if (Open(w, nx, ny, nz) && seen.Add((nx, ny, nz))) q.Enqueue((nx, ny, nz, d + 1));
            }
        }
        return 0;
    }

    // Nine floats a vertex: position, normal scaled by the light, colour. Two triangles a quad.
    private static void Face(List<float> v, Vector3 p, int f, Vector3 c, float s = 0.25f, float nlen = 1f)
    {
        var n = (f switch { 0 => Vector3.UnitX, 1 => -Vector3.UnitX, 2 => Vector3.UnitY, 3 => -Vector3.UnitY, 4 => Vector3.UnitZ, _ => -Vector3.UnitZ }) * nlen;
        var p1 = f switch
        {
            0 => new Vector3(s, 0, 0), 1 => new Vector3(0, 0, 0), 2 => new Vector3(0, s, 0),
            3 => new Vector3(0, 0, 0), 4 => new Vector3(0, 0, s), _ => new Vector3(0, 0, 0)
        };
        var d1 = f switch
        {
            0 => new Vector3(s, s, 0), 1 => new Vector3(0, 0, s), 2 => new Vector3(0, s, s),
            3 => new Vector3(s, 0, 0), 4 => new Vector3(s, 0, s), _ => new Vector3(0, s, 0)
        };
        var d2 = f switch
        {
            0 => new Vector3(s, s, s), 1 => new Vector3(0, s, s), 2 => new Vector3(s, s, s),
            3 => new Vector3(s, 0, s), 4 => new Vector3(s, s, s), _ => new Vector3(s, s, 0)
        };
        var d3 = f switch
        {
            0 => new Vector3(s, 0, s), 1 => new Vector3(0, s, 0), 2 => new Vector3(s, s, 0),
            3 => new Vector3(0, 0, s), 4 => new Vector3(0, s, s), _ => new Vector3(s, 0, 0)
        };
        Vector3[] verts = [p + p1, p + d1, p + d2, p + d3];
        // The two triangles share vertices 0 and 2. Each quad adds 6 vertices, which is 54 floats.
        foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
        {
            var q = verts[i];
            v.Add(q.X); v.Add(q.Y); v.Add(q.Z);
            v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
            v.Add(c.X); v.Add(c.Y); v.Add(c.Z);
        }
    }
}
