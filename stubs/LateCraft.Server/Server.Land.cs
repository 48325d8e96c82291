// Stand-in for the LateCraft game server, which is not in this repository: land claims, day jobs,
// regions, the block log and the admin ops of the client's F1/F2 panels.
using System.Text.Json;
using LateCraft.Core;

namespace LateCraft.Server;

public sealed partial class GameServer
{
    sealed class Landowner
    {
        public int Coins, Total, Hour;
        public string Job = "";
        public DateTime JobAt, HourAt;
        public List<string> Trust = new();
    }

    const int FreeClaims = 2, ClaimPrice = 50, MaxClaims = 16, HourCap = 200, JobHoldSeconds = 1800;
    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
    readonly Dictionary<(int, int), string> _claims = new();
    readonly Dictionary<string, Landowner> _land = new(NoCase);
    /// <summary>[id, x1, y1, z1, x2, y2, z2, flags] with x1 ≤ x2 etc.; flags 1 no monsters, 2 no animals, 4 build protected.</summary>
    readonly List<int[]> _regions = new();
    readonly Dictionary<(int, int, int), List<(string Who, DateTime At, ushort Old, ushort Now)>> _log = new();
    int _nextRegion = 1;

    Landowner LandOf(string name) => _land.TryGetValue(name, out var l) ? l : _land[name] = new();
    string RegionsJson() => JsonSerializer.Serialize(_regions);
    static string BlockName(ushort b) => Blocks.Defs[b]?.Name ?? b.ToString();

    /// <summary>Someone else's claim (unless let in) or a build-protected region; admins build anywhere.</summary>
    bool Refused(Player p, int x, int y, int z)
    {
        if (p.Role >= Role.Admin) return false;
        if (_claims.TryGetValue((x >> 4, z >> 4), out var owner) && !NoCase.Equals(owner, p.Name) && !LandOf(owner).Trust.Contains(p.Name, NoCase)) return true;
        return _regions.Any(g => (g[7] & 4) != 0 && x >= g[1] && x <= g[4] && y >= g[2] && y <= g[5] && z >= g[3] && z <= g[6]);
    }

    void Log(Player p, int x, int y, int z, ushort old, ushort now)
    {
        if (!_log.TryGetValue((x, y, z), out var l)) _log[(x, y, z)] = l = new();
        l.Add((p.Name, DateTime.UtcNow, old, now));
    }

    /// <summary>A day job pays for blocks the world put there: stone and ore (diamond 3), logs, dirt, sand and gravel; and for ripe crops.</summary>
    void Earn(Player p, ushort b, bool natural)
    {
        var l = LandOf(p.Name);
        int pay = l.Job switch
        {
            "miner" when natural => b == Blocks.DiamondOre ? 3 : Blocks.IsOre(b) || Blocks.IsOre2(b) ? 2 : b == Blocks.Stone ? 1 : 0,
            "lumberjack" when natural => Blocks.IsLog(b) ? 1 : 0,
            "digger" when natural => b is Blocks.Dirt or Blocks.Grass or Blocks.Sand or Blocks.Gravel ? 1 : 0,
            "farmer" => Blocks.IsCrop(b) && Farming.NextStage(b) == 0 ? 1 : 0,
            _ => 0
        };
        if (DateTime.UtcNow - l.HourAt > TimeSpan.FromHours(1)) { l.Hour = 0; l.HourAt = DateTime.UtcNow; }
        pay = Math.Min(pay, HourCap - l.Hour);
        l.Coins += pay; l.Total += pay; l.Hour += pay;
    }

    static int ChangeIn(Landowner l) => l.Job == "" ? 0 : Math.Max(0, JobHoldSeconds - (int)(DateTime.UtcNow - l.JobAt).TotalSeconds);

    /// <summary>claim, unclaim, trust NAME, untrust NAME, job KIND or info; every op is answered with LandData for the chunk the player stands on.</summary>
    void LandOp(Player p, string op, string arg)
    {
        var l = LandOf(p.Name);
        var cp = ChunkPos.Of((int)MathF.Floor(p.State.Pos.X), (int)MathF.Floor(p.State.Pos.Z));
        var here = (cp.X, cp.Z);
        int Mine() => _claims.Values.Count(o => NoCase.Equals(o, p.Name));
        string? no = null;
        switch (op)
        {
            case "claim":
                if (_claims.ContainsKey(here)) no = "That chunk is taken";
                else if (Mine() >= MaxClaims) no = $"You own {MaxClaims} chunks already";
                else if (Mine() >= FreeClaims && l.Coins < ClaimPrice) no = $"A chunk costs {ClaimPrice} coins";
                else { if (Mine() >= FreeClaims) l.Coins -= ClaimPrice; _claims[here] = p.Name; }
                break;
            case "unclaim":
                if (_claims.TryGetValue(here, out var o) && NoCase.Equals(o, p.Name)) _claims.Remove(here);
                break;
            case "trust":
                if (arg != "" && !l.Trust.Contains(arg, NoCase)) l.Trust.Add(arg);
                break;
            case "untrust":
                l.Trust.RemoveAll(t => NoCase.Equals(t, arg));
                break;
            case "job":
                if (arg is not ("miner" or "lumberjack" or "farmer" or "digger")) no = "No such job: " + arg;
                else if (ChangeIn(l) > 0) no = "You can't change job yet";
                else { l.Job = arg; l.JobAt = DateTime.UtcNow; }
                break;
        }
        if (no != null) Say(p, "[server] " + no);
        if (DateTime.UtcNow - l.HourAt > TimeSpan.FromHours(1)) l.Hour = 0;
        var near = _claims.Where(c => Math.Abs(c.Key.Item1 - cp.X) <= 8 && Math.Abs(c.Key.Item2 - cp.Z) <= 8)
            .Select(c => new { x = c.Key.Item1, z = c.Key.Item2, owner = c.Value, trust = LandOf(c.Value).Trust });
        W(Msg.LandData).Put(JsonSerializer.Serialize(new
        {
            cx = cp.X, cz = cp.Z, near, coins = l.Coins, mine = Mine(), free = FreeClaims, price = ClaimPrice, max = MaxClaims,
            job = l.Job, total = l.Total, hour = l.Hour, cap = HourCap, changeIn = ChangeIn(l),
        }));
        To(p);
    }

