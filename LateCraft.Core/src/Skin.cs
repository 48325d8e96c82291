/*
 * Describes a player's look and sends it over the network, with painted skin as a sparse list of
 * non-zero pixels. Read clamps each option to its range and forces painted pixels opaque.
 * PaintToText and PaintFromText store paint as fixed-width hex.
 */
using System.Globalization;
using LiteNetLib.Utils;

namespace LateCraft.Core;

/// <summary>Udseende: tone, hår, trøje, bukser, figur, tilbehør og egen malet hud.</summary>
public struct Skin
{
    public uint SkinTone, Hair, Shirt, Pants;
    public byte Style;          // bit0-3 frisure, bit4 eget ansigt
    public uint[]? Paint;
    public byte Size, Build, Outfit, Shoes, Extras;

    // Extras-bits
    public const byte Glasses = 1, Sunglasses = 2, Watch = 4, Cap = 8, Backpack = 16;

    // Malet hud: mål og forskydninger i Paint
    public const int W = 8, FaceH = 8, BodyH = 12;
    /// <summary>
    /// Paint layout, 8 pixels wide: face 8x8 at 0, shirt front 8x12 at 64, shirt back 8x12 at 160,
    /// legs 8x12 at 256, 352 pixels in all.
    /// </summary>
    public const int Face = 0, ShirtFront = 64, ShirtBack = 160, Legs = 256, PaintSize = 352;

    /// <summary>
    /// Any Size other than 1 or 2 scales as 1.
    /// </summary>
    public float Scale => Size switch { 1 => 0.55f, 2 => 1.55f, _ => 1f };
    public float Breadth => Build switch { 1 => 0.8f, 2 => 1.25f, _ => 1f };
    public int HairStyle => Style & 15;
    public bool OwnFace => (Style & 16) != 0;

    public static Skin Default => new()
    {
        SkinTone = 0xFFE0AC86,
        Hair = 0xFF4A3020,
        Shirt = 0xFF2F7FD0,
        Pants = 0xFF2C3550
    };

    public void Write(NetDataWriter w)
    {
        w.Put(SkinTone); w.Put(Hair); w.Put(Shirt); w.Put(Pants);
        w.Put(Style); w.Put(Size); w.Put(Build); w.Put(Outfit); w.Put(Shoes); w.Put(Extras);
        // The count of non-zero pixels goes first so Read knows how many index/colour pairs
        // follow.
        int count = 0;
        if (Paint != null) foreach (var c in Paint) if (c != 0) count++;
        w.Put((ushort)count);
        if (Paint != null)
            for (int i = 0; i < Paint.Length && i < PaintSize; i++)
                if (Paint[i] != 0) { w.Put((ushort)i); w.Put(Paint[i]); }
    }

    public static Skin Read(NetDataReader r)
    {
        var s = new Skin
        {
            SkinTone = r.GetUInt(),
            Hair = r.GetUInt(),
            Shirt = r.GetUInt(),
            Pants = r.GetUInt(),
            Style = r.GetByte()
        };
        // Modulo keeps each option in range, e.g. a Size of 4 becomes 1.
        s.Size = (byte)(r.GetByte() % 3);
        s.Build = (byte)(r.GetByte() % 3);
        s.Outfit = (byte)(r.GetByte() % 4);
        s.Shoes = (byte)(r.GetByte() % 3);
        // Only the five Extras bits, Glasses through Backpack, are kept.
        s.Extras = (byte)(r.GetByte() & 31);
        // Count is capped at 352, and indexes past the array are read but discarded.
        int count = Math.Min((int)r.GetUShort(), PaintSize);
        if (count > 0)
        {
            s.Paint = new uint[PaintSize];
            for (int i = 0; i < count; i++)
            {
                int idx = r.GetUShort();
                uint c = r.GetUInt();
                // Alpha is forced to 0xFF, e.g. 0x00123456 becomes 0xFF123456, so a received pixel
                // is never 0.
                if (idx < PaintSize) s.Paint[idx] = c | 0xFF000000;
            }
        }
        return s;
    }

    /// <summary>Malet hud som hex-tekst (8 tegn pr. pixel), tom hvis intet er malet.</summary>
    public static string PaintToText(uint[]? p) =>
        p == null || p.All(c => c == 0) ? "" : string.Concat(p.Select(c => c.ToString("X8")));

    public static uint[]? PaintFromText(string t)
    {
        // Needs at least 2816 characters (352 × 8); each pixel that fails to parse as hex becomes
        // 0.
        if (string.IsNullOrEmpty(t) || t.Length < PaintSize * 8) return null;
        var p = new uint[PaintSize];
        for (int i = 0; i < PaintSize; i++)
            p[i] = uint.TryParse(t.AsSpan(i * 8, 8), NumberStyles.HexNumber, null, out var c) ? c : 0;
        return p;
    }
}
