/*
 * Draws each item icon in code on a 32x32 canvas, packs the icons into one OpenGL atlas texture,
 * and turns icons into 3D meshes extruded from their solid pixels. Each recipe combines three
 * primitives (stroke, polygon, disc) on a Canvas, painting in call order so later shapes cover
 * earlier ones. Finish then turns the canvas into RGBA bytes with a one-pixel outline. Build must
 * run first: it runs the fixed recipe table and then the items registered by look, stores the
 * bytes in Pixels and the cell index in Slot, and uploads the atlas. Has, UV, Average, Sheet and
 * Extrude all read those dictionaries, and Extrude caches untransformed geometry per id and size
 * settings before transforming a copy for each caller.
 */
using System.Numerics;
using LateCraft.Core;
using Silk.NET.OpenGL;
using Buffer = System.Buffer;

namespace LateCraft.Client;

/// <summary>
/// Every item in the game as a 32x32 icon, drawn into one 1024x1024 sRGB
/// atlas at startup: 32x32 pixel grid, hard-edged and unsmoothed, with a
/// one-pixel dark outline, the look of a chunky pixel-art item icon.
/// </summary>
public static class ItemSprites
{
    /// <summary>
    /// The atlas is Size / Grid = 32 cells on a side, room for 1024 icons. Build puts slot s at
    /// column s % 32 and row s / 32, and UV divides by N for the same split, so the two stay in
    /// step only while N equals Size / Grid.
    /// </summary>
    public const int N = 32, Grid = 32, Size = 1024; // N cells of Grid px, Size = N*Grid atlas
    /// <summary>
    /// RGBA bytes per item id, 32 * 32 * 4 of them, row-major with the top art row first. Build
    /// fills this table, and Average, Sheet and ExtrudeRaw index it directly, so the id must
    /// already be present.
    /// </summary>
    public static readonly Dictionary<ushort, byte[]> Pixels = [];
    /// <summary>
    /// Atlas cell index per item id, set by Build and read by Has and UV.
    /// </summary>
    static readonly Dictionary<ushort, int> Slot = [];
    /// <summary>
    /// GL texture name of the atlas. It stays 0 until Build generates it.
    /// </summary>
    public static uint Texture;

    /// <summary>Pixel (x, y) of the hand grip in the 32x32 art; extruded meshes
    /// are placed around it.</summary>
    public static readonly Vector2 Grip = new(7, 25);

    // Tool materials.
    static readonly Pal Wood = P(150, 104, 56, 190, 142, 82, 98, 64, 32),
        Stone = P(132, 132, 134, 172, 172, 174, 84, 84, 88),
        Iron = P(205, 207, 210, 246, 247, 250, 140, 142, 150),
        Gold = P(238, 200, 58, 255, 240, 130, 180, 132, 24),
        Diamond = P(74, 218, 212, 178, 255, 250, 26, 140, 146),
        // Handles, gun metal and leather.
        Stick = P(118, 82, 42, 152, 110, 60, 78, 52, 26),
        Gun = P(60, 62, 70, 110, 112, 122, 28, 28, 34),
        Leather = P(138, 90, 48, 170, 120, 70, 92, 58, 28);

    /// <summary>Item ids with a handwritten recipe; items registered by look
    /// are drawn by LookSprite.</summary>
    static readonly (ushort, Func<byte[]>)[] All =
    [
        (266, () => Sword(Wood)), (267, () => Sword(Stone)),
        (268, () => Sword(Iron)), (286, () => Sword(Gold)), (290, () => Sword(Diamond)),
        (257, () => Pickaxe(Wood)), (258, () => Pickaxe(Stone)),
        (259, () => Pickaxe(Iron)), (283, () => Pickaxe(Gold)), (287, () => Pickaxe(Diamond)),
        (260, () => Axe(Wood)), (261, () => Axe(Stone)),
        (262, () => Axe(Iron)), (284, () => Axe(Gold)), (288, () => Axe(Diamond)),
        (263, () => Shovel(Wood)), (264, () => Shovel(Stone)),
        (265, () => Shovel(Iron)), (285, () => Shovel(Gold)), (289, () => Shovel(Diamond)),
        (298, () => Hoe(Wood)), (299, () => Hoe(Stone)),
        (300, () => Hoe(Iron)), (301, () => Hoe(Gold)), (302, () => Hoe(Diamond)),
        (297, () => Hammer(Stone)), (293, () => Hammer(Iron)),
        (291, () => Knife(Iron)), (292, () => Machete(Iron)),
        (269, () => Spear(Stone)), (270, () => Spear(Iron)),
        (271, Pistol),
        (272, () => Lump(P(46, 46, 48, 80, 80, 84, 20, 20, 22), 8)),
        (277, () => Lump(P(226, 220, 70, 250, 245, 130, 170, 160, 30), 8)),
        (278, () => Lump(P(84, 84, 88, 120, 120, 126, 50, 50, 54), 7)),
        (273, () => Ingot(Iron)), (275, () => Ingot(Gold)),
        (274, () => Ingot(P(206, 116, 60, 240, 160, 100, 140, 70, 30))),
        (276, () => Gem(Diamond)), (280, Apple),
        (294, () => Meat(false)), (282, () => Meat(true)), (281, Bread),
        (256, StickSprite), (296, Feather), (295, LeatherSprite),
        (279, BulletSprite), (303, SeedsSprite), (304, WheatSprite), (305, CarrotSprite),
        (311, BoneSprite), (312, BoatSprite), (313, BuggySprite), (314, CoinSprite),
        (315, RadioSprite), (332, XpSprite),
        (345, () => LegSprite(false)), (346, () => LegSprite(true)),
        (347, () => BrainSprite(false)), (348, () => BrainSprite(true)),
        (349, () => LimbSprite(P(110, 154, 90, 140, 190, 120, 70, 100, 55), P(62, 90, 122, 90, 120, 160, 40, 60, 90))),
        (350, () => LimbSprite(P(52, 52, 63, 80, 80, 94, 30, 30, 38), P(20, 18, 18, 40, 38, 38, 10, 10, 10))),
        (351, ZombieHeadSprite), (352, () => LegSprite(true, true)),
        (338, () => BowSprite(Wood, 0.8f)),
        (339, () => BowSprite(P(122, 80, 42, 160, 110, 60, 80, 50, 24), 1)),
        (340, () => BowSprite(P(90, 58, 32, 237, 232, 216, 50, 30, 16), 1)),
        (341, () => ArrowSprite(Wood)), (342, () => ArrowSprite(Stone)),
        (344, () => ArrowSprite(P(237, 232, 216, 255, 252, 240, 180, 172, 150))),
        (343, () => ArrowSprite(Iron)),
        (335, () => PotatoSprite(false)), (336, () => PotatoSprite(true)),
        (337, StringSprite),
        (333, () => SeedSprite(P(120, 170, 60, 170, 210, 100, 70, 110, 30))),
        (334, () => SeedSprite(P(200, 110, 170, 240, 160, 210, 140, 60, 110))),
        (316, () => ArmorSprite(0, Leather)), (317, () => ArmorSprite(1, Leather)),
        (318, () => ArmorSprite(2, Leather)), (319, () => ArmorSprite(3, Leather)),
        (320, () => ArmorSprite(0, Iron)), (321, () => ArmorSprite(1, Iron)),
        (322, () => ArmorSprite(2, Iron)), (323, () => ArmorSprite(3, Iron)),
        (324, () => ArmorSprite(0, Gold)), (325, () => ArmorSprite(1, Gold)),
        (326, () => ArmorSprite(2, Gold)), (327, () => ArmorSprite(3, Gold)),
        (328, () => ArmorSprite(0, Diamond)), (329, () => ArmorSprite(1, Diamond)),
        (330, () => ArmorSprite(2, Diamond)), (331, () => ArmorSprite(3, Diamond)),
        (306, BandageSprite), (307, AntidoteSprite), (308, SawSprite),
        (309, () => ProsthesisSprite(true)), (310, () => ProsthesisSprite(false)),
    ];

    /// <summary>
    /// Packs nine channel values in the order base, light, dark. The channels stay floats on a
    /// 0..255 scale, so the noise scaling in the primitives can push past 255 before Finish clamps.
    /// </summary>
    static Pal P(int r,int g,int b, int lr,int lg,int lb, int dr,int dg,int db) =>
        new(new Vector3(r, g, b), new Vector3(lr, lg, lb), new Vector3(dr, dg, db));

    /// <summary>
    /// Three tones per material: Base for the middle shading band, Light for the side facing
    /// up-left, Dark for the shadow side. Each primitive also stores Dark * .42 as the outline
    /// colour of the pixels it paints.
    /// </summary>
    record struct Pal(Vector3 Base, Vector3 Light, Vector3 Dark);

    // === shape toolkit ===
    // Hand-placed shapes, drawn by every builder below. Each shape is a list
    // of points inside the 32x32 grid, filled in order, so a later shape
    // (outline, detail) lands on top of an earlier one.

    sealed class Canvas
    {
        /// <summary>
        /// Indexed y * N + x. Entries no shape touches stay (0, 0, 0, 0), which Finish writes out
        /// as a fully transparent pixel.
        /// </summary>
        public readonly Vector4[] C = new Vector4[N * N]; // alpha 255 once drawn
        /// <summary>
        /// Decides where Finish draws outlines. It can disagree with the alpha in C: LookSprite's
        /// Burst clears both, while Wedge recolours C and leaves this flag set.
        /// </summary>
        public readonly bool[] Filled = new bool[N * N];
        /// <summary>
        /// Outline colour from the last shape that painted this pixel. An empty neighbour copies it
        /// in Finish.
        /// </summary>
        public readonly Vector3[] Outline = new Vector3[N * N];
        /// <summary>
        /// Each call overwrites whatever an earlier shape left, which gives the recipes their
        /// painter's order.
        /// </summary>
        public void Set(int x, int y, Vector3 rgb, Vector3 outline)
        {
            // The primitives only pass in-grid coordinates. This check matters for direct callers
            // such as LookSprite's Crescent.
            if (x is < 0 or >= N || y is < 0 or >= N) return;
            C[y * N + x] = new Vector4(rgb, 255);
            Filled[y * N + x] = true;
            Outline[y * N + x] = outline;
        }
    }

