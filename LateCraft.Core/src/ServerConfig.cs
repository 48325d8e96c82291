/*
 * Holds the dedicated server's settings, read from a JSON file or, when the file is absent,
 * written out with the defaults shown and returned. Properties missing from the file keep their
 * defaults. No naming policy is set, so JSON keys match the property names as written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LateCraft.Core;

/// <summary>server.json på den dedikerede server.</summary>
public sealed class ServerConfig
{
    public string Name { get; set; } = "LateCraft Official";
    public string Motd { get; set; } = "Velkommen til LateCraft!";
    public int Port { get; set; } = 25600;
    public int MaxPlayers { get; set; } = 64;
    /// <summary>
    /// Stores the world type by its enum name instead of its number, both when writing and reading.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WorldType WorldType { get; set; }
    public bool RequireLogin { get; set; }
    public long Seed { get; set; } = 20261127;
    public int LimitedSize { get; set; } = 4096;
    public string WorldFolder { get; set; } = "world";
    public int SaveEverySeconds { get; set; } = 60;
    public int TickRate { get; set; } = 20;
    public float DayLengthMinutes { get; set; } = 20f;
    public bool Weather { get; set; } = true;
    public bool Pvp { get; set; } = true;
    public bool Official { get; set; } = true;
    public string DailyRestart { get; set; } = "05:00";
    public string[] Admins { get; set; } = Array.Empty<string>();
    public Dictionary<string, string> Roles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] Banned { get; set; } = Array.Empty<string>();
    public string LicenseKey { get; set; } = "";
    public string Api { get; set; } = "https://game.example/game/lc_api.php";

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static ServerConfig LoadOrCreate(string path)
    {
        // A file containing just "null" yields defaults; malformed JSON throws.
        if (File.Exists(path)) return JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), Opts) ?? new();
        var c = new ServerConfig();
        // Writes the defaults indented, ready for hand editing.
        File.WriteAllText(path, JsonSerializer.Serialize(c, Opts));
        return c;
    }
}