    void Reply(Player p, string what, object data) { W(Msg.AdminData).Put(what); _w.Put(JsonSerializer.Serialize(data)); To(p); }

    /// <summary>The admin panel: list, kick, who and cheats from moderator up; the rest from admin up.</summary>
    void AdminOp(Player p, string op, int target, string arg)
    {
        if (p.Role < (op is "list" or "kick" or "who" or "cheats" ? Role.Moderator : Role.Admin)) { Say(p, "[server] You may not do that"); return; }
        var q = ById(target);
        switch (op)
        {
            case "list":
                Reply(p, "list", _players.Values.OrderBy(x => x.Id).Select(x => new
                    { id = x.Id, name = x.Name, role = Roles.Tag(x.Role), verified = x.Verified, ping = x.Peer.Ping, health = x.State.Health }));
                break;
            case "info" when q != null:
                Reply(p, "info", new
                {
                    id = q.Id, name = q.Name, health = q.State.Health, x = q.State.Pos.X, y = q.State.Pos.Y, z = q.State.Pos.Z, ping = q.Peer.Ping,
                    minutes = (int)(DateTime.UtcNow - q.Joined).TotalMinutes, verified = q.Verified, save = Saves.GetValueOrDefault(q.Name, ""),
                });
                break;
            case "cheats":
                // The stand-in watches for no cheats, so its log is always empty.
                Reply(p, "cheats", Array.Empty<object>());
                break;
            case "who":
            {
                var c = arg.Split(',').Select(int.Parse).ToArray();
                var list = _log.GetValueOrDefault((c[0], c[1], c[2])) ?? new();
                Reply(p, "who", new
                {
                    x = c[0], y = c[1], z = c[2],
                    list = list.AsEnumerable().Reverse().Select(e => new { who = e.Who, at = e.At.ToLocalTime().ToString("HH:mm"), old = BlockName(e.Old), now = BlockName(e.Now) }),
                });
                break;
            }
            case "kick" when q != null && q.Role < p.Role:
                Kick(q, "Kicked by " + p.Name);
                break;
            case "ban" when q != null && q.Role < p.Role:
                _banned.Add(q.Name);
                Kick(q, "Banned by " + p.Name);
                break;
            case "rollback":
            {
                // "Name:minutes": every cell that name changed in the window gets back what it held before.
                int colon = arg.LastIndexOf(':');
                string name = arg[..colon];
                var since = DateTime.UtcNow.AddMinutes(-int.Parse(arg[(colon + 1)..]));
                int n = 0;
                foreach (var (k, l) in _log.ToList())
                {
                    int first = l.FindIndex(e => e.At >= since && NoCase.Equals(e.Who, name));
                    if (first < 0) continue;
                    ushort back = l[first].Old;
                    if (BlockAt(k.Item1, k.Item2, k.Item3) != back) { Log(p, k.Item1, k.Item2, k.Item3, BlockAt(k.Item1, k.Item2, k.Item3), back); SetBlock(k.Item1, k.Item2, k.Item3, back, null); n++; }
                }
                Say(p, $"[server] Rolled back {n} blocks of {name}");
                break;
            }
            case "role" when q != null:
            {
                var r = Roles.Parse(arg);
                // An owner can make admins, an admin moderators; nobody touches an equal or higher.
                if (q.Role >= p.Role || r >= p.Role) { Say(p, "[server] You may not give that role"); break; }
                q.Role = r; _cfg.Roles[q.Name] = arg;
                W(Msg.AdminRole).Put((byte)r); To(q);
                break;
            }
            case "vanish":
                p.Vanish = arg == "1";
                if (p.Vanish) W(Msg.Despawn).Put(p.Id); else SpawnOf(p);
                ToAll(except: p);
                break;
            case "region_add":
            {
                var v = arg.Split(',').Select(int.Parse).ToArray();
                _regions.Add(new[] { _nextRegion++, Math.Min(v[0], v[3]), Math.Min(v[1], v[4]), Math.Min(v[2], v[5]), Math.Max(v[0], v[3]), Math.Max(v[1], v[4]), Math.Max(v[2], v[5]), v[6] });
                W(Msg.Regions).Put(RegionsJson()); ToAll();
                break;
            }
            case "region_del":
                _regions.RemoveAll(g => g[0].ToString() == arg.Trim());
                W(Msg.Regions).Put(RegionsJson()); ToAll();
                break;
        }
    }
}
