/*
 * Keeps the client's short-lived visual effects: particles from digging, blood, flames and smoke;
 * sand and gravel blocks in mid-fall; and ground splats. Update advances them each frame and Draw
 * writes them out as boxes placed relative to the camera. The emitters add to one shared particle
 * list that is trimmed near 1500. CheckFall takes unsupported blocks out of the world through the
 * supplied set callback, and Update puts them back when they land. Blood that reaches solid ground
 * becomes a stain, with at most 500 kept.
 */
using System.Numerics;
using LateCraft.Core;

// Things in flight: dig bursts, drifting smoke and systems the world keeps ticking on.

namespace LateCraft.Client;

public sealed class Effects
{
    /// <summary>
    /// A struct, so Update copies each one, changes it and writes it back with _bits[i] = b. Life
    /// counts down from Max. The flags pick how it moves: Smoke is checked first, then Flame, and
    /// anything else falls under gravity.
    /// </summary>
    struct Bit
    { public Vector3 Pos, Vel, Color; public float Life, Max, Size; public bool Smoke, Blood, Flame; }
    sealed class Falling { public Vector3 Pos; public float VelY; public ushort Id; }

    static public bool Falls(ushort id) => id == Blocks.Sand || id == Blocks.Gravel;

    readonly List<Bit> _bits = new();
    readonly List<Falling> _falling = new();
    readonly Random _r = new();

    // blood that lands becomes part of the ground as a field of decals
    readonly List<(Vector3 Pos, float Size, float Tint)> _stains = new();
    const int MaxStains = 500;

    public int FallingCount => _falling.Count;

    public void Burst(ushort block, Vector3 at, int count, float spread, float speed)
    {
        for (int i = 0; i < count; i++)
        {
            var dir = new Vector3((float)_r.NextDouble() - .5f, (float)_r.NextDouble() - .5f, (float)_r.NextDouble() - .5f) * spread;
            // Speed is the random direction, normalized, times speed and a factor of 0.4 to 1.4,
            // plus an upward kick of 2.2 to 4.0 that is halved when speed is .5 or less. A
            // near-zero direction uses UnitY so a zero vector is never normalized.
            var vel = (dir.LengthSquared() > 1e-4f ? Vector3.Normalize(dir) : Vector3.UnitY) * speed * (.4f + (float)_r.NextDouble()) + new Vector3(0, 2.2f + (float)_r.NextDouble() * 1.8f, 0) * (speed > .5f ? 1 : .5f);
            float life = .5f + (float)_r.NextDouble() * .7f;
            _bits.Add(new Bit { Pos = at + dir, Vel = vel, Color = BlockArt.RandomColor(block, _r) * (.85f + (float)_r.NextDouble() * .3f), Life = life, Max = life, Size = .05f + (float)_r.NextDouble() * .08f });
        }
        // Drops the oldest particles from the front, keeping the newest 1500.
        if (_bits.Count > 1500) _bits.RemoveRange(0, _bits.Count - 1500);
    }

    // a splat on the ground, resting on the block below
    readonly List<(Vector3 Pos, float Size, Vector3 Color)> _colored = new();
    public void Stain(Vector3 at, Vector3 color, float size)
    {
        // Rounds Y to the nearest whole number: 4.3 gives 4 and 4.6 gives 5. The splat is lifted
        // .006 above that so it doesn't z-fight with the block's top face.
        int ground = (int)MathF.Floor(at.Y + .5f);                       // it was resting on the block below it
        _colored.Add((new Vector3(at.X, ground + .006f, at.Z), size, color));
        // Only the 100 most recent splats are kept.
        if (_colored.Count > 100) _colored.RemoveAt(0);
    }
    public void Blood(Vector3 at, float amount)
    {
        // amount 0 gives 1 drop; amount 2 gives 1 + 3 = 4.
        int n = 1 + (int)(amount * 1.5f);
        for (int i = 0; i < n; i++)
        {
            float life = 3f;
            _bits.Add(new Bit { Pos = at + new Vector3(((float)_r.NextDouble() - .5f) * .3f, 0, ((float)_r.NextDouble() - .5f) * .3f),
                Vel = new Vector3(((float)_r.NextDouble() - .5f) * 1.5f, (float)_r.NextDouble() * 1.2f, ((float)_r.NextDouble() - .5f) * 1.5f),
                Color = new Vector3(.45f, .02f, .02f), Life = life, Max = life, Size = .035f + (float)_r.NextDouble() * .03f, Blood = true });
        }
    }
    // sits in the middle of a burning block and flickers; the light does the rest
    public void Flame(Vector3 at, float size = 1)
    {
        float life = .35f + (float)_r.NextDouble() * .4f;
        _bits.Add(new Bit { Pos = at, Vel = new Vector3(((float)_r.NextDouble() - .5f) * .5f, .9f + (float)_r.NextDouble() * 1.1f, ((float)_r.NextDouble() - .5f) * .5f),
            Color = new Vector3(5f, 2.6f, .5f), Life = life, Max = life, Size = (.16f + (float)_r.NextDouble() * .2f) * size, Flame = true });
        // Removes only the single oldest particle, where Burst trims the whole excess.
        if (_bits.Count > 1500) _bits.RemoveAt(0);
    }
    public void Smoke(Vector3 at, float wind)
    {
        // wisps over a city block or two – no single puff should look like a marshmallow
        float life = 6 + (float)_r.NextDouble() * 6, g = .08f + (float)_r.NextDouble() * .06f;
        // Each puff starts within ±3 of the point in X and Z and rises at 4 to 7. Wind pushes X
        // three times as hard as Z.
        _bits.Add(new Bit { Pos = at + new Vector3((float)_r.NextDouble() * 6 - 3, 0, (float)_r.NextDouble() * 6 - 3), Vel = new Vector3(wind * 3, 4 + (float)_r.NextDouble() * 3, wind * 1.5f),
            Color = new Vector3(g), Life = life, Max = life, Size = 1.5f + (float)_r.NextDouble() * 1.5f, Smoke = true });
    }

