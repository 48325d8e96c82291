using System.Diagnostics;
using Xunit;

namespace LateCraft.Tests;

// Starts the built game as a player would (it needs a display: run the tests under xvfb-run).
public class SmokeTests
{
    [Fact]
    public void TheGameStartsPlaysAWorldAndDrawsIt()
    {
        string shot = Path.Combine(Path.GetTempPath(), $"lc-smoke-{Environment.ProcessId}.png");
        File.Delete(shot);
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        // its own settings and worlds folder, not the user's
        string config = Directory.CreateTempSubdirectory("lc-smoke").FullName, worlds = Path.Combine(config, "LateCraft", "worlds");
        psi.Environment["XDG_CONFIG_HOME"] = config;
        // world 10 is played first, with a saved dog and car; neither may follow into world 11
        Directory.CreateDirectory(Path.Combine(worlds, "test-10"));
        File.WriteAllText(Path.Combine(worlds, "test-10", "player.json"), """{"Dogs":2,"Vehicles":[[0,0.5,70,0.5,0]]}""");
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "LateCraft.dll"), "--play", "10", "--play", "11", "--shot", shot, "--frames", "60" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { }; p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        Assert.True(p.WaitForExit(180_000), "the game did not end by itself");
        Assert.Equal(0, p.ExitCode);
        var px = RenderTests.DecodePng(File.ReadAllBytes(shot));
        // a drawn world is not one flat colour
        Assert.True(px.Chunk(4).Select(c => (c[0] / 32, c[1] / 32, c[2] / 32)).Distinct().Count() > 20);
        var save = LateCraft.Core.PlayerSave.FromJson(File.ReadAllText(Path.Combine(worlds, "test-11", "player.json")))!;
        Assert.Equal((0, 0), (save.Dogs, save.Vehicles.Length));
    }
}
