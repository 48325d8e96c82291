/*
 * Saves a world's per-chunk block changes to a folder and reads them back, with a world.json
 * header holding seed, type, size and ore seed. Save writes the header, then one c2 file per
 * chunk: a count followed by index/id pairs. Load reads the older c.* byte files first and the
 * c2.* files after, into the same per-chunk maps, so for an index found in both, the c2 value
 * wins. ReadOreSeed and ReadHeader each parse world.json on their own, and only ReadOreSeed turns
 * parse errors into null.
 */
using System.Text.Json;

namespace LateCraft.Core;

/// <summary>Verden gemmes som små, uafhængige filer pr. chunk.</summary>
public static class DeltaStore
{
    public static void Save(World w, string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "world.json"),
            JsonSerializer.Serialize(new { seed = w.Gen.Seed, type = w.Type.ToString(), size = w.LimitedSize, oreSeed = w.Gen.OreSeed }));
        foreach (var (pos, d) in w.Deltas)
        {
            // Atomisk: først til .tmp, så en flyt. Et nedbrud midt i skrivning må ikke ødelægge chunken.
            var path = Path.Combine(folder, $"c2.{pos.X}.{pos.Z}.bin");
            var tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var bw = new BinaryWriter(fs))
            {
                // The snapshot fixes the entry set, so the count written first always equals the
                // number of pairs that follow, which is what Load's loop relies on.
                var arr = d.ToArray();
                bw.Write(arr.Length);
                foreach (var (idx, id) in arr) { bw.Write(idx); bw.Write(id); }
            }
            File.Move(tmp, path, true);
            var old = Path.Combine(folder, $"c.{pos.X}.{pos.Z}.bin"); // engangs-migrering af ældre format
            // Without this delete, Load would also read the old byte file and could bring back
            // entries the c2 file no longer holds.
            if (File.Exists(old)) File.Delete(old);
        }
    }

    public static void Load(World w, string folder)
    {
        if (!Directory.Exists(folder)) return;
        // false comes first, so old byte files load before c2 files and c2 entries overwrite them.
        foreach (bool wide in new[] { false, true }) // gamle 8-bit-chunks læses stadig ind
        foreach (var f in Directory.GetFiles(folder, wide ? "c2.*.bin" : "c.*.bin"))
        {
            var p = Path.GetFileNameWithoutExtension(f).Split('.');
            // "c2.3.-1.bin" splits into ["c2","3","-1"], giving cx = 3 and cz = -1; any other
            // shape is skipped.
            if (p.Length != 3 || !int.TryParse(p[1], out var cx) || !int.TryParse(p[2], out var cz)) continue;
            using var br = new BinaryReader(File.OpenRead(f));
            int count = br.ReadInt32();
            var d = w.Deltas.GetOrAdd(new ChunkPos(cx, cz), _ => new());
            // Ids of 2048 or more are dropped; a byte id is always below that, so the check only
            // filters c2 data.
            for (int i = 0; i < count; i++) { int idx = br.ReadInt32(); ushort id = wide ? br.ReadUInt16() : br.ReadByte(); if (id < 2048) d[idx] = id; }
        }
    }

    /// <summary>Malm-frøet i world.json, hvis det findes.</summary>
    public static long? ReadOreSeed(string folder)
    {
        var path = Path.Combine(folder, "world.json");
        if (!File.Exists(path)) return null;
        // A missing file, a missing oreSeed or any parse error all give null.
        try { using var doc = JsonDocument.Parse(File.ReadAllText(path)); return doc.RootElement.TryGetProperty("oreSeed", out var el) ? el.GetInt64() : null; }
        catch { return null; }
    }

    /// <summary>Verdens frø, type og størrelse, hvis der findes en gemt verden.</summary>
    public static (long seed, WorldType type, int limit)? ReadHeader(string folder)
    {
        var path = Path.Combine(folder, "world.json");
        if (!File.Exists(path)) return null;
        // Unlike ReadOreSeed, this throws on malformed JSON or a missing seed, type or size; a
        // null type falls back to "Infinite".
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var el = doc.RootElement;
        return (el.GetProperty("seed").GetInt64(),
            Enum.Parse<WorldType>(el.GetProperty("type").GetString() ?? "Infinite"),
            el.GetProperty("size").GetInt32());
    }
}