    // a block with nothing holding it up somewhere under it: it slides down and lands
    public void CheckFall(World w, int x, int y, int z, Action<int, int, int, ushort> set)
    {
        // Walks up the column from y. Each falling block with no solid block under it is cleared
        // and queued, and the cell it leaves becomes the next block's support check, so a stack
        // comes down together. The walk stops at the first block that doesn't fall, is supported,
        // or sits in an unloaded chunk. Because y > 0, y - 1 is never below the world.
        for (; y > 0 && y < Chunk.Height; y++)
        {
            ushort b = w.GetBlock(x, y, z);
            if (!Falls(b) || Blocks.IsSolid(w.GetBlock(x, y - 1, z)) || !w.TryGetChunk(ChunkPos.Of(x, z), out _)) return;
            set(x, y, z, 0);                                             // gone from here for everyone
            _falling.Add(new Falling { Pos = new Vector3(x + .5f, y, z + .5f), Id = b });
        }
    }

    public void Update(World w, float dt, Action<int, int, int, ushort> set)
    {
        // Goes backward so RemoveAt never skips the next entry.
        for (int i = _bits.Count - 1; i >= 0; i--)
        {
            var b = _bits[i];
            b.Life -= dt;
            if (b.Life <= 0) { _bits.RemoveAt(i); continue; }
            if (b.Smoke)
            {
                b.Pos += b.Vel * dt;                                     // no gravity: it drifts and grows
                // Pow(.85, dt) takes 15% off the rise per second, whatever the frame rate. The
                // puff widens by .9 each second.
                b.Vel.Y *= MathF.Pow(.85f, dt); b.Size += dt * .9f;
                _bits[i] = b;
                continue;
            }
            if (b.Flame)
            {
                // orange, flickering, darkening before it goes out
                float k = b.Life / b.Max;
                // k is the fraction of life left. Above .55 the colour eases from deep orange up
                // to bright: k = .775 gives t = .5, halfway. From .15 to .55 it fades from grey up
                // to orange, and below .15 it is a flat dark grey.
                b.Color = k > .55f ? Vector3.Lerp(new Vector3(3.2f, .55f, .05f), new Vector3(4.2f, 1.9f, .25f), (k - .55f) / .45f)
                        : k > .15f ? Vector3.Lerp(new Vector3(.15f), new Vector3(3.2f, .55f, .05f), (k - .15f) / .4f) : new Vector3(.12f);
                b.Pos += b.Vel * dt; b.Vel.X += ((float)_r.NextDouble() - .5f) * 6 * dt; b.Vel.Z += ((float)_r.NextDouble() - .5f) * 6 * dt;
                _bits[i] = b;
                continue;
            }
            // Gravity is 22 per second squared; the next line keeps 40% of the velocity per second
            // as drag.
            b.Vel.Y -= 22 * dt;
            b.Vel *= MathF.Pow(.4f, dt);
            var p = b.Pos + b.Vel * dt;
            // blood under things: land where it fell and stop being a flying pixel
            if (b.Blood && Blocks.IsSolid(w.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y - .02f), (int)MathF.Floor(p.Z))))
            {
                // Sits on top of the block hit, at floor + 1, plus .004. (count % 7) * .0004
                // spreads overlapping stains over seven slightly different heights. The tint of .7
                // to 1 varies how dark each one is.
                _stains.Add((new Vector3(p.X, MathF.Floor(p.Y - .02f) + 1 + .004f + (_stains.Count % 7) * .0004f, p.Z), .06f + (float)_r.NextDouble() * .1f, .7f + (float)_r.NextDouble() * .3f));
                if (_stains.Count > MaxStains) _stains.RemoveAt(0);
                _bits.RemoveAt(i);
                continue;
            }
            // lands and bounces, or turns back off a wall
            if (Blocks.IsSolid(w.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y - b.Size / 2), (int)MathF.Floor(p.Z))))
            {
                // Moving down with solid below the old X/Z means a floor. Otherwise the hit came
                // from sideways movement, so X and Z are kept and the horizontal velocity turns
                // back at 30%.
                if (b.Vel.Y < 0 && Blocks.IsSolid(w.GetBlock((int)MathF.Floor(b.Pos.X), (int)MathF.Floor(p.Y - b.Size / 2), (int)MathF.Floor(b.Pos.Z))))
                {
                    // Size .1 at p.Y 3.02: floor(2.97) = 2, so it rests at 3.05.
                    p.Y = MathF.Floor(p.Y - b.Size / 2) + 1 + b.Size / 2;
                    b.Vel.Y *= -.25f; b.Vel.X *= .5f; b.Vel.Z *= .5f;
                }
                else { p.X = b.Pos.X; p.Z = b.Pos.Z; b.Vel.X *= -.3f; b.Vel.Z *= -.3f; }
            }
            b.Pos = p; _bits[i] = b;
        }

        for (int i = _falling.Count - 1; i >= 0; i--)
        {
            var f = _falling[i];
            int x = (int)MathF.Floor(f.Pos.X), z = (int)MathF.Floor(f.Pos.Z);
            // A falling block over an unloaded column freezes in place rather than being dropped.
            if (!w.TryGetChunk(ChunkPos.Of(x, z), out _)) continue;      // waits out an unloaded column
            // Gravity is 28, capped at a falling speed of 40.
            f.VelY = Math.Max(f.VelY - 28 * dt, -40);                    // accelerates like it knows what gravity is
            float ny = f.Pos.Y + f.VelY * dt;
            int by = (int)MathF.Floor(ny);
            // Below the world's bottom it is discarded, with no block placed and no burst.
            if (by < 0) { _falling.RemoveAt(i); continue; }
            if (Blocks.IsSolid(w.GetBlock(x, by, z)))                    // landed: put it back where it reads right
            {
                int at = by + 1;
                ushort there = w.GetBlock(x, at, z);
                // Placed only into air, liquid or a cross-shaped block. Otherwise the block is not
                // placed, though the burst still plays.
                if (there == 0 || Blocks.IsLiquid(there) || Blocks.Defs[there].Shape == BlockShape.Cross) set(x, at, z, f.Id);
                Burst(f.Id, new Vector3(x + .5f, at + .05f, z + .5f), 10, .9f, 1.2f);
                _falling.RemoveAt(i);
                continue;
            }
            f.Pos.Y = ny;
        }
    }

    public void Draw(List<float> v, Vector3 camPos)
    {
        foreach (var (pos, size, color) in _colored)
            Models.Box(v, Matrix4x4.CreateTranslation(pos - camPos), new Vector3(size, .006f, size * .8f), Vector3.Zero, color);
        // stains past a distance are not drawn
        foreach (var (pos, size, tint) in _stains)
        {
            var d = pos - camPos;
            // Compares squared distance against 40 squared, so stains more than 40 away are
            // skipped without a square root.
            if (d.LengthSquared() > 40 * 40) continue;
            Models.Box(v, Matrix4x4.CreateTranslation(d), new Vector3(size, .004f, size * .8f), Vector3.Zero, new Vector3(.3f, .01f, .01f) * tint);
        }
        foreach (var f in _falling)
            BlockArt.Cube(v, Matrix4x4.CreateTranslation(f.Pos - camPos + new Vector3(0, .5f, 0)), f.Id, 1f, 16);
        foreach (var b in _bits)
        {
            // Smoke keeps full size. Flames shrink to 40% as life runs out. Other particles stay
            // full size until their last 35% of life, then shrink: Max 1 with Life .175 draws at
            // half size.
            float k = b.Smoke ? b.Size : b.Flame ? b.Size * (.4f + .6f * b.Life / b.Max) : b.Size * Math.Min(1, b.Life / (b.Max * .35f));
            Models.Box(v, Matrix4x4.CreateTranslation(b.Pos - camPos), new Vector3(k), Vector3.Zero, b.Color);
        }
    }
}
