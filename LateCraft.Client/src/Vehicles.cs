/*
 * Simulates and draws the vehicles in the shared list All: boats, minecarts, and any other kind,
 * which is drawn as a pickup. Update runs once per frame. It sends minecarts to Cart, which snaps
 * them onto rails and walks them from block centre to block centre. Other kinds use a speed and
 * yaw model with water checks, stepping up one block and gravity. Only the vehicle held in Riding
 * gets throttle and steer. Pick finds the vehicle a view ray aims at, Seat gives the rider's
 * position, and Draw appends box geometry, offset by the camera and by the Bend curve offset that
 * Cart sets.
 */
namespace LateCraft.Client;

using System.Numerics;
using LateCraft.Core;

public sealed class Vehicles
{
    public readonly List<Vehicle> All = new();
    /// <summary>
    /// Compared by reference in Update, so only this exact vehicle receives throttle and steer
    /// input; every other vehicle gets zero.
    /// </summary>
    public Vehicle? Riding;
    /// <summary>
    /// Optional callback taking a power rail's block coordinates; when it is null, every power rail
    /// counts as unpowered and brakes carts.
    /// </summary>
    public Func<int, int, int, bool>? IsPowered;

    public void Place(VehicleKind k, Vector3 pos, float yaw) => All.Add(new Vehicle { Kind = k, Pos = pos, Yaw = yaw });

    /// <summary>
    /// Each coordinate is floored, so fractional negatives map to the block below, e.g. -0.2
    /// becomes block -1.
    /// </summary>
    static bool Solid(World w, float x, float y, float z) => Blocks.IsSolid(w.GetBlock((int)MathF.Floor(x), (int)MathF.Floor(y), (int)MathF.Floor(z)));
    static bool Water(World w, float x, float y, float z) => Blocks.IsLiquid(w.GetBlock((int)MathF.Floor(x), (int)MathF.Floor(y), (int)MathF.Floor(z)));

