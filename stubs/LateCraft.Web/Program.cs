// Stand-in for the game's web service behind JalteTroApi (…/game/lc_api.php), which is not in this
// repository. Does the work of every call the client makes from what it keeps in <data>/web.json
// (pictures in <data>/shots/, live frames in <data>/live/); /dev/… calls and a few small pages do
// what the real website's pages would: approve a sign-in code, add a friend, a message, a call, a server.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LateCraft.Web;

public sealed class User
{
    public int Id; public string Name = "", Presence = "active"; public List<string> Tokens = []; public long Seen;
    public JsonNode Settings; public long SettingsAt; public List<int> Friends = []; public Live Live = new();
}
public sealed class Live { public bool On; public string Who = "friends", Key = ""; public long At; public int Frames; public List<Chat> Chat = []; }
public sealed class Chat { public int Id; public string Name = "", Text = "", React = ""; public bool Streamer; }
public sealed class Link { public string Code = "", Poll = ""; public long At; public int User; public bool Taken; }
public sealed class Ticket { public string Id = ""; public int User; public long Until; }
public sealed class Server { public string Name = "", Address = ""; public int? Players; public bool Official, Fixed; public long Beat; }
public sealed class Message { public int Id, From, To; public string Text = ""; public bool Read; public long At; }
public sealed class Call { public int Id, From, To; public bool Video; public string State = "ringing"; public long At; }
public sealed class Shot { public int Id, User; public string Mime = "", File = "", Text = "", Audience = ""; public long At; }
public sealed class Stat { public int User; public long At; public JsonNode Data; }

/// <summary>Everything the service knows, saved whole to web.json after each call.</summary>
public sealed class Store
{
    public int Next = 1;
    public List<User> Users = []; public List<Link> Links = []; public List<Ticket> Tickets = []; public List<Server> Servers = [];
    public List<Message> Messages = []; public List<Call> Calls = []; public List<Shot> Shots = []; public List<Stat> Stats = [];
}

public sealed class WebStandIn : IDisposable
{
    static readonly JsonSerializerOptions Opts = new() { IncludeFields = true };
    /// <summary>The client's own version (JalteTroApi.Version, read off its source at build time).</summary>
    public static readonly string ClientVersion = typeof(WebStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ClientVersion")?.Value ?? "";
    public string Version = ClientVersion, Windows = "", Linux = "";
    public readonly Store S;
    readonly string _dir;
    readonly HttpListener _http = new();
    readonly Dictionary<int, Dictionary<string, long>> _viewers = [];   // streamer → viewer → last picture fetched

    public WebStandIn(int port, string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(Path.Combine(dir, "shots"));
        Directory.CreateDirectory(Path.Combine(dir, "live"));
        var f = Path.Combine(dir, "web.json");
        S = File.Exists(f) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(f), Opts) : new Store();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start() { _http.Start(); _ = Loop(); }
    public void Dispose() => _http.Close();

    /// <summary>A server every list shows (from the command line or /dev/server).</summary>
    public void AddServer(string name, string address, bool official)
    {
        lock (S)
        {
            var s = S.Servers.Find(x => x.Address == address) ?? Add(S.Servers, new Server { Address = address });
            s.Name = name; s.Official = official; s.Fixed = true;
            Save();
        }
    }

    static T Add<T>(List<T> list, T item) { list.Add(item); return item; }
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Rand(int n, string abc = "abcdefghijklmnopqrstuvwxyz0123456789") => RandomNumberGenerator.GetString(abc, n);
    void Save()
    {
        var f = Path.Combine(_dir, "web.json");
        File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(S, Opts));
        File.Move(f + ".tmp", f, true);
    }

