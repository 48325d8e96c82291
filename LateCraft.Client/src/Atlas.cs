/*
 * Procedurally paints a 256x256 RGBA block atlas on the CPU, a 16x16 grid of 16-pixel tiles, then
 * uploads it as a mipmapped sRGB OpenGL texture. Build fills hand-coded tiles through the local Px
 * helper, using one seeded Random plus Noise.Hash, then paints each Blocks.Arts entry from its
 * packed colours by art style. It then records a linear average colour per tile in TileAvg, stores
 * the buffer in Pixels and calls Upload, which resamples it to the requested per-tile resolution.
 * Upload reads Pixels, so Build must run first; TilePixel and UV let other code sample texels and
 * locate tiles.
 */
using System;
using LateCraft.Core;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

/// <summary>Pixel art atlas: every block face has a distinct 16x16 tile.</summary>
public static class Atlas
{
    /// <summary>
    /// Size is the side of the CPU atlas in pixels, 16 tiles of 16 pixels each.
    /// </summary>
    public const int Tile = 16, Grid = 16, Size = Tile * Grid; // 256x256

    /// <summary>
    /// Per-tile resolution of the texture currently on the GPU; Upload overwrites it with the
    /// clamped value.
    /// </summary>
    public static int Res = 16;

    /// <summary>
    /// One entry per tile id (256), filled at the end of Build; until then every entry is the zero
    /// vector.
    /// </summary>
    public static readonly System.Numerics.Vector3[] TileAvg = new System.Numerics.Vector3[Grid * Grid];

    /// <summary>CPU copy of the 256x256 atlas for texture sampling.</summary>
    public static byte[] Pixels = System.Array.Empty<byte>();

