/*
 * Builds the box models of living mobs and dead bodies from a per-kind table of body plans, and
 * aims rays at them. Part turns a Shape and a part index into a centre, a size and a joint pivot.
 * Root and LivingRoot place a model in the world, and Pose fills the joint angles that Model
 * applies around those pivots while it emits boxes through Models. Draw walks Mobs and Corpses.
 * InView sets Models.Lod for each mob as a side effect, and Draw puts the old value back
 * afterwards. Pick tests world boxes of living mobs, while PickCorpse moves the ray into each
 * body's model space and tests the trunk and its uncut parts.
 */
using System.Numerics;
using LateCraft.Core;

namespace LateCraft.Client;

// Body plans of the kinds, their models and aiming at mobs and bodies.
public sealed partial class MobManager
{
    /// <summary>
    /// Plan codes stored in Shape.Plan; Part, CentreY, LieY, Root, LivingRoot and Pose all branch
    /// on them.
    /// </summary>
    const int Quad = 0, Upright = 1, Bird = 2, Flyer = 3, Snaky = 4, Eight = 5;
    // Model units are blocks; the origin is the middle of the body and -Z is the front. Parts 0..4
    // are the head, then the front pair (arms, wings, front legs) and the hind pair, left first.
    readonly record struct Shape(int Plan, Vector3 Body, float Leg, Vector3 Limb, Vector3 Head, Vector3 HeadAt, Vector3 Col, Vector3 Col2, int Fur);
    /// <summary>
    /// One row per MobKind value, read as Shapes[(int)kind], so a row's position must match its
    /// kind. Fur 0 draws a plain box, and higher values are passed to Models.FurBox as its level.
    /// </summary>
    static readonly Shape[] Shapes =   // in MobKind order
    {
        new(Quad, new(0.7f, 0.6f, 1.25f), 0.6f, new(0.2f, 0, 0.2f), new(0.42f, 0.42f, 0.45f), new(0, 0.25f, -0.8f), new(0.32f, 0.2f, 0.1f), new(0.9f, 0.88f, 0.84f), 1),
        new(Quad, new(0.6f, 0.5f, 0.9f), 0.3f, new(0.18f, 0, 0.18f), new(0.44f, 0.4f, 0.38f), new(0, 0.08f, -0.6f), new(0.86f, 0.56f, 0.55f), new(0.7f, 0.42f, 0.42f), 2),
        new(Bird, new(0.32f, 0.32f, 0.42f), 0.28f, new(0.05f, 0, 0.05f), new(0.2f, 0.26f, 0.2f), new(0, 0.24f, -0.22f), new(0.95f, 0.94f, 0.9f), new(0.85f, 0.1f, 0.08f), 3),
        new(Quad, new(0.7f, 0.6f, 1f), 0.5f, new(0.18f, 0, 0.18f), new(0.34f, 0.36f, 0.4f), new(0, 0.3f, -0.62f), new(0.92f, 0.9f, 0.84f), new(0.3f, 0.24f, 0.2f), 3),
        new(Quad, new(0.5f, 0.55f, 0.9f), 0.55f, new(0.15f, 0, 0.15f), new(0.3f, 0.36f, 0.42f), new(0, 0.38f, -0.58f), new(0.8f, 0.77f, 0.7f), new(0.42f, 0.38f, 0.33f), 2),
        new(Quad, new(0.4f, 0.4f, 0.85f), 0.42f, new(0.14f, 0, 0.14f), new(0.34f, 0.32f, 0.4f), new(0, 0.16f, -0.6f), new(0.5f, 0.5f, 0.5f), new(0.82f, 0.8f, 0.76f), 1),
        new(Flyer, new(0.2f, 0.26f, 0.18f), 0, new(0.42f, 0.03f, 0.26f), new(0.18f, 0.18f, 0.16f), new(0, 0.2f, 0), new(0.2f, 0.16f, 0.14f), new(0.3f, 0.22f, 0.2f), 0),
        new(Upright, new(0.5f, 0.75f, 0.28f), 0.75f, new(0.22f, 0, 0.22f), new(0.45f, 0.45f, 0.45f), new(0, 0.6f, 0), new(0.32f, 0.5f, 0.26f), new(0.24f, 0.3f, 0.48f), 0),
        new(Upright, new(0.5f, 0.75f, 0.28f), 0.75f, new(0.22f, 0, 0.22f), new(0.45f, 0.45f, 0.45f), new(0, 0.6f, 0), new(0.85f, 0.64f, 0.5f), new(0.3f, 0.45f, 0.25f), 0),
        new(Eight, new(0.8f, 0.45f, 0.9f), 0.4f, new(0.5f, 0.07f, 0.07f), new(0.5f, 0.4f, 0.45f), new(0, 0, -0.65f), new(0.16f, 0.12f, 0.1f), new(0.8f, 0.1f, 0.1f), 2),
        new(Snaky, new(0.2f, 0.16f, 0.4f), 0, new(0.22f, 0.18f, 0.26f), new(0.26f, 0.18f, 0.3f), new(0, 0.01f, -0.82f), new(0.3f, 0.42f, 0.16f), new(0.55f, 0.48f, 0.16f), 1),
        new(Quad, new(0.24f, 0.24f, 0.5f), 0.22f, new(0.08f, 0, 0.08f), new(0.24f, 0.22f, 0.22f), new(0, 0.14f, -0.33f), new(0.85f, 0.5f, 0.2f), new(0.95f, 0.92f, 0.88f), 1),
        new(Upright, new(1.1f, 1.2f, 0.7f), 0.9f, new(0.5f, 0, 0.5f), new(0.7f, 0.6f, 0.6f), new(0, 0.95f, 0), new(0.45f, 0.44f, 0.42f), new(1f, 0.55f, 0.15f), 2),
    };
    /// <summary>
    /// Z centres of the Snaky segments for parts 1 to 4; index 0 is never read because the head
    /// takes Part's first branch.
    /// </summary>
    static readonly float[] SnakeZ = { 0, -0.55f, -0.3f, 0.3f, 0.55f };
    /// <summary>
    /// Picked by the low two bits of Variant, so any Variant lands in these four entries.
    /// </summary>
    static readonly float[] VarTint = { 1f, 0.82f, 1.12f, 0.66f };
    static readonly Vector3[] CatCol = { new(0.85f, 0.5f, 0.2f), new(0.12f, 0.11f, 0.1f), new(0.55f, 0.55f, 0.55f), new(0.9f, 0.88f, 0.82f) };
    /// <summary>
    /// Colour of the stump drawn where a head or limb was cut.
    /// </summary>
    static readonly Vector3 Wound = new(0.45f, 0.04f, 0.03f);
    // After SnakeZ, which Part reads.
    static readonly Vector3[][] PartAt = Shapes.Select(s => Enumerable.Range(0, 5).Select(i => Part(s, i).At).ToArray()).ToArray();

