using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>Alle indstillinger, gemt som settings.json i LateCraft-mappen (settings2.json for spiller 2), til at rette i hånden.</summary>
public sealed class Settings
{
    /// <summary>The LateCraft folder: settings, worlds and (one level above the worlds) the speech model.</summary>
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LateCraft");
    public static string WorldsFolder => Path.Combine(Folder, "worlds");

    // konto og net
    public string Name = "", LcToken = "", Server = "playhub.example", Api = "https://game.example/game/lc_api.php", Language = "da";
    public int Port = 25600;
    public long CloudAt, LastSeed;
    // grafik og skærm
    public string Preset = "";
    public int RenderDistance = 8, ShadowSize = 2048, TextureRes = 16, WindowMode, FpsCap, CoopSplit;
    public bool Shadows = true, WavingPlants = true, AutoRes = true, VSync = true;
    public float ShadowDistance = 64, ShadowSoft = 0.5f, ShadowStrength = 0.8f, FarBlur = 0.5f, MotionBlur = 0.25f, RenderScale = 1, Fov = 70;
    // lyd
    public float Volume = 0.8f, MusicVolume = 0.5f, VolBlocks = 1, VolSteps = 1, VolAnimals = 1, VolWeather = 1, VolAmbient = 1, VolVoice = 1;
    // effekter
    public float FlyTime = 0.35f, FlyArc = 0.35f, FlySpin = 1, WhooshVolume = 0.5f, PullRange = 8;
    public int FlyStyle;
    public bool LandEffect = true, HoverBlocks = true, BreakPause;
    public float HoverHeight = 0.23f, HoverBob = 0.025f, HoverSpin = 1.4f, HandBob = 1, Breath = 1, SignTime = 3, BreakPauseTime = 0.6f, DigBits = 1;
    // spil og styring
    public float Sensitivity = 1, PadLook = 1;
    public int MicMode = 1;
    public bool ChatSound = true, VoiceCommandsOn, PadInvertY, LeftHanded;
    // figur
    public uint SkinTone = 0xFFE0AC86, Hair = 0xFF4A3020, Shirt = 0xFF2F7FD0, Pants = 0xFF2C3550;
    public int SkinStyle, SkinSize, SkinBuild, SkinOutfit, SkinShoes, SkinExtras;
    public string SkinPaint = "";
    // diverse
    public float FishBestKg;
    public ushort FishBestItem;
    public string LiveWho = "friends";
    public bool LiveGameSound = true, ShotContest;

    [JsonIgnore] public uint[]? PaintPixels => Skin.PaintFromText(SkinPaint);
    [JsonIgnore] public Skin Skin => new()
    {
        SkinTone = SkinTone, Hair = Hair, Shirt = Shirt, Pants = Pants, Style = (byte)SkinStyle, Paint = PaintPixels,
        Size = (byte)SkinSize, Build = (byte)SkinBuild, Outfit = (byte)SkinOutfit, Shoes = (byte)SkinShoes, Extras = (byte)SkinExtras
    };

    /// <summary>What follows the account between computers: language, figure, sound, controls and effects (not this machine's graphics, server or token).</summary>
    static readonly string[] CloudKeys =
    {
        nameof(Language), nameof(SkinTone), nameof(Hair), nameof(Shirt), nameof(Pants), nameof(SkinStyle), nameof(SkinSize), nameof(SkinBuild),
        nameof(SkinOutfit), nameof(SkinShoes), nameof(SkinExtras), nameof(SkinPaint), nameof(Volume), nameof(MusicVolume), nameof(VolBlocks),
        nameof(VolSteps), nameof(VolAnimals), nameof(VolWeather), nameof(VolAmbient), nameof(VolVoice), nameof(Sensitivity), nameof(MicMode),
        nameof(ChatSound), nameof(PadLook), nameof(PadInvertY), nameof(LeftHanded), nameof(Fov), nameof(FlyTime), nameof(FlyStyle), nameof(FlyArc),
        nameof(FlySpin), nameof(WhooshVolume), nameof(PullRange), nameof(LandEffect), nameof(HoverBlocks), nameof(HoverHeight), nameof(HoverBob),
        nameof(HoverSpin), nameof(HandBob), nameof(Breath), nameof(SignTime), nameof(BreakPause), nameof(BreakPauseTime), nameof(DigBits)
    };
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, IncludeFields = true };
    readonly object _lock = new();
    string _path = "";

    /// <summary>"" is the player at the keyboard, "2" the split-screen guest; a missing or broken file gives the defaults.</summary>
    public static Settings Load(string key)
    {
        var path = Path.Combine(Folder, "settings" + key + ".json");
        Settings? s = null;
        try { if (File.Exists(path)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Opts); } catch { }
        s ??= new Settings();
        s._path = path;
        return s;
    }

    /// <summary>Also called from network threads and while the window closes: written whole through a temp file, never throws.</summary>
    public void Save()
    {
        if (_path == "") return;
        lock (_lock)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(this, Opts));
                File.Move(_path + ".tmp", _path, true);
            }
            catch (Exception e) { Console.WriteLine("settings not saved: " + e.Message); }
    }

    /// <summary>The account's share as compact JSON, always in the same order, so two copies compare as strings.</summary>
    public string CloudJson()
    {
        var d = new Dictionary<string, object?>();
        foreach (var k in CloudKeys) d[k] = typeof(Settings).GetField(k)!.GetValue(this);
        return JsonSerializer.Serialize(d);
    }

    /// <summary>Takes the account's values that are present; the others keep what they were.</summary>
    public void ApplyCloud(JsonElement e)
    {
        foreach (var k in CloudKeys)
            if (e.TryGetProperty(k, out var v))
                try { var f = typeof(Settings).GetField(k)!; f.SetValue(this, v.Deserialize(f.FieldType)); } catch { }
    }
}
