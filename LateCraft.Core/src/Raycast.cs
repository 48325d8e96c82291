namespace LateCraft.Core;

/// <summary>
/// Voxel DDA ray against the w.GetBlock function, overlaid by the pending function
/// (pending edits). Returns the first solid cell the ray hits, or the first pending non-air
/// cell in an empty or liquid cell along the ray. The cell holding the origin is skipped.
/// Returns null if nothing is hit within maxDist.
/// </summary>
public static class Raycast
{
    public static RayHit? Cast(World w, System.Numerics.Vector3 origin, System.Numerics.Vector3 dir,float maxDist = 8f, System.Func<int,int,int,ushort>? pending = null)
    {
        // Start in the cell that holds the origin; tEntry is the ray distance at which the current cell was entered.
        int ix = (int)System.MathF.Floor(origin.X), iy = (int)System.MathF.Floor(origin.Y), iz = (int)System.MathF.Floor(origin.Z);
        // A zero component gets step -1, but its infinite tdx below keeps that axis from ever
        // being stepped.
        int sx = dir.X>0 ? 1 : -1, sy = dir.Y>0 ? 1 : -1, sz = dir.Z>0 ? 1 : -1;
        // Abs keeps step distances positive for both directions. A zero component yields infinity
        // rather than an exception.
        float tdx = System.MathF.Abs(1f/dir.X), tdy = System.MathF.Abs(1f/dir.Y), tdz = System.MathF.Abs(1f/dir.Z);
        float tx = (dir.X>0 ? ix+1-origin.X : origin.X-ix) * tdx;
        float ty = (dir.Y>0 ? iy+1-origin.Y : origin.Y-iy) * tdy;
        float tz = (dir.Z>0 ? iz+1-origin.Z : origin.Z-iz) * tdz;
        int face = -1; float tEntry = 0f;
        // The 256-step cap ends the walk even when maxDist is very large.
        for (int i=0;i<256 && tEntry<=maxDist;i++)
        {
            ushort b = w.GetBlock(ix,iy,iz);
            // Face stays -1 until the first step, so the origin cell is never reported.
            if (pending != null && face >= 0)
            {
                // Pending edits are checked only in empty or liquid cells, so a solid world block
                // takes priority over them.
                if (b == 0 || Blocks.IsLiquid(b))
                {
                    ushort pb = pending(ix, iy, iz);
                    if (pb != 0) return new RayHit(ix, iy, iz, face, pb, tEntry);
                }
            }
            if (b!=0 && !Blocks.IsLiquid(b) && face >= 0)
            {
                // check if the ray actually hits the block's geometry (slabs, torches, etc)
                var box = Blocks.ShapeBox(w.GetBlock, ix, iy, iz, b);
                // No shape box means a full cube, hit at the cell entry distance.
                if (!box.HasValue) return new RayHit(ix, iy, iz, face, b, tEntry);
                // slab AABB intersection (local within cell [0,1])
                var bb = box.Value;
                var aabbMin = new System.Numerics.Vector3(ix, iy, iz) + bb.Item1;
                var aabbMax = new System.Numerics.Vector3(ix, iy, iz) + bb.Item2;
                // standard ray-box
                float tMin = 0f, tMax = maxDist;
                bool hit = true;
                for (int a = 0; a < 3 && hit; a++) {
                    float o = a==0?origin.X:a==1?origin.Y:origin.Z;
                    float d = a==0?dir.X:a==1?dir.Y:dir.Z;
                    float mn = a==0?aabbMin.X:a==1?aabbMin.Y:aabbMin.Z;
                    float mx = a==0?aabbMax.X:a==1?aabbMax.Y:aabbMax.Z;
                    // A ray parallel to this axis hits only if the origin lies inside the box's
                    // range on it.
                    if (System.MathF.Abs(d) < 1e-6f) { if (o<mn||o>mx) hit=false; continue; }
                    float t1 = (mn - o)/d, t2 = (mx - o)/d;
                    if (t1 > t2) { var tmp=t1;t1=t2;t2=tmp; }
                    tMin = System.MathF.Max(tMin, t1);
                    tMax = System.MathF.Min(tMax, t2);
                    if (tMin > tMax) hit=false;
                }
                if (hit) return new RayHit(ix, iy, iz, face, b, tMin);
                // else continue DDA (ray missed the slab)
            }
            // On ties, y or z is stepped before x. Face is even when stepping negative and odd
            // when stepping positive.
            if (tx<ty && tx<tz){ ix+=sx; tEntry=tx; tx+=tdx; face = sx>0?1:0; }
            else if (ty<tz)    { iy+=sy; tEntry=ty; ty+=tdy; face = sy>0?3:2; }
            else                { iz+=sz; tEntry=tz; tz+=tdz; face = sz>0?5:4; }
        }
        return null;
    }
}
