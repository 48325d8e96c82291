/*
 * Snapshots a player's body and inventory as a JSON-serializable object and restores them. From
 * copies position, vitals, limbs, infection, knowledge, counters and stacks, with each stack
 * flattened to an int array of id, count, wear and ench. ApplyTo writes the values back, turning
 * malformed or unknown stacks into empty ones. ToJson and FromJson convert to and from text with
 * System.Text.Json.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LateCraft.Core;

public sealed class PlayerSave
{
    static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// NaN means no saved position, and ApplyTo then leaves the body where it is.
    /// </summary>
    public float X { get; set; } = float.NaN;
    public float Y { get; set; }
    public float Z { get; set; }
    public float Health { get; set; } = 20;
    public float Stamina { get; set; } = 20;
    public byte[] Limbs { get; set; } = new byte[4];
    public float[] Infection { get; set; } = new float[4];
    public int[][] Inv { get; set; } = Array.Empty<int[]>(); // id,count,wear,ench
    public int[] Offhand { get; set; } = Array.Empty<int>();
    public int[][] Armor { get; set; } = Array.Empty<int[]>();
    public float Nourish { get; set; } = 0.6f;

    public float[][] Vehicles { get; set; } = Array.Empty<float[]>();
    public int[][] CartItems { get; set; } = Array.Empty<int[]>();
    public int[] CartChests { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Knowledge flags are stored through a uint cast, so a set high bit round-trips as a negative
    /// int.
    /// </summary>
    public int Known { get; set; }
    public int ToolsMade { get; set; }
    public float Xp { get; set; }
    public int Dogs { get; set; }
    public float RunDistance { get; set; }
    public float DigCount { get; set; }
    public float Shots { get; set; }

    /// <summary>
    /// Infection is cloned, so later changes to the body do not alter the snapshot.
    /// </summary>
    public static PlayerSave From(PlayerBody me, Inventory inv, float xp) => new()
    {
        X = me.Pos.X,
        Y = me.Pos.Y,
        Z = me.Pos.Z,
        Health = me.Health,
        Stamina = me.Stamina,
        Limbs = me.Limbs.Select(l => (byte)l).ToArray(),
        Infection = (float[])me.Infection.Clone(),
        Known = (int)me.Known,
        ToolsMade = me.ToolsMade,
        Xp = xp,
        Inv = inv.Items.Select(s => new[] { (int)s.Id, s.Count, s.Wear, (int)s.Ench }).ToArray(),
        Offhand = new[] { (int)inv.Offhand.Id, inv.Offhand.Count, inv.Offhand.Wear, (int)inv.Offhand.Ench },
        RunDistance = me.RunDistance,
        DigCount = me.DigCount,
        Shots = me.Shots,
        Nourish = me.Nourish,
        Armor = inv.Armor.Select(s => new[] { (int)s.Id, s.Count, s.Wear, (int)s.Ench }).ToArray(),
    };

    public void ApplyTo(PlayerBody me, Inventory inv, bool position = true, bool keepHealth = true)
    {
        if (position && !float.IsNaN(X)) me.Pos = new Vector3(X, Y, Z);
        me.RunDistance = RunDistance;
        me.DigCount = DigCount;
        me.Shots = Shots;
        me.Nourish = Nourish;
        // Exactly four armor slots are filled. An entry that is missing, shorter than four ints,
        // or has an id unknown to Items.Get becomes an empty stack, and the stored count is
        // replaced by 1.
        for (int i = 0; i < 4; i++)
            inv.Armor[i] = i < Armor.Length && Armor[i].Length >= 4 && Items.Get((ushort)Armor[i][0]) != null
                ? new ItemStack { Id = (ushort)Armor[i][0], Count = 1, Wear = Armor[i][2], Ench = (byte)Armor[i][3] }
                : new ItemStack();
        inv.Offhand = Offhand.Length >= 4 && Items.Get((ushort)Offhand[0]) != null
            ? new ItemStack { Id = (ushort)Offhand[0], Count = Offhand[1], Wear = Offhand[2], Ench = (byte)Offhand[3] }
            : new ItemStack();
        // A saved health of 0 or below restores MaxHealth, so a player saved while dead comes back
        // at full health.
        if (keepHealth) me.Health = Health <= 0 ? me.MaxHealth : Health;
        me.Stamina = Stamina;
        // For example, with two saved limbs only limbs 0 and 1 are set and 2 and 3 keep their
        // current state. A missing infection value becomes 0.
        for (int i = 0; i < 4 && i < Limbs.Length; i++)
        {
            me.Limbs[i] = (LimbState)Limbs[i];
            me.Infection[i] = i < Infection.Length ? Infection[i] : 0;
        }
        me.Known = (Knowledge)(uint)Known;
        me.ToolsMade = ToolsMade;
        // The slot count comes from inv.Items, so extra saved entries are dropped and missing ones
        // become empty.
        for (int i = 0; i < inv.Items.Length; i++)
            inv.Items[i] = i < Inv.Length && Inv[i].Length >= 4 && Items.Get((ushort)Inv[i][0]) != null
                ? new ItemStack { Id = (ushort)Inv[i][0], Count = Inv[i][1], Wear = Inv[i][2], Ench = (byte)Inv[i][3] }
                : new ItemStack();
    }

    public string ToJson() => JsonSerializer.Serialize(this, Opts);
    public static PlayerSave? FromJson(string s)
    {
        // Any deserialization exception, such as malformed JSON, yields null, and callers must
        // handle null.
        try { return JsonSerializer.Deserialize<PlayerSave>(s, Opts); }
        catch { return null; }
    }
}
