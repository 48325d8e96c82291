using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>Hundens adfærdstilstande.</summary>
public enum DogMode : byte { Follow, Stay, Lie, Go, Attack }