    /// <summary>Model-space middles of the cuttable parts: 0 the head, 1-2 the front pair, 3-4 the hind pair.</summary>
    public static Vector3[] Parts(MobKind k) => PartAt[(int)k];

    static (Vector3 At, Vector3 Size, Vector3 Pivot) Part(in Shape s, int i)
    {
        var b = s.Body;
        // The head pivots at the bottom of its back face, so a nod turns it about the neck: HeadAt
        // (0, 0.25, -0.8) with Head (0.42, 0.42, 0.45) gives a pivot of (0, 0.04, -0.575).
        if (i == 0) return (s.HeadAt, s.Head, s.HeadAt + new Vector3(0, -s.Head.Y / 2, s.Head.Z / 2));
        // Odd parts (1 and 3) get side -1, the left ones; even parts get +1.
        float side = (i & 1) == 1 ? -1 : 1;
        bool front = i < 3;
        Vector3 at, size;
        switch (s.Plan)
        {
            case Upright when front:
                // Arms hang beside the body with their tops level with its top: Body.Y 0.75 gives
                // an arm 0.7125 long centred at Y 0.01875.
                size = new(s.Limb.X, b.Y * 0.95f, s.Limb.Z); at = new(side * (b.X + s.Limb.X) / 2, (b.Y - size.Y) / 2, 0); break;
            case Upright:
                // Legs sit under the body, a quarter of its width out from the middle.
                size = new(s.Limb.X, s.Leg, s.Limb.Z); at = new(side * b.X / 4, -(b.Y + s.Leg) / 2, 0); break;
            case Bird when front:
                // Thin slabs flush against the body's sides.
                size = new(0.04f, b.Y * 0.7f, b.Z * 0.7f); at = new(side * (b.X / 2 + 0.02f), 0.02f, 0.02f); break;
            case Flyer when front:
                // Returns early with the pivot on the wing's inner edge, so a Z angle flaps it
                // from the body's side rather than spinning it about its middle.
                at = new(side * (b.X + s.Limb.X) / 2, 0.05f, 0); return (at, s.Limb, at - new Vector3(side * s.Limb.X / 2, 0, 0));
            case Flyer:
                size = new(0.05f, 0.08f, 0.05f); at = new(side * 0.05f, -b.Y / 2 - 0.04f, 0); break;
            case Snaky:
                // Segments lie along Z and pivot on their own centre; Model shifts them sideways
                // instead of turning them.
                at = new(0, 0, SnakeZ[i]); return (at, s.Limb, at);
            case Eight:
                // Legs stick out sideways, the front pair ahead of the middle and the hind pair
                // behind it, hinged at the inner edge.
                at = new(side * (b.X + s.Limb.X) / 2, -0.05f, front ? -0.25f : 0.25f); return (at, s.Limb, at - new Vector3(side * s.Limb.X / 2, 0, 0));
            default:   // legs under the body
                size = new(s.Limb.X, s.Leg, s.Limb.Z);
                // Four-legged plans put their legs at the body's corners: Body (0.7, 0.6, 1.25),
                // Leg 0.6 and Limb 0.2 put the front-left leg at (-0.25, -0.6, -0.525).
                at = s.Plan == Bird ? new(side * b.X / 4, -(b.Y + s.Leg) / 2, 0)
                    : new(side * (b.X - s.Limb.X) / 2, -(b.Y + s.Leg) / 2, (front ? -1 : 1) * (b.Z - s.Limb.Z) / 2);
                break;
        }
        // Parts from the shared branches pivot at their top, the hip or shoulder.
        return (at, size, at + new Vector3(0, size.Y / 2, 0));
    }