    public void Update(World w, float dt, float throttle, float steer)
    {
        foreach (var v in All)
        {
            // Vehicles whose chunk is not loaded are left untouched this frame, including Hurt
            // decay and Bend.
            if (!w.TryGetChunk(ChunkPos.Of((int)MathF.Floor(v.Pos.X), (int)MathF.Floor(v.Pos.Z)), out _)) continue;
            // Only Cart sets Bend, and only on flat curves, so every other vehicle renders with no
            // offset.
            v.Bend = Vector3.Zero;
            // Hurt fades at 3 per second, so a value of 1 clears in about a third of a second.
            v.Hurt = MathF.Max(0, v.Hurt - dt * 3);
            bool driving = ReferenceEquals(v, Riding);
            float th = driving ? throttle : 0, st = driving ? steer : 0;
            if (v.Kind == VehicleKind.Minecart) { Cart(w, v, dt, th, driving); continue; }
            bool boat = v.Kind == VehicleKind.Boat;
            // Water is sampled 0.2 above and 0.3 below the origin, so a boat resting on the
            // surface still counts as wet.
            bool wet = Water(w, v.Pos.X, v.Pos.Y + 0.2f, v.Pos.Z) || Water(w, v.Pos.X, v.Pos.Y - 0.3f, v.Pos.Z);
            // Top speeds: a boat does 8 in water and 1.2 on land; other kinds do 13 on land and
            // 1.5 in water.
            float max = boat ? (wet ? 8f : 1.2f) : (wet ? 1.5f : 13f);
            // Reverse ignores throttle size and targets 35% of max, e.g. -4.55 for a land vehicle
            // on dry ground.
            float tgt = th > 0 ? max * th : th < 0 ? -max * 0.35f : 0;
            // Eases toward the target by min(1, dt*rate), e.g. dt 0.05 from rest toward 13 gives
            // 13*0.08 = 1.04.
            v.Speed += (tgt - v.Speed) * MathF.Min(1, dt * (th != 0 ? 1.6f : 1.1f));
            // Turning scales with speed and is full at 3 units per second. Boats get a 0.35 floor
            // so they can turn in place. Negative speed flips steering, as when reversing.
            v.Yaw += st * dt * (boat ? 1.5f : 2.2f) * Math.Clamp(MathF.Abs(v.Speed) / 3f + (boat ? 0.35f : 0), 0, 1) * (v.Speed < 0 ? -1 : 1);
            var fwd = new Vector3(MathF.Sin(v.Yaw), 0, -MathF.Cos(v.Yaw));
            var step = fwd * v.Speed * dt;
            // The probe sits 1.1 ahead for boats and 0.9 for others, on the side of motion, plus
            // this frame's step; zero speed probes forward.
            var ahead = v.Pos + fwd * (boat ? 1.1f : 0.9f) * MathF.Sign(v.Speed == 0 ? 1 : v.Speed) + step;
            if (Solid(w, ahead.X, v.Pos.Y + 0.3f, ahead.Z))
            {
                // Non-boats moving faster than 0.5 with two clear blocks above the obstacle climb
                // it: Y jumps to the top of the knee-height block. Otherwise the vehicle bounces
                // back at 20% of its speed.
                if (!boat && !Solid(w, ahead.X, v.Pos.Y + 1.3f, ahead.Z) && !Solid(w, ahead.X, v.Pos.Y + 2.1f, ahead.Z) && MathF.Abs(v.Speed) > 0.5f)
                { v.Pos.Y = MathF.Floor(v.Pos.Y + 0.3f) + 1; v.Pos += step; }
                else v.Speed *= -0.2f;
            }
            else v.Pos += step;
            // buoyancy
            if (boat && wet)
            {
                // Searches up while the block above is water, then down to the highest water
                // block; top > 0 bounds the downward loop.
                var top = (int)MathF.Floor(v.Pos.Y + 0.5f);
                while (Water(w, v.Pos.X, top + 1, v.Pos.Z)) top++;
                while (top > 0 && !Water(w, v.Pos.X, top, v.Pos.Z)) top--;
                // The boat floats 0.6 above the base of the top water block and eases there at 4
                // per second; clearing VelY keeps gravity from building while afloat.
                var bob = top + 0.6f; v.Pos.Y += (bob - v.Pos.Y) * MathF.Min(1, dt * 4); v.VelY = 0;
            }
            else
            {
                // Gravity is 25 per second squared, capped at a fall speed of 30.
                v.VelY = MathF.Max(v.VelY - 25 * dt, -30);
                var np = v.Pos.Y + v.VelY * dt;
                // Only the block under the destination is tested; on a hit, Y snaps to that
                // block's top.
                if (Solid(w, v.Pos.X, np - 0.01f, v.Pos.Z)) { v.Pos.Y = MathF.Floor(np - 0.01f) + 1; v.VelY = 0; }
                else v.Pos.Y = np;
                // Land vehicles in water keep only 20% of their speed per second.
                if (!boat && wet) v.Speed *= MathF.Pow(0.2f, dt);
            }
            // Wheel accumulates distance as an angle that DrawOne uses to spin wheels and swing
            // oars.
            v.Wheel += v.Speed * dt * 2.5f;
        }
    }

    /// <summary>
    /// Direction indices pair up so that d ^ 1 is the reverse of d, as the back and reversal logic
    /// below relies on.
    /// </summary>
    static Vector3 DirV(int d) { var v = Blocks.RailDirs[d]; return new(v.Dx, 0, v.Dz); }
    static float YawOf(int d) { var v = Blocks.RailDirs[d]; return MathF.Atan2(v.Dx, -v.Dz); }
    static bool NextOk(World w, int x, int y, int z, int d)
    {
        // p is the slope direction of the current rail; RailAt is told whether d is that
        // direction.
        var (dx, dz) = Blocks.RailDirs[d]; var p = Blocks.RailShape(w, x, y, z).dir;
        return Blocks.RailAt(w, x + dx, y, z + dz, p == d) != null;
    }