    /// <summary>Distance from p to segment a-b; t (0 at a .. 1 at b) and the
    /// signed side are filled for shading.</summary>
    static float SegDist(Vector2 p, Vector2 a, Vector2 b, out float t, out float side)
    {
        Vector2 d = b - a;
        // t is the projection of p onto a-b as a fraction of its length, clamped so that points
        // past either end measure to the nearer endpoint and strokes get round caps. Example: a =
        // (0, 0), b = (10, 0), p = (12, 3) gives t = 1.2, clamped to 1, so near = (10, 0) and the
        // distance is √13 ≈ 3.6.
        t = float.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0, 1);
        // n is the unit normal (-d.Y, d.X). For the example above n = (0, 1), so p lies 3 units on
        // the positive side.
        Vector2 near = a + d * t, off = p - near, n = Vector2.Normalize(new Vector2(-d.Y, d.X));
        // side is signed, and its size is the perpendicular part of the offset, at most the
        // returned distance.
        side = Vector2.Dot(off, n);
        return off.Length();
    }

    /// <summary>Inked stroke a-b, radius r (tipR at b for taper), lit from up-left.</summary>
    static void Stroke(Canvas c, Vector2 a, Vector2 b, float r, Pal p, float tipR = -1, int seed = 0)
    {
        // A negative tipR, the default, gives a constant radius.
        if (tipR < 0) tipR = r;
        // Every stroke scans all 1024 pixels and samples at their centres (+.5), whatever its
        // size.
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float d = SegDist(new Vector2(x + .5f, y + .5f), a, b, out float t, out float side);
                // The radius changes linearly along the segment. The sword blade runs from 2.6 at
                // a to .9 at b, so at t = .5 a pixel is inside if it is within 1.75.
                float rr = r + (tipR - r) * t;
                if (d > rr) continue;
                // Only the direction of the segment is used. It feeds the lighting normal.
                Vector2 along = Vector2.Normalize(b - a);
                // light from up-left: normal toward -x,-y
                float lit = Vector2.Dot(new Vector2(-along.Y, along.X),
                                        Vector2.Normalize(new Vector2(-1, -1))) * side / MathF.Max(.6f, rr);
                // lit compares the signed side offset with the radius on the normal that faces
                // up-left: above .35 takes Light, below -.35 takes Dark. For a stroke from (0, 10)
                // to (10, 0) the normal dotted with up-left is -1, so a pixel a full radius
                // up-left of the centre line gets lit ≈ 1 (Light) and a pixel on the line gets 0
                // (Base).
                Vector3 col = lit > .35f ? p.Light : lit < -.35f ? p.Dark : p.Base;
                // Scales the tone per pixel by a hash of seed and position, so strokes with
                // different seeds show different speckle. Light tones near 255 can end above 255
                // here.
                col *= .94f + .12f * (float)Noise.Hash(seed, x, y, 0, 11);
                // Every stroke pixel stores the material's darkened Dark as its outline colour.
                c.Set(x, y, col, p.Dark * .42f);
            }
    }

    /// <summary>Filled polygon (points in order), lit by height within the shape.</summary>
    static void Poly(Canvas c, Vector2[] pts, Pal p, int seed = 0)
    {
        // Shading works from the vertical extent of the vertices, not of the filled pixels.
        float minY = pts.Min(q => q.Y), maxY = pts.Max(q => q.Y);
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                Vector2 q = new(x + .5f, y + .5f);
                bool inside = false;
                // Even-odd crossing test with a ray from the pixel centre toward +x. Each edge
                // that straddles q.Y and crosses to the right of q flips inside, which handles
                // concave outlines such as the helmet and leggings. A horizontal edge never
                // straddles, so the && short-circuits before its zero division.
                for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                    if (pts[i].Y > q.Y != pts[j].Y > q.Y &&
                        q.X < (pts[j].X - pts[i].X) * (q.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                        inside = !inside;
                if (!inside) continue;
                // h runs from 0 at the top vertex to 1 at the bottom, and Max(1, …) keeps flat
                // shapes finite. For the ingot, minY = 12 and maxY = 22: pixel row 14 (centre
                // 14.5) gives h = .25, Light; row 20 (centre 20.5) gives .85, Dark.
                float h = (q.Y - minY) / MathF.Max(1, maxY - minY);
                Vector3 col = h < .3f ? p.Light : h > .75f ? p.Dark : p.Base;
                col *= .94f + .12f * (float)Noise.Hash(seed, x, y, 1, 13);
                c.Set(x, y, col, p.Dark * .42f);
            }
    }

    /// <summary>
    /// Shading projects the offset on the up-left diagonal and divides by r. Thresholds of .35 and
    /// -.3 make the shadow band slightly wider than the highlight, and there is no seed, so discs
    /// carry no speckle.
    /// </summary>
    static void Disc(Canvas c, Vector2 at, float r, Pal p)
    {
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                Vector2 v = new Vector2(x + .5f, y + .5f) - at;
                // The test is against pixel centres, so a disc of radius 2 covers about 12 pixels,
                // not a square.
                if (v.Length() > r) continue;
                float lit = Vector2.Dot(v, new Vector2(-.7f, -.7f)) / r;
                c.Set(x, y, lit > .35f ? p.Light : lit < -.3f ? p.Dark : p.Base, p.Dark * .42f);
            }
    }

    /// <summary>Tone the outline, alpha-test the glyph into RGBA bytes.</summary>
    static byte[] Finish(Canvas c)
    {
        // Four bytes per pixel in R, G, B, A order, the layout Build, Sheet and ExtrudeRaw expect.
        byte[] px = new byte[N * N * 4];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                int i = y * N + x;
                Vector4 o = c.C[i];
                // Only empty pixels take an outline, from the first filled neighbour found in the
                // order right, left, below, above. Diagonals are not checked, so corners of a
                // shape get no outline pixel.
                if (!c.Filled[i])
                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int nx = x + dx, ny = y + dy;
                        // The uint casts turn -1 into a huge value, so one comparison rejects both
                        // edges.
                        if ((uint)nx < N && (uint)ny < N && c.Filled[ny * N + nx])
                        { o = new Vector4(c.Outline[ny * N + nx], 255); break; }
                    }
                // Clamping undoes the noise overshoot, for example 255 * 1.06. Alpha is always 0
                // or 255 here, so it is cast directly.
                px[i * 4] = (byte)Math.Clamp(o.X, 0, 255);
                px[i * 4 + 1] = (byte)Math.Clamp(o.Y, 0, 255);
                px[i * 4 + 2] = (byte)Math.Clamp(o.Z, 0, 255);
                px[i * 4 + 3] = (byte)o.W;
            }
        return px;
    }

    /// <summary>
    /// Short helper that keeps the recipe coordinate lists readable. Coordinates are art pixels
    /// with y pointing down.
    /// </summary>
    static Vector2 V(float x, float y) => new(x, y);

    // === recipes ===

    static byte[] Sword(Pal m)
    {
        Canvas c = new();
        // Tool handles start near Grip (7, 25), the pixel ExtrudeRaw moves to the mesh origin.
        Stroke(c, V(6, 26), V(11, 21), 1.7f, Stick, seed: 1);
        // Drawn after the handle, so the pommel covers its end.
        Disc(c, V(5, 27), 2.1f, m); // pommel
        Stroke(c, V(8, 17), V(15, 24), 1.6f, m, seed: 2); // guard
        // The blade tapers from radius 2.6 at the guard to .9 at the point.
        Stroke(c, V(12, 20), V(28, 4), 2.6f, m, 0.9f, seed: 3); // blade
        // With Base and Dark both set to Light, every shading band picks the light tone, so the
        // shine is one flat colour. It is drawn last to lie on the blade.
        Stroke(c, V(13, 19), V(26, 6), .55f, m with { Base = m.Light, Dark = m.Light }, .3f, seed: 4); // shine
        return Finish(c);
    }

    static byte[] Pickaxe(Pal m)
    {
        Canvas c = new();
        // The handle comes first, so the head painted next covers its top.
        Stroke(c, V(5, 27), V(19, 13), 1.5f, Stick, seed: 1);
        // head: a curve bent through the knee, thickest in the middle
        Vector2 pL = V(9, 7), pR = V(26, 24), knee = V(24, 4);
        // The head is a quadratic Bézier from pL to pR with knee as control point, cut into 14
        // straight strokes that join end to end.
        Vector2 prev = pL;
        for (int i = 1; i <= 14; i++)
        {
            float t = i / 14f;
            // At t = .5, q = .25 * pL + .5 * knee + .25 * pR = (20.75, 9.75). The curve is pulled
            // toward knee but does not reach it.
            Vector2 q = (1 - t) * (1 - t) * pL + 2 * (1 - t) * t * knee + t * t * pR;
            // build is 0 at both ends and 1 at t = .5, so the radius grows from 1.1 at the tips to
            // 2.8 in the middle.
            float build = 1 - MathF.Abs(t - .5f) * 2;
            // Each piece starts at the previous end point, and the seed differs per piece so the
            // speckle does not repeat along the head.
            Stroke(c, prev, q, 1.1f + 1.7f * build, m, seed: 2 + i);
            prev = q;
        }
        return Finish(c);
    }

    static byte[] Axe(Pal m)
    {
        Canvas c = new();
        Stroke(c, V(5, 27), V(21, 11), 1.5f, Stick, seed: 1);
        // Seven-point outline of the blade, shaded by height.
        Poly(c, [V(13, 7), V(18, 2), V(23, 6), V(24, 10), V(21, 14), V(17, 13), V(14, 11)], m, seed: 2); // blade
        // Drawn after the polygon so the cutting edge covers its lower-right rim.
        Stroke(c, V(18, 9), V(24, 14), 1.6f, m, seed: 3); // edge drawn over
        return Finish(c);
    }

    static byte[] Shovel(Pal m)
    {
        Canvas c = new();
        Stroke(c, V(5, 27), V(20, 12), 1.5f, Stick, seed: 1);
        // Tapers outward from radius 3.2 to 4.2, and the disc that follows rounds off the spade
        // end.
        Stroke(c, V(19, 13), V(23.5f, 8.5f), 3.2f, m, 4.2f, seed: 2);
        Disc(c, V(24.5f, 7.5f), 4.2f, m);
        return Finish(c);
    }

    static byte[] Hoe(Pal m)
    {
        Canvas c = new();
        Stroke(c, V(5, 27), V(22, 10), 1.5f, Stick, seed: 1);
        // The blade crosses the handle top. The short stroke after it hangs down from its left
        // end.
        Stroke(c, V(14, 6), V(23, 9), 1.8f, m, seed: 2);
        Stroke(c, V(14, 6), V(13, 11), 1.6f, m, 1, seed: 3); // hanging flat
        return Finish(c);
    }

    static byte[] Hammer(Pal m)
    {
        Canvas c = new();
        Stroke(c, V(5, 27), V(18, 14), 1.6f, Stick, seed: 1);
        // One thick stroke across the haft end. With the default tipR, both ends have radius 3.4.
        Stroke(c, V(14, 8), V(25, 19), 3.4f, m, seed: 2); // head across the haft top
        return Finish(c);
    }

    static byte[] Knife(Pal m)
    {
        Canvas c = new();
        // Leather grip, then a stone guard that overlaps the grip end.
        Stroke(c, V(6, 26), V(12, 20), 2, Leather, seed: 1);
        Stroke(c, V(10, 18), V(14, 22), 1.3f, Stone, seed: 2); // guard
        Stroke(c, V(13, 19), V(24, 8), 2.2f, m, .6f, seed: 3);
        return Finish(c);
    }

    static byte[] Machete(Pal m)
    {
        Canvas c = new();
        Stroke(c, V(5, 27), V(10, 22), 2, Leather, seed: 1);
        // A wide blade (3 to 2.2). The tip stroke overlaps its far end at a shallower angle.
        Stroke(c, V(10, 21), V(26, 6), 3, m, 2.2f, seed: 2);
        Stroke(c, V(23, 6), V(28, 5), 2, m, .8f, seed: 3); // hooked tip
        return Finish(c);
    }

    static byte[] Spear(Pal m)
    {
        Canvas c = new();
        // The shaft starts at (2, 30), below and left of Grip, so the spear reaches further back
        // than other tools.
        Stroke(c, V(2, 30), V(22, 10), 1.2f, Stick, seed: 1);
        Stroke(c, V(20, 12), V(29, 3), 3, m, .6f, seed: 2);
        return Finish(c);
    }

    static byte[] Pistol()
    {
        Canvas c = new();
        // Rectangles shaded by height get a light band at the top and a dark band at the bottom.
        Poly(c, [V(4, 9), V(28, 9), V(28, 15), V(4, 15)], Gun, seed: 1); // barrel + slide
        Poly(c, [V(6, 15), V(13, 15), V(12, 27), V(5, 27)], Leather, seed: 2); // grip
        // Two thin strokes meeting at (17, 20) form the trigger hook.
        Stroke(c, V(14, 16), V(17, 20), 1, Gun, seed: 3); // trigger
        Stroke(c, V(17, 20), V(13, 20), 1, Gun, seed: 4);
        Stroke(c, V(26, 8), V(27, 8), .8f, Gun, seed: 5); // sight
        return Finish(c);
    }

    static byte[] Lump(Pal m, float r = 8)
    {
        Canvas c = new();
        // The smaller lobe, drawn second, overlaps the main disc up and to the left.
        Disc(c, V(16, 17), r, m);
        Disc(c, V(12, 13), r * .6f, m); // second lobe
        return Finish(c);
    }

    static byte[] Ingot(Pal m)
    {
        Canvas c = new();
        // Trapezoid, narrower at the top edge.
        Poly(c, [V(9, 12), V(23, 12), V(27, 22), V(5, 22)], m, seed: 1);
        return Finish(c);
    }

    static byte[] Gem(Pal m)
    {
        Canvas c = new();
        // Diamond outline, then an inner facet painted in the light tone only. The facet lies
        // wholly inside the outline, so its own outline colour never shows.
        Poly(c, [V(16, 5), V(26, 14), V(16, 27), V(6, 14)], m, seed: 1);
        Poly(c, [V(16, 7), V(21, 13), V(16, 15), V(11, 13)], m with { Base = m.Light, Dark = m.Light }, 2);
        return Finish(c);
    }

    static byte[] Apple()
    {
        Canvas c = new();
        Pal red = P(206, 40, 40, 240, 90, 80, 140, 20, 24);
        // Three overlapping discs make the body: two upper lobes and a larger lower one.
        Disc(c, V(12.5f, 18), 7, red);
        Disc(c, V(19.5f, 18), 7, red);
        Disc(c, V(16, 21), 7.5f, red);
        Stroke(c, V(16, 11), V(17, 5), 1.1f, Stick, seed: 3); // stem
        Poly(c, [V(18, 7), V(24, 4), V(23, 8)], P(60, 150, 50, 110, 200, 80, 30, 100, 30), seed: 4); // leaf
        return Finish(c);
    }

    static byte[] Meat(bool cooked)
    {
        Canvas c = new();
        // Cooked switches to a browner palette, and the shape stays the same.
        Pal m = cooked ? P(140, 76, 38, 180, 110, 60, 92, 46, 20) : P(210, 104, 106, 240, 150, 150, 150, 60, 64);
        Disc(c, V(13, 15), 8, m);
        Disc(c, V(18, 18), 6.5f, m);
        Pal bone = P(230, 228, 218, 250, 250, 244, 180, 176, 166);
        // The bone is drawn last so it lies over the meat discs.
        Stroke(c, V(20, 21), V(27, 28), 1.6f, bone, seed: 2);
        Disc(c, V(27.5f, 28.5f), 2, bone);
        return Finish(c);
    }

    static byte[] Bread()
    {
        Canvas c = new();
        Pal crust = P(196, 140, 66, 232, 180, 100, 140, 92, 36);
        // One radius-6 stroke makes the loaf. The two thin slashes after it use only the Dark
        // tone.
        Stroke(c, V(7, 20), V(25, 12), 6, crust, seed: 1);
        Stroke(c, V(11, 15), V(14, 18), .6f, crust with { Base = crust.Dark, Light = crust.Dark }, seed: 2);
        Stroke(c, V(16, 13), V(19, 16), .6f, crust with { Base = crust.Dark, Light = crust.Dark }, seed: 3);
        return Finish(c);
    }

    static byte[] StickSprite()
    {
        Canvas c = new();
        // A plain diagonal at the handle radius the tools use.
        Stroke(c, V(6, 26), V(26, 6), 1.5f, Stick, seed: 1);
        return Finish(c);
    }

    static byte[] Feather()
    {
        Canvas c = new();
        Pal white = P(236, 236, 236, 255, 255, 255, 180, 180, 186);
        // A vane tapering from 4 to 1.5. The quill, drawn after it, starts past its lower end.
        Stroke(c, V(8, 26), V(24, 6), 4, white, 1.5f, seed: 1);
        Stroke(c, V(6, 28), V(24, 6), .6f, P(150, 150, 150, 150, 150, 150, 120, 120, 120), seed: 2); // quill
        return Finish(c);
    }

    static byte[] LeatherSprite()
    {
        Canvas c = new();
        // Irregular pentagon, shaded by height.
        Poly(c, [V(7, 9), V(25, 8), V(27, 22), V(18, 26), V(6, 22)], Leather, seed: 1);
        return Finish(c);
    }

    static byte[] BulletSprite()
    {
        Canvas c = new();
        // The brass case is drawn first. The tip stroke overlaps its upper end and tapers to 1.2.
        Stroke(c, V(10, 22), V(20, 12), 3, P(200, 150, 60, 240, 200, 110, 140, 100, 30), seed: 1); // brass case
        Stroke(c, V(19, 13), V(23, 9), 3, P(170, 100, 60, 200, 140, 90, 110, 60, 30), 1.2f, seed: 2); // lead tip up
        return Finish(c);
    }

    static byte[] SeedsSprite()
    {
        Canvas c = new();
        Pal green = P(150, 170, 70, 190, 210, 110, 100, 120, 40);
        (int, int)[] grains = [(10, 12), (16, 9), (21, 13), (13, 18), (19, 19), (15, 24), (24, 21), (8, 21)];
        // Eight short strokes, each seeded by x * y, so the grains differ in speckle.
        foreach (var (x, y) in grains)
            Stroke(c, V(x, y), V(x + 1.5f, y + 1.5f), 1.3f, green, seed: x * y);
        return Finish(c);
    }

    static byte[] WheatSprite()
    {
        Canvas c = new();
        Pal ear = P(214, 178, 74, 240, 214, 120, 160, 120, 40);
        // Stem and leaf first, then two ears over them, and the tie last so it crosses the stalks.
        Stroke(c, V(6, 27), V(18, 12), 1, P(170, 150, 70, 200, 180, 100, 120, 100, 40), seed: 1); // stem
        Stroke(c, V(9, 28), V(23, 15), 1, P(170, 150, 70, 200, 180, 100, 120, 100, 40), seed: 2); // leaf
        Stroke(c, V(16, 14), V(24, 5), 2.6f, ear, 1.2f, seed: 3); // ear
        Stroke(c, V(21, 17), V(28, 9), 2.4f, ear, 1.1f, seed: 4);
        Stroke(c, V(11, 21), V(17, 20), 1, P(120, 90, 40, 150, 120, 60, 80, 60, 20), seed: 5); // tie
        return Finish(c);
    }

    static byte[] CarrotSprite()
    {
        Canvas c = new();
        Pal root = P(232, 130, 40, 252, 170, 80, 180, 90, 20);
        // The root is drawn first, and the three fronds start inside its wide upper end.
        Stroke(c, V(19, 12), V(7, 27), 3.6f, root, .8f, seed: 1); // root, tapering to the lower left
        Pal frond = P(70, 150, 50, 110, 200, 80, 40, 100, 30);
        Stroke(c, V(20, 11), V(26, 4), 1.2f, frond, seed: 2);
        Stroke(c, V(21, 12), V(28, 9), 1.2f, frond, seed: 3);
        Stroke(c, V(19, 10), V(20, 3), 1.1f, frond, seed: 4);
        return Finish(c);
    }

    static byte[] BoatSprite()
    {
        Canvas c = new();
        // The hull polygon is wider at the top. The gunwale and two crossed oars are drawn over
        // it.
        Poly(c, [V(3, 16), V(29, 16), V(25, 23), V(7, 23)], Wood, seed: 1);
        Stroke(c, V(4, 15), V(28, 15), 1.2f, P(110, 76, 40, 140, 100, 56, 70, 46, 22), seed: 2); // gunwale
        Stroke(c, V(8, 9), V(20, 21), .9f, Stick, seed: 3); // oars
        Stroke(c, V(24, 9), V(12, 21), .9f, Stick, seed: 4);
        return Finish(c);
    }

    static byte[] BuggySprite()
    {
        Canvas c = new();
        Pal frame = P(200, 40, 36, 240, 90, 80, 130, 20, 18);
        // The body is drawn first, then the roll bar, the tyres and finally the hubs on the tyres.
        Poly(c, [V(3, 14), V(20, 14), V(23, 10), V(29, 11), V(29, 20), V(3, 20)], frame, seed: 1);
        Stroke(c, V(12, 14), V(14, 6), .9f, Iron, seed: 2); // roll bar
        Stroke(c, V(14, 6), V(20, 6), .9f, Iron, seed: 3);
        Pal tyre = P(30, 30, 34, 70, 70, 76, 10, 10, 12);
        Disc(c, V(8, 21), 4.2f, tyre);
        Disc(c, V(24, 21), 4.2f, tyre);
        Disc(c, V(8, 21), 1.6f, Iron);
        Disc(c, V(24, 21), 1.6f, Iron);
        return Finish(c);
    }

    static byte[] RadioSprite()
    {
        Canvas c = new();
        Poly(c, [V(9, 9), V(23, 9), V(23, 29), V(9, 29)], Gun, seed: 1); // body
        Stroke(c, V(20, 9), V(20, 2), 1, Gun, seed: 2); // aerial
        // Four dark lines at y = 13, 15, 17 and 19 make the grille.
        for (int i = 0; i < 4; i++)
            Stroke(c, V(12, 13 + i * 2), V(20, 13 + i * 2), .5f, P(20, 20, 24, 20, 20, 24, 10, 10, 12), seed: 3 + i); // grille
        // Speaker disc under the grille.
        Disc(c, V(16, 24), 2.4f, P(200, 60, 50, 240, 110, 100, 140, 30, 20)); // speaker
        return Finish(c);
    }

    /// <summary>Armour silhouettes: 0 helmet, 1 chestplate, 2 leggings, 3 boots.</summary>
    static byte[] ArmorSprite(int part, Pal m)
    {
        Canvas c = new();
        // Any part other than 0, 1 or 2 falls to the default case and draws boots.
        switch (part)
        {
            case 0: // helmet with side guards
                // Ten-point outline. The inner notch from (21, 17) to (11, 17) leaves the face
                // opening between the side guards.
                Poly(c, [V(7, 9), V(25, 9), V(27, 16), V(27, 24), V(22, 24), V(21, 17), V(11, 17),
                         V(10, 24), V(5, 24), V(5, 16)], m, seed: 1);
                break;
            case 1: // chestplate: a square shoulder yoke over the body
                // The vertex at (16, 10) dips the neckline between the two shoulders.
                Poly(c, [V(4, 6), V(12, 6), V(16, 10), V(20, 6), V(28, 6), V(28, 14), V(24, 14),
                         V(24, 27), V(8, 27), V(8, 14), V(4, 14)], m, seed: 2);
                break;
            case 2: // leggings: a waist band over two legs
                // The vertex at (16, 13) cuts the gap between the legs up to just below the waist
                // band.
                Poly(c, [V(8, 5), V(24, 5), V(25, 28), V(18, 28), V(16, 13), V(14, 28), V(7, 28)], m, seed: 3);
                break;
            default: // boots: each one a shaft atop a toe block
                // Two separate polygons, one per boot, each with the toe block sticking out to the
                // right.
                Poly(c, [V(5, 12), V(12, 12), V(12, 21), V(15, 21), V(15, 26), V(4, 26)], m, seed: 4);
                Poly(c, [V(18, 12), V(25, 12), V(25, 21), V(28, 21), V(28, 26), V(17, 26)], m, seed: 5);
                break;
        }
        return Finish(c);
    }

    /// <summary>Experience: a glowing flask.</summary>
    static byte[] XpSprite()
    {
        Canvas c = new();
        Pal glow = P(180, 230, 200, 230, 255, 240, 110, 160, 130);
        Pal green = P(110, 240, 90, 190, 255, 150, 40, 160, 40);
        // The flask disc first, then a smaller, lower contents disc, so a rim of glass shows at
        // the top.
        Disc(c, V(16, 20), 7.5f, glow); // flask
        Disc(c, V(16, 21), 6, green); // contents
        Stroke(c, V(16, 13), V(16, 7), 2.2f, glow, seed: 1); // neck
        Stroke(c, V(16, 7), V(16, 5), 2.6f, Wood, seed: 2); // cork
        // The glint is drawn last so it sits over the contents.
        Disc(c, V(13, 18), 1.3f, P(255, 255, 255, 255, 255, 255, 230, 255, 230)); // glint
        return Finish(c);
    }

    static byte[] SeedSprite(Pal p)
    {
        Canvas c = new();
        (int, int)[] grains = [(11, 11), (17, 9), (21, 14), (13, 18), (19, 20), (15, 24), (24, 22), (8, 20)];
        // Eight discs of radius 1.8 at fixed spots. Only the palette changes between seed kinds.
        foreach (var (x, y) in grains)
            Disc(c, V(x, y), 1.8f, p);
        return Finish(c);
    }

    /// <summary>size 1 is a full-length bow; smaller sizes pull both tips in.</summary>
    static byte[] BowSprite(Pal wood, float size)
    {
        Canvas c = new();
        // limbs: a curve from top to bottom, bent toward the lower-left
        Vector2 top = V(8, 4 + (1 - size) * 6), bottom = V(28, 24 - (1 - size) * 6);
        // mid is the Bézier control point pulling the limbs toward the lower left. With size .8
        // the tips move in by 1.2 px each: top (8, 5.2), bottom (28, 22.8).
        Vector2 mid = V(6, 26);
        Vector2 prev = top;
        for (int i = 1; i <= 14; i++)
        {
            float t = i / 14f;
            Vector2 q = (1 - t) * (1 - t) * top + 2 * (1 - t) * t * mid + t * t * bottom;
            // The limb radius grows from 1.3 at the tips to 1.9 in the middle.
            Stroke(c, prev, q, 1.3f + .6f * (1 - MathF.Abs(t - .5f) * 2), wood, seed: i);
            prev = q;
        }
        // The string is the straight chord between the tips, drawn after the limbs so it crosses
        // over them.
        Stroke(c, top, bottom, .45f, P(235, 235, 225, 250, 250, 245, 190, 190, 180), seed: 20); // string
        // The grip wrap is drawn last and covers the string where the two cross.
        Stroke(c, V(15, 15), V(18, 18), 1.4f, Leather, seed: 21); // grip wrap
        return Finish(c);
    }

    static byte[] ArrowSprite(Pal tip)
    {
        Canvas c = new();
        // Shaft first, then the head polygon at its upper end and the two fletching strokes at its
        // lower end.
        Stroke(c, V(7, 25), V(23, 9), .8f, Stick, seed: 1); // shaft
        Poly(c, [V(22, 6), V(28, 4), V(26, 10)], tip, seed: 2); // head, toward up-right
        Pal white = P(236, 236, 236, 255, 255, 255, 170, 170, 176);
        Stroke(c, V(5, 24), V(9, 22), 1.6f, white, seed: 3); // fletching
        Stroke(c, V(8, 28), V(10, 24), 1.6f, white, seed: 4);
        return Finish(c);
    }

    static byte[] PotatoSprite(bool baked)
    {
        Canvas c = new();
        // Baked picks a lighter, warmer skin. The shape is the same two discs either way.
        Pal skin = baked ? P(205, 150, 70, 240, 200, 120, 140, 90, 30) : P(190, 150, 90, 225, 190, 130, 130, 95, 50);
        Disc(c, V(14, 17), 8, skin);
        Disc(c, V(19, 15), 6.5f, skin);
        // Baked potatoes get a pale split line. Raw ones get three small dark eye dots instead.
        if (baked)
            Stroke(c, V(12, 13), V(20, 18), .8f, P(250, 235, 170, 255, 250, 200, 220, 200, 140), seed: 2);
        else
            foreach (var (x, y) in (ReadOnlySpan<(int, int)>)[(11, 15), (18, 19), (20, 12)])
                Disc(c, V(x, y), .8f, P(110, 80, 40, 110, 80, 40, 90, 60, 30)); // eyes
        return Finish(c);
    }

    static byte[] StringSprite()
    {
        Canvas c = new();
        Pal m = P(235, 235, 225, 250, 250, 245, 190, 190, 180);
        // Twenty chained segments with a sine wobble.
        Vector2 prev = V(6, 24);
        for (int i = 1; i <= 20; i++) // a wavy thread
        {
            float t = i / 20f;
            // At t = .5 the point is (16, 16 + sin(6) * 3) ≈ (16, 15.2). The sine adds up to 3 px
            // either way of the straight diagonal.
            Vector2 q = V(6 + t * 20, 24 - t * 16 + MathF.Sin(t * 12) * 3);
            Stroke(c, prev, q, .6f, m, seed: i);
            prev = q;
        }
        return Finish(c);
    }

    static byte[] LegSprite(bool cooked, bool zombie = false)
    {
        Canvas c = new();
        // zombie is tested first, so it overrides cooked.
        Pal meat = zombie ? P(90, 80, 50, 120, 110, 70, 60, 50, 30)
            : cooked ? P(150, 82, 40, 190, 120, 70, 100, 50, 20)
            : P(210, 100, 104, 240, 150, 150, 150, 60, 64);
        // The meat tapers from 6.5 to 3.5 toward the bone end.
        Stroke(c, V(10, 10), V(20, 20), 6.5f, meat, 3.5f, seed: 1);
        Pal bone = P(230, 228, 218, 250, 250, 244, 180, 176, 166);
        // The bone stroke starts where the meat ends. The two end discs make the knuckle.
        Stroke(c, V(20, 20), V(26, 26), 1.5f, bone, seed: 2);
        Disc(c, V(27, 26), 1.8f, bone);
        Disc(c, V(26, 28), 1.8f, bone); // knuckle
        return Finish(c);
    }

    static byte[] BrainSprite(bool cooked)
    {
        Canvas c = new();
        // Cooked switches to a browner palette.
        Pal m = cooked ? P(176, 110, 80, 210, 150, 110, 120, 70, 45) : P(226, 160, 168, 250, 200, 205, 170, 100, 110);
        Disc(c, V(13, 17), 7, m);
        Disc(c, V(20, 16), 7, m);
        Disc(c, V(16, 13), 6, m);
        // Four fold strokes spaced 4 px apart. i % 2 alternates their start and end heights so
        // neighbouring folds slant differently.
        for (int i = 0; i < 4; i++)
            Stroke(c, V(9 + i * 4, 12 + (i % 2) * 3), V(11 + i * 4, 19 - (i % 2) * 2), .5f,
                m with { Base = m.Dark, Light = m.Dark }, seed: 3 + i); // folds
        return Finish(c);
    }

    static byte[] LimbSprite(Pal skin, Pal cloth)
    {
        Canvas c = new();
        // Sleeve stroke first, then the bare skin stroke from its end, and the blood disc over the
        // sleeve's lower end.
        Stroke(c, V(8, 24), V(18, 14), 3.2f, cloth, seed: 1);
        Stroke(c, V(18, 14), V(25, 7), 2.8f, skin, seed: 2);
        Disc(c, V(7, 25), 3.2f, P(170, 20, 20, 210, 50, 50, 110, 10, 10)); // blood cap
        return Finish(c);
    }

    static byte[] ZombieHeadSprite()
    {
        Canvas c = new();
        Pal skin = P(110, 154, 90, 140, 190, 120, 70, 100, 55);
        // The face square is drawn first, then the hair band over its top edge.
        Poly(c, [V(7, 8), V(25, 8), V(25, 26), V(7, 26)], skin, seed: 1);
        Poly(c, [V(7, 6), V(25, 6), V(25, 11), V(7, 11)], P(38, 51, 31, 60, 70, 50, 20, 30, 15), seed: 2); // hair
        // Two 3x3 squares at x = 11 and 19 make the eyes.
        foreach (int x in (ReadOnlySpan<int>)[11, 19])
            Poly(c, [V(x, 14), V(x + 3, 14), V(x + 3, 17), V(x, 17)], P(220, 40, 30, 255, 90, 80, 160, 20, 10), seed: 3);
        Poly(c, [V(12, 21), V(20, 21), V(20, 23), V(12, 23)], P(20, 5, 5, 40, 10, 10, 10, 0, 0), seed: 4); // mouth
        return Finish(c);
    }

    static byte[] CoinSprite()
    {
        Canvas c = new();
        // The inner disc uses Dark as Base and Base as Light, a darker recessed face inside the
        // rim.
        Disc(c, V(16, 16), 9, Gold);
        Disc(c, V(16, 16), 6, Gold with { Base = Gold.Dark, Light = Gold.Base });
        // Two light strokes meet at (14, 20) and form an L on the face.
        Stroke(c, V(14, 12), V(14, 20), .8f, Gold with { Base = Gold.Light, Dark = Gold.Light }, seed: 2);
        Stroke(c, V(14, 20), V(19, 20), .8f, Gold with { Base = Gold.Light, Dark = Gold.Light }, seed: 3);
        return Finish(c);
    }

    static byte[] BoneSprite()
    {
        Canvas c = new();
        Pal m = P(237, 232, 216, 255, 252, 240, 180, 172, 150);
        // One shaft and four end discs, two at each end, offset across the shaft.
        Stroke(c, V(9, 23), V(23, 9), 2.2f, m, seed: 1);
        foreach (var (x, y) in (ReadOnlySpan<(float, float)>)[(7.5f, 21.5f), (10.5f, 24.5f), (21.5f, 7.5f), (24.5f, 10.5f)])
            Disc(c, V(x, y), 2.6f, m);
        return Finish(c);
    }

    static byte[] BandageSprite()
    {
        Canvas c = new();
        Pal m = P(236, 236, 230, 255, 255, 252, 180, 180, 172);
        // The inner disc is a flat grey, not a cut-out, so the roll stays opaque in the middle.
        Disc(c, V(14, 18), 9, m);
        Disc(c, V(14, 18), 3.5f, P(200, 200, 194, 210, 210, 204, 160, 160, 150)); // hole
        // Drawn after the roll, so the loose end lies over its edge.
        Stroke(c, V(20, 22), V(28, 26), 3, m, seed: 2); // loose end
        Stroke(c, V(9, 13), V(12, 11), .6f, P(210, 40, 40, 230, 60, 60, 170, 20, 20), seed: 3); // printed stripe
        return Finish(c);
    }

    static byte[] AntidoteSprite()
    {
        Canvas c = new();
        Pal glass = P(190, 220, 230, 230, 245, 250, 120, 150, 160);
        Pal brew = P(74, 192, 138, 140, 230, 180, 30, 120, 80);
        // Glass disc first, then the brew disc a little lower so a rim of glass shows above.
        Disc(c, V(16, 20), 8, glass);
        Disc(c, V(16, 21.5f), 6.5f, brew);
        Stroke(c, V(16, 12), V(16, 6), 2.6f, glass, seed: 1); // neck
        // The cork overlaps the top of the neck.
        Stroke(c, V(16, 6), V(16, 4), 3, P(140, 96, 52, 180, 130, 80, 90, 60, 30), seed: 2); // cork
        Disc(c, V(13, 18), 1.5f, P(255, 255, 255, 255, 255, 255, 230, 255, 240)); // glint
        return Finish(c);
    }

    static byte[] SawSprite()
    {
        Canvas c = new();
        // Blade quadrilateral. The teeth follow its lower edge.
        Poly(c, [V(12, 12), V(28, 4), V(29, 10), V(14, 19)], Iron, seed: 1); // blade
        // Each tooth shifts by (2.6, -1.4) along the lower edge, six small triangles in all.
        for (int i = 0; i < 6; i++) // teeth
            Poly(c, [V(14 + i * 2.6f, 18.5f - i * 1.4f), V(16.6f + i * 2.6f, 17.1f - i * 1.4f),
                V(16.2f + i * 2.6f, 19.6f - i * 1.4f)], Iron, seed: 5 + i);
        // The grip is drawn last so it covers the blade's lower-left end.
        Stroke(c, V(5, 25), V(12, 16), 2.8f, Leather, seed: 2); // grip
        return Finish(c);
    }

    static byte[] ProsthesisSprite(bool arm)
    {
        Canvas c = new();
        Pal metal = P(150, 156, 166, 200, 206, 214, 92, 96, 106);
        // Socket (4.5 to 4), then the metal shaft from its end.
        Stroke(c, V(9, 6), V(13, 12), 4.5f, Leather, 4, seed: 1); // socket
        Stroke(c, V(13, 12), V(19, 23), 1.8f, metal, seed: 2);
        // Arm draws two finger strokes and a joint disc. Anything else draws a rectangular foot.
        if (arm)
        {
            Stroke(c, V(19, 23), V(25, 25), 1.4f, metal, seed: 3);
            Stroke(c, V(19, 23), V(23, 28), 1.4f, metal, seed: 4);
            Disc(c, V(19, 23), 2.4f, metal);
        }
        else
            Poly(c, [V(16, 24), V(28, 24), V(28, 28), V(16, 28)], metal, seed: 3); // foot
        return Finish(c);
    }

    /// <summary>Palette from a 0xRRGGBB colour: the colour itself, a light tone
    /// blended toward white and a darker shade.</summary>
    static Pal FromColor(uint c)
    {
        // Splits 0xRRGGBB into channels. Example: 0x804020 gives (128, 64, 32).
        Vector3 v = new(c >> 16 & 255, c >> 8 & 255, c & 255);
        // Light mixes 65 % colour with 35 % white and Dark is 60 % of the colour. For 0x804020,
        // Light ≈ (172, 131, 110) and Dark ≈ (77, 38, 19).
        return new Pal(v, Vector3.Min(new Vector3(255), v * .65f + new Vector3(255) * .35f), v * .6f);
    }

    /// <summary>Generic icon for an item registered by look and colour.</summary>
    static byte[] LookSprite(ItemLook look, uint color)
    {
        // Every look is drawn in this colour's palette. The fixed palettes below are for parts
        // that keep one colour whatever the item colour.
        Pal m = FromColor(color);
        Canvas c = new();
        Pal bone = P(240, 240, 236, 255, 255, 255, 190, 190, 186);
        Pal frost = P(190, 220, 230, 235, 248, 252, 120, 150, 160);
        switch (look)
        {
            case ItemLook.Ball:
                // Two overlapping discs in the item colour plus a grey disc at the lower right.
                Disc(c, V(16, 17), 8, m);
                Disc(c, V(11, 13), 5, m);
                Disc(c, V(21, 21), 4, P(110, 110, 112, 150, 150, 152, 70, 70, 72)); break;
            // Some looks reuse a handwritten recipe with the colour palette and return its
            // finished bytes at once, so the local canvas goes unused.
            case ItemLook.Ingot: return Ingot(m);
            case ItemLook.Blobs:
                // Three discs of falling size.
                Disc(c, V(14, 18), 5, m); Disc(c, V(20, 14), 3.5f, m); Disc(c, V(19, 21), 3, m); break;
            case ItemLook.Sheet:
                Poly(c, [V(7, 9), V(25, 7), V(25, 24), V(7, 26)], m, seed: 1);
                // Setting only Base to Dark keeps the Light and Dark bands of each rivet disc.
                Disc(c, V(10, 11), 1.2f, m with { Base = m.Dark }); Disc(c, V(22, 22), 1.2f, m with { Base = m.Dark }); break;
            case ItemLook.Burst:
                // Eight rays 45° apart, each 12 px long from the centre.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * MathF.PI / 4;
                    Stroke(c, V(16, 16), V(16 + MathF.Cos(a) * 12, 16 + MathF.Sin(a) * 12), 2.2f, m, seed: i);
                }
                // The central disc covers the ray roots.
                Disc(c, V(16, 16), 9, m);
                // punch a hole through the middle
                for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                    if ((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) < 9)
                    { c.Filled[y * N + x] = false; c.C[y * N + x] = default; }
                break;
            // One diagonal bar of radius 2.
            case ItemLook.Bar: Stroke(c, V(6, 26), V(26, 6), 2, m, seed: 1); break;
            case ItemLook.Gem: return Gem(m);
            // Three stacked discs of falling size.
            case ItemLook.Nub: Disc(c, V(16, 22), 8, m); Disc(c, V(16, 15), 5, m); Disc(c, V(16, 10), 2.5f, m); break;
            case ItemLook.Cluster:
                // Five discs in a bunch, then a leaf polygon on top.
                foreach (var (x, y) in (ReadOnlySpan<(float, float)>)[(12, 18), (19, 17), (15, 23), (21, 23), (16, 12)])
                    Disc(c, V(x, y), 3.6f, m);
                Poly(c, [V(15, 9), V(22, 5), V(21, 10)], P(60, 150, 50, 110, 200, 80, 30, 100, 30), seed: 4); break;
            // Round body with a short stem stroke.
            case ItemLook.Orb: Disc(c, V(16, 18), 9, m); Stroke(c, V(16, 10), V(17, 6), 1.1f, Stick, seed: 3); break;
            case ItemLook.Stalk: // thick tapering stalk with ridges and two leaves
                // The bare argument 2 fills the seed parameter. The stalk tapers from 4.5 to 3.2.
                Stroke(c, V(9, 24), V(23, 8), 4.5f, m, 3.2f, 2);
                // Six short dark ridge strokes climbing the stalk, each 2.3 px right and 2.6 px up
                // from the last.
                for (int i = 0; i < 6; i++)
                    Stroke(c, V(10 + i * 2.3f, 24 - i * 2.6f), V(12 + i * 2.3f, 22 - i * 2.6f), .5f, m with { Base = m.Dark, Light = m.Dark }, seed: 9 + i);
                // Two green leaves from the stalk base, drawn last so they lie over it.
                Stroke(c, V(8, 26), V(14, 14), 1.6f, P(90, 160, 60, 130, 200, 90, 50, 110, 30), seed: 5);
                Stroke(c, V(8, 26), V(20, 22), 1.6f, P(90, 160, 60, 130, 200, 90, 50, 110, 30), seed: 6); break; // leaves
            case ItemLook.Capsule: // round, lighter face, split down the middle
                // A lighter inner disc sits 1 px higher than the body, and a dark vertical line
                // splits it.
                Disc(c, V(16, 18), 10, m); Disc(c, V(16, 17), 6.5f, m with { Base = m.Light });
                Stroke(c, V(16, 9), V(16, 26), .6f, m with { Base = m.Dark, Light = m.Dark }, seed: 3); break;
            case ItemLook.Bowl:
                // The bowl polygon uses the Wood channel values, so every bowl has the same brown.
                // Only the contents strip takes the item colour.
                Poly(c, [V(5, 15), V(27, 15), V(23, 25), V(9, 25)], P(150, 104, 56, 190, 142, 82, 98, 64, 32), seed: 1);
                Stroke(c, V(7, 15), V(25, 15), 2, m, seed: 2); break; // contents
            case ItemLook.Fish:
                // The body tapers from 5 to 3.5 toward the tail polygon.
                Stroke(c, V(8, 17), V(22, 15), 5, m, 3.5f, 1);
                Poly(c, [V(21, 15), V(28, 9), V(28, 22)], m, seed: 2); // tail
                Disc(c, V(10, 15), 1.1f, P(20, 20, 20, 40, 40, 40, 10, 10, 10)); break; // eye
            case ItemLook.Egg:
                // Only a colour exactly equal to 0xF8F4EC gets the white with yolk. Any other
                // colour draws a short fat stroke as the egg body.
                if (color == 0xF8F4EC)
                {
                    Disc(c, V(16, 17), 10, bone);
                    Disc(c, V(16, 17), 4, P(245, 190, 40, 255, 230, 120, 200, 140, 20)); // yolk
                }
                else
                    Stroke(c, V(16, 12), V(16, 21), 6.5f, m, 7.5f, 1);
                break;
            case ItemLook.Wedge:
                Poly(c, [V(5, 23), V(27, 23), V(27, 13), V(9, 13)], m, seed: 1);
                // Each hole writes C directly and leaves Filled set, so the holes are dark opaque
                // pixels with no outline, not cut-outs.
                foreach (var (hx, hy) in (ReadOnlySpan<(float, float)>)[(12, 18), (20, 16), (23, 20)]) // holes
                    for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                        if ((x - hx) * (x - hx) + (y - hy) * (y - hy) < 2.5f)
                            c.C[y * N + x] = new Vector4(m.Dark, 255);
                break;
            case ItemLook.Bottle:
                Poly(c, [V(10, 13), V(22, 13), V(22, 28), V(10, 28)], frost, seed: 1); // body
                Poly(c, [V(14, 5), V(18, 5), V(18, 13), V(14, 13)], frost, seed: 2); // neck
                // Contents are skipped only for exactly 0xC8E0E8, leaving the frosted body empty.
                if (color != 0xC8E0E8)
                    Poly(c, [V(11, 17), V(21, 17), V(21, 27), V(11, 27)], m, seed: 3); // contents
                Poly(c, [V(13, 3), V(19, 3), V(19, 6), V(13, 6)], P(140, 100, 60, 170, 130, 80, 100, 70, 40), seed: 4); // cork
                break;
            case ItemLook.Jar:
                // Frosted body, contents inset by 1 px, then the lid over the top.
                Poly(c, [V(8, 11), V(24, 11), V(24, 27), V(8, 27)], frost, seed: 1);
                Poly(c, [V(9, 14), V(23, 14), V(23, 26), V(9, 26)], m, seed: 2);
                Poly(c, [V(7, 7), V(25, 7), V(25, 11), V(7, 11)], bone, seed: 3); // lid
                break;
            case ItemLook.Pie:
                // Crust polygon first. The filling stroke covers its top edge, and four short
                // light strokes cross the filling.
                Poly(c, [V(4, 18), V(28, 18), V(25, 25), V(7, 25)], P(196, 140, 66, 232, 180, 100, 140, 92, 40), seed: 1); // crust
                Stroke(c, V(6, 17), V(26, 17), 3, m, seed: 2); // filling
                for (int i = 0; i < 4; i++)
                    Stroke(c, V(8 + i * 5, 15), V(11 + i * 5, 19), .6f, P(232, 180, 100, 250, 220, 150, 180, 130, 60), seed: 5 + i);
                break;
            case ItemLook.Cookie:
                // One large disc with five dark chip discs over it.
                Disc(c, V(16, 16), 10, m);
                foreach (var (x, y) in (ReadOnlySpan<(float, float)>)[(12, 12), (19, 14), (14, 20), (21, 20), (17, 9)])
                    Disc(c, V(x, y), 1.4f, P(70, 40, 20, 90, 55, 30, 40, 20, 10));
                break;
            case ItemLook.Sandwich:
                // Layers go bottom up: bottom bun, a red stroke, a yellow stroke and then the top
                // bun. Later layers cover earlier ones where they overlap.
                Poly(c, [V(5, 21), V(27, 21), V(27, 26), V(5, 26)], P(220, 176, 112, 240, 205, 150, 170, 120, 70), seed: 1); // bottom bun
                Stroke(c, V(6, 19), V(26, 19), 1.6f, P(220, 50, 40, 250, 100, 80, 150, 30, 20), seed: 2);
                Stroke(c, V(6, 17), V(26, 17), 1.3f, P(240, 200, 70, 255, 230, 130, 180, 140, 40), seed: 3);
                Poly(c, [V(5, 9), V(27, 9), V(27, 15), V(5, 15)], P(220, 176, 112, 240, 205, 150, 170, 120, 70), seed: 4); // top bun
                break;
            case ItemLook.Stack:
                // Three horizontal strokes 4 px apart, with a light disc on the top one.
                for (int i = 0; i < 3; i++)
                    Stroke(c, V(7, 24 - i * 4), V(25, 24 - i * 4), 3, m, seed: i);
                Disc(c, V(16, 13), 2.5f, P(250, 240, 200, 255, 255, 230, 200, 180, 140));
                break;
            case ItemLook.Paper:
                Poly(c, [V(8, 5), V(24, 5), V(24, 27), V(8, 27)], bone, seed: 1);
                for (int i = 0; i < 5; i++) // lines
                    Stroke(c, V(11, 10 + i * 3.5f), V(21, 10 + i * 3.5f), .45f, P(150, 150, 170, 150, 150, 170, 150, 150, 170), seed: 5 + i);
                break;
            case ItemLook.Book:
                // The cover takes the item colour, with a pale page strip on the right and a gold
                // title stroke.
                Poly(c, [V(7, 6), V(24, 6), V(24, 27), V(7, 27)], m, seed: 1); // cover
                Poly(c, [V(24, 7), V(26, 8), V(26, 27), V(24, 27)], bone, seed: 2); // pages
                Stroke(c, V(12, 12), V(20, 12), .7f, P(230, 200, 90, 250, 230, 140, 180, 150, 50), seed: 3); // title
                break;
            case ItemLook.Cloth:
                // A slightly skewed quad with one dark fold line.
                Poly(c, [V(5, 10), V(27, 8), V(25, 25), V(7, 26)], m, seed: 1);
                Stroke(c, V(8, 14), V(24, 12), .5f, m with { Base = m.Dark, Light = m.Dark }, seed: 2); // fold
                break;
            case ItemLook.Coil:
                // A spiral of 24 small discs. The angle grows .55 rad per step and the radius from
                // 4 to 11.36, and y is squashed to 80 %. i = 0 lands at (20, 16).
                for (int i = 0; i < 24; i++)
                {
                    float a = i * .55f, r = 4 + i * .32f;
                    Disc(c, V(16 + MathF.Cos(a) * r, 16 + MathF.Sin(a) * r * .8f), 1.6f, m);
                }
                break;
            case ItemLook.Chunk:
                // Hexagonal lump with a light triangular facet drawn on top.
                Poly(c, [V(9, 8), V(21, 6), V(26, 16), V(19, 26), V(8, 22), V(6, 14)], m, seed: 1);
                Poly(c, [V(12, 10), V(19, 9), V(16, 15)], m with { Base = m.Light }, seed: 2); // facet
                break;
            case ItemLook.Brick:
                // A plain brick from a rectangle shaded by height.
                Poly(c, [V(5, 12), V(27, 12), V(27, 22), V(5, 22)], m, seed: 1);
                break;
            case ItemLook.Pellet:
                // A single disc of radius 8.
                Disc(c, V(16, 17), 8, m);
                break;
            case ItemLook.Nails:
                // Three nails 6 px apart, each a shank stroke with a short head stroke across its
                // top.
                for (int i = 0; i < 3; i++)
                {
                    Stroke(c, V(9 + i * 6, 26), V(12 + i * 6, 8), .9f, m, seed: i);
                    Stroke(c, V(10 + i * 6, 8), V(14 + i * 6, 8), 1, m, seed: 4 + i); // heads
                }
                break;
            case ItemLook.Crescent: // handle with a straight blade and a red mark
                // The bare 1 fills the seed parameter. The handle tapers from 1.3 to .8.
                Stroke(c, V(5, 27), V(25, 5), 1.3f, Stick, .8f, 1);
                // Sets single pixels: column 25 for rows 5..14, then column 26 for rows 15..22, in
                // light grey with a mid grey outline.
                for (int i = 0; i < 18; i++) c.Set(25 + (i > 9 ? 1 : 0), 5 + i, new Vector3(220), new Vector3(120));
                Disc(c, V(26, 24), 1.6f, P(200, 40, 40, 250, 90, 80, 140, 20, 20)); break;
            // Tool and armour looks reuse the handwritten shapes tinted with the item colour.
            case ItemLook.Pickaxe: return Pickaxe(m);
            case ItemLook.Axe: return Axe(m);
            case ItemLook.Shovel: return Shovel(m);
            case ItemLook.Sword: return Sword(m);
            case ItemLook.Hoe: return Hoe(m);
            case ItemLook.Helmet: return ArmorSprite(0, m);
            case ItemLook.Chestplate: return ArmorSprite(1, m);
            case ItemLook.Leggings: return ArmorSprite(2, m);
            case ItemLook.Boots: return ArmorSprite(3, m);
        }
        // A look that no case handles reaches here with a blank canvas and gives a fully
        // transparent icon.
        return Finish(c);
    }

    public static unsafe void Build(GL gl)
    {
        // The atlas starts all zero, so cells no item uses stay transparent.
        byte[] atlas = new byte[Size * Size * 4];
        // Slots count up in the order recipes run: the fixed table first, then Items.Looks in its
        // enumeration order. An id met twice gets its Pixels and Slot overwritten by the later
        // entry, and the earlier cell stays unused in the atlas.
        int slot = 0;
        // handwritten recipes first, then the items registered by look
        foreach (var (id, make) in All.Concat(Items.Looks.Select(kv => (kv.Key, (Func<byte[]>)(() => LookSprite(kv.Value.Item1, kv.Value.Item2))))))
        {
            byte[] px = make();
            Pixels[id] = px;
            Slot[id] = slot;
            // Example: slot 40 lands at column 8 and row 1, so ox = 256 and oy = 32.
            int ox = slot % 32 * Grid, oy = slot / 32 * Grid;
            // Copies the icon one 128-byte row at a time into atlas row oy + r, starting at byte
            // ((oy + r) * 1024 + ox) * 4.
            for (int r = 0; r < Grid; r++)
                Buffer.BlockCopy(px, r * Grid * 4, atlas, ((oy + r) * Size + ox) * 4, Grid * 4);
            slot++;
        }
        // Leaves the atlas bound to the Texture2D target when Build returns.
        Texture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, Texture);
        // fixed pins the managed array while GL reads from the pointer.
        fixed (byte* p = atlas)
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Srgb8Alpha8, Size, Size, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, p);
        // Nearest filtering keeps the pixel edges hard. Only level 0 is uploaded, and a min filter
        // that uses no mipmaps keeps the texture complete without them.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
    }

    /// <summary>Every item id that has sprite art.</summary>
    public static IEnumerable<ushort> Ids => All.Select(a => a.Item1).Concat(Items.Looks.Keys);

    /// <summary>Writes a PNG contact sheet: every item icon scaled up by
    /// `scale`, 16 per row, on a grey checkerboard so transparent pixels show.</summary>
    public static void Sheet(string path, int scale)
    {
        // Uses the same order as Build. Pixels must already be filled, or the indexer below throws
        // for the first id.
        ushort[] ids = Ids.ToArray();
        const int cols = 16;
        // Ceiling division: 100 icons at 16 per row need 7 rows.
        int rows = (ids.Length + cols - 1) / cols;
        // With scale 4 a cell is 136 px, so the sheet is 2176 px wide.
        int cw = N * scale + 8; // cell width: icon plus a 4px margin
        int W = cols * cw, H = rows * cw;
        byte[] img = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int i = (y * W + x) * 4;
                // Checker squares of 8 px, alternating two close greys.
                byte g = (byte)(((x / 8 + y / 8) & 1) == 0 ? 139 : 128); // checker
                img[i] = img[i + 1] = img[i + 2] = g;
                img[i + 3] = 255;
            }
        // Sheet position k follows Ids order, independent of the atlas slot.
        for (int k = 0; k < ids.Length; k++)
        {
            byte[] px = Pixels[ids[k]];
            // The +4 centres the icon in its cell, leaving a 4 px margin on each side.
            int ox = k % cols * cw + 4, oy = k / cols * cw + 4;
            for (int y = 0; y < N * scale; y++)
                for (int x = 0; x < N * scale; x++)
                {
                    // Integer division scales up by nearest neighbour: with scale 4, output
                    // columns 0..3 all read source column 0.
                    int s = (y / scale * N + x / scale) * 4;
                    // Pixels with alpha below 128 are skipped so the checker shows through. Opaque
                    // pixels copy only RGB and keep the background's alpha of 255.
                    if (px[s + 3] < 128) continue;
                    int d = ((oy + y) * W + ox + x) * 4;
                    img[d] = px[s]; img[d + 1] = px[s + 1]; img[d + 2] = px[s + 2];
                }
        }
        // Png.Write receives the finished RGBA buffer with its width and height.
        Png.Write(path, img, W, H);
    }

    /// <summary>
    /// True only for ids that Build has placed.
    /// </summary>
    public static bool Has(ushort id) => Slot.ContainsKey(id);

    /// <summary>UV rect (min..max) of an item's icon in the atlas.</summary>
    public static Vector4 UV(ushort id)
    {
        // The dictionary indexer throws for an id Build never placed, so callers that are unsure
        // should test Has first.
        int s = Slot[id];
        const float cell = 1f / N;
        // Example: slot 33 is column 1, row 1, giving (1/32, 1/32, 2/32, 2/32). Rows count from
        // the first uploaded row, which holds the top of each icon.
        return new Vector4(s % N * cell, s / N * cell, (s % N + 1) * cell, (s / N + 1) * cell);
    }

    /// <summary>
    /// Cache filled on the first request per id and never cleared.
    /// </summary>
    static readonly Dictionary<ushort, Vector3> _avg = [];
    public static Vector3 Average(ushort id)
    {
        // Repeat calls return the cached value without rescanning.
        if (_avg.TryGetValue(id, out Vector3 a)) return a;
        byte[] px = Pixels[id];
        Vector3 sum = Vector3.Zero;
        int n = 0;
        // Finish writes only alpha 0 or 255, so the test above 127 picks exactly the drawn and
        // outline pixels.
        for (int i = 0; i < px.Length; i += 4)
            if (px[i + 3] > 127)
            {
                // to linear light
                sum += new Vector3(MathF.Pow(px[i] / 255f, 2.2f), MathF.Pow(px[i + 1] / 255f, 2.2f), MathF.Pow(px[i + 2] / 255f, 2.2f));
                // Each channel is raised to the power 2.2 before summing, so the mean is taken in
                // linear light.
                n++;
            }
        // An icon with no opaque pixel yields .5 grey. The result stays in linear light and is not
        // converted back.
        return _avg[id] = n > 0 ? sum / n : new Vector3(.5f);
    }

    /// <summary>Appends the item's icon as extruded voxels, one per solid pixel
    /// (or step x step block), placed by the matrix m. The untransformed
    /// geometry is built once per (id, pixel, thick, step) and cached.</summary>
    public static void Extrude(List<float> v, Matrix4x4 m, ushort id, float pixel = 0.024f, float thick = 0.05f, int step = 1)
    {
        // The key includes the float sizes compared exactly, so each distinct pixel or thickness
        // value builds and keeps its own entry.
        if (!_extruded.TryGetValue((id, pixel, thick, step), out float[] raw))
        {
            List<float> tmp = new(4096);
            // Built with the identity matrix so the cached data stays in icon space and any
            // transform can be applied later.
            ExtrudeRaw(tmp, Matrix4x4.Identity, id, pixel, thick, step);
            _extruded[(id, pixel, thick, step)] = raw = tmp.ToArray();
        }
        // Reserves room once instead of growing the list vertex by vertex.
        v.EnsureCapacity(v.Count + raw.Length);
        // Nine floats per vertex: position, normal, then colour.
        for (int i = 0; i < raw.Length; i += 9)
        {
            // The position gets the full transform. The normal gets only the linear part, without
            // translation.
            Vector3 q = Vector3.Transform(new(raw[i], raw[i + 1], raw[i + 2]), m), n = Vector3.TransformNormal(new(raw[i + 3], raw[i + 4], raw[i + 5]), m);
            float len = n.Length();
            if (len > 0) n /= len; // inverse-transpose, negligible for the near-orthonormal transforms here
            // The colour is copied unchanged, so shading baked per face survives any placement.
            v.Add(q.X); v.Add(q.Y); v.Add(q.Z); v.Add(n.X); v.Add(n.Y); v.Add(n.Z);
            v.Add(raw[i + 6]); v.Add(raw[i + 7]); v.Add(raw[i + 8]);
        }
    }

    /// <summary>Raw geometry per (id, pixel, thick, step). `step` merges the
    /// source pixels into fewer, bigger voxels (2 = 16x16 blocks from the 32x32
    /// art): cheaper, chunkier silhouettes.</summary>
    static readonly Dictionary<(ushort, float, float, int), float[]> _extruded = [];

    static void ExtrudeRaw(List<float> v, Matrix4x4 m, ushort id, float pixel, float thick, int step = 1)
    {
        // The id must be in Pixels, so Build has to run before any extrusion.
        byte[] px = Pixels[id];
        // Cells outside the grid count as empty, so border cells always get side faces. A step x
        // step block is solid if any of its pixels is opaque. With step 2, cell (3, 12) covers art
        // pixels x 6..7, y 24..25.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x * step < N && y * step < N
            && Enumerable.Range(0, step).Any(dy => Enumerable.Range(0, step).Any(dx => px[((y * step + dy) * N + x * step + dx) * 4 + 3] > 127));
        Vector3 Col(int x, int y)
        {
            // Averages only the opaque pixels of the block in linear light, the same conversion
            // Average uses.
            Vector3 s = Vector3.Zero; int n = 0;
            for (int dy = 0; dy < step; dy++)
                for (int dx = 0; dx < step; dx++)
                {
                    int i = ((y * step + dy) * N + x * step + dx) * 4;
                    if (px[i + 3] <= 127) continue;
                    s += new Vector3(MathF.Pow(px[i] / 255f, 2.2f), MathF.Pow(px[i + 1] / 255f, 2.2f), MathF.Pow(px[i + 2] / 255f, 2.2f));
                    n++;
                }
            return n > 0 ? s / n : Vector3.Zero;
        }
        void Quad(Vector3 a, Vector3 t, Vector3 c, Vector3 u, Vector3 n, Vector3 col)
        {
            // The normal is transformed and normalised once per quad, not per vertex.
            Vector3 warped = Vector3.Normalize(Vector3.TransformNormal(n, m));
            // Each quad becomes two triangles, a-t-c and a-c-u, six vertices in all.
            foreach (Vector3 p in (ReadOnlySpan<Vector3>)[a, t, c, a, c, u])
            {
                Vector3 q = Vector3.Transform(p, m);
                v.Add(q.X); v.Add(q.Y); v.Add(q.Z);
                v.Add(warped.X); v.Add(warped.Y); v.Add(warped.Z);
                v.Add(col.X); v.Add(col.Y); v.Add(col.Z);
            }
        }
        // The front and back faces sit at X = ±h, centred on the mesh origin.
        float h = thick / 2;
        // H is the number of cells per side: 32 with step 1, 16 with step 2.
        for (int cy = 0, H = N / step; cy < H; cy++)
            for (int cx = 0; cx < H; cx++)
        {
            // Empty cells emit nothing, so transparent pixels leave holes in the mesh.
            if (!Solid(cx, cy)) continue;
            Vector3 col = Col(cx, cy);
            // Art x maps to mesh -Z, art y is flipped to mesh +Y, and thickness runs along X. The
            // grip pixel lands at the origin. With step 1 and pixel 0.024, cell (7, 24) spans Z
            // 0..-0.024 and Y 0..0.024.
            float x0 = -(cx * step - Grip.X) * pixel, x1 = -((cx + 1) * step - Grip.X) * pixel;
            // Example with step 2 and pixel .024: cell (3, 12) gives x0 = .024, x1 = -.024, yLow =
            // -.024 and yHigh = .024, a block centred on the grip.
            float yLow = (Grip.Y - (cy + 1) * step) * pixel, yHigh = (Grip.Y - cy * step) * pixel;
            // Both flat faces are always emitted, and the back one is darkened to 80 %.
            Quad(new(h, yLow, x0), new(h, yLow, x1), new(h, yHigh, x1), new(h, yHigh, x0), Vector3.UnitX, col);
            Quad(new(-h, yLow, x1), new(-h, yLow, x0), new(-h, yHigh, x0), new(-h, yHigh, x1), -Vector3.UnitX, col * .8f);
            // Side faces are emitted only where the neighbouring cell is empty, so walls between
            // solid cells are skipped. The art row above (cy - 1) is higher in mesh Y, so it
            // decides the top face, brightened by 1.05.
            if (!Solid(cx, cy - 1)) Quad(new(-h, yHigh, x0), new(h, yHigh, x0), new(h, yHigh, x1), new(-h, yHigh, x1), Vector3.UnitY, col * 1.05f);
            // The bottom face is darkened most, to 60 %.
            if (!Solid(cx, cy + 1)) Quad(new(-h, yLow, x1), new(h, yLow, x1), new(h, yLow, x0), new(-h, yLow, x0), -Vector3.UnitY, col * .6f);
            // The cell to the art's left lies toward +Z, because art x maps to -Z. That face is
            // shaded to 75 %, the opposite one to 90 %.
            if (!Solid(cx - 1, cy)) Quad(new(-h, yLow, x0), new(h, yLow, x0), new(h, yHigh, x0), new(-h, yHigh, x0), Vector3.UnitZ, col * .75f);
            if (!Solid(cx + 1, cy)) Quad(new(h, yLow, x1), new(-h, yLow, x1), new(-h, yHigh, x1), new(h, yHigh, x1), -Vector3.UnitZ, col * .9f);
        }
    }
}