    /// <summary>
    /// Paints every tile, computes TileAvg, keeps the result in Pixels and returns the texture name
    /// created by Upload at the requested resolution.
    /// </summary>
    public static uint Build(GL gl, int res = 16)
    {
        Res = res;
        var px = new byte[Size * Size * 4];
        // Fixed seed keeps the atlas identical between runs. All tiles share this one generator,
        // so inserting, removing or reordering any Px call changes the noise of every tile painted
        // after it.
        var rng = new System.Random(1337);
        void Px(int tile, System.Func<int, int, System.Random, (int, int, int, int)> f)
        {
            // Tile ids run row-major across the grid: tile 47 starts at pixel (240, 32).
            int ox = tile % 16 * Tile, oy = tile / 16 * Tile;
            for (int y = 0; y < Tile; y++)
                for (int x = 0; x < Tile; x++)
                {
                    // Pixels are visited row by row, left to right, which fixes the order in which
                    // the painter draws from the shared generator.
                    var (r, g, b, a) = f(x, y, rng);
                    int i = ((oy + y) * Size + ox + x) * 4;
                    // Painters may return values outside 0..255 (tile 73 can ask for red 250+30),
                    // so each channel is clamped here rather than in the helpers.
                    px[i] = (byte)System.Math.Clamp(r, 0, 255);
                    px[i + 1] = (byte)System.Math.Clamp(g, 0, 255);
                    px[i + 2] = (byte)System.Math.Clamp(b, 0, 255);
                    px[i + 3] = (byte)System.Math.Clamp(a, 0, 255);
                }
        }

        // Bespoke tiles (hand-authored or hash-warped organic patterns).
        Px(0, (x, y, r) => Ns(r, 125, 125, 128, 14));   // stone
        Px(1, (x, y, r) => Ns(r, 121, 85, 58, 14));     // dirt
        Px(2, (x, y, r) => Ns(r, 92, 158, 62, 18));     // grass top
        // Grass side: the green band is 3 or 4 rows deep, chosen per column by a hash of x, so the
        // edge against the dirt is ragged.
        Px(3, (x, y, r) => (y < 3 + (Noise.Hash(1, x, 0, 0, 1) < 0.5 ? 1 : 0)) ? Ns(r, 92, 158, 62, 16) : Ns(r, 121, 85, 58, 14));
        Px(4, (x, y, r) => Ns(r, 222, 208, 160, 10));   // sand
        // Alpha 170 is at least 128, so TileAvg and TilePixel treat water as opaque.
        Px(5, (x, y, r) => (60, 120, 200, 170)); // water
        Px(6, (x, y, r) => Ns(r, (x % 4 == 0) ? 92 : 110, (x % 4 == 0) ? 70 : 84, (x % 4 == 0) ? 42 : 52, 8)); // cobble
        Px(7, (x, y, r) => { // planks
            // Distance from the tile centre draws concentric rings: past 7 it is the dark rim,
            // inside it alternates two shades by the parity of the whole distance.
            double ring = System.Math.Sqrt((x - 7.5) * (x - 7.5) + (y - 7.5) * (y - 7.5));
            return ring > 7 ? Ns(r, 100, 76, 48, 8) : ((int)ring % 2 != 0 ? Ns(r, 158, 124, 80, 8) : Ns(r, 182, 146, 96, 8));
        });
        Px(8, (x, y, r) => Nl(x, y, r, 58, 128, 48));   // leaves
        Px(9, (x, y, r) => y % 4 == 3 ? Ns(r, 120, 92, 56, 6) : Ns(r, 168, 132, 84, 10)); // glass frame
        // Hashing x/3 and y/3 gives the pattern in 3x3 blocks rather than single texels.
        Px(10, (x, y, r) => Noise.Hash(5, x / 3, y / 3, 0, 4) < 0.5 ? Ns(r, 110, 110, 112, 12) : Ns(r, 140, 140, 142, 12)); // rock
        Px(11, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (30, 30, 32), .20));   // coal
        Px(12, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (205, 160, 130), .20)); // iron
        Px(13, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (240, 205, 60), .18)); // gold
        Px(14, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (90, 230, 230), .16)); // diamond
        Px(47, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (214, 120, 60), .20)); // copper ore (stone, orange)
        Px(48, (x, y, r) => Nsp(x, y, r, (125, 125, 128), (230, 225, 70), .20)); // sulfur ore (stone, yellow)
        Px(15, (x, y, r) => Ns(r, 60, 60, 62, 30));     // bedrock
        Px(16, (x, y, r) => Ns(r, 132, 124, 120, 30));  // gravel
        Px(17, (x, y, r) => Ns(r, 242, 246, 250, 5));   // snow
        Px(39, (x, y, r) => y < 4 ? Ns(r, 242, 246, 250, 5) : Ns(r, 121, 85, 58, 14)); // snowy dirt side
        // Next(-6, 6) yields -6..5, and only the red channel varies.
        Px(18, (x, y, r) => (150 + r.Next(-6, 6), 190, 240, 220)); // ice
        Px(19, (x, y, r) => (y % 5 == 4) ? Ns(r, 196, 178, 128, 6) : Ns(r, 216, 200, 150, 8)); // sandstone
        Px(20, (x, y, r) => Ns(r, 216, 200, 150, 8));
        Px(21, (x, y, r) => {
            // Columns 0 and 15 are fully transparent, so this tile has clear side edges.
            if (x == 0 || x == 15) return (0, 0, 0, 0);
            if (x % 4 == 1) return Ns(r, 70, 130, 50, 8);
            return Ns(r, 92, 160, 64, 10);
        });
        Px(22, (x, y, r) => Ns(r, 104, 172, 72, 8));
        Px(23, (x, y, r) => Ns(r, (x % 3 == 0) ? 84 : 104, (x % 3 == 0) ? 68 : 82, 40, 8));
        Px(24, (x, y, r) => Nl(x, y, r, 40, 140, 36));          // big leaves
        // Hashing x/2 makes each dark fleck two texels wide; about one cell in eight turns dark if
        // the hash is spread evenly.
        Px(25, (x, y, r) => Noise.Hash(9, x / 2, y, 0, 5) < 0.12 ? Ns(r, 40, 40, 36, 6) : Ns(r, 222, 220, 210, 8)); // birch
        Px(26, (x, y, r) => Nl(x, y, r, 78, 122, 50));           // medium leaves
        Px(27, (x, y, r) => Ns(r, (x % 4 == 0) ? 58 : 76, (x % 4 == 0) ? 42 : 54, 30, 6)); // muted brick
        Px(28, (x, y, r) => Nl(x, y, r, 40, 90, 52));   // dark leaves
        Px(43, (x, y, r) => y % 3 == 0 ? Ns(r, 140, 116, 76, 6) : Ns(r, 170, 142, 96, 8)); // stucco
        Px(44, (x, y, r) => Nl(x, y, r, 72, 150, 52));  // bright leaves
        Px(29, (x, y, r) => Nc(x, y, r, 84, 150, 56));  // tall grass
        Px(45, (x, y, r) => Nc(x, y, r, 60, 130, 50));  // wild grass
        Px(36, (x, y, r) => Nc(x, y, r, 130, 100, 60)); // dead grass
        Px(30, (x, y, r) => Nf(x, y, r, 250, 250, 250)); // poppy
        Px(46, (x, y, r) => Nf(x, y, r, 220, 50, 60));  // red petal
        // Dark lines run along the border and along row and column 8, splitting the face into four
        // panels.
        Px(31, (x, y, r) => (x == 0 || y == 0 || x == 15 || y == 15 || x == 8 || y == 8) ? Ns(r, 110, 80, 48, 6) : Ns(r, 168, 132, 84, 10)); // crafting
        Px(32, (x, y, r) => y < 3 ? Ns(r, 110, 80, 48, 6)
            : (x > 3 && x < 7 && y > 5 && y < 12) ? (80, 80, 84, 255)
            : Ns(r, 168, 132, 84, 10));
        Px(34, (x, y, r) => Ns(r, 120, 120, 122, 12));  // furnace side
        Px(49, (x, y, r) => Ns(r, 140, 140, 142, 10));
        Px(33, (x, y, r) => (x > 3 && x < 12 && y > 7 && y < 13) ? (30, 24, 22, 255) : Ns(r, 120, 120, 122, 12)); // furnace front mouth
        // Only the border is solid; the inside is clear except a short diagonal highlight (x == y
        // + 3, x < 8) at alpha 200, which still counts as opaque for sampling.
        Px(35, (x, y, r) => (x == 0 || y == 0 || x == 15 || y == 15) ? (220, 235, 240, 255) : (x == y + 3 && x < 8 ? (255, 255, 255, 200) : (0, 0, 0, 0))); // window frame
        Px(37, (x, y, r) => Ns(r, 160, 166, 178, 8));   // lightning rod
        // Green swings by up to 30 with a sine of position, so it stays between 70 and 130 before
        // jitter.
        Px(38, (x, y, r) => Ns(r, 230, 100 + (int)(System.Math.Sin(x * 0.8 + y) * 30), 20, 20)); // lava
        // Only columns 7 and 8 are drawn and rows 14 and 15 are clear; rows 0..3 form a flame
        // whose green falls 210, 190, 170, 150.
        Px(40, (x, y, r) => !(x is 7 or 8) || y >= 14 ? (0, 0, 0, 0) : y >= 4 ? Ns(r, 120, 86, 50, 6) : (255, 210 - y * 20, 60, 255)); // wood stake w/ flame head
        // Growth stages, the last one ripe.
        Px(52, (x, y, r) => WheatTile(x, y, r, 4, false));
        Px(53, (x, y, r) => WheatTile(x, y, r, 8, false));
        Px(54, (x, y, r) => WheatTile(x, y, r, 12, false));
        Px(55, (x, y, r) => WheatTile(x, y, r, 15, true));
        // Growth stages, the last one ripe.
        Px(67, (x, y, r) => PotatoTile(x, y, r, 4, false));
        Px(68, (x, y, r) => PotatoTile(x, y, r, 8, false));
        Px(69, (x, y, r) => PotatoTile(x, y, r, 11, true));
        Px(70, (x, y, r) => { // window frame with mullions
            if (x <= 1 || y <= 1 || x >= 14 || y >= 14) return Ns(r, 120, 86, 50, 8);
            bool arm = (x is 7 or 8) || (y is 7 or 8);
            if (arm) return Ns(r, 110, 78, 44, 6);
            // Pane texels use alpha 70, under the 128 cutoff, so TileAvg and TilePixel treat them
            // as empty; the diagonal glint at 170 counts as opaque.
            return x == y + 1 && x < 7 ? (255, 255, 255, 170) : (190, 220, 235, 70);
        });
        Px(71, (x, y, r) => y % 4 == 0 ? Ns(r, 70, 72, 78, 6) : (x % 5 == 0 ? Ns(r, 90, 92, 98, 6) : Ns(r, 120, 124, 130, 8))); // battery metal strip
        // Multimeter front (off/red aim) and (lit/green dot).
        Px(72, (x, y, r) => (x > 3 && x < 12 && y > 4 && y < 12) ? Ns(r, 30, 26, 24, 4) : (x == 13 && y == 3 ? (60, 20, 20, 255) : Ns(r, 120, 124, 130, 8)));
        // In the lit screen green drops 12 per row, from 150 at row 5 to 78 at row 11.
        Px(73, (x, y, r) => (x > 3 && x < 12 && y > 4 && y < 12) ? Ns(r, 250, 150 - (y - 5) * 12, 40, 30) : (x == 13 && y == 3 ? (80, 255, 80, 255) : Ns(r, 120, 124, 130, 8)));
        // Solenoid: end (74) and side (75).
        Px(74, (x, y, r) => (x <= 1 || x >= 14 || y <= 1 || y >= 14) ? Ns(r, 70, 60, 40, 6) : Ns(r, 150, 140, 110, 10));
        Px(75, (x, y, r) => (x <= 1 || x >= 14 || y <= 1 || y >= 14) ? Ns(r, 90, 80, 50, 6) : Ns(r, 255, 235, 170, 10));
        Px(56, (x, y, r) => CarrotTile(x, y, r, 4, false));   // young
        Px(57, (x, y, r) => CarrotTile(x, y, r, 8, false));   // grown
        Px(58, (x, y, r) => CarrotTile(x, y, r, 11, true));   // ripe
        // Inside the 1-texel border, texels whose squared distance from (8, 8) is below 14 form
        // the bright core.
        Px(59, (x, y, r) => (x == 0 || y == 0 || x == 15 || y == 15) ? Ns(r, 40, 20, 50, 6) : ((x - 8) * (x - 8) + (y - 8) * (y - 8) < 14 ? Ns(r, 160, 80, 220, 25) : Ns(r, 150, 30, 40, 10)));
        Px(60, (x, y, r) => y < 4 ? Ns(r, 150, 30, 40, 10)
            : y < 6 ? Ns(r, 220, 190, 90, 15)
            : Ns(r, 36, 24, 44, 8));                    // brazier top
        Px(61, (x, y, r) => x % 5 == 0 ? Ns(r, 46, 44, 48, 6) : Ns(r, 70, 68, 72, 10)); // low brick
        Px(62, (x, y, r) => Noise.Hash(3, x, y, 0, 9) < 0.12 ? Ns(r, 80, 50, 120, 20) : Ns(r, 20, 14, 30, 6)); // bookcase
        Px(63, (x, y, r) => Noise.Hash(5, x / 3, y / 3, 0, 9) < 0.35 ? Ns(r, 70, 110, 50, 16) : ((x + y * 3) % 7 == 0 ? Ns(r, 80, 80, 82, 6) : Ns(r, 118, 118, 120, 14))); // workbench top
        Px(64, (x, y, r) => (y < 3 || y > 12) ? Ns(r, 150, 154, 162, 8)
            : ((x > 5 && x < 10) ? Ns(r, 132, 136, 144, 8) : ((x + y) % 11 == 0 ? (90, 60, 40, 255) : Ns(r, 60, 62, 68, 6))));
        Px(65, (x, y, r) => (x % 3 == 0) ? Ns(r, 130, 30, 26, 6) : ((y < 1 || y > 14) ? Ns(r, 90, 20, 18, 4) : Ns(r, 176, 44, 36, 8))); // air tank red
        Px(66, (x, y, r) => (x % 3 == 0) ? Ns(r, 24, 52, 110, 6) : ((y < 1 || y > 14) ? Ns(r, 16, 36, 80, 4) : Ns(r, 36, 76, 150, 8))); // fuel tank blue

        Px(51, (x, y, r) => y % 4 == 0 ? Ns(r, 70, 46, 28, 6) : (y % 4 == 1 ? Ns(r, 104, 70, 44, 8) : Ns(r, 92, 62, 38, 10))); // lumber / crate
        Px(50, (x, y, r) => Ns(r, (x + y) % 4 == 0 ? 222 : 236, (x + y) % 4 == 0 ? 222 : 236, (x + y) % 4 == 0 ? 218 : 232, 6)); // glowcap
        Px(42, (x, y, r) => (y == 5 || x == 0 || x == 15 || y == 0 || y == 15) ? Ns(r, 90, 62, 34, 6) : Ns(r, 150, 108, 60, 10)); // telephone pole
        Px(41, (x, y, r) => ((x is 7 or 8) && y >= 4 && y <= 6) ? (200, 200, 210, 255)
            : (y == 5 || x == 0 || x == 15 || y == 0 || y == 15) ? Ns(r, 90, 62, 34, 6) : Ns(r, 150, 108, 60, 10)); // street lamp post

        // ---- Art-driven tiles (so every registry block/item/prop paints) -------------------
        foreach (var (id, art, a, aux) in Blocks.Arts)
        {
            int R = (int)a >> 16 & 255, G = (int)a >> 8 & 255, B = (int)a & 255;
            // 0x102030 unpacks to 16, 32, 48. Salt seeds every hash in this entry, so two tiles
            // sharing a style get different patterns. Shade scales the base colour by k before
            // jittering; values above 255 are clamped by Px.
            int R2 = (int)aux >> 16 & 255, G2 = (int)aux >> 8 & 255, B2 = (int)aux & 255, salt = id * 31;
            (int, int, int, int) Shade(System.Random r, float k, int amt = 8) => Ns(r, (int)(R * k), (int)(G * k), (int)(B * k), amt);
            switch (art)
            {
                // Ore: hash on 2x2 cells, below .15 a darker (x0.8) speck, above .88 a brighter
                // (x1.12) one, otherwise the plain base colour.
                case Art.Ore: Px(id, (x, y, r) => { double h = Noise.Hash(salt, x / 2, y / 2, 0, 3); return h < .15 ? Shade(r, .8f) : (h > .88 ? Shade(r, 1.12f) : Ns(r, R, G, B, 12)); }); break;
                case Art.Thatch: Px(id, (x, y, r) => LateCraft.Core.Noise.Hash(salt, x, y, 0, 5) < .2 && LateCraft.Core.Noise.Hash(salt, x / 3, y / 3, 1, 6) < .6 ? Ns(r, R2, G2, B2, 18) : Ns(r, R, G, B, 12)); break;
                case Art.Spinifex: Px(id, (x, y, r) => x == 0 || y == 0 ? Shade(r, 1.12f, 4) : (x == 15 || y == 15 ? Ns(r, R2, G2, B2, 4) : Ns(r, R, G, B, 5))); break;
                // Bands are 4 rows tall with a joint on every fourth row; vertical joints every 8
                // columns shift by 4 on odd bands, so band 1 has joints at x 3 and 11.
                case Art.Gum: Px(id, (x, y, r) => { int s = y / 4; return (y % 4 == 3 || (x + s % 2 * 4) % 8 == 7) ? Ns(r, R2, G2, B2, 6) : Ns(r, R, G, B, 12); }); break;
                // Same as Gum plus a wavy vertical line that swings up to 3 columns around x 8,
                // skipped in the top three rows.
                case Art.Mallee: Px(id, (x, y, r) => { int s = y / 4; return (y % 4 == 3 || (x + s % 2 * 4) % 8 == 7 || (Math.Abs(x - 8 + (int)(Math.Sin(y * .9) * 3)) < 1 && y > 2)) ? Ns(r, R2, G2, B2, 6) : Ns(r, R, G, B, 12); }); break;
                case Art.DriedShrub: Px(id, (x, y, r) => (x % 4 == 0 || Noise.Hash(salt, x, y / 3, 0, 7) < .08) ? Ns(r, R2, G2, B2, 6) : Ns(r, R, G, B, 8)); break;
                case Art.Leaves: Px(id, (x, y, r) => Nl(x, y, r, R, G, B)); break;
                // Every fourth row is an accent line, and each band has one accent column, x 11 on
                // even bands and x 4 on odd ones.
                case Art.Saltbush: Px(id, (x, y, r) => (y % 4 != 3 && !(y / 4 % 2 == 0 ? x == 11 : x == 4) ? Ns(r, R, G, B, 9) : Ns(r, R2, G2, B2, 5))); break;
                case Art.Feathertop: Px(id, (x, y, r) => (x + y) % 4 == 0 ? Shade(r, .9f, 5) : Ns(r, R, G, B, 6)); break;
                // Alpha 110 fill and a 170 diagonal: only the diagonal and the dark border reach
                // the 128 cutoff used by TileAvg and TilePixel.
                case Art.StickBundle: Px(id, (x, y, r) => (x == 0 || y == 0 || x == 15 || y == 15) ? Shade(r, .55f, 4) : ((x - y == 4 && x < 10) ? (Math.Min(255, R + 90), Math.Min(255, G + 90), Math.Min(255, B + 90), 170) : (Math.Min(255, R + 30), Math.Min(255, G + 30), Math.Min(255, B + 30), 110))); break;
                // d0 and d1 are doubled distances from the centre (7.5, 7.5); core marks both
                // diagonals and a diamond ring where 4 < d0 + d1 < 8.
                case Art.SpongeWisp: Px(id, (x, y, r) => { int d0 = Math.Abs(x * 2 - 15), d1 = Math.Abs(y * 2 - 15); bool core = Math.Abs(d0 - d1) < 2 || (d0 + d1 < 8 && d0 + d1 > 4); return (x == 0 || y == 0) ? Shade(r, .75f, 3) : (core ? Ns(r, R2, G2, B2, 4) : Ns(r, R, G, B, 4)); }); break;
                case Art.PricklyPear: Px(id, (x, y, r) => { if (x == 0 || y == 0 || x == 15 || y == 15) return Ns(r, R2, G2, B2, 4); if ((x is 2 or 13) && (y is 2 or 13)) return Shade(r, 1.2f, 2); return y < 6 ? Shade(r, 1.08f, 4) : Ns(r, R, G, B, 5); }); break;
                case Art.CarrotTop: Px(id, (x, y, r) => { int d = Math.Abs(x - 8) + Math.Abs(y - 8); return (x == 0 || y == 0 || x == 15 || y == 15) ? Ns(r, R2, G2, B2, 4) : (d % 5 == 0 ? Shade(r, 1.35f, 6) : (d < 5 ? Shade(r, 1.2f, 6) : Ns(r, R, G, B, 8))); }); break;
                // A stem at x 8 below row 7, a slanted branch from row 11, a yellow heart within
                // 1.5 of (8, 5) and petals out to 4; everything else is clear.
                case Art.TorchFlow: Px(id, (x, y, r) => { if (y > 7 && Math.Abs(x - 8) < 1) return Ns(r, R2, G2, B2, 10); if (y > 10 && Math.Abs(x - 8 - (y - 10)) < 1) return Ns(r, R2, G2, B2, 10); double d = Math.Sqrt((x - 8) * (x - 8) + (y - 5) * (y - 5)); return d < 1.5 ? (250, 220, 80, 255) : (d < 4 ? Ns(r, R, G, B, 14) : (0, 0, 0, 0)); }); break;
                // Rows 9 and down show only a three-column stem (x 7..9). Fronds sit in rows 4..8
                // with a half-width of 5 - (8 - y) / 2, i.e. 3 at row 4 up to 5 at row 8.
                case Art.KiosaurFern: Px(id, (x, y, r) => (y < 9 || Math.Abs(x - 8) > 1) ? (y < 4 || y >= 9 || Math.Abs(x - 8) > 5 - (8 - y) / 2 ? (0, 0, 0, 0) : (Noise.Hash(salt, x, y, 0, 2) < .15 ? Ns(r, R2, G2, B2, 4) : Ns(r, R, G, B, 10))) : Ns(r, R2, G2, B2, 6)); break;
                // An ellipse of radius 7 around (8, 9), squashed horizontally, with hashed accent
                // specks and hashed see-through holes.
                case Art.Powerball: Px(id, (x, y, r) => Math.Sqrt((x - 8) * (x - 8) * .8 + (y - 9) * (y - 9)) > 7 ? (0, 0, 0, 0) : (Noise.Hash(salt, x, y, 0, 4) < .12 ? Ns(r, R2, G2, B2, 12) : (Noise.Hash(salt, x, y, 1, 5) < .15 ? (0, 0, 0, 0) : Ns(r, R, G, B, 16)))); break;
                case Art.MitchellGrass: Px(id, (x, y, r) => (x % 4 == 1 && y > 2 - x % 3) ? (y < 5 && x % 8 == 1 ? Ns(r, R2, G2, B2, 6) : Ns(r, R, G, B, 12)) : (0, 0, 0, 0)); break;
                case Art.Selerite: Px(id, (x, y, r) => ((x + y * 3) % 5 == 0 || y % 6 == 5) ? Ns(r, R2, G2, B2, 8) : Ns(r, R, G, B, 14)); break;
                case Art.CottonBush: Px(id, (x, y, r) => (x % 5 == 2 && y >= 11) || (x % 5 is 1 or 3 && y is 11 or 12) ? Ns(r, R, G, B, 14) : (0, 0, 0, 0)); break;
                // Stems grow in column x % 4 == 1 from row 9 (16 - w), widening with depth; every
                // third diagonal texel is left out.
                case Art.Saguaro: Px(id, (x, y, r) => { int w = 7; bool trunk = x % 4 == 1 && y >= 16 - w, arm = y >= 16 - w && Math.Abs(x % 4 - 1.5) <= 1 + (y - (16 - w)) / 5.0 && (x + y) % 3 != 0; return (trunk || arm) ? Ns(r, R, G, B, 16) : (0, 0, 0, 0); }); break;
                case Art.PigfaceFlower: Px(id, (x, y, r) => { if ((x == 7 || x == 8) && y > 1) return Ns(r, 140, 100, 60, 6); var (dc, da, db) = (Math.Sqrt((x - 4) * (x - 4) + (y - 7) * (y - 7)), Math.Sqrt((x - 11) * (x - 11) + (y - 11) * (y - 11)), Math.Sqrt((x - 5) * (x - 5) + (y - 13) * (y - 13))); return (dc < 1.8 || da < 1.8 || db < 1.6) ? Ns(r, R2, G2, B2, 12) : (Math.Abs(x - 7.5) < 5 && y > 2 && Noise.Hash(salt, x, y, 0, 3) < .45 ? Ns(r, R, G, B, 16) : (0, 0, 0, 0)); }); break;
                // Three stems at x 3, 8 and 13 with bulbs centred on row 13.5; the loop returns on
                // the first stem whose bulb or shaft contains the texel, so earlier stems win
                // overlaps.
                case Art.Bilby: Px(id, (x, y, r) => { foreach (int c in new[] { 3, 8, 13 }) if (Math.Sqrt((x - c) * (x - c) + (y - 13.5) * (y - 13.5) * 1.6) < 2.4) return Ns(r, R2, G2, B2, 8); else if (Math.Abs(x - c) < 1 && y >= 3 + c % 4 && y < 12) return Ns(r, R, G, B, 12); return (0, 0, 0, 0); }); break;
                case Art.RedCentre: Px(id, (x, y, r) => { double dd = Math.Sqrt((x - 7.5) * (x - 7.5) + (y - 10) * (y - 10) * 1.3); return dd < 4 ? Ns(r, R2, G2, B2, 10) : (dd < 6.5 ? Ns(r, R, G, B, 14) : (0, 0, 0, 0)); }); break;
                case Art.WhiteCedar: Px(id, (x, y, r) => (x % 6 == 2) ? Ns(r, R, G, B, 12) : ((x % 6 == 3 && y >= 5 && y <= 10) ? Ns(r, R2, G2, B2, 14) : ((x % 6 is 0 or 4) && (y + x) % 5 == 0 ? Ns(r, R, G, B, 14) : (0, 0, 0, 0)))); break;
                case Art.CypressPine: Px(id, (x, y, r) => Math.Sqrt((x - 8) * (x - 8) * .8 + (y - 11.5) * (y - 11.5) * 1.3) < 4.6 ? (x % 3 != 0 ? Ns(r, R2, G2, B2, 8) : Shade(r, .85f, 6)) : ((y is 5 or 6) && (x is 7 or 8) ? Ns(r, 90, 110, 40, 6) : (y > 8 && Noise.Hash(salt, x, y, 0, 3) < .3 ? Ns(r, R, G, B, 14) : (0, 0, 0, 0)))); break;
                // Here aux is a flag set rather than a colour: bit 0 clear puts the bracket on the
                // right (x 15) and the dark seam on the left, set swaps them; values 0 and 1 also
                // draw the bracket, 2 and 3 do not.
                case Art.Plank:
                {
                    bool seamR = (aux & 1) == 0, front = aux < 2;
                    Px(id, (x, y, r) => front && x == (seamR ? 15 : 0) && y >= 4 && y <= 6 ? (200, 200, 210, 255)
                        : (y == 5 || y == 0 || y == 15 || x == (seamR ? 0 : 15)) ? Ns(r, 90, 62, 34, 6) : Ns(r, 150, 108, 60, 10));
                    break;
                }
                case Art.Gibber: Px(id, (x, y, r) =>
                {
                    // Everything outside the window x 4..11, y 8..12 is plain grey stone.
                    if (x <= 3 || x >= 12 || y <= 7 || y >= 13) return Ns(r, 120, 120, 122, 12);
                    double h = Noise.Hash(salt, x / 2, y, 0, 3), h2 = Noise.Hash(salt, x, y, 1, 4);
                    if (y >= 11) return h2 < .5 ? Ns(r, 255, 150, 40, 30) : Ns(r, 200, 70, 20, 20);
                    // Row 8 is the bright top edge; rows 11 and 12 glow orange, and the rows
                    // between mix dark lumps with embers by hash.
                    if (y == 8) return Ns(r, 255, 200, 80, 25);
                    return h < .45 ? Ns(r, 46, 34, 30, 8) : (h2 < .35 ? Ns(r, 255, 120, 30, 30) : Ns(r, 150, 50, 20, 20));
                }); break;
                case Art.Bookshelf:
                {
                    uint[] spines = { 0x8A2A2A, 0x2A4A8A, 0x2A6A3A, 0x8A6A2A, 0x5A2A6A };
                    Px(id, (x, y, r) =>
                    {
                        // Rows 0, 7, 8 and 15 and the side columns are the frame in the base
                        // colour, leaving two shelves of books.
                        if (y == 0 || y is 7 or 8 || y == 15 || x == 0 || x == 15) return Ns(r, R, G, B, 6);
                        // Each book is two columns wide, so x 1..14 gives books 0..6 on the upper
                        // shelf and 7..13 on the lower; spine colours repeat every five books.
                        int book = (x - 1) / 2 + (y > 7 ? 7 : 0);
                        uint c = spines[book % spines.Length];
                        // Each book's top row is 1 plus the truncated hash times 2 (plus 8 on the
                        // lower shelf); texels above it show the accent colour as the back of the
                        // shelf.
                        int top = 1 + (int)(Noise.Hash(salt, book, 0, 0, 6) * 2) + (y > 7 ? 8 : 0);
                        return y >= top ? Ns(r, (int)c >> 16 & 255, (int)c >> 8 & 255, (int)c & 255, 8) : Ns(r, R2, G2, B2, 4);
                    });
                    break;
                }
            }
        }

        // Average linear colour of the opaque pixels per tile (for minimap etc.).
        for (int t = 0; t < TileAvg.Length; t++)
        {
            double sr = 0, sg = 0, sb = 0; int n = 0;
            int ox0 = (t % 16) * 16, oy0 = (t / 16) * 16;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    int i = ((oy0 + y) * Size + ox0 + x) * 4;
                    // Only texels with alpha of at least 128 count, the same cutoff TilePixel
                    // uses; each channel is raised to the power 2.2 to approximate linear light
                    // before averaging.
                    if (px[i + 3] >= 128) { sr += System.Math.Pow(px[i] / 255.0, 2.2); sg += System.Math.Pow(px[i + 1] / 255.0, 2.2); sb += System.Math.Pow(px[i + 2] / 255.0, 2.2); n++; }
                }
            // A tile with no opaque texel gets a flat grey of 0.3 so callers never see an empty
            // average.
            TileAvg[t] = n > 0 ? new System.Numerics.Vector3((float)(sr / n), (float)(sg / n), (float)(sb / n)) : new System.Numerics.Vector3(0.3f);
        }

        // Pixels is set only after all painting and averaging, and Upload reads it straight away.
        Pixels = px;
        return Upload(gl, res, 0);
    }

    /// <summary>Uploads the atlas at res pixels per tile (8..512), replacing the old texture if given.
    ///  Lower resolutions average 2x2 blocks; higher ones add grain and a soft bevel per texel.</summary>
    public static unsafe uint Upload(GL gl, int res, uint old)
    {
        // The clamped value is also stored in Res, so Res always matches the texture actually
        // uploaded.
        res = Res = System.Math.Clamp(res, 8, 512);
        int size = res * Grid;
        // At 16 the CPU buffer itself is uploaded with no copy; any other resolution gets a fresh
        // buffer of res * 16 pixels per side.
        byte[] outPx = res == Tile ? Pixels : new byte[size * size * 4];
        if (res != Tile)
        {
            // Rows run in parallel; each writes only its own destination range and only reads
            // Pixels.
            System.Threading.Tasks.Parallel.For(0, size, Y =>
            {
                for (int X = 0; X < size; X++)
                {
                    int tx = X / res, ty = Y / res, lx = X % res, ly = Y % res;
                    // The source texel is the scaled local position: at res 8, lx 0..7 maps to
                    // source columns 0, 2, ..., 14; at res 64, four output texels share each
                    // source texel.
                    int sx = tx * Tile + lx * Tile / res, sy = ty * Tile + ly * Tile / res;
                    int src = (sy * Size + sx) * 4, dst = (Y * size + X) * 4;
                    if (res < Tile)
                    {
                        int sr = 0, sg = 0, sb = 0, sa = 0;
                        for (int w = 0; w < 4; w++)
                        {
                            // The 2x2 block starts at most at local 14 for res 8..15, so it never
                            // reads from a neighbouring tile.
                            int j = ((sy + w / 2) * Size + sx + w % 2) * 4;
                            sr += Pixels[j];
                            sg += Pixels[j + 1];
                            sb += Pixels[j + 2];
                            sa += Pixels[j + 3];
                        }
                        outPx[dst] = (byte)(sr / 4);
                        outPx[dst + 1] = (byte)(sg / 4);
                        outPx[dst + 2] = (byte)(sb / 4);
                        // Alpha becomes binary: 255 only when the four alphas sum to at least 510
                        // (average 127.5 or more), so cutout edges stay hard.
                        outPx[dst + 3] = (byte)(sa >= 510 ? 255 : 0);
                    }
                    else
                    {
                        // m is how many output texels each source texel spans; u and v are the
                        // centres of those sub-texels, e.g. m = 4 gives 0.125, 0.375, 0.625,
                        // 0.875.
                        int m = res / Tile;
                        float u = (lx % m + 0.5f) / m, v = (ly % m + 0.5f) / m;
                        // Two hashed noise layers, one per output texel and one on 2x2 blocks, are
                        // centred on zero and add brightness grain.
                        float grain = (float)(Noise.Hash(11, X, Y, 0, 41) - 0.5) * 0.12f + (float)(Noise.Hash(12, X / 2, Y / 2, 0, 42) - 0.5) * 0.08f;
                        // Sub-texels near the top or left edge of a source texel are lightened by
                        // 0.05 and those near the bottom or right darkened by 0.06. With m = 2
                        // (0.25, 0.75) or m = 1 (0.5) no sub-texel falls in either band; m = 3
                        // (0.167, 0.833) does, at half strength.
                        float bevel = (v < 0.18f || u < 0.18f ? 0.05f : 0f) - (v > 0.82f || u > 0.82f ? 0.06f : 0f);
                        float k = 1f + grain + (m >= 4 ? bevel : bevel * 0.5f);
                        outPx[dst] = (byte)System.Math.Clamp(Pixels[src] * k, 0f, 255f);
                        outPx[dst + 1] = (byte)System.Math.Clamp(Pixels[src + 1] * k, 0f, 255f);
                        outPx[dst + 2] = (byte)System.Math.Clamp(Pixels[src + 2] * k, 0f, 255f);
                        // Alpha is copied unchanged, so magnification never alters transparency.
                        outPx[dst + 3] = Pixels[src + 3];
                    }
                }
            });
        }

        // Deleting the previous texture lets a resolution change replace the atlas without leaking
        // GPU memory; pass 0 when there is none.
        if (old != 0) gl.DeleteTexture(old);
        uint tex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* p = outPx)
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Srgb8Alpha8, (uint)size, (uint)size, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        // The texture is left bound on the current GL context, and all of these calls need that
        // context current on the calling thread.
        gl.GenerateMipmap(TextureTarget.Texture2D);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.NearestMipmapLinear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        // Capping mip levels at log2(res) stops when each tile shrinks to about one texel (16
        // texels across at res 16), so coarser levels never blend neighbouring tiles.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, (int)System.Math.Log2(res));
        return tex;
    }

    /// <summary>Linear colour of one texel of a tile, or null where it is transparent.</summary>
    public static System.Numerics.Vector3? TilePixel(int tile, int x, int y)
    {
        // Before Build has run there are no pixels, so the per-tile average is returned instead,
        // which is still zero at that point.
        if (Pixels.Length == 0) return TileAvg[tile];
        // Coordinates are masked with & 15, so they wrap inside the tile: x 17 reads column 1 and
        // x -1 reads column 15.
        int i = ((tile / Grid * Tile + (y & 15)) * Size + tile % Grid * Tile + (x & 15)) * 4;
        // The alpha cutoff of 128 is the same one used when building TileAvg.
        if (Pixels[i + 3] < 128) return null;
        return new System.Numerics.Vector3(MathF.Pow(Pixels[i] / 255f, 2.2f), MathF.Pow(Pixels[i + 1] / 255f, 2.2f), MathF.Pow(Pixels[i + 2] / 255f, 2.2f));
    }

    /// <summary>
    /// h is the plant height in rows; leaves start at row 16 - h and widen with depth, every third
    /// diagonal texel is skipped, and the ripe stage stops leaves at row 13 to leave room for
    /// tubers.
    /// </summary>
    static (int, int, int, int) PotatoTile(int x, int y, System.Random r, int h, bool ripe)
    {
        // Tubers sit in rows 13..15 where x % 6 is 1..3, and they are tested before leaves so they
        // take priority.
        bool boll = ripe && y >= 13 && x % 6 is >= 1 and <= 3;
        if (boll) return Ns(r, 190, 150, 90, 12);
        bool leaf = Math.Abs(x % 4 - 1.5) <= 1 + (y - (16 - h)) / 4.0 && y >= 16 - h && y < (ripe ? 13 : 16) && (x + y) % 3 != 0;
        // At height 11 the tufts lie on row 5 in columns 1, 5, 9 and 13.
        if (ripe && y == 16 - h && x % 4 == 1) return (240, 240, 250, 255); // white tuft
        return leaf ? Ns(r, 60, 130, 50, 16) : (0, 0, 0, 0);
    }

    /// <summary>Crop with stalks every third column; the ripe stage carries ears on top.</summary>
    static (int, int, int, int) WheatTile(int x, int y, System.Random r, int h, bool ripe)
    {
        // Stalks stand in columns 1, 4, 7, 10 and 13 (x % 3 == 1) from row 16 - h down to the
        // bottom.
        bool stalk = x % 3 == 1 && y >= 16 - h;
        // Ears fill the five rows from the top of the plant in every column except x % 3 == 0; at
        // h 15 that is rows 1..5.
        if (ripe && x % 3 != 0 && y >= 16 - h && y < 16 - h + 5) return Ns(r, 214, 178, 74, 16); // ears
        // Unripe stalks grow redder as h rises: red is 114 at h 4 and 162 at h 12.
        if (stalk) return ripe ? Ns(r, 190, 160, 70, 14) : Ns(r, 90 + h * 6, 160, 60, 14);
        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Draws a flower: a one-column stem at x 8 below row 6, a yellow heart within 2 of (8, 5) and
    /// petals in the given colour out to 4. The stem is tested first, so it covers petal texels in
    /// rows 7 and 8.
    /// </summary>
    static (int, int, int, int) Nf(int x, int y, System.Random r, int R, int G, int B)
    {
        if (y > 6 && Math.Abs(x - 8) < 1) return Ns(r, 70, 140, 50, 10); // stem
        double d = Math.Sqrt((x - 8) * (x - 8) + (y - 5) * (y - 5));
        return d < 2 ? (250, 220, 80, 255) : (d < 4 ? Ns(r, R, G, B, 15) : (0, 0, 0, 0));
    }
    static (int, int, int, int) Nc(int x, int y, System.Random r, int R, int G, int B)
    {
        // A wavy central blade is widest at the top (half-width under 4 at row 0, under 2 at row
        // 15) and shown only in columns that pass a hash seeded with R, so each grass colour gets
        // its own column mask. Columns 1, 6 and 11 ((x*7+3) % 5 == 0) always add a blade below row
        // 4.
        bool blade = (Math.Abs(x - 8 + (int)(Math.Sin(x * 1.7) * 3)) < 2 + (16 - y) / 6 && Noise.Hash(4, x, 0, R, 6) < .8) || ((x * 7 + 3) % 5 == 0 && y > 4);
        return blade ? Ns(r, R, G, B, 20) : (0, 0, 0, 0);
    }

    static (int, int, int, int) CarrotTile(int x, int y, System.Random r, int h, bool ripe)
    {
        // Ripe roots occupy rows 13..15 in columns where x % 5 is 1 or 2.
        bool root = ripe && y >= 13 && x % 5 is 1 or 2;
        if (root) return Ns(r, 232, 130, 40, 12);             // ripe orange
        // Leaves fan out downwards from column x % 5 == 2: at h 11 the top row 5 is one texel
        // wide, and by row 8 columns 1..3 of each group of five are filled.
        return (Math.Abs(x % 5 - 2) <= (y - (16 - h)) / 3 && y >= 16 - h && y < (ripe ? 13 : 16)) ? Ns(r, 70, 150, 50, 18) : (0, 0, 0, 0);
    }

    static (int, int, int, int) Nl(int x, int y, System.Random r, int R, int G, int B)
    {
        // About 18% of texels are left as holes if the hash is spread evenly; R is part of the
        // seed, so leaves of different colours get different hole patterns.
        if (Noise.Hash(3, x, y, R, 2) < .18) return (0, 0, 0, 0);
        return Ns(r, R, G, B, 22);
    }
    static (int, int, int, int) Nsp(int x, int y, System.Random r, (int R, int G, int B) baseC, (int R, int G, int B) spot, double chance)
    {
        // The spot mask is seeded with the spot's red value, so ores with different colours get
        // different spot layouts.
        bool s = Noise.Hash(7, x, y, spot.R, 3) < chance;
        // Spot texels jitter each channel on its own by -15..15, which varies the hue; base texels
        // use Ns, which varies only brightness.
        return s ? (spot.R + r.Next(-15, 16), spot.G + r.Next(-15, 16), spot.B + r.Next(-15, 16), 255)
                 : Ns(r, baseC.R, baseC.G, baseC.B, 10);
    }

    /// <summary>
    /// Returns (u0, v0, u1, v1) in 0..1 texture space, independent of Res; tile 17 gives (0.0625,
    /// 0.0625, 0.125, 0.125).
    /// </summary>
    public static System.Numerics.Vector4 UV(int tile)
    {
        float cell = 1f / Grid;
        float x = tile % Grid * cell, y = tile / Grid * cell;
        return new(x, y, x + cell, y + cell);
    }
    static (int, int, int, int) Ns(System.Random r, int R, int G, int B, int amt)
    {
        // One offset in -amt..amt is added to all three channels, changing brightness but not hue;
        // the result is not clamped here, which Px handles. Alpha is always 255.
        int rn = r.Next(-amt, amt + 1);
        return (R + rn, G + rn, B + rn, 255);
    }
}