    void Cart(World w, Vehicle v, float dt, float th, bool me)
    {
        var bx = (int)MathF.Floor(v.Pos.X); var bz = (int)MathF.Floor(v.Pos.Z);
        // CY caches the rail height while the cart stays on a rail block. int.MinValue marks it
        // unset, which forces a fresh RailAt search from just above the cart's feet.
        int? ry = v.OnRail && v.CY != int.MinValue && Blocks.IsRail(w.GetBlock(bx, v.CY, bz)) ? v.CY : Blocks.RailAt(w, bx, (int)MathF.Floor(v.Pos.Y + 0.3f), bz, false);
        if (ry == null)
        {
            v.OnRail = false;
            // Off rail, friction is harsh: speed keeps 5% per second and is snapped to zero below
            // 0.05.
            v.Speed *= MathF.Pow(0.05f, dt);
            if (MathF.Abs(v.Speed) < 0.05f) v.Speed = 0;
            if (v.DirI >= 0 && v.Speed > 0)
            {
                var step = DirV(v.DirI) * v.Speed * dt;
                // The cart coasts only forward along its last rail direction, and stops if a solid
                // block lies four steps ahead.
                if (!Solid(w, v.Pos.X + step.X * 4, v.Pos.Y + 0.3f, v.Pos.Z + step.Z * 4)) v.Pos += step; else v.Speed = 0;
            }
            v.VelY = MathF.Max(v.VelY - 25 * dt, -30);
            var np = v.Pos.Y + v.VelY * dt;
            if (Solid(w, v.Pos.X, np - 0.01f, v.Pos.Z)) { v.Pos.Y = MathF.Floor(np - 0.01f) + 1; v.VelY = 0; }
            else v.Pos.Y = np;
            return;
        }
        var by = ry.Value;
        // Landing on a rail snaps the cart to the block centre, 0.05 above the rail base.
        if (!v.OnRail) { v.OnRail = true; v.VelY = 0; v.Pos = new(bx + 0.5f, by + 0.05f, bz + 0.5f); }
        v.CY = by;
        var (mask, pow, _) = Blocks.RailShape(w, bx, by, bz);
        // A direction is chosen when none is set, or when a nearly stopped cart sits on a rail
        // with neither its direction nor the reverse. The chosen leg is the one best aligned with
        // yaw; the start value of -9 lets any leg win.
        if (v.DirI < 0 || ((mask & ((1 << v.DirI) | (1 << (v.DirI ^ 1)))) == 0 && v.Speed <= 0.01f))
        {
            int best = -1; float bd = -9f; var f = new Vector3(MathF.Sin(v.Yaw), 0, -MathF.Cos(v.Yaw));
            for (int d = 0; d < 4; d++) if ((mask & (1 << d)) != 0) { var dd = Vector3.Dot(DirV(d), f); if (dd > bd) { bd = dd; best = d; } }
            v.DirI = best;
        }
        // A rail with an empty mask leaves DirI at -1, and the cart does not move.
        if (v.DirI < 0) return;
        bool isPowerRail = w.GetBlock(bx, by, bz) == Blocks.PowerRail;
        bool pwr = isPowerRail && (IsPowered?.Invoke(bx, by, bz) ?? false);
        // The rider accelerates at 3*throttle per second up to 4, and braking removes 10 per
        // second down to 0.
        if (me && th > 0 && v.Speed < 4f) v.Speed = MathF.Min(4, v.Speed + 3 * th * dt);
        if (me && th < 0) v.Speed = MathF.Max(0, v.Speed - 10 * dt);
        if (pow >= 0) v.Speed += (v.DirI == pow ? -7 : v.DirI == (pow ^ 1) ? 7 : 0) * dt;
        if (pwr)
        {
            // A nearly stopped cart on a powered rail facing a dead end turns around, then gets
            // boosted 14 per second up to 10.
            if (v.Speed < 0.2f && !NextOk(w, bx, by, bz, v.DirI)) v.DirI ^= 1;
            if (v.Speed < 10) v.Speed = MathF.Min(10, v.Speed + 14 * dt);
        }
        else if (isPowerRail) v.Speed *= MathF.Pow(0.01f, dt);
        // Drag keeps 93% per second and then subtracts 0.25 per second, e.g. speed 10 at dt 0.05
        // gives about 9.95.
        v.Speed = MathF.Max(0, v.Speed * MathF.Pow(0.93f, dt) - 0.25f * dt);
        // A cart stalled below 0.01 while heading uphill turns to roll back down.
        if (v.Speed < 0 || (pow >= 0 && v.Speed < 0.01f && v.DirI == pow)) { v.DirI ^= 1; v.Speed = MathF.Abs(v.Speed); }
        v.Speed = MathF.Min(v.Speed, 14);
        // rem is this frame's travel distance. Each pass moves at most about half a block, and
        // passes are capped at 8.
        float rem = v.Speed * dt;
        for (int it = 0; it < 8 && rem > 1e-5f; it++)
        {
            var c = new Vector3(bx + 0.5f, 0, bz + 0.5f);
            var dv = DirV(v.DirI);
            // Signed offset along the current direction from the block centre, roughly -0.5 to
            // 0.5.
            float p = Vector3.Dot(new Vector3(v.Pos.X, 0, v.Pos.Z) - c, dv);
            // Behind the centre, the cart first travels toward it; if rem runs out before the
            // centre, the walk ends for this frame.
            if (p < -1e-4f) { var st = MathF.Min(rem, -p); SetFlat(v, c, dv, p + st); rem -= st; p += st; if (p < -1e-4f) break; }
            if (MathF.Abs(p) <= 1e-4f)
            {
                (mask, pow, _) = Blocks.RailShape(w, bx, by, bz);
                int back = v.DirI ^ 1, next2 = -1;
                // At the centre the cart goes straight if possible, else takes the first side leg
                // whose neighbour has a rail; it never takes back.
                if ((mask & (1 << v.DirI)) != 0 && NextOk(w, bx, by, bz, v.DirI)) next2 = v.DirI;
                else for (int d = 0; d < 4; d++) if (d != back && d != v.DirI && (mask & (1 << d)) != 0 && NextOk(w, bx, by, bz, d)) { next2 = d; break; }
                if (next2 < 0) { v.Speed = 0; SetFlat(v, c, dv, 0); v.Pos.Y = by + 0.05f; break; }
                v.DirI = next2; dv = DirV(next2); p = 0;
            }
            // Advances to just past the edge (0.5 + 0.001) so the crossing test below fires.
            var st2 = MathF.Min(rem, 0.5f - p + 0.001f);
            SetFlat(v, c, dv, p + st2);
            rem -= st2;
            if (p + st2 > 0.5f)
            {
                var (dx, dz) = Blocks.RailDirs[v.DirI];
                var r = Blocks.RailAt(w, bx + dx, by, bz + dz, pow == v.DirI);
                // With no rail beyond the edge, the cart is pulled back to 0.49 and stops.
                if (r == null) { SetFlat(v, c, dv, 0.49f); v.Speed = 0; break; }
                bx += dx; bz += dz; by = r.Value; v.CY = by;
                (mask, pow, _) = Blocks.RailShape(w, bx, by, bz);
            }
        }
        pow = Blocks.RailShape(w, bx, by, bz).dir;
        if (pow >= 0)
        {
            // q runs from 0 at the downhill edge to 1 at the uphill edge, e.g. the centre gives Y
            // = by + 0.55.
            float q = Vector3.Dot(new Vector3(v.Pos.X - bx - 0.5f, 0, v.Pos.Z - bz - 0.5f), DirV(pow)) + 0.5f;
            v.Pos.Y = by + 0.05f + Math.Clamp(q, 0, 1);
        }
        else v.Pos.Y = by + 0.05f;
        // IEEERemainder wraps the difference into [-π, π]. Near-reversals above 0.9π snap at once;
        // smaller turns ease at 10 per second.
        float want = YawOf(v.DirI), diff = MathF.IEEERemainder(want - v.Yaw, MathF.Tau);
        if (MathF.Abs(diff) > MathF.PI * 0.9f) v.Yaw = want; else v.Yaw += diff * MathF.Min(1, dt * 10);
        v.Wheel += v.Speed * dt * 2.5f;
        // on a curve, follow an arc around the inner-corner pivot
        v.Bend = Vector3.Zero;
        var (msk, _, _) = Blocks.RailShape(w, bx, by, bz);
        // A flat curve has exactly one bit set from each axis pair (bits 0-1 and 2-3), and the
        // cart's direction or its reverse must be one of its legs.
        if (pow < 0 && v.DirI >= 0 && (msk & 3) != 3 && (msk & 12) != 12 && (msk & 3) != 0 && (msk & 12) != 0 && (msk & ((1 << v.DirI) | (1 << (v.DirI ^ 1)))) != 0)
        {
            var cc = new Vector3(bx + 0.5f, 0, bz + 0.5f);
            float local = Vector3.Dot(new Vector3(v.Pos.X, 0, v.Pos.Z) - cc, DirV(v.DirI));
            // The half of the block the cart is in decides the legs: on is the leg it entered by,
            // offD the one it leaves by.
            int on, offD = v.DirI;
            if (local < 0) { on = v.DirI ^ 1; offD = -1; for (int d = 0; d < 4; d++) if ((msk & (1 << d)) != 0 && d != v.DirI && d != on) offD = d; }
            else { on = -1; for (int d = 0; d < 4; d++) if ((msk & (1 << d)) != 0 && d != offD) on = d; }
            // The arc applies only to a true corner, where the two legs are not opposite.
            if (on >= 0 && offD >= 0 && (on ^ 1) != offD)
            {
                // phi runs from 0 at the entry edge to 1 at the exit edge.
                float phi = Math.Clamp(0.5f + local, 0, 1);
                // Each axis sign comes from whether the lower bit of that axis pair is set, which
                // picks the corner shared by both legs.
                int sx = (msk & 1) != 0 ? 1 : -1, sz = (msk & 4) != 0 ? 1 : -1;
                var pivot = cc + new Vector3(0.5f * sx, 0, 0.5f * sz);
                var A0 = cc + DirV(on) * 0.5f - pivot; var A1 = cc + DirV(offD) * 0.5f - pivot;
                // The sweep is wrapped so the arc takes the short quarter turn.
                float a0 = MathF.Atan2(A0.Z, A0.X), da = MathF.IEEERemainder(MathF.Atan2(A1.Z, A1.X) - a0, MathF.Tau);
                float a = a0 + da * phi;
                var at = pivot + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 0.5f;
                // Pos stays on the straight legs; Bend is only the offset to the arc point, used
                // by Seat and Draw.
                v.Bend = new Vector3(at.X - v.Pos.X, 0, at.Z - v.Pos.Z);
                // The tangent follows the sweep sign, and yaw is taken from it with the same
                // convention as YawOf.
                var tang = new Vector3(-MathF.Sin(a) * MathF.Sign(da), 0, MathF.Cos(a) * MathF.Sign(da));
                v.Yaw = MathF.Atan2(tang.X, -tang.Z);
            }
        }
    }
    /// <summary>
    /// Sets only X and Z, p along dv from the centre; callers set Y separately.
    /// </summary>
    static void SetFlat(Vehicle v, Vector3 c, Vector3 dv, float p) { v.Pos.X = c.X + dv.X * p; v.Pos.Z = c.Z + dv.Z * p; }

