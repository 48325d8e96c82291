namespace LateCraft.Client;

using System.Numerics;
using LateCraft.Core;

/// <summary>
/// Saved in player.json as a number: keep the order and add new kinds last. Car is the buggy
/// ("Minibil", the pickup truck that Vehicles draws).
/// </summary>
public enum VehicleKind { Car, Boat, Minecart, Balloon }

/// <summary>One placed vehicle; Vehicles moves, seats and draws it.</summary>
public sealed class Vehicle
{
    public VehicleKind Kind;
    /// <summary>A field, so the physics can set Pos.Y alone.</summary>
    public Vector3 Pos;
    /// <summary>Drawing and seat offset of a cart on a curve.</summary>
    public Vector3 Bend;
    public float Yaw, Speed, VelY, Wheel;
    /// <summary>1 on a hit, fading at 3/s: the red tint.</summary>
    public float Hurt;
    /// <summary>Three hits pick the vehicle back up.</summary>
    public int Hits;
    /// <summary>The cached rail layer; int.MinValue is none.</summary>
    public int CY = int.MinValue;
    /// <summary>Rail direction 0..3 (Blocks.RailDirs), -1 before the cart has one.</summary>
    public int DirI = -1;
    public bool OnRail;
    /// <summary>27 slots once a chest is put in a minecart.</summary>
    public ItemStack[]? Chest;

    /// <summary>The item that places this kind, given back when it is picked up.</summary>
    public ushort Item => Kind switch
    {
        VehicleKind.Boat => Items.Boat,
        VehicleKind.Car => Items.Buggy,
        VehicleKind.Minecart => Items.Minecart,
        _ => 0,
    };
}
