using System.Text.Json;
using LateCraft.Client;
using Xunit;

namespace LateCraft.Tests;

public class SettingsTests
{
    static string FileOf(string key) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LateCraft", "settings" + key + ".json");

    // The guest's ("2") real file is put back afterwards; the player's ("") is only read, since a started game may write it.
    static void Keeping(Action body)
    {
        var bytes = File.Exists(FileOf("2")) ? File.ReadAllBytes(FileOf("2")) : null;
        try { body(); }
        finally { if (bytes != null) File.WriteAllBytes(FileOf("2"), bytes); else if (File.Exists(FileOf("2"))) File.Delete(FileOf("2")); }
    }

    [Fact]
    public void ChangedValueSurvivesSaveAndLoad_AndTheGuestIsKeptApart() => Keeping(() =>
    {
        string tag = "guest-" + Guid.NewGuid().ToString("N");
        var guest = Settings.Load("2");
        guest.RenderDistance = 13; guest.Name = tag; guest.SkinExtras = 5; guest.Shadows = false;
        // Save is also called from network threads at the same time.
        Parallel.For(0, 8, _ => guest.Save());

        var back = Settings.Load("2");
        Assert.Equal((13, tag, 5, false), (back.RenderDistance, back.Name, back.SkinExtras, back.Shadows));
        Assert.Equal((byte)5, back.Skin.Extras);
        Assert.NotEqual(tag, Settings.Load("").Name);
    });

    [Fact]
    public void BrokenFileGivesDefaults() => Keeping(() =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf("2"))!);
        File.WriteAllText(FileOf("2"), "{ not json");
        var s = Settings.Load("2");
        Assert.Equal((25600, 16, 0xFFE0AC86u), (s.Port, s.TextureRes, s.SkinTone));
    });

    [Fact]
    public void CloudJsonRoundTripsTheAccountShareOnly()
    {
        var a = new Settings { Hair = 0xFF112233, Volume = 0.3f, Language = "de", SkinPaint = "ff", LcToken = "secret", RenderDistance = 20 };
        string json = a.CloudJson();
        var b = new Settings();
        b.ApplyCloud(JsonDocument.Parse(json).RootElement);
        Assert.Equal(json, b.CloudJson());
        Assert.Equal((0xFF112233u, "de"), (b.Hair, b.Language));
        // The token and this machine's graphics stay out of the account's copy.
        Assert.DoesNotContain("secret", json);
        Assert.Equal(("", 8), (b.LcToken, b.RenderDistance));
        // Fields the account lacks keep their value.
        b.ApplyCloud(JsonDocument.Parse("{\"Volume\":0.1}").RootElement);
        Assert.Equal((0.1f, 0xFF112233u), (b.Volume, b.Hair));
    }
}