    async Task Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    record Reply(int Status, string Type, byte[] Bytes);
    static Reply Json(object o, int status = 200) => new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(o, Opts));
    static Reply Html(string s) => new(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(s));

    void Serve(HttpListenerContext c)
    {
        Reply r;
        try
        {
            var ms = new MemoryStream();
            c.Request.InputStream.CopyTo(ms);
            lock (S) { r = Route(c.Request, ms.ToArray()); Save(); }
        }
        catch (Exception e) { r = Json(new { ok = false, error = e.Message }, 400); }
        try
        {
            c.Response.StatusCode = r.Status;
            c.Response.ContentType = r.Type;
            c.Response.OutputStream.Write(r.Bytes);
            c.Response.Close();
        }
        catch { }
    }

    /// <summary>A body's fields, from JSON or a form, with the query string's for those it lacks.</summary>
    static JsonObject Args(HttpListenerRequest req, byte[] body)
    {
        var text = Encoding.UTF8.GetString(body).Trim();
        var a = text.StartsWith('{') ? JsonNode.Parse(text).AsObject() : new JsonObject();
        if (!text.StartsWith('{'))
            foreach (var kv in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
                a[Uri.UnescapeDataString(kv.Split('=')[0].Replace('+', ' '))] = Uri.UnescapeDataString(kv[(kv.IndexOf('=') + 1)..].Replace('+', ' '));
        foreach (string k in req.QueryString) if (k != null && !a.ContainsKey(k)) a[k] = req.QueryString[k];
        return a;
    }
    static string Str(JsonObject a, string k) => a[k] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";
    static long Num(JsonObject a, string k) => long.TryParse(Str(a, k), out var n) ? n : 0;
    static bool Yes(JsonObject a, string k) => Str(a, k) is "true" or "1" or "on";

    User Find(int id) => S.Users.Find(u => u.Id == id);
    /// <summary>A user by id or by name; a new name makes a new user.</summary>
    User Who(string s)
    {
        if (int.TryParse(s, out var id)) return Find(id) ?? throw new Exception("no user " + id);
        if (s.Trim() == "") throw new Exception("no name");
        return S.Users.Find(u => u.Name.Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? Add(S.Users, new User { Id = S.Next++, Name = s.Trim() });
    }

    Reply Route(HttpListenerRequest req, byte[] body)
    {
        var q = req.QueryString;
        string site = $"http://{req.Url.Authority}";
        switch (req.Url.AbsolutePath)
        {
            case "/game/lc_api.php": return Api(req, body, q["op"] ?? "", site);
            case "/link.php":
                return Html($"<form method=post action=/dev/approve>Code <input name=code value='{WebUtility.HtmlEncode(q["code"])}'> " +
                    "Name <input name=name> <button>Approve</button></form>");
            case "/dev/approve":
            {
                var a = Args(req, body);
                var link = S.Links.Find(l => l.Code.Equals(Str(a, "code").Trim(), StringComparison.OrdinalIgnoreCase) && !l.Taken && Now - l.At < 900_000)
                    ?? throw new Exception("no such code");
                link.User = Who(Str(a, "name")).Id;
                return Json(new { ok = true, id = link.User, name = Find(link.User).Name });
            }
            case "/dev/friend":
            {
                var a = Args(req, body);
                User x = Who(Str(a, "a")), y = Who(Str(a, "b"));
                if (!x.Friends.Contains(y.Id)) x.Friends.Add(y.Id);
                if (!y.Friends.Contains(x.Id)) y.Friends.Add(x.Id);
                return Json(new { ok = true, a = x.Id, b = y.Id });
            }
            case "/dev/message":
            {
                var a = Args(req, body);
                var m = Add(S.Messages, new Message { Id = S.Next++, From = Who(Str(a, "from")).Id, To = Who(Str(a, "to")).Id, Text = Str(a, "text"), At = Now });
                return Json(new { ok = true, id = m.Id });
            }
            case "/dev/call":
            {
                var a = Args(req, body);
                var c = Add(S.Calls, new Call { Id = S.Next++, From = Who(Str(a, "from")).Id, To = Who(Str(a, "to")).Id, Video = Yes(a, "video"), At = Now });
                return Json(new { ok = true, id = c.Id });
            }
            case "/dev/server":
            {
                var a = Args(req, body);
                var s = S.Servers.Find(x => x.Address == Str(a, "address")) ?? Add(S.Servers, new Server { Address = Str(a, "address") });
                s.Name = Str(a, "name"); s.Official = Yes(a, "official"); s.Fixed = true;
                return Json(new { ok = true });
            }
            case "/live.php":
                return Html($"<img id=i width=640><form method=post action=/live_chat.php><input type=hidden name=u value='{WebUtility.HtmlEncode(q["u"])}'>" +
                    "Name <input name=name> <input name=text> <button>Say</button></form><script>var v=Math.random();setInterval(function(){" +
                    $"document.getElementById('i').src='/live_img.php?u={WebUtility.UrlEncode(q["u"])}&k={WebUtility.UrlEncode(q["k"])}&v='+v+'&t='+Date.now()}},1000)</script>");
            case "/live_img.php":
            {
                var u = Find(int.Parse(q["u"] ?? "0"));
                var file = Path.Combine(_dir, "live", $"{u?.Id}.jpg");
                if (u == null || !u.Live.On || !File.Exists(file) || u.Live.Who == "link" && q["k"] != u.Live.Key) return Json(new { ok = false, error = "not_live" }, 404);
                if (!_viewers.TryGetValue(u.Id, out var vs)) _viewers[u.Id] = vs = [];
                vs[q["v"] ?? req.RemoteEndPoint.ToString()] = Now;
                return new(200, "image/jpeg", File.ReadAllBytes(file));
            }
            case "/live_chat.php":
            {
                var a = Args(req, body);
                var u = Find((int)Num(a, "u"));
                if (u == null || !u.Live.On) return Json(new { ok = false, error = "not_live" });
                var react = Str(a, "react");
                if (react != "" && react is not ("clap" or "laugh" or "fire" or "heart")) return Json(new { ok = false, error = "react" });
                u.Live.Chat.Add(new Chat { Id = S.Next++, Name = Str(a, "name") is { Length: > 0 } n ? n : "?", Text = Str(a, "text"), React = react });
                return Json(new { ok = true });
            }
            case "/feed.php":
                return Json(S.Shots.OrderByDescending(s => s.At).Select(s => new { id = s.Id, user = Find(s.User)?.Name, text = s.Text, audience = s.Audience, file = s.File, at = s.At }));
            case "/stats.php":
                return Json(S.Stats.GroupBy(s => s.User).Select(g => new
                {
                    user = Find(g.Key)?.Name, sends = g.Count(),
                    totals = g.SelectMany(s => s.Data.AsObject()).Where(kv => kv.Value is JsonValue v && v.TryGetValue<double>(out _))
                        .GroupBy(kv => kv.Key).ToDictionary(k => k.Key, k => k.Sum(kv => kv.Value.GetValue<double>()))
                }));
        }
        return Json(new { ok = false, error = "not_found" }, 404);
    }

    Reply Api(HttpListenerRequest req, byte[] body, string op, string site)
    {
        var q = req.QueryString;
        long now = Now;
        switch (op)
        {
            case "version":
                var v = new Dictionary<string, string> { ["version"] = Version };
                if (Windows != "") v["windows"] = Windows;
                if (Linux != "") v["linux"] = Linux;
                return Json(v);
            case "link_start":
            {
                S.Links.RemoveAll(l => now - l.At > 900_000);
                var l = Add(S.Links, new Link { Code = Rand(6, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"), Poll = Rand(24), At = now });
                return Json(new { ok = true, code = l.Code, url = $"{site}/link.php?code={l.Code}", poll = l.Poll });
            }
            case "link_poll":
            {
                var poll = Str(Args(req, body), "poll");
                var l = S.Links.Find(x => x.Poll == poll && !x.Taken && now - x.At < 900_000);
                if (l == null) return Json(new { ok = false, error = "expired" });
                if (l.User == 0) return Json(new { ok = false });
                var u = Find(l.User);
                var token = Rand(40);
                u.Tokens.Add(token); l.Taken = true;
                return Json(new { ok = true, token, name = u.Name });
            }
            case "servers":
                return Json(new { servers = S.Servers.Where(s => s.Fixed || now - s.Beat < 60_000)
                    .Select(s => new { name = s.Name, address = s.Address, players = now - s.Beat < 60_000 ? s.Players : null, official = s.Official }) });
            case "server_beat":
            {
                var a = Args(req, body);
                var s = S.Servers.Find(x => x.Address == Str(a, "address")) ?? Add(S.Servers, new Server { Address = Str(a, "address"), Name = Str(a, "name") });
                if (Str(a, "name") != "") s.Name = Str(a, "name");
                if (a.ContainsKey("official")) s.Official = Yes(a, "official");
                s.Players = (int)Num(a, "players"); s.Beat = now;
                return Json(new { ok = true });
            }
            case "ticket_check":
            {
                var id = Str(Args(req, body), "ticket");
                var t = S.Tickets.Find(x => x.Id == id && x.Until > now);
                if (t == null) return Json(new { ok = false, error = "ticket" });
                S.Tickets.Remove(t);
                return Json(new { ok = true, name = Find(t.User).Name, id = t.User });
            }
        }

        // Everything else is for a signed-in player.
        var auth = req.Headers["Authorization"] is { } h && h.StartsWith("Bearer ") ? h[7..] : req.Headers["X-LC-Token"] ?? "";
        var me = auth == "" ? null : S.Users.Find(u => u.Tokens.Contains(auth));
        if (me == null) return Json(new { ok = false, error = "login" }, 401);
        me.Seen = now;
        var live = me.Live;
        switch (op)
        {
            case "me": return Json(new { ok = true, id = me.Id, name = me.Name });
            case "settings" when req.HttpMethod == "GET":
                return Json(me.Settings == null ? new { ok = true, at = me.SettingsAt } : (object) new { ok = true, at = me.SettingsAt, settings = me.Settings });
            case "settings":
            {
                var a = Args(req, body);
                if (a["settings"] is not JsonObject s) return Json(new { ok = false, error = "settings" });
                me.Settings = s.DeepClone(); me.SettingsAt = Num(a, "at");
                return Json(new { ok = true, at = me.SettingsAt });
            }
            case "stats":
                S.Stats.Add(new Stat { User = me.Id, At = now, Data = JsonNode.Parse(body) });
                return Json(new { ok = true });
            case "ticket":
            {
                S.Tickets.RemoveAll(t => t.Until <= now);
                var t = Add(S.Tickets, new Ticket { Id = Rand(32), User = me.Id, Until = now + 120_000 });
                return Json(new { ok = true, ticket = t.Id, name = me.Name });
            }
            case "social":
            {
                var friends = me.Friends.Select(Find).Where(f => f != null).Select(f => new
                {
                    id = f.Id, name = f.Name, online = now - f.Seen < 30_000 && f.Presence != "invisible",
                    unread = S.Messages.Count(m => m.From == f.Id && m.To == me.Id && !m.Read),
                    status = f.Presence == "invisible" ? "offline" : f.Presence,
                    live = f.Live.On && now - f.Live.At < 10_000
                }).ToList();
                var ring = S.Calls.Where(c => c.To == me.Id && c.State == "ringing" && now - c.At < 60_000).OrderBy(c => c.At).FirstOrDefault();
                return Json(new
                {
                    ok = true, friends, unread = S.Messages.Count(m => m.To == me.Id && !m.Read),
                    ring = ring == null ? null : new { id = ring.Id, from = ring.From, name = Find(ring.From)?.Name ?? "?", video = ring.Video },
                    presence = me.Presence
                });
            }
            case "presence":
            {
                var p = Str(Args(req, body), "presence");
                if (p is not ("active" or "away" or "dnd" or "invisible")) return Json(new { ok = false, error = "presence" });
                me.Presence = p;
                return Json(new { ok = true });
            }
            case "decline":
            {
                var id = Num(Args(req, body), "call");
                var c = S.Calls.Find(x => x.Id == id && x.To == me.Id && x.State == "ringing");
                if (c == null) return Json(new { ok = false, error = "call" });
                c.State = "declined";
                return Json(new { ok = true });
            }
            case "shot":
            {
                var mine = S.Shots.Where(s => s.User == me.Id).ToList();
                if (mine.Any(s => now - s.At < 60_000) || mine.Count(s => now - s.At < 86_400_000) >= 20)
                    return Json(new { ok = false, error = "too_many" }, 429);
                if (body.Length == 0) return Json(new { ok = false, error = "empty" });
                var mime = req.ContentType ?? "image/png";
                var s = Add(S.Shots, new Shot { Id = S.Next++, User = me.Id, Mime = mime, Text = q["text"] ?? "", Audience = q["audience"] ?? "friends", At = now });
                s.File = $"shots/{s.Id}.{(mime.Contains("gif") ? "gif" : mime.Contains("jpeg") ? "jpg" : "png")}";
                File.WriteAllBytes(Path.Combine(_dir, s.File), body);
                return Json(new { ok = true, id = s.Id });
            }
            case "live_frame":
            {
                int a = int.TryParse(q["a"], out var n) ? n : 0, since = int.TryParse(q["since"], out var si) ? si : 0;
                if (a < 0 || a > body.Length) return Json(new { ok = false, error = "a" });
                var who = q["w"] is "chosen" or "link" ? q["w"] : "friends";
                if (!live.On || now - live.At > 10_000) { live.Chat.Clear(); live.Frames = 0; live.Key = ""; _viewers.Remove(me.Id); }
                if (who == "link" && live.Key == "") live.Key = Rand(12);
                live.On = true; live.At = now; live.Frames++; live.Who = who;
                File.WriteAllBytes(Path.Combine(_dir, "live", $"{me.Id}.voice"), body[..a]);
                File.WriteAllBytes(Path.Combine(_dir, "live", $"{me.Id}.jpg"), body[a..]);
                return Json(new
                {
                    ok = true, url = $"{site}/live.php?u={me.Id}" + (who == "link" ? "&k=" + live.Key : ""),
                    viewers = _viewers.TryGetValue(me.Id, out var vs) ? vs.Values.Count(t => now - t < 10_000) : 0,
                    last = live.Chat.Count > 0 ? live.Chat.Max(c => c.Id) : 0,
                    chat = live.Chat.Where(c => c.Id > since).Select(c => new { id = c.Id, name = c.Name, text = c.Text, react = c.React, streamer = c.Streamer })
                });
            }
            case "live_say":
            {
                var text = Str(Args(req, body), "text").Trim();
                if (!live.On) return Json(new { ok = false, error = "not_live" });
                if (text == "") return Json(new { ok = false, error = "empty" });
                live.Chat.Add(new Chat { Id = S.Next++, Name = me.Name, Text = text, Streamer = true });
                return Json(new { ok = true });
            }
            case "live_stop":
                live.On = false; _viewers.Remove(me.Id);
                return Json(new { ok = true });
        }
        return Json(new { ok = false, error = "op" }, 404);
    }
}

static class Program
{
    /// <summary>LateCraft.Web [--port 8080] [--data DIR] [--version V] [--windows URL] [--linux URL] [--server NAME=HOST:PORT]…</summary>
    static void Main(string[] args)
    {
        int port = 8080; string dir = Path.Combine(AppContext.BaseDirectory, "data");
        var servers = new List<string>(); string version = null, windows = "", linux = "";
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": dir = args[i + 1]; break;
                case "--version": version = args[i + 1]; break;
                case "--windows": windows = args[i + 1]; break;
                case "--linux": linux = args[i + 1]; break;
                case "--server": servers.Add(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return;
            }
        using var web = new WebStandIn(port, dir) { Windows = windows, Linux = linux };
        if (version != null) web.Version = version;
        foreach (var s in servers)
        {
            var eq = s.IndexOf('=');
            web.AddServer(eq > 0 ? s[..eq] : s, eq > 0 ? s[(eq + 1)..] : s, true);
        }
        web.Start();
        Console.WriteLine($"web stand-in on http://127.0.0.1:{port}/game/lc_api.php (data {dir}, version {web.Version})");
        Thread.Sleep(Timeout.Infinite);
    }
}