    // Height of the body's middle standing, and lying dead.
    static float CentreY(in Shape s) => s.Plan switch { Flyer => s.Body.Y / 2 + 0.1f, Snaky => s.Limb.Y / 2, _ => s.Leg + s.Body.Y / 2 };
    /// <summary>
    /// Half the thickness the body rests on once fallen: uprights lie on their back, so depth
    /// counts, and Eight plans turn over, so height counts. Snaky plans rest on half a segment's
    /// width, and the rest on half the body's width.
    /// </summary>
    static float LieY(in Shape s) => s.Plan switch { Upright => MathF.Max(s.Body.Z, s.Limb.Z) / 2, Eight => s.Body.Y / 2, Snaky => s.Limb.X / 2, _ => s.Body.X / 2 };
    /// <summary>
    /// Growth runs from half size at Age 0 to full size at Age 1 and above, and the type factors
    /// multiply on top of it, so an adult for which IsKing holds is drawn at 1.45.
    /// </summary>
    static float Scale(Mob m) => (0.5f + 0.5f * Math.Clamp(m.Age, 0, 1)) * (m.Kind == MobKind.Zombie && m.ZType == 3 ? 1.2f : 1)
        * (m.Kind == MobKind.Spider && m.ZType == 5 ? 1.9f : 1) * (IsKing(m) ? 1.45f : 1);

    // Fall 0 stands, 1 lies: people fall on their back, spiders turn over, the rest on their side.
    static Matrix4x4 Root(Mob m, float f, Vector3 pos)
    {
        var s = Shapes[(int)m.Kind];
        float k = Scale(m), cy = CentreY(s);
        // With row vectors, CreateRotationX of +π/2 maps the front (0, 0, -1) to (0, 1, 0), so an
        // upright ends face up.
        var tilt = s.Plan == Upright ? Matrix4x4.CreateRotationX(f * MathF.PI / 2)
            : s.Plan == Eight ? Matrix4x4.CreateRotationZ(f * MathF.PI) : Matrix4x4.CreateRotationZ(-f * MathF.PI / 2);
        // Transforms apply left to right: scale, tilt about the body's middle, lift, yaw, then
        // position. The lift blends from CentreY to LieY as f goes from 0 to 1; for Body (0.7,
        // 0.6, 1.25) with Leg 0.6 it goes from 0.9 to 0.35, times the scale.
        return Matrix4x4.CreateScale(k) * tilt * Matrix4x4.CreateTranslation(0, (cy + (LieY(s) - cy) * f) * k, 0)
            * Matrix4x4.CreateRotationY(-m.Yaw) * Matrix4x4.CreateTranslation(pos);
    }

