/*
 * Writes and reads one player's state as a fixed sequence of fields; Read must take the fields in
 * exactly the order Write puts them, so a field added to one needs the same place in the other.
 */
using LiteNetLib.Utils;
using System.Numerics;

namespace LateCraft.Core;

/// <summary>Position og tilstand for én spiller (sendes mange gange i sekundet).</summary>
public struct PlayerState
{
    public int Id;
    public Vector3 Pos;
    public float Yaw, Pitch;
    public byte Flags;
    public ushort Held;         // item.id (eller 0)
    public float Health;
    public byte Limbs;
    public byte Gesture;

    public void Write(NetDataWriter w)
    {
        w.Put(Id); w.Put(Pos.X); w.Put(Pos.Y); w.Put(Pos.Z);
        w.Put(Yaw); w.Put(Pitch); w.Put(Flags); w.Put(Held); w.Put(Health); w.Put(Limbs); w.Put(Gesture);
    }

    /// <summary>
    /// C# evaluates the initializer and the Vector3 arguments left to right, so X, Y and Z are read
    /// in the order Write sent them.
    /// </summary>
    public static PlayerState Read(NetDataReader r) => new()
    {
        Id = r.GetInt(),
        Pos = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()),
        Yaw = r.GetFloat(),
        Pitch = r.GetFloat(),
        Flags = r.GetByte(),
        Held = r.GetUShort(),
        Health = r.GetFloat(),
        Limbs = r.GetByte(),
        Gesture = r.GetByte()
    };
}