    /// <summary>
    /// Tests a sphere of radius 1.2 centred 0.5 above Pos and keeps the nearest hit within reach; t
    /// is a distance only when dir has unit length.
    /// </summary>
    public Vehicle? Pick(Vector3 eye, Vector3 dir, float reach)
    {
        Vehicle? best = null; float bt = reach;
        foreach (var v in All)
        {
            var c = v.Pos + new Vector3(0, 0.5f, 0);
            float t = Vector3.Dot(c - eye, dir);
            if (t < 0 || t > bt) continue;
            if (Vector3.Distance(eye + dir * t, c) < 1.2f) { best = v; bt = t; }
        }
        return best;
    }

    public static Vector3 Seat(Vehicle v)
    {
        // Minecarts include Bend so the rider follows the curve arc. Boats sit 0.15 low and 0.2
        // back; other kinds sit 0.25 up and 0.15 back.
        if (v.Kind == VehicleKind.Minecart) return v.Pos + v.Bend + new Vector3(0, 0.25f, 0);
        var dir = new Vector3(MathF.Sin(v.Yaw), 0, -MathF.Cos(v.Yaw));
        return v.Pos + new Vector3(0, v.Kind == VehicleKind.Boat ? -0.15f : 0.25f, 0) - dir * (v.Kind == VehicleKind.Boat ? 0.2f : 0.15f);
    }