    /// <summary>Model-to-world matrix of a body lying at <paramref name="pos"/>; reads M.Yaw, Fall and Kind.</summary>
    public static Matrix4x4 CorpseRoot(Corpse c, Vector3 pos) => Root(c.M, c.Fall, pos);

    static Matrix4x4 LivingRoot(Mob m, Vector3 pos)
    {
        var s = Shapes[(int)m.Kind];
        float k = Scale(m), y = CentreY(s);
        var pitch = Matrix4x4.Identity;
        // At Rise 1 and above, the drop equals the middle height plus half the body and the whole
        // head. For Body.Y 0.75, Leg 0.75, Head.Y 0.45 and HeadAt.Y 0.6, the middle goes from
        // 1.125 to -0.825, which puts the top of the head exactly at ground level.
        if (m.Rise > 0) y -= MathF.Min(1, m.Rise) * (y + s.Body.Y / 2 + s.Head.Y);   // still coming up out of the ground
        if (m.Kind == MobKind.Golem && m.Sleep > 0) y *= 0.1f;                        // a sleeping colossus is a rock
        // Sitting tips the front up by 0.45 radians about the body's middle and lowers it, and
        // Pose folds the legs to match.
        if (m.Tamed && s.Plan == Quad && m.Dog == DogMode.Stay) { pitch = Matrix4x4.CreateRotationX(0.45f); y -= s.Leg * 0.35f; }
        if (m.Tamed && s.Plan == Quad && m.Dog == DogMode.Lie) y -= s.Leg * 0.85f;
        // The bob is driven by Walk, the same counter that drives the wing beat in Pose.
        if (m.Kind == MobKind.Bat) y += MathF.Sin(m.Walk * 0.4f) * 0.06f;
        // Same order as Root, with the pitch applied before the lift.
        return Matrix4x4.CreateScale(k) * pitch * Matrix4x4.CreateTranslation(0, y * k, 0) * Matrix4x4.CreateRotationY(-m.Yaw) * Matrix4x4.CreateTranslation(pos);
    }

    // Joint angles (about X, about Z) of the five parts of a living mob.
    static void Pose(Mob m, Span<float> a)
    {
        // Each part i has a[2i] about X and a[2i+1] about Z. Clearing first matters because each
        // plan writes only some slots and Draw reuses the span for every mob.
        a.Clear();
        var s = Shapes[(int)m.Kind];
        // The swing reaches up to 0.6 radians scaled by Pace, so Pace 0 gives no swing.
        float sw = MathF.Sin(m.Walk) * 0.6f * m.Pace;
        switch (s.Plan)
        {
            case Quad:
                // Front-left and hind-right move together against the other diagonal, a trot.
                a[2] = a[8] = sw; a[4] = a[6] = -sw;
                // The sit and lie poses overwrite the gait entirely.
                if (m.Tamed && m.Dog == DogMode.Stay) { a[2] = a[4] = -0.45f; a[6] = a[8] = 1.3f; }
                else if (m.Tamed && m.Dog == DogMode.Lie) { a[2] = a[4] = 1.4f; a[6] = a[8] = -1.4f; }
                if (m.DogDoing is 1 or 3) a[0] = 0.5f;   // nose down to eat or sniff
                break;
            case Upright:
                a[6] = sw; a[8] = -sw;
                // Zombie arms are held forward near 1.45 radians with a small sway; other uprights
                // swing each arm against the leg on the same side.
                if (m.Kind == MobKind.Zombie) { a[2] = 1.45f + sw * 0.15f; a[4] = 1.45f - sw * 0.15f; }
                else { a[2] = -sw * 0.8f; a[4] = sw * 0.8f; }
                break;
            case Bird:
                // Wings beat three times per Walk cycle and only one way, since the absolute value
                // never goes negative; the opposite signs mirror left and right.
                float f = MathF.Abs(MathF.Sin(m.Walk * 3)) * 0.5f * m.Pace;
                a[3] = -f; a[5] = f; a[6] = sw; a[8] = -sw; break;
            case Flyer:
                // Not scaled by Pace, so flyers keep beating while hovering.
                float fl = MathF.Sin(m.Walk) * 0.9f;
                a[3] = -fl; a[5] = fl; break;
            case Eight:
                // Legs alternate a spread of +0.55 and -0.55, with a phase step of 1.6 radians
                // between neighbours.
                for (int i = 1; i < 5; i++) a[2 * i + 1] = ((i & 1) == 1 ? 0.55f : -0.55f) + MathF.Sin(m.Walk + i * 1.6f) * 0.25f * m.Pace;
                break;
            case Snaky:
                // For Snaky plans these slots hold sideways offsets in blocks, read by Model, not
                // angles.
                for (int i = 1; i < 5; i++) a[2 * i + 1] = MathF.Sin(m.Walk * 0.8f + i * 1.3f) * 0.08f;
                break;
        }
    }

