using System.Numerics;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>Blocks as model geometry (falling blocks, held and thrown blocks) and their colours for particles.</summary>
public static class BlockArt
{
    /// <summary>A cube of edge size centred on the origin, each face res×res quads coloured from the
    /// block's tile texels (16 = one quad a texel), as 9-float model vertices put through m.
    /// Texels map onto the faces as BlockDamage and the chunk meshes map them.</summary>
    public static void Cube(List<float> v, Matrix4x4 m, ushort block, float size, int res)
    {
        var def = Blocks.Defs[block];
        if (def == null) return;
        float q = size / res;
        int step = Math.Max(1, 16 / res);
        Span<Vector3> tri = stackalloc Vector3[6];
        for (int f = 0; f < 6; f++)
        {
            // the tile's (s, t) axes on this face, and the corner where both are 0
            var (o, u, w, n) = f switch
            {
                0 => (new Vector3(1, 1, 1), -Vector3.UnitZ, -Vector3.UnitY, Vector3.UnitX),
                1 => (new Vector3(-1, 1, -1), Vector3.UnitZ, -Vector3.UnitY, -Vector3.UnitX),
                2 => (new Vector3(-1, 1, -1), Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY),
                3 => (new Vector3(-1, -1, 1), Vector3.UnitX, -Vector3.UnitZ, -Vector3.UnitY),
                4 => (new Vector3(-1, 1, 1), Vector3.UnitX, -Vector3.UnitY, Vector3.UnitZ),
                _ => (new Vector3(-1, 1, -1), Vector3.UnitX, -Vector3.UnitY, -Vector3.UnitZ),
            };
            o *= size / 2;
            var nn = Vector3.Normalize(Vector3.TransformNormal(n, m));
            // counter-clockwise seen from outside
            bool ccw = Vector3.Dot(Vector3.Cross(u, w), n) > 0;
            byte tile = def.Tiles[f];
            for (int j = 0; j < res; j++)
                for (int i = 0; i < res; i++)
                {
                    var c = (Atlas.TilePixel(tile, i * step, j * step) ?? Atlas.TileAvg[tile]) * ItemModel.Shade[f];
                    var p0 = o + u * (i * q) + w * (j * q);
                    Vector3 a = p0, b = p0 + u * q, cc = p0 + u * q + w * q, d = p0 + w * q;
                    if (!ccw) (b, d) = (d, b);
                    tri[0] = a; tri[1] = b; tri[2] = cc; tri[3] = a; tri[4] = cc; tri[5] = d;
                    foreach (var p in tri)
                    {
                        var t = Vector3.Transform(p, m);
                        v.Add(t.X); v.Add(t.Y); v.Add(t.Z);
                        v.Add(nn.X); v.Add(nn.Y); v.Add(nn.Z);
                        v.Add(c.X); v.Add(c.Y); v.Add(c.Z);
                    }
                }
        }
    }

    /// <summary>The linear colour of a random opaque texel of the block's tiles, or a tile's average.</summary>
    public static Vector3 RandomColor(ushort block, Random r)
    {
        var def = Blocks.Defs[block];
        if (def == null) return Models.TileColor(0);
        for (int tries = 0; tries < 8; tries++)
            if (Atlas.TilePixel(def.Tiles[r.Next(6)], r.Next(16), r.Next(16)) is { } c) return c;
        return Models.TileColor(def.Tiles[0]);
    }
}