    // ----- rendering -----

    public void Draw(List<float> verts, Vector3 camPos)
    {
        // Positions are made camera-relative before building vertices, and include Bend.
        foreach (var v in All) DrawOne(verts, v.Kind, v.Pos + v.Bend - camPos, v.Yaw, v.Wheel, v.Hurt, v.Chest != null);
    }

    public static void DrawOne(List<float> verts, VehicleKind kind, Vector3 o, float yaw, float wheel, float hurt = 0, bool chest = false)
    {
        // Blends colours toward red, up to halfway at hurt 1.
        Vector3 T(Vector3 c) => Vector3.Lerp(c, new Vector3(0.9f, 0.1f, 0.1f), hurt * 0.5f);
        // The model is built in local space with its front toward -Z, then rotated by -yaw and
        // moved to o.
        var m = Matrix4x4.CreateRotationY(-yaw) * Matrix4x4.CreateTranslation(o);
        if (kind == VehicleKind.Boat)
        {
            var hull = T(new(0.36f, 0.22f, 0.1f)); var dark = hull * 0.7f;
            Models.Box(verts, m, new(1.2f, 0.12f, 2.4f), new(0, 0, 0), dark);
            Models.Box(verts, m, new(0.12f, 0.45f, 2.4f), new(-0.6f, 0.2f, 0), hull);
            Models.Box(verts, m, new(0.12f, 0.45f, 2.4f), new(0.6f, 0.2f, 0), hull);
            Models.Box(verts, m, new(1.2f, 0.45f, 0.12f), new(0, 0.2f, 1.2f), hull);
            // The bow piece is a square turned about 45 degrees at the front; its local transform
            // is applied before m.
            Models.Box(verts, Matrix4x4.CreateRotationY(0.78f) * Matrix4x4.CreateTranslation(0, 0.2f, -1.25f) * m, new(0.85f, 0.45f, 0.85f), Vector3.Zero, hull);
            Models.Box(verts, m, new(1.1f, 0.08f, 0.3f), new(0, 0.25f, 0.4f), dark);
            // The oar swing is driven by Wheel, so oars move only while the boat travels.
            float a = MathF.Sin(wheel * 1.4f) * 0.5f;
            Models.Box(verts, Matrix4x4.CreateRotationX(a) * Matrix4x4.CreateRotationZ(0.5f) * Matrix4x4.CreateTranslation(-0.85f, 0.35f, 0) * m, new(0.06f, 0.06f, 1.4f), Vector3.Zero, hull);
            Models.Box(verts, Matrix4x4.CreateRotationX(a) * Matrix4x4.CreateRotationZ(-0.5f) * Matrix4x4.CreateTranslation(0.85f, 0.35f, 0) * m, new(0.06f, 0.06f, 1.4f), Vector3.Zero, hull);
            return;
        }
        if (kind == VehicleKind.Minecart)
        {
            var metal = T(new(0.42f, 0.44f, 0.47f)); var dark = new Vector3(0.12f, 0.12f, 0.13f); var rim = metal * 0.7f;
            Models.Box(verts, m, new(0.9f, 0.1f, 1.15f), new(0, 0.22f, 0), dark);
            Models.Box(verts, m, new(0.08f, 0.55f, 1.15f), new(-0.45f, 0.5f, 0), metal);
            Models.Box(verts, m, new(0.08f, 0.55f, 1.15f), new(0.45f, 0.5f, 0), metal);
            Models.Box(verts, m, new(0.98f, 0.55f, 0.08f), new(0, 0.5f, 0.57f), metal);
            Models.Box(verts, m, new(0.98f, 0.55f, 0.08f), new(0, 0.5f, -0.57f), metal);
            foreach (float y0 in new[] { -0.47f, 0.47f }) Models.Box(verts, m, new(0.1f, 0.06f, 1.24f), new(y0, 0.79f, 0), rim);
            foreach (float y1 in new[] { -0.59f, 0.59f }) Models.Box(verts, m, new(1.04f, 0.06f, 0.1f), new(0, 0.79f, y1), rim);
            foreach (var (wx, wz) in new[] { (-0.4f, -0.35f), (0.4f, -0.35f), (-0.4f, 0.35f), (0.4f, 0.35f) })
            {
                // Each wheel spins about X by the accumulated Wheel angle before being placed.
                var wm = Matrix4x4.CreateRotationX(wheel) * Matrix4x4.CreateTranslation(wx, 0.14f, wz) * m;
                Models.Box(verts, wm, new(0.1f, 0.26f, 0.26f), Vector3.Zero, dark);
            }
            // The chest is drawn only when the vehicle's Chest is non-null.
            if (chest)
            {
                var wood = T(new(0.55f, 0.36f, 0.16f));
                Models.Box(verts, m, new(0.78f, 0.62f, 0.9f), new(0, 0.58f, 0), wood);
                Models.Box(verts, m, new(0.8f, 0.05f, 0.92f), new(0, 0.72f, 0), wood * 0.6f);
                Models.Box(verts, m, new(0.12f, 0.16f, 0.04f), new(0, 0.68f, -0.46f), new(0.62f, 0.62f, 0.66f));
            }
            return;
        }
        // pickup
        var body = T(new(0.62f, 0.06f, 0.05f)); var trim = new Vector3(0.03f, 0.03f, 0.035f); var glass = new Vector3(0.45f, 0.47f, 0.5f);
        Models.Box(verts, m, new(1.3f, 0.35f, 2.2f), new(0, 0.55f, 0), body);
        Models.Box(verts, m, new(1.2f, 0.3f, 0.7f), new(0, 0.82f, -0.75f), body * 1.1f);
        Models.Box(verts, m, new(0.7f, 0.12f, 0.5f), new(0, 0.78f, 0.15f), trim);
        Models.Box(verts, m, new(0.7f, 0.5f, 0.1f), new(0, 1.0f, 0.42f), trim);
        foreach (float x in new[] { -0.62f, 0.62f }) Models.Box(verts, m, new(0.08f, 0.8f, 0.08f), new(x, 1.15f, 0.55f), glass);
        Models.Box(verts, m, new(1.32f, 0.08f, 0.08f), new(0, 1.55f, 0.55f), glass);
        Models.Box(verts, m, new(0.5f, 0.06f, 0.06f), new(0, 1.08f, -0.35f), trim);
        foreach (var (wx, wz) in new[] { (-0.72f, -0.75f), (0.72f, -0.75f), (-0.72f, 0.75f), (0.72f, 0.75f) })
        {
            var wm = Matrix4x4.CreateRotationX(wheel) * Matrix4x4.CreateTranslation(wx, 0.35f, wz) * m;
            Models.Box(verts, wm, new(0.25f, 0.7f, 0.7f), Vector3.Zero, trim);
            Models.Box(verts, wm, new(0.27f, 0.25f, 0.25f), Vector3.Zero, glass);
        }
        Models.Box(verts, m, new(0.2f, 0.12f, 0.04f), new(-0.42f, 0.62f, -1.11f), new(6, 6, 4));
        Models.Box(verts, m, new(0.2f, 0.12f, 0.04f), new(0.42f, 0.62f, -1.11f), new(6, 6, 4));
    }
}
