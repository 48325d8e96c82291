/*
 * Keeps a capped list of shots and moves the flying ones each frame under gravity and drag. Each
 * move is swept against mobs first and then solid blocks. A hit freezes the shot and resets its
 * Age, which then times pickup and expiry, and a lure also raises Landed at its resting point.
 * Update reports mob hits through a callback and returns the picked-up stacks. Draw appends
 * geometry for nearby shots, relative to the camera.
 */
using System.Numerics;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>Arrows, spears and lures: ballistic, block and mob collision; they stick where they hit and are picked back up.</summary>
public sealed class Projectiles {
    public sealed class Shot {
        public ushort Item;            // sprite or block shown for the shot
        public Vector3 Pos, Vel;
        public float Damage;
        public float Age;
        public bool Stuck;
        public Vector3 Dir = -Vector3.UnitZ;   // sprite direction (follows velocity while in flight)
        public ItemStack Stack;        // returned on pickup
        public bool Spear;
        public bool Lure;
    }

    public event Action<Vector3>? Landed;
    public readonly List<Shot> All = [];
    private const int Max = 120;

    public void Fire(ItemStack st, Vector3 from, Vector3 vel, float damage, bool spear, bool lure = false) {
        All.Add(new Shot { Item = st.Id, Stack = st, Pos = from, Vel = vel, Damage = damage, Spear = spear, Lure = lure });
        // Past 120 shots the oldest is dropped, so a stuck arrow can vanish before pickup.
        if (All.Count > Max) All.RemoveAt(0);
    }

    /// <summary>Advance all shots; returns ItemStacks of spent arrows/spears picked back up. <paramref name="hit"/>
    /// gets (shot, mob); the caller applies damage. <paramref name="trail"/> adds spear afterimage points.</summary>
    public List<ItemStack> Update(World w, MobManager mobs, Vector3 me, float dt,
        Action<Shot, Mob> hit, Action<Vector3> trail) {
        var back = new List<ItemStack>();
        // Iterates backwards so RemoveAt(i) does not shift shots not yet visited.
        for (int i = All.Count - 1; i >= 0; i--) {
            var s = All[i];
            s.Age += dt;
            if (s.Stuck) {
                // Pickup needs the shot within 1.6 of a point 0.8 above the player and stuck for
                // over half a second; otherwise it expires after 300 seconds.
                if (Vector3.Distance(s.Pos, me + new Vector3(0f, 0.8f, 0f)) < 1.6f && s.Age > 0.5f) {
                    if (!s.Stack.Empty) back.Add(s.Stack);
                    All.RemoveAt(i);
                } else if (s.Age > 300f) All.RemoveAt(i);
                continue;
            }
            s.Vel.Y -= (s.Spear ? 14f : 11f) * dt;
            // Drag is per 1/60 s, so at dt = 1/30 velocity scales by 0.985 squared, about 0.970.
            s.Vel *= MathF.Pow(0.985f, dt * 60f);
            var move = s.Vel * dt;
            float dist = move.Length();
            var step = move / MathF.Max(dist, 1e-5f);
            bool stop = false;
            // Samples the path every 0.2 units from its start, so fast shots test in-between
            // points; the exact endpoint is not sampled.
            for (float t = 0; t < dist && !stop; t += 0.2f) {
                var p = s.Pos + step * t;
                foreach (var m in mobs.Mobs) {
                    if (m.Kind == MobKind.Trader) continue;
                    var c = m.Pos + new Vector3(0, m.H / 2, 0);
                    // The hit box is 0.6 of mob width plus 0.1 on each horizontal axis and 0.6 of
                    // height vertically, around the mob's centre.
                    if (MathF.Abs(p.X - c.X) < m.W * 0.6f + 0.1f && MathF.Abs(p.Z - c.Z) < m.W * 0.6f + 0.1f
                        && MathF.Abs(p.Y - c.Y) < m.H * 0.6f) {
                        hit(s, m);
                        s.Stuck = true; s.Pos = p; s.Vel = Vector3.Zero; s.Age = 0f;
                        stop = true;
                        if (s.Lure) { Landed?.Invoke(p); }
                        break;
                    }
                }
                if (stop) break;
                if (Blocks.IsSolid(w.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z)))) {
                    // Backs off 0.15 along the path so the shot rests outside the block.
                    s.Stuck = true; s.Pos = p - step * 0.15f; s.Age = 0f; stop = true;
                    if (s.Lure) {
                        // settle on top of the surface it hit, don't judder along past it
                        s.Pos = new Vector3(s.Pos.X, MathF.Floor(p.Y) + 1.08f, s.Pos.Z);
                        // If the lifted position is inside another solid block, it moves back 0.4
                        // along the path.
                        if (Blocks.IsSolid(w.GetBlock((int)MathF.Floor(s.Pos.X), (int)MathF.Floor(s.Pos.Y),
                            (int)MathF.Floor(s.Pos.Z)))) s.Pos -= step * 0.4f;
                        Landed?.Invoke(s.Pos);
                    }
                }
            }
            if (!stop) {
                s.Pos += move;
                // Arrows add a trail point on alternate 1/30 s slices of Age; spears add one every
                // frame.
                if (s.Spear || ((int)(s.Age * 30f) & 1) == 0) trail(s.Pos);
            }
            // Stuck shots never reach this check, which only drops flying shots.
            if (s.Pos.Y < -20f) All.RemoveAt(i);
        }
        return back;
    }

    public void Draw(List<float> v, Vector3 camPos) {
        foreach (var s in All) {
            var p = s.Pos - camPos;
            if (p.LengthSquared() > 80f * 80f) continue;
            bool sprite = ItemSprites.Has(s.Item);
            if (s.Lure && !sprite && Blocks.IsBlockId(s.Item)) {
                BlockArt.Cube(v, Matrix4x4.CreateRotationY(s.Age * (s.Stuck ? 0 : 9f))
                    * Matrix4x4.CreateTranslation(p), s.Item, 0.22f, 8);
            } else if (sprite) {
                // The tiny upward bias keeps Normalize defined at zero velocity; stuck shots keep
                // their last flight direction.
                var dir = s.Stuck ? s.Dir : Vector3.Normalize(s.Vel + new Vector3(0f, 0.0001f, 0f));
                if (!s.Stuck) s.Dir = dir;
                float yaw = MathF.Atan2(dir.X, -dir.Z), pitch = MathF.Asin(Math.Clamp(dir.Y, -1f, 1f));
                var m = Matrix4x4.CreateRotationX(-MathF.PI / 4) * Matrix4x4.CreateRotationX(pitch)
                    * Matrix4x4.CreateRotationY(-yaw) * Matrix4x4.CreateTranslation(p);
                float sc = s.Spear ? 0.04f : 0.022f;
                ItemSprites.Extrude(v, Matrix4x4.CreateTranslation(0f, 0f, 18f * sc) * m, s.Item, sc, 0.04f, 1);
            }
        }
    }
}
