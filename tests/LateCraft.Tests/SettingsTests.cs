using System.Text.Json;
using LateCraft.Client;
using Xunit;

namespace LateCraft.Tests;

public class SettingsTests
{
    static string FileOf(string key) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LateCraft", "settings" + key + ".json");

    // The player's ("") and the guest's ("2") real files are put back afterwards.
    static void Keeping(Action body)
    {
        var saved = new[] { "", "2" }.ToDictionary(k => k, k => File.Exists(FileOf(k)) ? File.ReadAllBytes(FileOf(k)) : null);
        try { body(); }
        finally
        {
            foreach (var (k, bytes) in saved)
                if (bytes != null) File.WriteAllBytes(FileOf(k), bytes); else File.Delete(FileOf(k));
        }
    }

    [Fact]
    public void ChangedValueSurvivesSaveAndLoad_AndTheGuestIsKeptApart() => Keeping(() =>
    {
        var me = Settings.Load("");
        me.RenderDistance = 13; me.Name = "Anna"; me.SkinExtras = 5; me.Shadows = false;
        // Save is also called from network threads at the same time.
        Parallel.For(0, 8, _ => me.Save());
        var guest = Settings.Load("2");
        guest.Name = "Bo"; guest.Save();

        var back = Settings.Load("");
        Assert.Equal((13, "Anna", 5, false), (back.RenderDistance, back.Name, back.SkinExtras, back.Shadows));
        Assert.Equal((byte)5, back.Skin.Extras);
        Assert.Equal("Bo", Settings.Load("2").Name);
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
