using System.Numerics;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>Hvilken skærm spillet viser.</summary>
enum Screen { Menu, NewWorld, Settings, Skin, Connecting, Playing, Saved, Servers, Login, Splash }
