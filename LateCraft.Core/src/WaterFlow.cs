namespace LateCraft.Core;

// Flow rules expressed as neighbours touching each other: each cell looks only at
// the cell above and its four sides, and takes its distance from the nearest fed
// neighbour, so remaining reach is the delta to a source rather than a stored counter.
public sealed class WaterFlow
{
    readonly ushort _fluid;
    readonly int _reach;
    readonly Queue<(int, int, int)> _todo = [];
    readonly HashSet<(int, int, int)> _queued = [];
    readonly Dictionary<(int, int, int), int> _dist = [];
    public WaterFlow(ushort fluid = Blocks.Water, int reach = 300) { _fluid = fluid; _reach = reach; }
    public int Reach => _reach;
    public int Pending => _todo.Count;
    public void Poke(int x, int y, int z)
    {
        Add(x, y, z); Add(x + 1, y, z); Add(x - 1, y, z); Add(x, y, z + 1); Add(x, y, z - 1); Add(x, y - 1, z);
    }
    /// <summary>
    /// (uint)y &lt; Chunk.Height also rejects negative y; _queued stops a pending cell from being enqueued
    /// twice.
    /// </summary>
    void Add(int x, int y, int z) { if ((uint)y < Chunk.Height && _queued.Add((x, y, z))) _todo.Enqueue((x, y, z)); }
    static bool Open(ushort b) => b == 0 || (Blocks.Defs[b].Shape == BlockShape.Cross && b != 35);
    bool Holds(ushort b) => Blocks.IsSolid(b) || b == _fluid;
    /// <summary>
    /// Cells with no recorded distance, such as placed sources, count as distance 0.
    /// </summary>
    int Dist(int x, int y, int z) => _dist.TryGetValue((x, y, z), out var d) ? d : 0;
    // get sees our own world AND the fluid we have already decided this tick.
    public List<(int x, int y, int z, ushort b)> Step(Func<int, int, int, ushort?> get, int max = 48)
    {
        var writes = new List<(int x, int y, int z, ushort b)>();
        var wet = new HashSet<(int, int, int)>();
        var raw = get;
        // Cells filled earlier in this step read as fluid to later cells in the same step.
        get = (x, y, z) => wet.Contains((x, y, z)) ? _fluid : raw(x, y, z);
        // Cells queued during this call wait for the next Step; stopping at max leaves the rest
        // queued.
        var n = _todo.Count;
        for (int i = 0; i < n && writes.Count < max; i++)
        {
            var (x, y, z) = _todo.Dequeue();
            _queued.Remove((x, y, z));
            var here = get(x, y, z);
            if (here is null || !Open((ushort)here)) continue;
            int best = -1;
            var a = get(x, y + 1, z);
            // Distance is copied unchanged downward, so falling uses no reach.
            if (a == _fluid) best = Dist(x, y + 1, z);        // falling beats levelling
            else foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                var b = get(x + dx, y, z + dz);
                // Sideways flow needs the neighbour to rest on something solid or on fluid.
                if (b == _fluid && get(x + dx, y - 1, z + dz) is ushort below && Holds(below))
                {
                    var d = Dist(x + dx, y, z + dz) + 1;
                    // With reach 300, a neighbour at 299 gives 300 and is accepted; one at 300
                    // gives 301 and is rejected.
                    if (d <= _reach && (best < 0 || d < best)) best = d;
                }
            }
            if (best < 0) continue;
            _dist[(x, y, z)] = best;
            // lava becomes a curtain block where it meets water on any of its four sides or
            // above; a curtain does not spread further.
            if (_fluid == Blocks.Lava
                && (raw(x + 1, y, z) == Blocks.Water || raw(x - 1, y, z) == Blocks.Water
                 || raw(x, y, z + 1) == Blocks.Water || raw(x, y, z - 1) == Blocks.Water
                 || raw(x, y + 1, z) == Blocks.Water))
            { writes.Add((x, y, z, (ushort)9)); continue; }
            writes.Add((x, y, z, _fluid)); wet.Add((x, y, z));
            Add(x, y - 1, z); Add(x + 1, y, z); Add(x - 1, y, z); Add(x, y, z + 1); Add(x, y, z - 1);
            // Upper diagonals are requeued because this cell can now be the floor under their
            // sideways flow.
            Add(x + 1, y + 1, z); Add(x - 1, y + 1, z); Add(x, y + 1, z + 1); Add(x, y + 1, z - 1);
        }
        // drop the distance table once it grows too large
        if (_dist.Count > 3_000_000) _dist.Clear();
        return writes;
    }
}