    /// <summary>
    /// Moves the pivot to the origin, turns about X then Z, and moves it back. Callers multiply
    /// root on afterwards, so the joint turns in model space.
    /// </summary>
    static Matrix4x4 Joint(Vector3 pivot, float ax, float az) =>
        Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateRotationX(ax) * Matrix4x4.CreateRotationZ(az) * Matrix4x4.CreateTranslation(pivot);

    /// <summary>Adds the boxes of the mobs and bodies in view (camera-relative, 9 floats a vertex).</summary>
    public void Draw(List<float> verts, Vector3 camPos, Vector3 look)
    {
        int lod = Models.Lod;
        // One buffer of five (X, Z) pairs shared by every mob.
        Span<float> a = stackalloc float[10];
        foreach (var m in Mobs)
        {
            if (!InView(m.Pos, camPos, look)) continue;
            Pose(m, a);
            // A sleeping mob that is not a boss is drawn fully fallen through Root with f 1, and
            // with no joint angles.
            if (m.Sleep > 0 && !IsBoss(m)) a.Clear();   // an asleep zombie lies still
            Model(verts, m, m.Sleep > 0 && !IsBoss(m) ? Root(m, 1, m.Pos - camPos) : LivingRoot(m, m.Pos - camPos), a, 0, 1);
        }
        foreach (var c in Corpses)
            if (InView(c.M.Pos, camPos, look))
                Model(verts, c.M, CorpseRoot(c, c.M.Pos - camPos), c.Flop, c.Cut, c.Fuel > 0 ? 0.35f : 0.8f);
        Models.Lod = lod;
    }

    static bool InView(Vector3 p, Vector3 cam, Vector3 look)
    {
        var r = p - cam;
        float d = r.Length();
        // Detail level is 0 within 16 blocks, 1 up to 40, and 2 beyond.
        Models.Lod = d > 40 ? 2 : d > 16 ? 1 : 0;
        // Only points within 128 blocks are kept. Inside 6 blocks every direction passes;
        // otherwise the dot test, for a unit look, keeps points up to about 104 degrees off the
        // view direction.
        return d < 128 && (d < 6 || Vector3.Dot(r, look) > -0.25f * d);
    }

