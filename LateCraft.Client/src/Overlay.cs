using System.Numerics;
using LateCraft.Core;
using Silk.NET.Input;

namespace LateCraft.Client;

/// <summary>Hvilket panel der vises oven på spillet.</summary>
enum Overlay { None, Pause, Inventory, Chat, Dead, Admin, Land, Social, Replay }
