/*
 * Keeps each container's slot array in a dictionary keyed by block coordinate and persists them to
 * containers.bin in a fixed binary layout. Get creates entries on demand. Save writes only
 * non-empty containers. Load merges the file's entries into the dictionary without clearing it.
 */
namespace LateCraft.Core;

/// <summary>
/// Indhold i beholdere gemmes af serveren: koordinaten er nøglen,
/// indholdet er 27 stakke.
/// </summary>
public sealed class ContainerStore
{
    public const int ChestSlots = 27;
    public readonly Dictionary<(int, int, int), ItemStack[]> All = new();

    public ItemStack[] Get(int x, int y, int z)
    {
        // On first access a 27-slot array is created and stored, so the returned array is the
        // stored one and edits to it persist.
        if (!All.TryGetValue((x, y, z), out var a)) All[(x, y, z)] = a = new ItemStack[ChestSlots];
        return a;
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        using var f = File.Create(Path.Combine(folder, "containers.bin"));
        using var w = new BinaryWriter(f);
        // Containers whose stacks all report Empty are skipped, so they are absent after the next
        // Load.
        var live = All.Where(kv => kv.Value.Any(s => !s.Empty)).ToList();
        w.Write(live.Count);
        foreach (var ((x, y, z), slots) in live)
        {
            w.Write(x); w.Write(y); w.Write(z);
            // Load sizes each array from this count rather than from ChestSlots.
            w.Write(slots.Length);
            // Load reads these back as ushort, int, int, byte in this order, so the member types
            // must match those widths.
            foreach (var s in slots) { w.Write(s.Id); w.Write(s.Count); w.Write(s.Wear); w.Write(s.Ench); }
        }
    }

    public void Load(string folder)
    {
        string path = Path.Combine(folder, "containers.bin");
        if (!File.Exists(path)) return;
        using var f = File.OpenRead(path);
        using var rd = new BinaryReader(f);
        int count = rd.ReadInt32();
        for (int k = 0; k < count; k++)
        {
            int x = rd.ReadInt32(), y = rd.ReadInt32(), z = rd.ReadInt32();
            int n = rd.ReadInt32();
            var slots = new ItemStack[n];
            for (int i = 0; i < n; i++)
                slots[i] = new ItemStack { Id = rd.ReadUInt16(), Count = rd.ReadInt32(), Wear = rd.ReadInt32(), Ench = rd.ReadByte() };
            // Keys from the file overwrite existing entries, and entries not in the file stay.
            All[(x, y, z)] = slots;
        }
    }
}