    void Model(List<float> v, Mob m, Matrix4x4 root, ReadOnlySpan<float> a, int cut, float dim)
    {
        var s = Shapes[(int)m.Kind];
        Vector3 col = s.Col, col2 = s.Col2;
        if (m.Kind == MobKind.Cat) col = CatCol[m.Variant & 3];
        else if (m.Kind is not (MobKind.Trader or MobKind.Golem or MobKind.Zombie or MobKind.Spider)) col *= VarTint[m.Variant & 3];
        if (m.Kind == MobKind.Zombie) { if (m.ZType >= 3) col *= 0.8f; if (IsKing(m)) col2 = new(0.35f, 0.1f, 0.4f); }
        if (m.Kind == MobKind.Spider && m.ZType == 5) col = new(0.22f, 0.08f, 0.2f);
        if (m.Kind == MobKind.Trader) col2 = m.Shop == 0 ? new(0.25f, 0.5f, 0.3f) : new(0.35f, 0.25f, 0.18f);
        if (m.Old) col = Vector3.Lerp(col, new Vector3(0.62f), 0.35f);
        // Dims first, then pulls toward red by up to 60% at Hurt 1.
        Vector3 Tint(Vector3 c) => Vector3.Lerp(c * dim, new Vector3(0.85f, 0.08f, 0.06f), m.Hurt * 0.6f);
        col = Tint(col); col2 = Tint(col2);
        bool upright = s.Plan == Upright, furry = m.Kind is MobKind.Cow or MobKind.Sheep or MobKind.Goat or MobKind.Wolf or MobKind.Cat;
        // Upright plans other than the Golem wear Col2 on the body as clothing, while their arms
        // keep Col.
        var cloth = upright && m.Kind != MobKind.Golem ? col2 : col;
        // Body; a winter coat makes the furry ones thicker.
        var body = furry ? s.Body * (1 + 0.12f * WinterFur) : s.Body;
        // The winter thickening changes only the drawn box; PickCorpse still tests against
        // Shape.Body.
        if (s.Fur > 0) Models.FurBox(v, root, body, Vector3.Zero, cloth, col2, m.Seed, s.Fur);
        else Models.Box(v, root, body, Vector3.Zero, cloth);
        var b = s.Body;
        // These extras are placed with root, so they do not follow the head's turn.
        switch (m.Kind)
        {
            case MobKind.Spider: Models.FurBox(v, root, new Vector3(0.9f, 0.6f, 0.8f), new(0, 0.1f, b.Z / 2 + 0.35f), col * 0.8f, col2, m.Seed + 1, 2); break;
            case MobKind.Cow: Models.Box(v, root, new(0.22f, 0.1f, 0.22f), new(0, -b.Y / 2 - 0.04f, b.Z / 4), new(0.85f, 0.55f, 0.55f)); break;
            case MobKind.Wolf: Models.Box(v, root, new(0.09f, 0.09f, 0.32f), new(0, b.Y * 0.2f, b.Z / 2 + 0.15f), col); break;
            case MobKind.Cat: Models.Box(v, root, new(0.05f, 0.3f, 0.05f), new(0, b.Y / 2 + 0.12f, b.Z / 2 - 0.03f), col); break;
            case MobKind.Pig: Models.Box(v, root, new(0.05f, 0.05f, 0.12f), new(0, b.Y * 0.3f, b.Z / 2 + 0.05f), col2); break;
            case MobKind.Golem:
                // The count taken before the plate marks where its floats begin; that start is
                // what Glow receives, and it is only called while the mob is awake.
                int g = v.Count;
                Models.Box(v, root, new(0.35f, 0.35f, 0.05f), new(0, 0.1f, -b.Z / 2 - 0.02f), col2);
                if (m.Sleep <= 0) Models.Glow(v, g);
                break;
            case MobKind.Trader: Models.Box(v, root, new(b.X * 0.9f, b.Y * 0.6f, 0.03f), new(0, -0.1f, -b.Z / 2 - 0.015f), m.Shop == 0 ? new(0.9f, 0.9f, 0.85f) : new(0.3f, 0.2f, 0.12f)); break;
        }
        // Head, with its eyes and the rest that turns with it.
        var (hAt, hSize, hPiv) = Part(s, 0);
        // Bit 0 of cut is the head and bits 1 to 4 the limbs, matching Part's indices.
        if ((cut & 1) == 0)
        {
            // Joint comes before root, so the head turns about its own pivot before the body's
            // placement applies.
            var hm = Joint(hPiv, a[0], a[1]) * root;
            var hc = m.Kind == MobKind.Sheep ? col2 : col;
            if (s.Fur > 0 && !upright) Models.FurBox(v, hm, hSize, hAt, hc, col2, m.Seed + 2, s.Fur == 1 ? 2 : s.Fur);
            else Models.Box(v, hm, hSize, hAt, hc);
            // ez sits just in front of the head's front face (front is -Z), so face boxes show;
            // top is the head's upper face.
            float ez = hAt.Z - hSize.Z / 2 - 0.01f, top = hAt.Y + hSize.Y / 2;
            int e = v.Count;
            var eye = m.Kind == MobKind.Spider ? new Vector3(0.9f, 0.1f, 0.05f) : m.Kind == MobKind.Zombie ? new Vector3(0.55f, 0.05f, 0.02f) : new Vector3(0.05f);
            for (int sd = -1; sd <= 1; sd += 2)
                Models.Box(v, hm, new(0.07f, 0.07f, 0.02f), new(hAt.X + sd * hSize.X * 0.25f, hAt.Y + hSize.Y * 0.12f, ez), eye);
            if (m.Kind == MobKind.Spider) Models.Glow(v, e);
            switch (m.Kind)
            {
                case MobKind.Cow:
                    for (int sd = -1; sd <= 1; sd += 2) Models.Box(v, hm, new(0.06f, 0.12f, 0.06f), new(sd * 0.17f, top + 0.05f, hAt.Z + 0.05f), new(0.85f, 0.8f, 0.7f));
                    Models.Box(v, hm, new(0.3f, 0.16f, 0.08f), new(0, hAt.Y - 0.1f, ez - 0.03f), new(0.8f, 0.6f, 0.55f)); break;
                case MobKind.Pig: Models.Box(v, hm, new(0.2f, 0.14f, 0.08f), new(0, hAt.Y - 0.05f, ez - 0.03f), col2); break;
                case MobKind.Chicken:
                    Models.Box(v, hm, new(0.08f, 0.06f, 0.1f), new(0, hAt.Y, ez - 0.04f), new(0.9f, 0.6f, 0.1f));
                    Models.Box(v, hm, new(0.04f, 0.08f, 0.12f), new(0, top + 0.03f, hAt.Z), col2); break;
                case MobKind.Goat:
                    for (int sd = -1; sd <= 1; sd += 2) Models.Box(v, hm, new(0.05f, 0.2f, 0.05f), new(sd * 0.08f, top + 0.08f, hAt.Z + 0.05f), col2);
                    Models.Box(v, hm, new(0.06f, 0.12f, 0.06f), new(0, hAt.Y - hSize.Y / 2 - 0.05f, ez + 0.05f), col2); break;
                case MobKind.Wolf or MobKind.Cat:
                    for (int sd = -1; sd <= 1; sd += 2) Models.Box(v, hm, new(0.08f, 0.1f, 0.05f), new(sd * hSize.X * 0.3f, top + 0.04f, hAt.Z + 0.05f), col);
                    if (m.Kind == MobKind.Wolf) Models.Box(v, hm, new(0.16f, 0.14f, 0.16f), new(0, hAt.Y - 0.06f, ez - 0.07f), col);
                    // The collar is placed with root at the head pivot, so it stays at the neck
                    // while the head turns.
                    if (m.Tamed) Models.Box(v, root, new(hSize.X + 0.04f, 0.06f, 0.1f), hPiv, new(0.8f, 0.1f, 0.1f));
                    break;
                case MobKind.Zombie when IsKing(m):
                    int k = v.Count;
                    Models.Box(v, hm, new(0.5f, 0.14f, 0.5f), new(0, top + 0.07f, hAt.Z), new(0.95f, 0.75f, 0.15f));
                    Models.Glow(v, k); break;
                case MobKind.Trader: Models.Box(v, hm, new(0.5f, 0.1f, 0.5f), new(0, top + 0.05f, hAt.Z), col2 * 0.6f); break;
            }
        }
        else Models.Box(v, root, new(0.14f, 0.14f, 0.14f), hPiv, Wound);
        // Limbs; a cut one leaves a stump.
        for (int i = 1; i < 5; i++)
        {
            var (at, size, piv) = Part(s, i);
            // A cut limb leaves a 0.1 cube at its pivot, where it joined the body.
            if ((cut & 1 << i) != 0) { Models.Box(v, root, new(0.1f, 0.1f, 0.1f), piv, Wound); continue; }
            // Snaky segments are shifted along X by their pose value and shaded alternately.
            if (s.Plan == Snaky) { Models.FurBox(v, root, size, at + new Vector3(a[2 * i + 1], 0, 0), (i & 1) == 0 ? col : col * 0.9f, col2, m.Seed + i, 1); continue; }
            var lm = Joint(piv, a[2 * i], a[2 * i + 1]) * root;
            // Upright arms take Col and legs darker cloth; Flyer wings take Col2, bird legs
            // orange, and other limbs a slightly darker body colour.
            var lc = upright ? (i < 3 ? col : cloth * 0.8f) : s.Plan == Flyer ? col2 : s.Plan == Bird && i > 2 ? new Vector3(0.9f, 0.6f, 0.1f) : col * 0.9f;
            Models.Box(v, lm, size, at, lc);
            // Each Eight part shows as two legs 0.16 apart in Z, so one cut bit removes both.
            if (s.Plan == Eight) Models.Box(v, lm, size, at + new Vector3(0, 0, 0.16f), lc);   // the other leg of the pair
        }
    }

