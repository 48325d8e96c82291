/*
 * Builds triangle meshes for box-built player figures, hands and held items by appending nine
 * floats per vertex (position, normal, colour) to a caller's list, with six vertices per quad.
 * Box, FurBox and Picture are the primitives that every other method feeds. Player chains matrices
 * from a root through hips, chest, head and shoulders, then hands each part's matrix to Arm,
 * Fingers, Sign and Held. FirstPersonHands and FirstPersonHand build the same parts in camera
 * space. The thread-static Lod and the static hover, bob and breath fields are shared settings,
 * and Glow must run after the vertices it brightens are appended, using the list count saved
 * before them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Silk.NET.OpenGL;
using LateCraft.Core;
using Buffer = System.Buffer;

namespace LateCraft.Client;

/// <summary>Box models emitted as (pos, normal, color) triangles.</summary>
public static class Models
{
    // Level of detail: 0 close (full detail), 1 medium (no fingers, plain fur), 2 far (small
    // boxes dropped too). Only affects appearance, not the simulation.
    [ThreadStatic] public static int Lod;

    // A held block item floating above the open hand instead of being gripped.
    public static bool HoverOn = true;
    /// <summary>
    /// FirstPersonHand and HoverPoint both add this height and HoverBob in the same way, so the two
    /// methods agree on where the item floats.
    /// </summary>
    public static float HoverHeight = 0.23f;  // how far above the hand the item hovers
    public static float HoverBob = 0.025f;    // how far it bobs
    public static float HoverSpin = 1.4f;     // its turn, in radians per second
    public static float HandBob = 1f;         // how far the hand bobs while walking

    // How deep the idle breath is; 0 turns it off.
    public static float Breath = 1f;

    /// <summary>
    /// Used for robot legs and arms in the third-person figure and for the robot first-person arm
    /// (dimmed to 0.65 for the hand).
    /// </summary>
    static readonly Vector3 Metal = new(0.42f, 0.44f, 0.48f);
    /// <summary>
    /// Used as the overlay box on an infected leg, and as the target of a 70% blend from skin tone
    /// for infected hands.
    /// </summary>
    static readonly Vector3 Infected = new(0.25f, 0.42f, 0.12f);

    /// <summary>
    /// Offset applied to leg items before their heavier pose in Held; the third-person figure
    /// scales it by 1.2, to -0.36 on each axis.
    /// </summary>
    private const float LegX = -0.3f, LegY = -0.3f;
    /// <summary>
    /// A quarter turn, reused for the bow, the gripping first-person hand and the leg-item pose.
    /// </summary>
    private const float LegTurn = -MathF.PI / 2;

    /// <summary>
    /// Appends 6 faces of 2 triangles each, 36 vertices or 324 floats, for an axis-aligned box of
    /// `size` centred on `center` in the local space of `m`.
    /// </summary>
    public static void Box(List<float> v, Matrix4x4 m, Vector3 size, Vector3 center, Vector3 color)
    {
        // At Lod 2 a box whose largest side is under 0.09 is skipped entirely. The 0.08 x 0.08 x
        // 0.02 eye whites are dropped, while the 0.5 head cube stays.
        if (Lod >= 2 && MathF.Max(size.X, MathF.Max(size.Y, size.Z)) < 0.09f) return;
        var h = size / 2;
        Vector3[] faces = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
        // A fixed per-face brightness is multiplied into the colour, so faces differ even under
        // flat lighting. The +Y face keeps full colour and the -Y face gets 60%.
        float[] shade = { 0.9f, 0.9f, 1.0f, 0.6f, 0.95f, 0.85f };
        for (int f = 0; f < 6; f++)
        {
            var n = faces[f];
            // The first in-plane axis is never parallel to the face normal: X faces use Y, and the
            // others use X.
            var t1 = MathF.Abs(n.X) > 0 ? Vector3.UnitY : Vector3.UnitX;
            // The second in-plane axis is perpendicular to both the normal and t1, so t1 and t2
            // span the face.
            var t2 = Vector3.Cross(n, t1);
            // The component-wise product keeps only the half-extent along the normal's axis. The
            // +X face of a 0.5 x 0.75 x 0.25 box at the origin is centred at (0.25, 0, 0).
            var fc = center + n * new Vector3(h.X, h.Y, h.Z);
            // The component-wise products turn each in-plane unit axis into that axis's
            // half-extent, so the corners land exactly on the box's edges.
            var a = t1 * h;
            var b = t2 * h;
            // The corners run around the face in order, which lets the index list below split it
            // along the 0-2 diagonal.
            var corners = new[] { fc - a - b, fc + a - b, fc + a + b, fc - a + b };
            // TransformNormal drops the translation. Normalising restores unit length after the
            // skin scale, the widen matrix or the breath scale.
            var nrm = Vector3.Normalize(Vector3.TransformNormal(n, m));
            // The quad becomes triangles 0-1-2 and 0-2-3.
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
            {
                var p = Vector3.Transform(corners[i], m);
                v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
                v.Add(nrm.X); v.Add(nrm.Y); v.Add(nrm.Z);
                // Every vertex of a face gets the same shaded colour, so a box has no per-vertex
                // gradient.
                var c = color * shade[f];
                v.Add(c.X); v.Add(c.Y); v.Add(c.Z);
            }
        }
    }

    // A box whose faces are split into n x n cells, each shaded by noise; pattern 1
    // mixes in `col2` in patches.
    public static void FurBox(List<float> v, Matrix4x4 m, Vector3 size, Vector3 center,
        Vector3 col, Vector3 col2, int seed, int pattern, int n = 3)
    {
        // At Lod 1 and above each face is one cell, so FurBox emits the same 36 vertices as Box,
        // still tinted by the noise.
        if (Lod >= 1) n = 1;
        var h = size / 2;
        Vector3[] faces = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
        float[] shade = { 0.9f, 0.9f, 1.0f, 0.6f, 0.95f, 0.85f };
        for (int f = 0; f < 6; f++)
        {
            var nn = faces[f];
            var t1 = MathF.Abs(nn.X) > 0 ? Vector3.UnitY : Vector3.UnitX;
            var t2 = Vector3.Cross(nn, t1);
            // Unlike Box, the whole half-size is multiplied by the normal here, with the same
            // result, because the normal has a single non-zero axis.
            var fc = center + nn * h;
            var a = t1 * h;
            var b = t2 * h;
            var nrm = Vector3.Normalize(Vector3.TransformNormal(nn, m));
            for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                // The cell's column span in face coordinates from -1 to 1. With n = 3 and j = 1,
                // s0 = -1/3 and s1 = 1/3.
                float s0 = -1 + 2f * j / n, s1 = -1 + 2f * (j + 1) / n;
                // The cell's row span, computed the same way from i.
                float t0 = -1 + 2f * i / n, t2r = -1 + 2f * (i + 1) / n;
                // The cell's centre in the box's local space, used only for the pattern 1 patch
                // lookup.
                var p0 = fc + a * ((s0 + s1) / 2) + b * ((t0 + t2r) / 2);
                // The noise is keyed on seed, face and cell alone, so a given seed rebuilds the
                // same mottling every frame.
                float u = (float)Noise.Hash(seed, f * 31 + j, i, 7, 3);
                Vector3 c = col;
                // Pattern 1 samples a second hash on the cell centre snapped to quarter-unit
                // steps. The +50 keeps the floor arguments positive for coordinates above -12.5,
                // and neighbouring cells in the same quarter-unit step share the patch choice.
                if (pattern == 1 && Noise.Hash(seed,
                    (int)MathF.Floor(p0.X * 4f + 50), (int)MathF.Floor(p0.Y * 4f + 50),
                    (int)MathF.Floor(p0.Z * 4f + 50), 9) < 0.38) c = col2;
                // The noise scales the brightness by 0.86 + 0.24u for pattern 2, by 0.96 + 0.06u
                // for pattern 3, and by 0.9 + 0.16u for every other pattern, including the col2
                // patches.
                c = pattern switch
                {
                    2 => c * (0.86f + 0.24f * u),
                    3 => c * (0.96f + 0.06f * u),
                    _ => c * (0.9f + 0.16f * u)
                };
                // The face shade is applied after the noise, so the shading ratios between faces
                // match Box.
                c *= shade[f];
                // The cell's four corners, in the same order as Box's, so the 0,1,2,0,2,3 split
                // works the same way.
                var corner = new[] { fc + a * s0 + b * t0, fc + a * s1 + b * t0, fc + a * s1 + b * t2r, fc + a * s0 + b * t2r };
                foreach (int ci in new[] { 0, 1, 2, 0, 2, 3 })
                {
                    var p = Vector3.Transform(corner[ci], m);
                    v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
                    v.Add(nrm.X); v.Add(nrm.Y); v.Add(nrm.Z);
                    v.Add(c.X); v.Add(c.Y); v.Add(c.Z);
                }
            }
        }
    }

    // A painted layer: rows of 8 texels from `paint`, each run of one colour a single
    // quad, laid just off the surface.
    public static void Picture(List<float> v, Matrix4x4 m, uint[] paint,
        int start, int rows, int x0, int x1, Vector3 corner, Vector3 right, Vector3 down,
        Vector3 normal, float out_ = 0.004f)
    {
        // Every quad in the picture shares one normal, since the layer is flat.
        var nrm = Vector3.Normalize(Vector3.TransformNormal(normal, m));
        var push = normal * out_;                 // just off the surface, so nothing fights it
        // Each row reads texels x0 up to x1 (exclusive) from row r of an 8-wide layout starting at
        // `start`. A caller drawing `rows` rows needs `start + rows * 8` entries in `paint`.
        for (int r = 0; r < rows; r++)
        {
            int x = x0;
            while (x < x1)
            {
                // Row stride is 8 regardless of x0 and x1, so narrower callers such as the legs
                // read only part of each row.
                uint c = paint[start + r * 8 + x];
                // A texel value of 0 leaves a hole, so nothing is drawn there.
                if (c == 0) { x++; continue; }
                // The run is extended while the next texel has the same value. For a row of A, A,
                // B, 0 with x0 = 0 and x1 = 4, this gives a two-wide A quad and a one-wide B quad,
                // and skips the 0.
                int e = x + 1;
                while (e < x1 && paint[start + r * 8 + e] == c) e++;
                // Painted colours are linearised through Rgb and dimmed to 95%.
                var col = Rgb(c) * 0.95f;
                // `right` and `down` are one texel's step, so the run starts (x - x0) steps along
                // and r steps down from `corner`, pushed off the surface.
                var a = corner + right * (x - x0) + down * r + push;
                var b = a + right * (e - x);
                var d = a + down;
                var dd = b + down;
                // The run's rectangle a, b, dd, d is emitted as triangles a-b-dd and a-dd-d.
                foreach (var q in new[] { a, b, dd, a, dd, d })
                {
                    var p = Vector3.Transform(q, m);
                    v.Add(p.X); v.Add(p.Y); v.Add(p.Z);
                    v.Add(nrm.X); v.Add(nrm.Y); v.Add(nrm.Z);
                    v.Add(col.X); v.Add(col.Y); v.Add(col.Z);
                }
                // Jumps past the whole run, so each texel is read once.
                x = e;
            }
        }
    }

    /// <summary>
    /// Raises each of the first three channels from Ui.Rgba to the power 2.2 and drops the fourth,
    /// so 0.5 becomes about 0.218. Every colour read from a skin or item goes through this, so it
    /// must be applied before shading.
    /// </summary>
    public static Vector3 Rgb(uint argb)
    {
        var u = Ui.Rgba(argb);
        return new Vector3(MathF.Pow(u.X, 2.2f), MathF.Pow(u.Y, 2.2f), MathF.Pow(u.Z, 2.2f));
    }

    // Builds a player model with walk/swing applied.
    public static void Player(List<float> v, Vector3 origin, float yaw, float pitch, float walk,
        float walkAmt, float swing, Skin skin, ushort held, bool sneaking,
        bool firstPersonArmsOnly = false, byte limbs = 0, bool armsOut = false, ushort offhand = 0,
        bool leftHanded = false, bool noHead = false, ushort[]? armor = null,
        Matrix4x4? rootOverride = null, float headYaw = default,
        float[]? flop = null, int tanks = default, byte gesture = 0, float idle = 0f)
    {
        // This figure's armour for a slot, or nothing when none is worn there.
        Vector3 ArmorCol(int slot)
        {
            // A null `armor` array means no armour at all. Otherwise the slot index is 0 for head,
            // 1 for torso and arms, 2 for upper leg and 3 for lower leg, going by the parts drawn
            // below.
            var id = armor == null ? (ushort)0 : armor[slot];
            var d = id == 0 ? null : Items.Get(id);
            // Items with an id under 320 are drawn at 80% of their colour. An id with no item
            // definition yields black.
            return d is not null ? Rgb(d.Color) * (d.Id < 320 ? 0.8f : 1) : Vector3.Zero;
        }
        // Every armour box below is gated by this check, so ArmorCol's black fallback is reached
        // only for non-zero ids that Items.Get cannot resolve.
        bool Has(int slot) => armor != null && armor[slot] != 0;

        // `rootOverride` replaces the root matrix outright; `flop` adds per-joint
        // rotations (head, arms, legs).
        var root = rootOverride ?? Matrix4x4.CreateScale(skin.Scale)
            * Matrix4x4.CreateRotationY(-yaw)
            * Matrix4x4.CreateTranslation(origin);
        // Breadth widens parts through `widen` and also multiplies the hip offset (0.125) and the
        // shoulder offset (0.375). Wider limbs therefore move out with the torso's sides. The root
        // just above chains scale, a negated yaw and the world position, in that order.
        float breadth = skin.Breadth;
        // System.Numerics uses row vectors, so in every product here the leftmost matrix acts
        // first: a part is posed in its own space, then carried by its parent. `widen` therefore
        // widens X and Z in a part's local space before any pivot, for legs, torso and arms alike.
        var widen = Matrix4x4.CreateScale(breadth, 1, breadth);
        // Outfit 1 is the parka, and 2 and 3 are techwear. Outfit 3 also gets the sweater
        // stitching, so it always draws the techwear pieces too.
        bool techwear = skin.Outfit >= 2, sweater = skin.Outfit == 3, parka = skin.Outfit == 1;
        var olive = new Vector3(0.32f, 0.26f, 0.18f);
        var goldThread = new Vector3(0.55f, 0.5f, 0.38f);
        var rust = new Vector3(0.55f, 0.12f, 0.1f);
        var tone = Rgb(skin.SkinTone);
        var hairColor = Rgb(skin.Hair);
        var shirt = Rgb(skin.Shirt);
        var pantsColor = Rgb(skin.Pants);
        var darkDetail = new Vector3(0.05f, 0.04f, 0.04f);
        // The leg swing angle, at most ±0.7 rad at full walkAmt. The two legs take opposite signs,
        // and each arm takes 0.8 of the opposite leg's swing.
        float swingz = MathF.Sin(walk) * 0.7f * walkAmt;
        // Sneaking tilts the chest by -0.35 rad about X.
        float sneakLean = sneaking ? -0.35f : 0f;
        // Sneaking lowers the hip pivot from 0.75 to 0.62. sneakLean leans the whole chest by
        // 0.35 rad, and the head and arms with it.
        float hipY = sneaking ? 0.62f : 0.75f;
        // The whole body, arms included, is built inside this branch.
        if (!firstPersonArmsOnly)
        {
            // The legs are limbs 2 and 3.
            int next = 2;
            // The left leg (at -0.125) takes +swingz and the right leg takes -swingz, so they
            // swing in opposite phase.
            foreach (var (sideX, legPhase) in new[] { (-0.125f, swingz), (0.125f, -swingz) })
            {
                // `next` starts at 2, so the first leg reads limb 2 and the second reads limb 3.
                var st = PlayerBody.LimbOf(limbs, (Limb)next++);
                // With j = 2 the leg reads flop[6] and flop[7], and with j = 3 it reads flop[8]
                // and flop[9]. The head uses flop[0..1] and the arms use flop[2..5], so a `flop`
                // array needs at least ten entries.
                int j = next - 1;
                // Shifting the leg down by half its 0.75 height first puts the leg's top at the
                // pivot. The X and Z rotations then swing it about the hip, and the last
                // translation places that hip beside the centre at hip height.
                var legM = Matrix4x4.CreateTranslation(0, -0.375f, 0)
                    * Matrix4x4.CreateRotationX(legPhase + (flop != null ? flop[j * 2 + 2] : 0f))
                    * Matrix4x4.CreateRotationZ(flop != null ? flop[j * 2 + 3] : 0f)
                    * Matrix4x4.CreateTranslation(sideX * breadth, hipY, 0)
                    * root;
                // Widening comes first in the product, so the leg is widened in its own space
                // before being swung and placed.
                legM = widen * legM;
                // A stump: the thigh and its cut end.
                if (st == LimbState.Missing)
                {
                    // A shortened thigh with a pale cap; `continue` skips the shoes, paint and
                    // armour for this leg.
                    Box(v, legM, new Vector3(0.25f, 0.2f, 0.25f), new Vector3(0, 0.27f, 0), pantsColor);
                    Box(v, legM, new Vector3(0.22f, 0.04f, 0.22f), new Vector3(0, 0.16f, 0), new Vector3(0.85f, .85f, .82f));
                    continue;
                }
                // A robot leg keeps a short trouser stub over a thin metal shin and foot, and also
                // skips every later leg detail.
                if (st == LimbState.Robot)
                {
                    Box(v, legM, new Vector3(0.25f, 0.25f, 0.25f), new Vector3(0, 0.25f, 0), pantsColor);
                    Box(v, legM, new Vector3(0.1f, 0.5f, 0.1f), new Vector3(0, -0.12f, 0), Metal);
                    Box(v, legM, new Vector3(0.22f, 0.08f, 0.28f), new Vector3(0, -0.34f, -0.02f), Metal * 0.6f);
                    continue;
                }
                // The full leg box, centred on the local origin, so it spans -0.375 to 0.375
                // around the shifted pivot. Techwear darkens trousers to 85%.
                Box(v, legM, new Vector3(0.25f, 0.75f, 0.25f), Vector3.Zero, techwear ? pantsColor * 0.85f : pantsColor);
                if (parka)
                {
                    // A side pocket on each leg's outer side: +0.13 for the right leg and -0.13
                    // for the left.
                    Box(v, legM, new Vector3(0.05f, 0.16f, 0.15f), new Vector3(sideX > 0 ? 0.13f : -0.13f, 0.12f, 0f), pantsColor * 0.7f);
                    // A patch on the -Z side, the same side the face is drawn on.
                    Box(v, legM, new Vector3(0.2f, 0.12f, 0.04f), new Vector3(0f, -0.08f, -0.13f), new Vector3(0.18f, 0.18f, 0.16f));
                }
                if (techwear)
                {
                    // Techwear gives each leg a different patch: the right leg's is larger and
                    // gold-threaded.
                    if (sideX > 0) Box(v, legM, new Vector3(0.12f, 0.12f, 0.02f), new Vector3(0.02f, -0.06f, -0.13f), goldThread);
                    else Box(v, legM, new Vector3(0.1f, 0.06f, 0.02f), new Vector3(-0.03f, 0.05f, -0.13f), olive);
                    // A dark band fractionally wider than the 0.25 leg, so it shows around the
                    // whole leg.
                    Box(v, legM, new Vector3(0.27f, 0.03f, 0.27f), new Vector3(0, -0.23f, 0), pantsColor * 0.6f);
                }
                if (skin.Paint != null)
                {
                    // The two legs share one 8-wide block of rows: the right leg reads columns 0
                    // to 3 and the left leg reads columns 4 to 7.
                    int pox = sideX > 0 ? 0 : 4;
                    // Rows 256 to 351 of the paint hold the legs: 12 rows by 8 columns. Four
                    // texels of 0.0625 cover the 0.25 leg width, and 12 rows cover its 0.75
                    // height.
                    Picture(v, legM, skin.Paint, 256, 12, pox, pox + 4,
                        new Vector3(0.125f, 0.375f, -0.125f), new Vector3(-0.0625f, 0, 0), new Vector3(0, -0.0625f, 0), -Vector3.UnitZ);
                }
                // Any Shoes value other than 1 or 2 gets the plain dark shoe.
                switch (skin.Shoes)
                {
                    case 1: // boots, with sole and top band
                        Box(v, legM, new Vector3(0.27f, 0.30f, 0.28f), new Vector3(0, -0.24f, -0.01f), new Vector3(0.36f, 0.22f, 0.12f));
                        Box(v, legM, new Vector3(0.28f, 0.04f, 0.30f), new Vector3(0, -0.37f, -0.02f), new Vector3(0.15f, 0.10f, 0.06f));
                        Box(v, legM, new Vector3(0.28f, 0.03f, 0.29f), new Vector3(0, -0.10f, -0.01f), new Vector3(0.25f, 0.15f, 0.08f));
                        break;
                    case 2: // sneakers, white
                        Box(v, legM, new Vector3(0.26f, 0.12f, 0.29f), new Vector3(0, -0.32f, -0.02f), new Vector3(.92f, .92f, .9f));
                        Box(v, legM, new Vector3(0.27f, 0.03f, 0.20f), new Vector3(0, -0.30f, -0.03f), shirt);
                        Box(v, legM, new Vector3(0.27f, 0.03f, 0.30f), new Vector3(0f, -0.37f, -0.02f), new Vector3(.55f, .55f, .55f));
                        break;
                    default: // plain dark shoes
                        Box(v, legM, new Vector3(0.26f, 0.12f, 0.27f), new Vector3(0, -0.32f, -0.01f), darkDetail);
                        break;
                }
                // Leg armour is slightly larger than the leg (0.315 against 0.25) so it encloses
                // it.
                if (Has(2))
                    Box(v, legM, new Vector3(0.315f, 0.52f, 0.315f), new Vector3(0f, 0.12f, 0f), ArmorCol(2));
                // Foot armour sits low, around the shoe region.
                if (Has(3))
                    Box(v, legM, new Vector3(0.325f, 0.18f, 0.35f), new Vector3(0f, -0.31f, -0.02f), ArmorCol(3));
                // A sleeve of infected colour slightly wider than the leg (0.262), so it shows
                // over the trousers on every side.
                if (st == LimbState.Infected)
                    Box(v, legM, new Vector3(0.262f, 0.16f, 0.262f), new Vector3(0f, 0.05f, 0f), Infected);
            }
            // The idle breath, fading out as the walk picks up; none at all when `idle` is 0.
            float air = idle == 0 ? 0 : (1 - Math.Clamp(walkAmt, 0f, 1f)) * Breath,
                  breath = idle == 0 ? 0 : MathF.Sin(idle * 1.7f);
            // `air` fades the breath with walking: walkAmt 0.5 with Breath 1 gives 0.5, and
            // walkAmt 1 gives 0. The chest tilts and rises with `breath`, and the head and arms
            // follow because they are chained onto chestM.
            var chestM = Matrix4x4.CreateRotationX(sneakLean + breath * 0.012f * air)
                * Matrix4x4.CreateTranslation(0, hipY + breath * 0.008f, 0)
                * root;
            // The breath swells the torso by up to 1.2% in X and 2% in Z. This scale uses `breath`
            // directly, not `air`.
            var scl = Matrix4x4.CreateScale(1 + breath * 0.012f, 1, 1 + breath * 0.020f);
            // The breath scale applies first, then widen, then the chest pose, so the torso scales
            // about its own local axes.
            var torsoM = scl * widen * chestM;
            // The torso is 0.75 tall and centred 0.375 up, so its bottom sits on the hip pivot and
            // its top at 0.75.
            Box(v, torsoM, new Vector3(0.5f, 0.75f, 0.25f), new Vector3(0, 0.375f, 0), techwear ? shirt * 0.85f : shirt);
            if (parka)
            {
                // The parka colour is the shirt moved 65% toward a fixed tone. The parka sleeves
                // in the arm loop repeat this blend.
                var parkaCol = Vector3.Lerp(shirt, new Vector3(.33f, .36f, .22f), 0.65f);
                Box(v, torsoM, new Vector3(0.18f, 0.72f, 0.28f), new Vector3(-0.17f, 0.39f, 0), parkaCol);
                Box(v, torsoM, new Vector3(0.18f, 0.72f, 0.28f), new Vector3(0.17f, 0.39f, 0), parkaCol);
                Box(v, torsoM, new Vector3(0.50f, 0.72f, 0.04f), new Vector3(0, 0.39f, 0.135f), parkaCol);
                Box(v, torsoM, new Vector3(0.12f, 0.10f, 0.02f), new Vector3(-0.15f, 0.56f, -0.14f), parkaCol * 0.75f);
                Box(v, torsoM, new Vector3(0.12f, 0.10f, 0.02f), new Vector3(0.15f, 0.56f, -0.14f), parkaCol * 0.75f);
                Box(v, torsoM, new Vector3(0.54f, 0.06f, 0.30f), new Vector3(0, 0.05f, 0), new Vector3(0.2f, 0.13f, 0.07f));
                Box(v, torsoM, new Vector3(0.07f, 0.05f, 0.02f), new Vector3(0, 0.05f, -0.16f), new Vector3(.7f, .65f, .4f));
            }
            if (techwear)
            {
                Box(v, torsoM, new Vector3(0.12f, 0.10f, 0.02f), new Vector3(0.12f, 0.25f, -0.13f), goldThread);
                Box(v, torsoM, new Vector3(0.10f, 0.12f, 0.02f), new Vector3(-0.10f, 0.50f, 0.13f), goldThread * 0.9f);
                Box(v, torsoM, new Vector3(0.08f, 0.03f, 0.02f), new Vector3(-0.12f, 0.15f, -0.13f), new Vector3(0.08f, 0.06f, 0.05f));
                Box(v, torsoM, new Vector3(0.52f, 0.03f, 0.27f), new Vector3(0, 0.015f, 0), shirt * 0.55f);
                Box(v, torsoM, new Vector3(0.14f, 0.08f, 0.02f), new Vector3(0.05f, 0.62f, -0.13f), olive);
            }
            // Extras is a bit field, and each accessory checks its own flag.
            if ((skin.Extras & Skin.Backpack) != 0)
            {
                Box(v, torsoM, new Vector3(0.40f, 0.50f, 0.18f), new Vector3(0f, 0.42f, 0.21f), new Vector3(0.42f, 0.30f, 0.16f));
                Box(v, torsoM, new Vector3(0.30f, 0.16f, 0.06f), new Vector3(0f, 0.30f, 0.31f), new Vector3(0.35f, 0.24f, 0.12f));
                // The backpack body sits on the +Z side and the straps on the -Z side, so the
                // straps cross the torso's face side.
                Box(v, torsoM, new Vector3(0.06f, 0.60f, 0.02f), new Vector3(-0.14f, 0.42f, -0.135f), new Vector3(0.25f, .18f, .1f));
                Box(v, torsoM, new Vector3(0.06f, 0.60f, 0.02f), new Vector3(0.14f, 0.42f, -0.135f), new Vector3(0.25f, .18f, .1f));
            }
            // Draws `tanks` tanks; 0 or a negative count draws none.
            for (int ba = 0; ba < tanks; ba++)
            {
                // Only a count of exactly 2 spreads the tanks to ±0.10. Any other count places
                // every tank at the centre.
                float cx = tanks == 2 ? (ba == 0 ? -0.10f : 0.10f) : 0;
                Box(v, torsoM, new Vector3(0.15f, 0.56f, 0.15f), new Vector3(cx, 0.40f, 0.21f), new Vector3(0.32f, .48f, .62f));
                Box(v, torsoM, new Vector3(0.07f, 0.08f, 0.07f), new Vector3(cx, 0.72f, 0.21f), new Vector3(0.12f, .12f, .14f));
                Box(v, torsoM, new Vector3(0.155f, 0.05f, 0.155f), new Vector3(cx, 0.52f, 0.21f), new Vector3(0.8f, .75f, .2f));
            }
            // The torso front reads paint rows 64 onward and the back reads rows 160 onward, each
            // 12 rows by 8 columns. That covers the 0.5 by 0.75 torso at 0.0625 per texel.
            if (skin.Paint != null)
            {
                // The front face is -Z with `right` along -X, so the picture runs left to right as
                // seen from the front.
                Picture(v, torsoM, skin.Paint, 64, 12, 0, 8,
                    new Vector3(0.25f, 0.75f, -0.125f), new Vector3(-0.0625f, 0, 0), new Vector3(0, -0.0625f, 0), -Vector3.UnitZ);
                // The back face is +Z with `right` along +X, so it also reads left to right when
                // seen from behind.
                Picture(v, torsoM, skin.Paint, 160, 12, 0, 8,
                    new Vector3(-0.25f, 0.75f, 0.125f), new Vector3(0.0625f, 0, 0), new Vector3(0, -0.0625f, 0), Vector3.UnitZ);
            }
            // The chest plate is larger than the torso on every axis, and a darker rim is added at
            // the bottom.
            if (Has(1))
            {
                Box(v, torsoM, new Vector3(0.6f, 0.66f, 0.36f), new Vector3(0, 0.44f, 0), ArmorCol(1));
                Box(v, torsoM, new Vector3(0.62f, 0.08f, 0.38f), new Vector3(0, 0.12f, 0), ArmorCol(1) * 0.7f);
            }

            // The head pitch is damped to 80% of the view pitch, and the idle adds a slow yaw
            // sway. The head pivot sits 0.79 above the chest pivot, just over the torso top at
            // 0.75.
            var headM = Matrix4x4.CreateRotationX(-pitch * 0.8f + (flop != null ? flop[0] : 0))
                * Matrix4x4.CreateRotationZ(flop != null ? flop[1] : 0)
                * Matrix4x4.CreateRotationY(-headYaw + air * 0.06f * MathF.Sin(idle * 0.37f))
                * Matrix4x4.CreateTranslation(0, 0.79f, 0)
                * chestM;
            // Scaling to 0.001 collapses every head part to almost a point. The Box calls still
            // run, so the vertex count stays the same.
            if (noHead) headM = Matrix4x4.CreateScale(0.001f) * headM;
            // The helmet is skipped when the head is hidden, but the other head parts are still
            // emitted.
            if (Has(0) && !noHead)
            {
                Box(v, headM, new Vector3(0.6f, 0.22f, 0.6f), new Vector3(0f, 0.45f, 0), ArmorCol(0));
                Box(v, headM, new Vector3(0.6f, 0.30f, 0.06f), new Vector3(0f, 0.30f, 0.28f), ArmorCol(0) * 0.85f);
            }
            // The 0.5 head cube is centred 0.25 up, so its bottom sits on the head pivot and its
            // face side is at z = -0.25.
            Box(v, headM, new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0, 0.25f, 0), tone);

            // armsOut replaces the skin's hair style with 0, which falls to the default
            // top-and-back hair.
            var hair = armsOut ? (byte)0 : skin.HairStyle;
            switch (hair)
            {
                case 3: // buzz
                    Box(v, headM, new Vector3(0.12f, 0.16f, 0.5f), new Vector3(0, 0.56f, 0.02f), hairColor);
                    break;
                case 1: // fringed
                    Box(v, headM, new Vector3(0.52f, 0.14f, 0.52f), new Vector3(0, 0.46f, 0), hairColor);
                    Box(v, headM, new Vector3(0.54f, 0.62f, 0.12f), new Vector3(0, 0.2f, 0.22f), hairColor);
                    Box(v, headM, new Vector3(0.06f, 0.40f, 0.40f), new Vector3(-0.265f, 0.27f, 0.04f), hairColor);
                    Box(v, headM, new Vector3(0.06f, 0.40f, 0.40f), new Vector3(0.265f, 0.27f, 0.04f), hairColor);
                    break;
                case 4: // long hair, with a tail at the back
                    Box(v, headM, new Vector3(0.52f, 0.14f, 0.52f), new Vector3(0, 0.46f, 0), hairColor);
                    Box(v, headM, new Vector3(0.52f, 0.30f, 0.10f), new Vector3(0, 0.34f, 0.22f), hairColor);
                    Box(v, headM, new Vector3(0.12f, 0.36f, 0.12f), new Vector3(0, 0.18f, 0.32f), hairColor);
                    break;
                case 2: // bald
                    break;
                default: // top and back
                    Box(v, headM, new Vector3(0.52f, 0.14f, 0.52f), new Vector3(0, 0.46f, 0), hairColor);
                    Box(v, headM, new Vector3(0.52f, 0.30f, 0.10f), new Vector3(0, 0.34f, 0.22f), hairColor);
                    break;
            }

            // The painted face, further out when the drawn eyes sit under it.
            if (skin.Paint != null && !armsOut)
                Picture(v, headM, skin.Paint, 0, 8, 0, 8, new Vector3(0.25f, 0.5f, -0.25f),
                    new Vector3(-0.0625f, 0, 0), new Vector3(0, -0.0625f, 0), -Vector3.UnitZ,
                    skin.OwnFace ? 0.004f : 0.028f);
            // The drawn face: eyes, nose and mouth.
            if (!skin.OwnFace || armsOut)
            {
                // The whites are centred at z = -0.255 with depth 0.02, so their fronts reach
                // -0.265. A face picture pushed out 0.028 from the -0.25 face sits at -0.278,
                // ahead of them. When OwnFace is set, these boxes are left out unless armsOut.
                Box(v, headM, new Vector3(0.08f, 0.08f, 0.02f), new Vector3(-0.11f, 0.27f, -0.255f), new Vector3(.95f, .95f, .95f));
                Box(v, headM, new Vector3(0.08f, 0.08f, 0.02f), new Vector3(0.11f, 0.27f, -0.255f), new Vector3(.95f, .95f, .95f));
                // armsOut swaps in a different iris colour.
                var irisCol = armsOut ? new Vector3(9f, .4f, .2f) : new Vector3(0.1f, 0.15f, 0.3f);
                Box(v, headM, new Vector3(0.04f, 0.06f, 0.02f), new Vector3(-0.11f, 0.26f, -0.265f), irisCol);
                Box(v, headM, new Vector3(0.04f, 0.06f, 0.02f), new Vector3(0.11f, 0.26f, -0.265f), irisCol);
                // The nose box is 0.05 deep at z = -0.27, reaching -0.295, so it stands out from
                // the face.
                Box(v, headM, new Vector3(0.08f, 0.09f, 0.05f), new Vector3(0f, 0.17f, -0.27f), tone * 0.86f);
                // The mouth is drawn only without armsOut, which adds its own mouth box below.
                if (!armsOut)
                {
                    Box(v, headM, new Vector3(0.18f, 0.035f, 0.02f), new Vector3(0f, 0.08f, -0.256f), new Vector3(.45f, .16f, .16f));
                    Box(v, headM, new Vector3(0.12f, 0.02f, 0.02f), new Vector3(0f, 0.06f, -0.257f), tone * 0.7f);
                }
            }
            // Sweater stitching, glasses and cap are all left out under armsOut.
            if (!armsOut)
            {
                if (sweater)
                {
                    Box(v, headM, new Vector3(0.10f, 0.015f, 0.01f), new Vector3(0.12f, 0.15f, -0.256f), rust);
                    Box(v, headM, new Vector3(0.015f, 0.08f, 0.01f), new Vector3(0.15f, 0.16f, -0.256f), rust);
                    Box(v, headM, new Vector3(0.08f, 0.015f, 0.01f), new Vector3(-0.08f, 0.40f, -0.256f), rust * 0.8f);
                }
                // When both glasses flags are set, the sunglasses look wins, because `sunglasses`
                // only checks its own bit.
                if ((skin.Extras & (Skin.Glasses | Skin.Sunglasses)) != 0)
                {
                    bool sunglasses = (skin.Extras & Skin.Sunglasses) != 0;
                    // Sunglasses get a dark rim and a dark lens box, and plain glasses have no
                    // lens.
                    var rim = sunglasses ? new Vector3(0.05f, .05f, .05f) : new Vector3(.55f, .45f, .2f);
                    // One frame per eye, at the same ±0.11 as the eye boxes.
                    foreach (float ey in new[] { -0.11f, 0.11f })
                    {
                        if (sunglasses) Box(v, headM, new Vector3(0.15f, 0.11f, 0.015f), new Vector3(ey, 0.265f, -0.268f), new Vector3(0.03f, .03f, .04f));
                        float th = sunglasses ? 0.02f : 0.012f;
                        // Four bars form each rim: top and bottom at 0.325 and 0.205, sides at
                        // ±0.075. They frame a 0.16 by 0.12 opening centred on the eye.
                        Box(v, headM, new Vector3(0.16f, th, th), new Vector3(ey, 0.325f, -0.270f), rim);
                        Box(v, headM, new Vector3(0.16f, th, th), new Vector3(ey, 0.205f, -0.270f), rim);
                        Box(v, headM, new Vector3(th, 0.12f, th), new Vector3(ey - 0.075f, 0.265f, -0.270f), rim);
                        Box(v, headM, new Vector3(th, 0.12f, th), new Vector3(ey + 0.075f, 0.265f, -0.270f), rim);
                        // The arm runs along Z at ±0.27, just outside the head's 0.25 half-width.
                        Box(v, headM, new Vector3(0.02f, 0.02f, 0.30f), new Vector3(ey > 0 ? 0.27f : -0.27f, 0.30f, -0.12f), rim);
                    }
                }
                if ((skin.Extras & Skin.Cap) != 0)
                {
                    // The cap colour is the shirt moved 35% toward a fixed colour. The peak sits
                    // out at z = -0.39, past the face.
                    var red = Vector3.Lerp(shirt, new Vector3(.6f, .1f, .1f), 0.35f);
                    Box(v, headM, new Vector3(0.6f, 0.15f, 0.6f), new Vector3(0f, 0.53f, 0), red);
                    Box(v, headM, new Vector3(0.46f, 0.03f, 0.22f), new Vector3(0f, 0.465f, -0.39f), red * 0.8f);
                }
            }

            // These boxes go directly on chestM, so unlike the torso they are neither widened nor
            // breath-scaled.
            if (armsOut)
            {
                Box(v, headM, new Vector3(0.2f, 0.06f, 0.02f), new Vector3(0, 0.1f, -0.256f), new Vector3(0.05f, 0, 0));
                Box(v, chestM, new Vector3(0.18f, 0.20f, 0.02f), new Vector3(0.08f, 0.45f, -0.13f), new Vector3(0.35f, 0.02f, .02f));
                Box(v, chestM, new Vector3(0.12f, 0.1f, 0.02f), new Vector3(-0.12f, 0.22f, -0.13f), Rgb(skin.SkinTone) * .8f);
            }

            // Both shoulders pivot 0.7 above the hip pivot, on the chest matrix, so they follow
            // the sneak lean and the breath tilt.
            var shoulderY = 0.7f;
            // armsOut adds 1.45 rad to every arm's X rotation, on top of the walk and swing.
            var armHold = armsOut ? 1.45f : 0f;
            // sd = -1 is the left arm and sd = 1 is the right arm, as the limb lookup below shows.
            foreach (int sd in new[] { -1, 1 })
            {
                // For a right-handed figure the right arm carries `held` and the left carries
                // `offhand`; left-handedness swaps them.
                var heldHere = sd == 1 ? (leftHanded ? offhand : held) : (leftHanded ? held : offhand);
                // The dominant arm is the right arm unless leftHanded, the same arm that carries
                // `held`.
                var dominant = (sd == 1) != leftHanded;
                var st = PlayerBody.LimbOf(limbs, sd == 1 ? Limb.ArmR : Limb.ArmL);
                // Walking swings each arm with the opposite leg at 80%. The dominant arm's punch
                // is swing × 1.6, or × 1 under armsOut. The other arm punches only under armsOut.
                float rest = sd * swingz * 0.8f,
                    punch = dominant ? swing * (armsOut ? 1 : 1.6f) : (armsOut ? swing : 0);
                // Carrying something, or having armsOut, cuts the walk swing to 30%.
                rest *= heldHere != 0 || armsOut ? 0.3f : 1;
                // A carrying arm is raised by a fixed 0.5 rad.
                float rise = heldHere != 0 ? 0.5f : 0;
                // The arm's breath, in step with the chest's.
                rise += air * 0.035f * MathF.Sin(idle * 1.7f + sd * 0.8f);
                // A gesture takes over the dominant arm.
                bool signing = dominant && gesture != 0 && !armsOut;
                // While signing, a fixed angle per gesture replaces the walk, punch and breath
                // terms: 2.75 for 3, 2.85 for 4, 1.55 for 5, 1.5 for 6, and 1.45 for the others.
                float swingX = !signing ? rest + rise + armHold + punch
                    : gesture switch { 3 => 2.75f, 4 => 2.85f, 5 => 1.55f, 6 => 1.5f, _ => 1.45f };
                // Gesture 4 shakes the arm, gesture 6 makes it tremble.
                float signingSwing = signing && gesture == 4 ? 0.35f * MathF.Sin(idle * 9) * sd
                    : signing && gesture == 6 ? 0.03f * MathF.Sin(idle * 23) : 0;
                // Flop entries 2 and 3 drive the left arm, and 4 and 5 drive the right.
                int armJ = sd == -1 ? 2 : 4;
                // The arm is shifted down 0.33 before rotating, so it pivots 0.045 below the top
                // of its 0.75 box. It is then placed at ±0.375 × breadth at shoulder height on the
                // chest.
                var armM = Matrix4x4.CreateTranslation(0, -0.33f, 0)
                    * Matrix4x4.CreateRotationX(swingX + (flop != null ? flop[armJ] : 0))
                    * Matrix4x4.CreateRotationZ((flop != null ? flop[armJ + 1] : 0) + signingSwing)
                    * Matrix4x4.CreateTranslation(sd * 0.375f * breadth, shoulderY, 0)
                    * chestM;
                // A hidden head without a root override skips both arms entirely; with an override
                // the arms are still built.
                if (noHead && !rootOverride.HasValue) continue;
                // The arm is widened, but the held item later uses armM, so items keep their size
                // whatever the breadth.
                var limbM = widen * armM;
                // The thumb side is -sd, which for the right arm puts the thumb at -X in arm
                // space, toward the body's centre. A gesture reaches Arm only while signing.
                Arm(v, limbM, st, techwear ? shirt * 0.85f : shirt, tone,
                    heldHere != 0, -sd, signing ? gesture : (byte)0);
                // Sleeve extras and the watch are skipped on a missing arm, leaving only the
                // stump.
                if (st != LimbState.Missing)
                {
                    // The parka sleeve is larger than the arm in X and Z and is drawn over the
                    // shirt.
                    if (parka) Box(v, limbM, new Vector3(0.27f, 0.54f, 0.27f), new Vector3(0, 0.085f, 0), Vector3.Lerp(shirt, new Vector3(.33f, .36f, .22f), 0.65f));
                    if (techwear) Box(v, limbM, new Vector3(0.27f, 0.03f, 0.27f), new Vector3(0f, -0.20f, 0), shirt * 0.55f);
                    if (sweater) Box(v, limbM, new Vector3(0.01f, 0.012f, 0.12f), new Vector3(sd * 0.126f, -0.28f, 0), rust);
                    // The watch is drawn on the left arm only, whatever the handedness.
                    if (sd == -1 && (skin.Extras & Skin.Watch) != 0)
                    {
                        Box(v, limbM, new Vector3(0.27f, 0.06f, 0.27f), new Vector3(0f, -0.17f, 0), new Vector3(.1f, .1f, .12f));
                        Box(v, limbM, new Vector3(0.02f, 0.08f, 0.10f), new Vector3(-0.14f, -0.17f, 0), new Vector3(.8f, .82f, .85f));
                    }
                }
                // Arm armour is drawn whatever the limb state, including over a stump.
                if (Has(1))
                    Box(v, limbM, new Vector3(0.325f, 0.32f, 0.325f), new Vector3(0f, 0.22f, 0f), ArmorCol(1));
                // The item is placed 0.38 down the arm and 0.06 toward the face side, with a roll
                // of 0.55 × sd. No item is drawn while the arm is signing.
                if (heldHere != 0 && st != LimbState.Missing && !signing)
                    Held(v, Matrix4x4.CreateTranslation(0, -0.38f, -0.06f) * armM, heldHere, 0.55f * sd);
            }
        }
    }

    // Triples the normals of the vertices added since `start`.
    public static void Glow(List<float> v, int start)
    {
        // Walks whole nine-float vertices from `start`. `start` must be a vertex boundary, such as
        // a saved v.Count; otherwise positions or colours get scaled instead.
        for (int i = start; i + 8 < v.Count; i += 9)
        {
            // Floats 3 to 5 of each vertex are the normal, so it ends with length 3 rather than 1.
            v[i + 3] *= 3f;
            v[i + 4] *= 3f;
            v[i + 5] *= 3f;
        }
    }

    // A torch flame above `baseY` in `m`: four flickering blades and a hot core,
    // all made to glow.
    public static void TorchFlame(List<float> v, Matrix4x4 m, float baseY, float seed,
        float size = 1f)
    {
        // The count saved here lets Glow touch only the flame's own vertices.
        int fStart = v.Count;
        // The clock comes from the system tick count in seconds, so the flame animates without the
        // caller passing time.
        float clock = Environment.TickCount64 / 1000f;
        for (int k = 0; k < 4; k++)
        {
            float ph = clock * (8.5f + k * 2.3f) + seed + k * 1.7f;    // a different licking rate each
            // tick swings between 0 and 1 and drives each blade's height and colour.
            float tick = 0.5f + 0.5f * MathF.Sin(ph);
            // Blade height ranges from 0.08 to 0.16, times size.
            float hh = (0.08f + 0.08f * tick) * size;
            // Each later blade is narrower: 0.062 for the first down to 0.035 for the fourth,
            // times size.
            float fw = (0.062f - k * 0.009f) * size;
            // A sideways jitter of up to 0.018 in X and Z, at rates unrelated to each other.
            float jx = 0.018f * MathF.Sin(ph * 1.3f + 1) * size, jz = 0.018f * MathF.Cos(ph * 1.1f) * size;
            var nm = Matrix4x4.CreateRotationY(k * 0.8f + seed) * m;   // each blade on its own diagonal
            // Each blade stands on baseY, centred half its height above it, with a colour blended
            // between two fixed colours by tick.
            Box(v, nm, new Vector3(fw, hh, fw), new Vector3(jx, baseY + hh / 2, jz),
                Vector3.Lerp(new Vector3(1.9f, 0.42f, 0.04f), new Vector3(2.4f, 0.95f, 0.1f), tick));
            // A smaller tip sits on top of each blade, jittered 1.6 times as far.
            Box(v, nm, new Vector3(fw * 0.45f, hh * 0.35f, fw * 0.45f),
                new Vector3(jx * 1.6f, baseY + hh + hh * 0.12f, jz * 1.6f), new Vector3(1.3f, 0.18f, 0.02f));
        }
        // The core pulses faster than the blades (23 rad/s against 8.5 to 15.4), offset by the
        // seed.
        float core = 0.5f + 0.5f * MathF.Sin(clock * 23 + seed * 3);
        Box(v, m, new Vector3(0.035f, 0.06f + 0.025f * core, 0.035f) * size,
            new Vector3(0f, baseY + (0.03f + 0.012f * core) * size, 0f),
            new Vector3(2.6f, 1.8f, 0.6f));
        // Glow runs last, so the four blades, their four tips and the core are all brightened.
        Glow(v, fStart);
    }

    // Four fingers and a thumb below `y`; `curled` closes them, `inner` picks the
    // thumb's side.
    private static void Fingers(List<float> v, Matrix4x4 m, float w, float y, float depth, Vector3 sk, bool curled, float inner = -1f)
    {
        // Proportions scale with the hand width. With w = 0.22, each finger slot is 0.055 wide, a
        // finger is 0.043 thick and 0.136 long.
        float fw = w / 4, fd = fw * 0.78f, fl = w * 0.62f;
        var a = sk * 0.82f;
        for (int i = 0; i < 4; i++)
        {
            // Each finger is centred in one of four equal slots across the width.
            float px = -w / 2 + fw * (i + .5f);
            // The middle two fingers are full length and the outer two are 86%.
            float fh = fl * (i is 1 or 2 ? 1f : 0.86f);
            if (!curled)
            {
                // An open finger hangs straight down from y.
                Box(v, m, new Vector3(fd, fh, depth * 0.62f), new Vector3(px, y - fh / 2, 0), sk);
                // A darker nail near the tip, slightly toward -Z so it is not level with the
                // finger's face.
                Box(v, m, new Vector3(fd * 0.9f, fh * 0.18f, depth * 0.64f), new Vector3(px, y - fh * 0.9f, -0.002f), a);
            }
            else
            {
                // knuckle roll pushed back, a short tip ahead of it
                Box(v, m, new Vector3(fd, fh * 0.45f, depth * 0.62f), new Vector3(px, y - fh * 0.22f, -depth * 0.1f), sk);
                // The curled tip sits lower and well toward -Z, at -0.42 × depth.
                Box(v, m, new Vector3(fd, depth * 0.36f, depth * 0.7f), new Vector3(px, y - fh * 0.45f, -depth * 0.42f), sk * .93f);
            }
        }
        // The thumb sits just past the hand's edge on the `inner` side and tilts further when
        // curled (-0.5 against -0.2).
        var thumb = Matrix4x4.CreateRotationX(curled ? -0.5f : -0.2f) * Matrix4x4.CreateTranslation(inner * (w / 2 + fd * 0.35f), y + fl * 0.1f, -depth * 0.25f) * m;
        // The thumb box is centred below its pivot, so the thumb's tilt swings it from the top.
        Box(v, thumb, new Vector3(fd * 1.15f, fl * 0.75f, depth * 0.55f), new Vector3(0, -fl * 0.3f, 0), sk);
    }

    // A gesture's hand shape: the knuckles, then open fingers (4, 6), one finger and
    // the thumb out at the edge (5), one long finger (3), or a block pointing back (1)
    // or forward (the rest).
    public static void Sign(List<float> v, Matrix4x4 m, float w, float y, float depth, Vector3 sk, byte gesture, float inner = -1f)
    {
        float fw = w / 4, fd = fw * 0.78f, fl = w * 0.62f;
        // The knuckle roll and short tip match a curled Fingers hand, but each is one box spanning
        // the whole width.
        Box(v, m, new Vector3(w, fl * 0.45f, depth * 0.62f), new Vector3(0, y - fl * 0.22f, -depth * 0.1f), sk);
        Box(v, m, new Vector3(w, depth * 0.36f, depth * 0.7f), new Vector3(0, y - fl * 0.45f, -depth * 0.42f), sk * .93f);
        // Gestures 4 and 6 add open fingers in front of the knuckles. The closed knuckles stay, so
        // the palm looks solid.
        if (gesture is 4 or 6)
        {
            Fingers(v, m, w, y, depth, sk, false, inner);
            return;
        }
        // Gesture 5 draws a long finger in the edge slot on the `inner` side, plus a thumb out
        // past that edge.
        if (gesture == 5)
        {
            Box(v, m, new Vector3(w, fl * 0.45f, depth * 0.62f), new Vector3(0, y - fl * 0.22f, -depth * 0.1f), sk);
            float px = inner * (w / 2 - fw * .5f);  // the finger's centre, out at the edge
            Box(v, m, new Vector3(fd, fl * 1.1f, depth * 0.6f), new Vector3(px, y - fl * 0.7f, 0), sk);
            Box(v, m, new Vector3(fd * 0.9f, fl * 0.2f, depth * 0.62f), new Vector3(px, y - fl * 1.15f, -0.002f), sk * .82f);
            // the thumb out past the edge
            Box(v, m, new Vector3(fd * 1.1f, fl * 0.5f, depth * 0.5f), new Vector3(inner * (w / 2 + fd * .3f), y - fl * 0.1f, -depth * 0.3f), sk * .97f);
            return;
        }
        if (gesture == 3)
        {
            // Gesture 3 puts its finger in the third slot when inner is negative and in the second
            // when it is positive, so it stays next to the middle on either hand.
            float px = -w / 2 + fw * (inner < 0 ? 2.5f : 1.5f);
            Box(v, m, new Vector3(fd, fl * 1.15f, depth * 0.6f), new Vector3(px, y - fl * 0.75f, -depth * 0.05f), sk);
            Box(v, m, new Vector3(fd * 0.9f, fl * 0.2f, depth * 0.62f), new Vector3(px, y - fl * 1.2f, depth * 0.01f), sk * .82f);
            // the thumb tucked along the back of the hand
            Box(v, m, new Vector3(w * 0.55f, fd * 1.1f, depth * 0.3f), new Vector3(inner * w * .15f, y - fl * .3f, -depth * .62f), sk * .97f);
            return;
        }
        // `d` flips the block between the -Z side (gesture 1) and the +Z side (every other value
        // reaching here).
        int d = gesture == 1 ? -1 : 1;
        float bx = inner * w * .22f;
        // The block is 1.4 finger-lengths long and centred 0.7 of a length plus a quarter depth
        // away from the hand, so it starts just past the knuckles.
        Box(v, m, new Vector3(fd * 1.5f, fd * 1.5f, fl * 1.4f), new Vector3(bx, y - fl * 0.15f, d * (depth * 0.25f + fl * 0.7f)), sk);
        // a darker tip on its end
        Box(v, m, new Vector3(fd * 1.4f, fd * 1.4f, fl * 0.25f), new Vector3(bx, y - fl * 0.15f, d * (depth * 0.25f + fl * 1.3f) + 0.002f * d), sk * .82f);
    }

    // One arm in `m`: "holding" curls the fingers.
    private static void Arm(List<float> v, Matrix4x4 m, LateCraft.Core.LimbState st,
        Vector3 shirt, Vector3 sk, bool holding = false, float inner = -1f,
        byte gesture = 0)
    {
        // Whole and Infected limbs, and any other state, take the default branch.
        switch (st)
        {
            // A stump: a short sleeve and a pale cut end, with no hand.
            case LateCraft.Core.LimbState.Missing:
                Box(v, m, new Vector3(0.25f, 0.22f, 0.25f), new Vector3(0, 0.26f, 0), shirt);
                Box(v, m, new Vector3(0.22f, 0.04f, 0.22f), new Vector3(0, 0.14f, 0), new Vector3(0.85f, .85f, .82f));
                break;
            // A robot arm: a sleeve stub, a thin metal forearm and a darker metal hand block, with
            // no fingers.
            case LateCraft.Core.LimbState.Robot:
                Box(v, m, new Vector3(0.25f, 0.3f, 0.25f), new Vector3(0, 0.22f, 0), shirt);
                Box(v, m, new Vector3(0.11f, 0.42f, 0.11f), new Vector3(0, -0.12f, 0), Metal);
                Box(v, m, new Vector3(0.18f, 0.14f, 0.18f), new Vector3(0, -0.32f, 0), Metal * 0.65f);
                break;
            // The full sleeve, then a hand block at its lower end (centred -0.3, spanning -0.4 to
            // -0.2).
            default:
            {
                Box(v, m, new Vector3(0.25f, 0.75f, 0.25f), Vector3.Zero, shirt);
                // Infected skin is the skin tone moved 70% toward the infected colour.
                var skin = (st == LateCraft.Core.LimbState.Infected
                    ? Vector3.Lerp(sk, Infected, 0.7f)
                    : sk);
                Box(v, m, new Vector3(0.24f, 0.2f, 0.24f), new Vector3(0, -0.3f, 0), skin);
                // A gesture shape is drawn at any Lod, while ordinary fingers appear only at Lod
                // 0. At Lod 1 and 2 a hand ends at its block.
                if (gesture != 0) Sign(v, m, 0.22f, -0.4f, 0.2f, skin, gesture, inner);
                else if (Lod == 0) Fingers(v, m, 0.22f, -0.4f, 0.2f, skin, holding, inner);
                break;
            }
        }
    }

    // First-person hands: the same parts in camera space, the main arm on the right
    // edge, mirrored for the left-handed.
    public static void FirstPersonHands(List<float> v, Matrix4x4 camToRel, float bob, float swing, Skin skin, ushort held,
        LateCraft.Core.LimbState mainArm, ushort offhand, LateCraft.Core.LimbState otherArm,
        bool leftHanded, float aim = 0f, float charge = 0f, byte gesture = 0, float clock = 0f)
    {
        // Flipping X mirrors the right-edge hand to the left edge for a left-handed player.
        var mirror = Matrix4x4.CreateScale(-1, 1, 1);
        // The definition is read once here and only consulted for the bow check.
        var heldDef = Items.Get(held);
        // Aiming a bow draws only the empty main hand, the bow and an arrow, then returns, so no
        // offhand item is drawn while aiming.
        if (aim > 0.01f && heldDef is not null && heldDef.Kind == ItemKind.Bow)
        {
            // the empty hand pulls back with the draw
            var hm = leftHanded ? mirror : Matrix4x4.Identity;
            // The main hand is drawn empty, with no bob or swing. It moves left and up with the
            // aim and back by 0.1 × charge.
            FirstPersonHand(v, Matrix4x4.CreateTranslation(-0.2f * aim, 0.05f * aim, 0.1f * charge) * hm * camToRel,
                0, 0, skin, 0, mainArm);
            // The bow, swinging from its rest to the middle of the view as it is aimed.
            var bm = Matrix4x4.CreateTranslation(0f, -.1215f, 0.1215f) * Matrix4x4.CreateRotationY(LegTurn)
                * Matrix4x4.CreateRotationZ(-(MathF.PI / 4 - 0.08f))
                * Matrix4x4.CreateTranslation(Vector3.Lerp(new Vector3(0.35f, -0.35f, -0.7f), new Vector3(0.1f, -0.06f, -0.72f), aim)) * hm * camToRel;
            // The bow is placed by blending its rest (0.35, -0.35, -0.7) toward (0.1, -0.06,
            // -0.72) by the aim. At aim 0.5 it sits at (0.225, -0.205, -0.71).
            ItemSprites.Extrude(v, bm, held, 0.0135f, 0.04f, 1);
            // The nocked arrow, drawn back with the charge.
            var ambm = Matrix4x4.CreateRotationX(-MathF.PI / 4) * Matrix4x4.CreateRotationZ(-.25f)
                * Matrix4x4.CreateTranslation(0f, 0, 0.1f * charge)
                * Matrix4x4.CreateTranslation(new Vector3(0.09f, -0.07f, -0.62f) * aim) * hm * camToRel;
            // The arrow slides back by 0.1 × charge, and its offset (0.09, -0.07, -0.62) is scaled
            // by the aim, so at low aim it starts near the camera's origin.
            ItemSprites.Extrude(v, ambm, Items.IronArrow, 0.011f, 0.02f, 1); // the arrow sprite
            return;
        }
        else
        {
            // With no aim, the main hand uses the mirror or identity alone.
            var aimTilt = Matrix4x4.Identity;
            if (aim > 0.01f)
                // aiming anything else: the hand tilts and rises with the aim
                aimTilt = Matrix4x4.CreateRotationX(0.55f * aim)
                    * Matrix4x4.CreateTranslation(0.02f * aim, 0.2f * aim, 0.25f * charge * aim);
            // Walking bob fades out as the aim rises (aim 1 stops it), and gestures are suppressed
            // while aiming.
            FirstPersonHand(v, aimTilt * (leftHanded ? mirror : Matrix4x4.Identity) * camToRel, bob * (1 - aim),
                swing, skin, held, mainArm, aim > 0.01f ? (byte)0 : gesture, clock);
        }
        // The offhand sits on the opposite side to the main hand. Its bob phase is 1.3 ahead and
        // its clock 2.1 ahead, so the two hands do not move in step.
        if (offhand != 0)
            FirstPersonHand(v, Matrix4x4.CreateTranslation(0.02f, -0.05f, 0.04f) * (leftHanded ? Matrix4x4.Identity : mirror) * camToRel,
                bob + 1.3f, 0, skin, offhand, otherArm, 0, clock + 2.1f);
    }

    // Whether a held block item floats above the open hand instead of being gripped.
    public static bool Hovers(ushort held)
    {
        // Ids 0 and 35 never hover, and neither does an id with no definition.
        var d = held == 0 || held == 35 ? null : Items.Get(held);
        // Only block items hover, and only while HoverOn is set.
        return HoverOn && d is { Kind: ItemKind.Block };
    }

    // Where a hovering item sits relative to the resting first-person hand.
    public static Vector3 HoverPoint(float clock)
    {
        // Repeats FirstPersonHand's hovering-hand matrix with no swing, bob 0 (sine 0, cosine 1)
        // and no breath rise or drift. It then adds the same hover offset, so the result matches
        // the drawn item's point in hand-local space, before camToRel.
        return (Vector3.Transform(new Vector3(0, -.5f, 0), Matrix4x4.CreateRotationX(1.62f)
            * Matrix4x4.CreateRotationY(-0.12f)
            * Matrix4x4.CreateTranslation(.42f, -.47f + .025f * HandBob, -.34f))
            + new Vector3(0, HoverHeight + HoverBob * MathF.Sin(clock * 2.6f), 0));
    }

    // An item on its own at `size`: sprites extruded, blocks as their model or a cube.
    public static void ItemAt(List<float> v, Matrix4x4 m, ushort id, float size)
    {
        // An id with no definition draws nothing.
        var d = Items.Get(id);
        if (d is null) return;
        // Non-block items, and block items whose Block is 0, are drawn as extruded sprites.
        if (d.Kind != ItemKind.Block || d.Block == 0)
        {
            ItemSprites.Extrude(v, m, id, size / 16, size * 0.05f, 1);
            return;
        }
        // A block with its own model uses it, and every other block becomes a cube.
        if (ItemModel.Has(d.Block)) ItemModel.Draw(v, m, d.Block, size);
        else BlockArt.Cube(v, m, d.Block, size, 16);
    }

    public static void FirstPersonHand(List<float> v, Matrix4x4 camToRel, float bob, float swing, Skin skin, ushort held,
        LateCraft.Core.LimbState armState = LateCraft.Core.LimbState.Whole, byte gesture = 0, float clock = 0f)
    {
        // `s` rises from 0 to 1 at swing 0.5 and returns to 0 at 1, so one swing from 0 to 1 goes
        // out and back.
        float s = MathF.Sin(swing * MathF.PI);
        // The hand at rest: a slow rise and fall and a steadier drift sideways.
        float rise = MathF.Sin(clock * 1.7f) * 0.007f * Breath, drift = MathF.Sin(clock * 0.9f) * 0.003f * Breath;
        // A missing arm draws no first-person hand at all, not even a stump.
        if (armState == LateCraft.Core.LimbState.Missing) return;
        // A robot hand is dimmed metal, and an infected hand is the skin tone moved 70% toward the
        // infected colour.
        var sk = (armState == LateCraft.Core.LimbState.Robot
            ? Metal * 0.65f
            : armState == LateCraft.Core.LimbState.Infected
                ? Vector3.Lerp(Rgb(skin.SkinTone), Infected, 0.7f)
                : Rgb(skin.SkinTone));
        // A robot arm's sleeve is plain metal; otherwise it is the shirt colour.
        var coat = armState == LateCraft.Core.LimbState.Robot ? Metal : Rgb(skin.Shirt);
        // A gesture replaces the resting pose and ignores `held`, `swing` and `bob`. Only the
        // breath rise and drift still move it.
        if (gesture != 0)
        {
            Matrix4x4 gestureArm;
            // Gesture 4 turns the arm almost half round in X and shakes it about Z at 9 rad/s.
            if (gesture == 4)
                // a handshake: arm straight out ahead, the wrist shaking it
                gestureArm = (Matrix4x4.CreateRotationX(MathF.PI - 0.25f) * Matrix4x4.CreateRotationZ(0.35f * MathF.Sin(clock * 9))
                    * Matrix4x4.CreateRotationY(-0.3f)
                    * Matrix4x4.CreateTranslation(0.5f + drift, -0.58f + rise, -1.05f)) * camToRel;
            else if (gesture is 5 or 6)
            {
                // Gesture 6 adds a small fast tremble (31 rad/s) to both X and Y; gesture 5 holds
                // still.
                float sway = gesture == 6 ? 0.006f * MathF.Sin(clock * 31) : 0;
                gestureArm = (Matrix4x4.CreateRotationY(LegTurn) * Matrix4x4.CreateRotationX(1.75f) * Matrix4x4.CreateRotationY(-0.2f)
                    * Matrix4x4.CreateTranslation(0.4f + drift + sway, -0.44f + rise + sway, -0.34f)) * camToRel;
            }
            else if (gesture == 3)
                gestureArm = Matrix4x4.CreateRotationY(MathF.PI / 2) * Matrix4x4.CreateRotationX(2.85f) * Matrix4x4.CreateRotationZ(0.1f)
                    * Matrix4x4.CreateTranslation(0.16f + drift, -0.66f + rise, -0.8f) * camToRel;
            else
                gestureArm = Matrix4x4.CreateRotationY(-0.5f) * Matrix4x4.CreateRotationX(gesture == 1 ? 1.9f : 2.05f) * Matrix4x4.CreateRotationY(0.3f)
                    * Matrix4x4.CreateTranslation(0.4f + drift, (gesture == 1 ? -0.42f : -0.36f) + rise, -0.3f) * camToRel;
            // The sleeve, then a hand block at its end, as in the resting hand.
            Box(v, gestureArm, new Vector3(0.16f, 0.36f, 0.16f), new Vector3(0, -0.2f, 0), coat);
            Box(v, gestureArm, new Vector3(0.15f, 0.12f, 0.14f), new Vector3(0, -0.41f, 0), sk);
            // Sign is called with its default thumb side, since mirroring for the left hand is
            // already in camToRel.
            Sign(v, gestureArm, 0.145f, -0.47f, 0.13f, sk, gesture);
            return;
        }
        // Whether the item floats decides both the hand angle (1.62 against 1.86 rad) and its
        // height (-0.47 against -0.58).
        bool hovers = Hovers(held);
        // The bob moves the hand sideways by sin(bob) × 0.02 and lifts it by |cos(bob)| × 0.025.
        // The lift therefore peaks twice per sideways cycle. At bob = π/2 the hand sits 0.02 to
        // the side with no lift. A swing tilts it and drops it 0.05 at the peak.
        var hm = Matrix4x4.CreateRotationX((hovers ? 1.62f : 1.86f) - s * 0.75f) * Matrix4x4.CreateRotationY(-0.12f - s * 0.35f)
            * Matrix4x4.CreateTranslation(0.42f + MathF.Sin(bob) * 0.02f * HandBob + drift,
                (hovers ? -0.47f : -0.58f) + MathF.Abs(MathF.Cos(bob)) * 0.025f * HandBob - s * 0.05f + rise, -0.34f);
        // The hand-local pose is kept separately in `hm` so the hover and bucket points can be
        // computed in it before camToRel.
        var hd = hm * camToRel;
        Box(v, hd, new Vector3(0.16f, 0.36f, 0.16f), new Vector3(0, -0.2f, 0), coat);
        // A hovering item leaves the hand open and unturned, with the item above it.
        if (hovers)
        {
            Box(v, hd, new Vector3(0.15f, 0.12f, 0.14f), new Vector3(0, -0.41f, 0), sk);
            Fingers(v, hd, 0.145f, -0.47f, 0.13f, sk, false);
            // the item floats above the open hand, bobbing and turning
            var lit = Vector3.Transform(new Vector3(0, -.5f, 0), hm)
                + new Vector3(0, HoverHeight + HoverBob * MathF.Sin(clock * 2.6f), 0);
            // The floating item spins at HoverSpin rad/s and wobbles slightly about Z. It is
            // centred on the same point HoverPoint computes, but from the current bobbing pose.
            var g = Matrix4x4.CreateRotationY(clock * HoverSpin) * Matrix4x4.CreateRotationX(0.3f)
                * Matrix4x4.CreateRotationZ(0.12f * MathF.Sin(clock * 1.1f))
                * Matrix4x4.CreateTranslation(lit) * camToRel;
            // The floating item is drawn at size 0.15 through ItemAt, not Held.
            ItemAt(v, g, held, 0.15f);
            return;
        }
        // The hand turned a quarter about the forearm, so the fingers close across it.
        var gm = Matrix4x4.CreateRotationY(LegTurn) * hd;
        // From here on the hand is built in the quarter-turned space, so the fingers close across
        // the forearm.
        Box(v, gm, new Vector3(0.15f, 0.12f, 0.14f), new Vector3(0, -0.41f, 0), sk);
        // The fingers curl whenever something is held.
        Fingers(v, gm, 0.145f, -0.47f, 0.13f, sk, held != 0);
        // A bucket is drawn as a sprite near the mouth and tilts back with the swing, instead of
        // going through Held.
        if (held != 0 && Items.Get(held) is { Kind: ItemKind.Bucket })  // held up at the mouth
        {
            // The mouth point is 0.45 down the forearm in hand-local space.
            var mouth = Vector3.Transform(new Vector3(0, -0.45f, 0), hm);
            var df = Matrix4x4.CreateTranslation(0.07f, 0.06f, 0) * Matrix4x4.CreateRotationY(0.1f)
                * Matrix4x4.CreateRotationX(s * -0.4f) * Matrix4x4.CreateTranslation(mouth) * camToRel;
            ItemSprites.Extrude(v, df, held, 0.018f, 0.08f, 1);
            return;
        }
        // Any other item is scaled to 78%, rolled -0.9 and tilted -0.75 in the hand, 0.47 down the
        // forearm.
        if (held != 0)
            Held(v, Matrix4x4.CreateScale(.78f) * Matrix4x4.CreateRotationZ(0.35f) *
                Matrix4x4.CreateRotationX(-0.75f) * Matrix4x4.CreateTranslation(0, -0.47f, -0.02f) * hd, held, roll: -.9f, firstPerson: true);
    }

    // An item in a hand: sprites extruded at a grip that suits their kind, the wall
    // torch with its flame, blocks as their model or a cube, the rest built from boxes.
    private static void Held(List<float> v, Matrix4x4 hand, ushort id, float roll = 0f, bool firstPerson = false)
    {
        // An id with no definition draws nothing.
        var d = Items.Get(id);
        if (d is null) return;
        // A non-block item with a sprite always returns inside this branch, so the box-built
        // shapes below are only for items without sprites.
        if (d.Kind != ItemKind.Block && ItemSprites.Has(id))
        {
            // These ids take the tool grip; legs, raw and cooked, take the heavier pose.
            bool gripped = d.Kind is ItemKind.Tool or ItemKind.Axe
                || id is Items.Stick or Items.Feather, heavier = id is Items.RawLeg or Items.CookedLeg;
            // The leg test comes first, so a leg takes the heavier pose even if it would also
            // count as gripped.
            if (heavier)
            {
                // stood upright first, then leaned over so the head faces forward
                var hm = Matrix4x4.CreateTranslation(
                        LegX * (firstPerson ? 1f : 1.2f),
                        LegY * (firstPerson ? 1f : 1.2f), 0)
                    * Matrix4x4.CreateRotationX(MathF.PI * -45 / 180)
                    * Matrix4x4.CreateRotationZ(MathF.PI + LegTurn)
                    * Matrix4x4.CreateRotationZ(roll)
                    * Matrix4x4.CreateRotationX(firstPerson ? 0.05f : 0.3f)
                    * Matrix4x4.CreateTranslation(0, 0, firstPerson ? 0 : .02f) * hand;
                // The leg is offset by LegX and LegY (× 1.2 in third person), tilted 45°, then
                // turned π + LegTurn. It then takes the roll and a small X tilt (0.05 first
                // person, 0.3 otherwise). Third person also pushes it 0.02 in Z.
                ItemSprites.Extrude(v, hm, id, firstPerson ? .026f : .03f,
                    firstPerson ? .05f : .06f, 1);
            }
            else if (gripped)
            {
                // The tool grip is the leg pose without the offset, and with a half turn instead
                // of π + LegTurn.
                var gm = Matrix4x4.CreateRotationX(MathF.PI * -45 / 180) * Matrix4x4.CreateRotationZ(MathF.PI)
                    * Matrix4x4.CreateRotationZ(roll)
                    * Matrix4x4.CreateRotationX(firstPerson ? 0.05f : 0.3f)
                    * Matrix4x4.CreateTranslation(0, 0, firstPerson ? 0 : .02f) * hand;
                ItemSprites.Extrude(v, gm, id, firstPerson ? .026f : .03f,
                    firstPerson ? .05f : .06f, 1);
            }
            else
            {
                // Buckets sit lower and further toward -Z, tilted 0.15, and their sprite is a
                // little larger.
                bool wholeHand = d.Kind == ItemKind.Bucket;
                // The roll is applied after the drop, so the item turns about the hand, not about
                // its own centre.
                var hm = Matrix4x4.CreateTranslation(0, wholeHand ? -.12f : -.1f, wholeHand ? -.1f : 0)
                    * Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateRotationX(wholeHand ? .15f : 0) * hand;
                ItemSprites.Extrude(v, hm, id, wholeHand ? .018f : .016f,
                    wholeHand ? .08f : .07f, 1);
            }
            // Every sprite-drawn item ends here.
            return;
        }
        var handleColor = new Vector3(.36f, .22f, .1f);
        var itemColor = Rgb(d.Color);
        // Block 35 is drawn as a torch, with a stick, a glowing head and a flame, instead of as a
        // cube.
        if (d.Kind == ItemKind.Block && d.Block == 35)
        {
            // A wall torch in the hand: stick, glowing head and its flame.
            var wm = Matrix4x4.CreateRotationX(-(MathF.PI / 2 - 0.3f))
                * Matrix4x4.CreateTranslation(0, 0, -.02f) * hand;
            // The stick is laid back by π/2 - 0.3 and runs from -0.15 to 0.35 along its length.
            Box(v, wm, new Vector3(.07f, .5f, .07f), new Vector3(0, .1f, 0),
                new Vector3(.16f, .09f, .04f));
            // The count is saved after the stick, so only the head is brightened.
            int fStart = v.Count;
            Box(v, wm, new Vector3(.09f, .08f, .09f), new Vector3(0, .37f, 0), new Vector3(1.5f, .55f, .1f));
            Glow(v, fStart);
            // The flame starts at 0.4, on top of the head, which spans 0.33 to 0.41, at 85% size.
            TorchFlame(v, wm, .4f, .5f, .85f);
            return;
        }
        // Any other block is held as its model or as a cube.
        if (d.Kind == ItemKind.Block)
        {
            var def = Blocks.Defs[d.Block];
            // First person tilts and turns the block more and sets it further from the hand than
            // third person does.
            var em = firstPerson
                ? Matrix4x4.CreateRotationY(0.75f) * Matrix4x4.CreateRotationX(-(MathF.PI / 2 - 0.45f))
                    * Matrix4x4.CreateTranslation(0, -.02f, -.16f) * hand
                : Matrix4x4.CreateRotationY(0.6f) * Matrix4x4.CreateTranslation(0, -.05f, -.14f) * hand;
            // Model sizes are 0.4 for slabs (also raised 0.08), 0.42 for doors and 0.32 for
            // others. Stairs in first person are cut to 80%, so 0.256.
            if (ItemModel.Has(d.Block))
            {
                ItemModel.Draw(v, Matrix4x4.CreateTranslation(0,
                        def.Shape is BlockShape.Slab ? .08f : 0, 0) * em,
                    d.Block, (def.Shape is BlockShape.Slab ? 0.4f : Blocks.IsDoor(d.Block) ? 0.42f : 0.32f)
                        * (firstPerson && Blocks.IsStair(d.Block) ? 0.8f : 1f));
                return;
            }
            // Cubes are 0.24 in first person and 0.3 otherwise.
            BlockArt.Cube(v, em, d.Block, firstPerson ? 0.24f : 0.3f, 16);
            return;
        }
        // A quarter turn about X, used by sticks, feathers and tools so that their shapes, built
        // along +Y, lie along the grip.
        var m = Matrix4x4.CreateRotationX(LegTurn) * hand;
        // Food uses its own matrix without the quarter turn.
        if (d.Kind == ItemKind.Food)
        {
            // Food sits 0.02 down and 0.1 toward -Z from the hand.
            var bm = Matrix4x4.CreateTranslation(0, -.02f, -.1f) * hand;
            // The apple is two overlapping boxes, a stem above and a small leaf beside it.
            if (id == Items.Apple) // round, with stem and leaf
            {
                Box(v, bm, new Vector3(0.16f, 0.15f, 0.16f), Vector3.Zero, itemColor);
                Box(v, bm, new Vector3(0.12f, 0.17f, 0.12f), Vector3.Zero, itemColor * .9f);
                Box(v, bm, new Vector3(0.02f, 0.06f, 0.02f), new Vector3(0f, 0.1f, 0f), handleColor);
                Box(v, bm, new Vector3(0.06f, 0.015f, 0.035f), new Vector3(0.035f, .115f, 0f), new Vector3(0.15f, 0.4f, 0.08f));
            }
            else if (id == Items.Bread) // a loaf with a lighter top
            {
                // A lighter top crust, at 125% of the item colour.
                Box(v, bm, new Vector3(0.14f, 0.1f, 0.3f), Vector3.Zero, itemColor);
                Box(v, bm, new Vector3(0.12f, 0.03f, 0.26f), new Vector3(0f, 0.055f, 0f), itemColor * 1.25f);
            }
            else // a lump with a bone end
            {
                // Any other food is a lump with a pale bone out along +Z.
                Box(v, bm, new Vector3(0.18f, 0.12f, 0.2f), Vector3.Zero, itemColor);
                Box(v, bm, new Vector3(0.04f, 0.04f, 0.14f), new Vector3(0f, 0f, 0.15f), new Vector3(0.85f, 0.83f, 0.78f));
            }
        }
        else if (d.Kind == ItemKind.Material)
        {
            // Ingots, leather and the fallback cube use the unturned `bm`. Only the stick and the
            // feather use the turned `m`.
            var bm = Matrix4x4.CreateTranslation(0, -.02f, -.1f) * hand;
            // The stick uses the fixed handle colour and the feather uses its item colour.
            if (id == Items.Stick) Box(v, m, new Vector3(0.04f, 0.4f, 0.04f), new Vector3(0, .12f, 0), handleColor);
            else if (id == Items.Feather) Box(v, m, new Vector3(0.08f, 0.32f, 0.015f), new Vector3(0, .12f, 0), itemColor);
            else if (id == Items.Leather) Box(v, bm, new Vector3(.22f, 0.02f, .2f), Vector3.Zero, itemColor);
            else if (id is Items.IronIngot or Items.CopperIngot or Items.GoldIngot) Box(v, bm, new Vector3(.1f, .07f, .22f), Vector3.Zero, itemColor);
            else Box(v, bm, new Vector3(.12f, .11f, .12f), Vector3.Zero, itemColor);
        }
        else switch (d.Tool)
            {
                // Hammers also reach this case, so the id is checked before the blade shape.
                case ToolKind.Sword:
                    // Both hammers get a handle and a block head instead of the blade.
                    if (id is Items.Hammer or Items.StoneHammer) // short blade
                    {
                        Box(v, m, new Vector3(.05f, .6f, .05f), new Vector3(0, .2f, 0), handleColor);
                        Box(v, m, new Vector3(.24f, .14f, .14f), new Vector3(0, .5f, 0), itemColor);
                        break;
                    }
                    // The handle, then one long bar at its top and two small boxes at ±0.3 below
                    // that bar's ends.
                    Box(v, m, new Vector3(.05f, .7f, .05f), new Vector3(0, .22f, 0), handleColor);
                    Box(v, m, new Vector3(.55f, .07f, .07f), new Vector3(0, .55f, 0), itemColor);
                    Box(v, m, new Vector3(.1f, .06f, .06f), new Vector3(-.3f, .52f, 0), itemColor);
                    Box(v, m, new Vector3(.1f, .06f, .06f), new Vector3(.3f, .52f, 0), itemColor);
                    break;
                // The hoe blade is offset 0.12 to one side of the handle.
                case ToolKind.Hoe:
                    Box(v, m, new Vector3(.05f, .7f, .05f), new Vector3(0, .22f, 0), handleColor);
                    Box(v, m, new Vector3(.25f, .22f, .05f), new Vector3(.12f, .5f, 0), itemColor);
                    break;
                case ToolKind.Shovel:
                    Box(v, m, new Vector3(.05f, .65f, .05f), new Vector3(0, .2f, 0), handleColor);
                    Box(v, m, new Vector3(.18f, .22f, .04f), new Vector3(0, .6f, 0), itemColor);
                    break;
                // Spears, the knife and the machete share the pick tool kind here, so the id
                // decides the shape. Any other pick gets the last shape.
                case ToolKind.Pick:
                    // A 1.5-long shaft centred 0.45 up, with a small head near its top at 1.28.
                    if (id is Items.Spear or Items.IronSpear) // long shaft, small head
                    {
                        Box(v, m, new Vector3(.05f, 1.5f, .05f), new Vector3(0, .45f, 0), handleColor);
                        Box(v, m, new Vector3(.08f, .22f, .04f), new Vector3(0, 1.28f, 0), itemColor);
                    }
                    else if (id == Items.Knife)
                    {
                        Box(v, m, new Vector3(.05f, .14f, .05f), new Vector3(0, .04f, 0),
                            new Vector3(.15f, .1f, .06f));
                        Box(v, m, new Vector3(.05f, .24f, .015f), new Vector3(.01f, .22f, 0), itemColor);
                    }
                    else if (id == Items.Machete)
                    {
                        Box(v, m, new Vector3(.06f, .18f, .06f), new Vector3(0, .05f, 0),
                            new Vector3(.12f, .08f, .05f));
                        Box(v, m, new Vector3(.12f, .6f, .015f), new Vector3(.02f, .45f, 0), itemColor);
                    }
                    else
                    {
                        // A short handle, a crossbar, then a long head centred 0.54 up.
                        Box(v, m, new Vector3(.06f, .2f, .06f), new Vector3(0, .05f, 0), handleColor);
                        Box(v, m, new Vector3(.26f, .05f, .07f), new Vector3(0, .16f, 0), new Vector3(.25f, .2f, .12f));
                        Box(v, m, new Vector3(.09f, .7f, .025f), new Vector3(0, .54f, 0), itemColor);
                    }
                    break;
                default:
                    // Buckets reach here through their tool kind, drawn on the unturned hand
                    // matrix. Anything else is a 0.14 cube just toward -Z.
                    if (d.Kind == ItemKind.Bucket)
                    {
                        // The bucket is a dark grip, a long body along -Z and a small dark cap at
                        // its end.
                        var barm = hand;
                        Box(v, barm, new Vector3(.08f, .2f, .1f), new Vector3(0, -.02f, -.02f),
                            new Vector3(.12f, .1f, .08f));
                        Box(v, barm, new Vector3(.09f, .1f, .38f), new Vector3(0, .1f, -.18f), itemColor);
                        Box(v, barm, new Vector3(.04f, .04f, .06f), new Vector3(0, .12f, -.4f),
                            new Vector3(.02f, .02f, .02f));
                    }
                    else Box(v, hand, new Vector3(.14f, .14f, .14f), new Vector3(0, 0, -.08f), itemColor);
                    break;
            }
    }

    // A tile's average colour, or a plain brown past the atlas's end.
    public static Vector3 TileColor(byte tile) =>
        tile < Atlas.TileAvg.Length ? Atlas.TileAvg[tile] : new Vector3(0.4f, 0.35f, 0.3f);
}
