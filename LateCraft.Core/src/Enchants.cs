using LiteNetLib.Utils;

namespace LateCraft.Core;

/// <summary>
/// Fire enchants, op til tre niveauer. Enchants ligger i to bits pr. enchant i
/// ItemStack.Ench – slid (Wear) bliver urørt.
/// </summary>
public static class Enchants
{
    public static readonly string[] Da = { "Effektivitet", "Skarphed", "Holdbarhed", "Held" };
    public static readonly string[] Roman = { "", "I", "II", "III" };

    /// <summary>
    /// Two bits per enchant at bit 2*e, so levels run 0..3; e.g. bits 9 give enchant 0 level 1 and
    /// enchant 1 level 2.
    /// </summary>
    public static int Level(byte bits, Enchant e) => (bits >> ((byte)e * 2)) & 3;
    /// <summary>
    /// The enchant's two bits are cleared before the new level is OR-ed in, so lowering a level
    /// works and other enchants stay intact; levels above 3 are stored as 3.
    /// </summary>
    public static byte With(byte bits, Enchant e, int level) =>
        (byte)((bits & ~(3 << ((byte)e * 2))) | (Math.Clamp(level, 0, 3) << ((byte)e * 2)));

    /// <summary>Hvad en genstand kan bøjes på – holdbarhed til alt med slidmåler.</summary>
    public static Enchant[] For(ItemDef d) => d.Kind switch
    {
        ItemKind.Tool when d.Tool == ToolKind.Pickaxe =>
            new[] { Enchant.Efficiency, Enchant.Unbreaking, Enchant.Fortune },
        ItemKind.Tool => new[] { Enchant.Efficiency, Enchant.Unbreaking, Enchant.Sharpness },
        ItemKind.Weapon => new[] { Enchant.Sharpness, Enchant.Unbreaking },
        ItemKind.Gun => new[] { Enchant.Sharpness, Enchant.Unbreaking },
        _ => Array.Empty<Enchant>(),
    };

    /// <summary>Pris for NÆSTE niveau: XP-niveauer i stigende mængde + en guldbarre til første niveau, ellers en diamant.</summary>
    public static (int levels, ushort material) Cost(int nextLevel)
        => (nextLevel * 3, nextLevel == 1 ? Items.GoldIngot : Items.Diamond);

    public static string Describe(byte bits)
    {
        var parts = new List<string>();
        // Index i doubles as the Enchant value and the Da index, so both must keep the same order;
        // level 0 is skipped, and no enchants gives "".
        for (byte i = 0; i < 4; i++)
        {
            int l = Level(bits, (Enchant)i);
            if (l > 0) parts.Add($"{Da[i]} {Roman[l]}");
        }
        return string.Join(", ", parts);
    }

    // Wire: id, count, wear, ench.
    public static void Write(NetDataWriter w, ItemStack s)
    {
        // Read takes the fields back in this order and width: id, two 16-bit values, then one
        // byte.
        w.Put(s.Id);
        w.Put((ushort)s.Count);
        w.Put((ushort)s.Wear);
        w.Put(s.Ench);
    }
    public static ItemStack Read(NetDataReader r) => new()
    {
        Id = r.GetUShort(),
        Count = r.GetUShort(),
        Wear = r.GetUShort(),
        Ench = r.GetByte(),
    };
}