    /// <summary>
    /// Slab test that narrows [t0, t1] by the range where the ray lies between each pair of planes.
    /// Because t0 starts at 0, hits behind the origin are ignored, and an origin inside the box
    /// gives t 0.
    /// </summary>
    static bool RayBox(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, out float t)
    {
        float t0 = 0, t1 = float.MaxValue;
        t = 0;
        for (int k = 0; k < 3; k++)
        {
            // A ray parallel to an axis misses unless its origin already lies between that axis's
            // planes.
            if (MathF.Abs(d[k]) < 1e-9f) { if (o[k] < mn[k] || o[k] > mx[k]) return false; continue; }
            float u = (mn[k] - o[k]) / d[k], w = (mx[k] - o[k]) / d[k];
            if (u > w) (u, w) = (w, u);
            t0 = MathF.Max(t0, u); t1 = MathF.Min(t1, w);
            if (t0 > t1) return false;
        }
        // t is measured in units of d, so it equals a distance only when d has unit length.
        t = t0;
        return true;
    }

    /// <summary>The nearest mob whose box the ray meets within reach (traders too: they open their shop).</summary>
    public Mob? Pick(Vector3 eye, Vector3 dir, float reach)
    {
        Mob? best = null; float bt = reach;
        foreach (var m in Mobs)
        {
            // The hit box is the mob's W by H size standing on Pos.
            float h = m.W / 2;
            // With <=, a later mob at the same distance replaces the earlier one.
            if (RayBox(eye, dir, m.Pos - new Vector3(h, 0, h), m.Pos + new Vector3(h, m.H, h), out float t) && t <= bt) { bt = t; best = m; }
        }
        return best;
    }

    /// <summary>The nearest body the ray meets (its trunk or an uncut part); <paramref name="at"/> is the point hit.</summary>
    public Corpse? PickCorpse(Vector3 eye, Vector3 dir, float reach, out Vector3 at)
    {
        Corpse? best = null; float bt = reach;
        foreach (var c in Corpses)
        {
            // A squared-distance cull with 4 blocks of slack beyond reach, and a skip when the
            // root cannot be inverted.
            if (Vector3.DistanceSquared(c.M.Pos, eye) > (reach + 4) * (reach + 4) || !Matrix4x4.Invert(CorpseRoot(c, c.M.Pos), out var inv)) continue;
            // An affine map keeps the ray parameter, so a t found in model space is the same t
            // along eye + dir in the world.
            var o = Vector3.Transform(eye, inv);
            var d = Vector3.TransformNormal(dir, inv);
            var s = Shapes[(int)c.M.Kind];
            // Index -1 stands for the trunk, a Body-sized box centred on the origin; then come the
            // head and the limbs.
            for (int i = -1; i < 5; i++)
            {
                if (i >= 0 && (c.Cut & 1 << i) != 0) continue;
                var (pa, ps, _) = i < 0 ? (Vector3.Zero, s.Body, Vector3.Zero) : Part(s, i);
                if (RayBox(o, d, pa - ps / 2, pa + ps / 2, out float t) && t < bt) { bt = t; best = c; }
            }
        }
        // The hit point comes from the nearest t; default is used when nothing was hit.
        at = best != null ? eye + dir * bt : default;
        return best;
    }
}
