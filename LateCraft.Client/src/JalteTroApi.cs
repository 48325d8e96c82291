/*
 * Talks to the game's website over one shared HTTP client for device-code login, the server list,
 * cloud settings and stats, the social panel, screenshot sharing, live streaming and self-update.
 * Almost every public method starts a background task and returns at once. Results come back
 * through callbacks or by overwriting public fields, which the UI reads on its own schedule. The
 * fields written from those tasks are volatile, and lists are replaced whole rather than edited.
 * Signed-in requests all go through Authed, and CheckVersion may replace the download links that
 * DownloadUpdate later fetches.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>
/// LateCraft's link to jaltetro.com: log in (device-code link), list the game's servers,
/// and find out which ones are up.
/// </summary>
public sealed class JalteTroApi
{
    /// <summary>
    /// Stays null until CheckVersion finds a version on the server that is newer than Version.
    /// </summary>
    public string NewVersion;
    public const string Version = "1.48.5";
    /// <summary>Where the download buttons point (the web page's own links win when we've
    /// read it, see <see cref="CheckVersion"/>).</summary>
    public string DownloadWindows = "https://jaltetro.com/latecraft/windows/";
    public string DownloadLinux = "https://jaltetro.com/latecraft/linux/";
    /// <summary>0..1 while the new version is being downloaded, -1 when there's nothing going.</summary>
    public volatile float UpdateProgress = -1f;
    /// <summary>
    /// UpdateError holds the exception message of a failed update, and UpdateDone holds the saved
    /// path only when a build for the other platform was downloaded.
    /// </summary>
    public volatile string UpdateError = "", UpdateDone = "";

    /// <summary>Fetch the new version, swap it in place, and start it over.</summary>
    public void DownloadUpdate(bool windows, Action restart)
    {
        // Reset before the task starts so the UI shows 0 and no stale error or path straight away.
        UpdateProgress = 0; UpdateError = ""; UpdateDone = "";
        _ = Task.Run(async () =>
        {
            // Any exception from here on ends in the catch below, which stores the message and
            // sets progress back to -1 (idle).
            try
            {
                // ResponseHeadersRead lets the body be streamed in chunks instead of buffered
                // whole, which is what makes per-chunk progress possible.
                using var res = await _http.GetAsync(windows ? DownloadWindows : DownloadLinux, HttpCompletionOption.ResponseHeadersRead);
                res.EnsureSuccessStatusCode();
                // Without a Content-Length header total is 0, so progress stays at 0 until the end
                // sets it to 1.
                var total = res.Content.Headers.ContentLength ?? 0;
                var got = 0L;
                var tmp = Path.Combine(Path.GetTempPath(), "latecraft-update");
                // The whole temp folder is wiped so that files from an earlier attempt, such as an
                // old "new" extract, can't mix into this one.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                var zip = Path.Combine(tmp, windows ? "LateCraft-win-x64.zip" : "LateCraft-linux-x64.zip");
                await using (var src = await res.Content.ReadAsStreamAsync())
                await using (var dst = File.Create(zip))
                {
                    // 64 KiB chunks. Example: after 5,242,880 of 10,485,760 bytes, progress is
                    // 0.5.
                    var buf = new byte[1 << 16]; int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        if (total > 0) UpdateProgress = (float)got / total;
                    }
                }
                // A build for the other platform goes to the Downloads folder instead of
                // replacing this one.
                if (windows != OperatingSystem.IsWindows())
                {
                    // The file is copied to the user profile's Downloads folder, which is created
                    // if missing, and an earlier copy of the same name is overwritten.
                    var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    Directory.CreateDirectory(downloads);
                    var saved = Path.Combine(downloads, Path.GetFileName(zip));
                    File.Copy(zip, saved, true);
                    UpdateDone = saved;
                    UpdateProgress = 1;
                    return;
                }
                // Unzip to a temp folder, then a script waits for us to close and copies it
                // over. The zip may wrap everything in one top folder — find the one that has
                // the launcher.
                var extract = Path.Combine(tmp, "new");
                // The final true overwrites any files already in the extract folder.
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, extract, true);
                // Only first-level subfolders are checked. A zip holding "X/LateCraft.dll" gives
                // extract/X, and a zip with the files at its top level matches no subfolder, so
                // extract itself is used.
                var newFiles = Directory.GetDirectories(extract).FirstOrDefault(d => File.Exists(Path.Combine(d, "LateCraft.dll"))) ?? extract;
                // The trailing separator is trimmed so that the scripts' "{root}\LateCraft.exe"
                // and "{root}/" don't end up with a doubled separator.
                var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // This process's id is baked into the script, which waits for that process to be
                // gone before it copies anything.
                var me = Environment.ProcessId;
                if (windows)
                {
                    var bat = Path.Combine(tmp, "update.cmd");
                    // The batch loop asks tasklist for this PID and, while find still matches it,
                    // sleeps one second and checks again. Then robocopy /E copies all subfolders
                    // with its logging switched off, and the new exe is started.
                    File.WriteAllText(bat, $"@echo off\r\n:wait\r\ntasklist /FI \"PID eq {me}\" | find \"{me}\" >nul && (timeout /t 1 >nul & goto wait)\r\nrobocopy \"{newFiles}\" \"{root}\" /E /NFL /NDL /NJH /NJS >nul\r\nstart \"\" \"{root}\\LateCraft.exe\"\r\n");
                    // The script is started before restart() runs, so it is already waiting when
                    // this process exits. It runs with no console window.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { UseShellExecute = false, CreateNoWindow = true });
                }
                else
                {
                    var sh = Path.Combine(tmp, "update.sh");
                    // kill -0 only tests whether the PID still exists and is repeated every half
                    // second. Copying "dir/." takes the folder's contents, hidden files included.
                    // The launcher is then marked executable and started in the background with
                    // its output discarded.
                    File.WriteAllText(sh, $"#!/bin/sh\nwhile kill -0 {me} 2>/dev/null; do sleep 0.5; done\ncp -rf \"{newFiles}/.\" \"{root}/\"\nchmod +x \"{root}/LateCraft\"\n\"{root}/LateCraft\" >/dev/null 2>&1 &\n");
                    Process.Start(new ProcessStartInfo("/bin/sh", "\"" + sh + "\"") { UseShellExecute = false });
                }
                // restart must end this process. Until it does, the waiting script copies nothing.
                UpdateProgress = 1;
                restart();
            }
            catch (Exception e) { UpdateError = e.Message; UpdateProgress = -1; }
        });
    }
    /// <summary>
    /// One client is shared by every call, so the 15-second timeout applies to each request made
    /// here.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>What the launcher's panel says right now — a code to type at jaltetro.com, or the login's progress.</summary>
    public string Status = "", Code = "", LinkUrl = "";

    /// <summary>Game servers the website has registered.</summary>
    public List<(string Name, string Address, int? Players, bool Official)> Servers = [];
    /// <summary>
    /// Guards RefreshServers so a second call made while a fetch is running returns at once. It is
    /// cleared in the task's finally.
    /// </summary>
    public bool LoadingServers;

    /// <summary>Buddies the signed-in player has, with presence and unread counts — filled by
    /// <see cref="PollSocial"/>.</summary>
    public sealed record Friend(int Id, string Name, bool Online, int Unread, string Status, bool Live = false);
    /// <summary>A call that's waiting to be answered, set while the social poll has one.</summary>
    public sealed record Call(int Id, int From, string Name, bool Video);
    /// <summary>A stream's chat line and the server's answer to a stream frame.</summary>
    public sealed record LiveChat(int Id, string Name, string Text, string React = "", bool Streamer = false);
    /// <summary>
    /// LiveFrame fills Url, Viewers and Last with "", 0 and 0 when the response leaves them out.
    /// </summary>
    public sealed record LiveReply(string Url, int Viewers, int Last, List<LiveChat> Chat);

    /// <summary>What JalteTro says about the player's friends right now.</summary>
    public volatile List<Friend> Friends = [];
    public volatile int Unread;
    /// <summary>
    /// Null whenever the last poll had no ringing call, and also right after Decline.
    /// </summary>
    public volatile Call Ring;
    /// <summary>How JalteTro sees this player. Updated by the social poll and by <see cref="SetPresence"/>.</summary>
    public volatile string Presence = "active";
    public volatile bool SocialLoaded;           // first answer received — false means "still loading"
    /// <summary>
    /// _socialBusy stops social polls from overlapping. _presenceSending stops a poll from
    /// overwriting a presence that is still being sent.
    /// </summary>
    volatile bool _socialBusy, _presenceSending;
    readonly string _api;
    /// <summary>
    /// Belongs to the login that is currently running. Each Login call cancels it and replaces it.
    /// </summary>
    CancellationTokenSource _poll;

    public JalteTroApi(string api) => _api = api;

    /// <summary>
    /// Device-code login: ask for a code, show it — with a button to open jaltetro.com and
    /// approve it — and poll until someone does. Calls <paramref name="done"/> with the
    /// token and name.
    /// </summary>
    public void Login(Action<string, string> done, bool openBrowser = true)
    {
        // Cancels the previous login's polling loop, so only one loop ever polls. The old loop
        // ends quietly through the OperationCanceledException catch.
        _poll?.Cancel();
        _poll = new CancellationTokenSource();
        var ct = _poll.Token;
        Status = L.T("Henter kode …", "Getting a code …", "Hole Code …");
        _ = Task.Run(async () =>
        {
            try
            {
                // The response must carry "ok". On success it must also carry "code", "url" and
                // "poll". A missing property throws and shows up as the "can't reach" status with
                // the exception's message.
                using var start = await _http.PostAsync(_api + "?op=link_start", new StringContent("{}"), ct);
                using var j = JsonDocument.Parse(await start.Content.ReadAsStringAsync(ct));
                if (!j.RootElement.GetProperty("ok").GetBoolean())
                {
                    Status = L.T("Kunne ikke få en kode – prøv igen om lidt.", "Couldn't get a code — try again soon.", "Kein Code — versuch es gleich nochmal.");
                    return;
                }
                Code = j.RootElement.GetProperty("code").GetString() ?? "";
                LinkUrl = j.RootElement.GetProperty("url").GetString() ?? "";
                // The poll handle is sent back on each poll request, while Code and LinkUrl exist
                // only for the screen.
                var poll = j.RootElement.GetProperty("poll").GetString() ?? "";
                Status = L.T("Godkend koden på jaltetro.com (siden er åbnet i din browser)",
                             "Approve the code on jaltetro.com (the page opened in your browser)",
                             "Bestätige den Code auf jaltetro.com");
                // Send the player straight to the page where the code can be approved. The
                // screen keeps the code and URL, so a blocked browser can still be done by
                // typing it in.
                if (openBrowser) try { Process.Start(new ProcessStartInfo(LinkUrl) { UseShellExecute = true }); } catch { }
                else Status = L.T("Venter på at koden bliver godkendt …", "Waiting for the code to be approved …", "Warte auf Bestätigung …");
                // Poll every two seconds for up to fifteen minutes, unless a new login
                // cancels this token.
                for (var i = 0; i < 450 && !ct.IsCancellationRequested; i++)
                {
                    // Passing ct makes a cancelled login throw here instead of finishing the wait.
                    await Task.Delay(2000, ct);
                    // Each poll posts the handle as {"poll": ...}. An "ok" of false means the code
                    // isn't approved yet, and the loop keeps going.
                    using var r = JsonDocument.Parse(await (await _http.PostAsJsonAsync(_api + "?op=link_poll", new { poll }, ct)).Content.ReadAsStringAsync(ct));
                    if (r.RootElement.GetProperty("ok").GetBoolean())
                    {
                        // done runs on the pool thread, before Status and Code are updated.
                        done(r.RootElement.GetProperty("token").GetString() ?? "", r.RootElement.GetProperty("name").GetString() ?? "");
                        Status = L.T("Logget ind!", "Logged in!", "Angemeldet!");
                        Code = "";
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Status = L.T("Kan ikke nå jaltetro.com: ", "Can't reach jaltetro.com: ", "jaltetro.com nicht erreichbar: ") + e.Message; }
        });
    }

    public void RefreshServers()
    {
        if (LoadingServers) return;
        LoadingServers = true;
        _ = Task.Run(async () =>
        {
            try
            {
                using var j = JsonDocument.Parse(await _http.GetStringAsync(_api + "?op=servers"));
                var list = new List<(string Name, string Address, int? Players, bool Official)>();
                // Every server entry must have name, address, players and official. A null name
                // becomes "?", and players that aren't a JSON number (for example null) become a
                // null count.
                foreach (var s in j.RootElement.GetProperty("servers").EnumerateArray())
                    list.Add((s.GetProperty("name").GetString() ?? "?", s.GetProperty("address").GetString() ?? "",
                        s.GetProperty("players").ValueKind == JsonValueKind.Number ? s.GetProperty("players").GetInt32() : null,
                        s.GetProperty("official").GetBoolean()));
                // The new list replaces the old one whole. Status is shared with login, so a
                // successful fetch also clears any login message.
                Servers = list;
                Status = "";
            }
            catch (Exception e) { Status = L.T("Kan ikke hente serverlisten: ", "Can't get the server list: ", "Serverliste nicht ladbar: ") + e.Message; }
            finally { LoadingServers = false; }
        });
    }

    /// <summary>
    /// Service requests sent with the launcher's login: the token goes both in the
    /// Authorization header and in X-LC-Token.
    /// </summary>
    HttpRequestMessage Authed(HttpMethod m, string op, string token)
    {
        // op goes into the query string as it is, which lets callers tack on extra parameters such
        // as "shot&text=...".
        var req = new HttpRequestMessage(m, $"{_api}?op={op}");
        // TryAddWithoutValidation adds the header without validating the value first.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        req.Headers.TryAddWithoutValidation("X-LC-Token", token);
        // Every POST gets an empty JSON object as its body by default. Callers that send a payload
        // replace Content afterwards.
        if (m == HttpMethod.Post) req.Content = new StringContent("{}");
        return req;
    }

    /// <summary>The signed-in player's name as the website has it — name changes made there reach the player this way.</summary>
    public void RefreshMe(string token, Action<string> whenDone)
    {
        // An empty token returns at once, and whenDone is never called.
        if (token == "") return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var res = await _http.SendAsync(Authed(HttpMethod.Get, "me", token));
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                // whenDone is called only when "ok" is true and the name is at least two
                // characters long. A one-letter name such as "A" is ignored.
                if (j.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                    && j.RootElement.GetProperty("name").GetString() is { Length: > 1 } name)
                    whenDone(name);
            }
            catch { }
        });
    }

    /// <summary>The player's saved settings from jaltetro.com — null when there are none.</summary>
    public void CloudGet(string token, Action<JsonElement?, long> done)
    {
        // An empty token, an error status, a non-ok answer or any exception all return without
        // calling done.
        if (token == "") return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var res = await _http.SendAsync(Authed(HttpMethod.Get, "settings", token));
                if (!res.IsSuccessStatusCode) return;
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (!j.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return;
                // The timestamp falls back to 0 when "at" is missing or isn't a number.
                var at = j.RootElement.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0;
                // Cloned because the JsonDocument is disposed when this block ends, while the
                // clone lives on. A "settings" value that isn't an object still calls done, with
                // null.
                done(j.RootElement.TryGetProperty("settings", out var s) && s.ValueKind == JsonValueKind.Object ? s.Clone() : null, at);
            }
            catch { }
        });
    }

    public void StatsPut(string token, string json)
    {
        if (token == "") return;
        // Fire-and-forget. json is sent exactly as given, and every failure is swallowed.
        _ = Task.Run(async () => { try { var r = Authed(HttpMethod.Post, "stats", token); r.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"); (await _http.SendAsync(r)).Dispose(); } catch { } });
    }

    public void CloudPut(string token, string json, long at)
    {
        if (token == "") return;
        _ = Task.Run(async () =>
        {
            try
            {
                var r = Authed(HttpMethod.Post, "settings", token);
                // The body is built by joining strings, so json must already be valid JSON text.
                // For example, at 42 with {"a":1} gives {"at":42,"settings":{"a":1}}.
                r.Content = new StringContent("{\"at\":" + at + ",\"settings\":" + json + "}", System.Text.Encoding.UTF8, "application/json");
                (await _http.SendAsync(r)).Dispose();
            }
            catch { }
        });
    }

    /// <summary>A one-time login for showing the real website inside the client.</summary>
    public (string Ticket, string Name) Ticket(string token)
    {
        // Returns an empty pair straight away for an empty token, and also on any failure or a
        // non-ok answer.
        if (token == "") return ("", "");
        try
        {
            // The request runs on the thread pool while the caller blocks below.
            var r = Task.Run(async () =>
            {
                using var res = await _http.SendAsync(Authed(HttpMethod.Post, "ticket", token));
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                return j.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                    ? (j.RootElement.GetProperty("ticket").GetString() ?? "", j.RootElement.GetProperty("name").GetString() ?? "")
                    : ("", "");
            });
            // If no answer arrives within six seconds, an empty pair is returned. A faulted task
            // makes Wait throw, which the catch also turns into an empty pair.
            return r.Wait(6000) ? r.Result : ("", "");
        }
        catch { return ("", ""); }
    }

    /// <summary>
    /// The website address the game's API lives under (the part before "/game/").
    /// </summary>
    public string Site => _api.Contains("/game/")
        ? _api[.._api.IndexOf("/game/", StringComparison.Ordinal)]
        : "https://jaltetro.com";

    /// <summary>Open a website address in the player's own browser.</summary>
    public static void Open(string url)
    {
        // UseShellExecute hands the address to the operating system's default handler. Failures
        // are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Ask JalteTro how it sees the player — friends, who's calling — while their
    /// token is good (missing token just leaves the panel empty).</summary>
    public void PollSocial(string token)
    {
        // Returns without polling when there is no token or when the previous poll is still
        // running.
        if (token == "" || _socialBusy) return;
        _socialBusy = true;
        _ = Task.Run(async () =>
        {
            try
            {
                using var res = await _http.SendAsync(Authed(HttpMethod.Get, "social", token));
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                // A non-ok answer returns early and leaves SocialLoaded as it was. The finally
                // still clears the busy flag.
                if (!j.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return;
                var list = new List<Friend>();
                // A friend's "status" defaults to "", and "live" counts only when it is the JSON
                // literal true.
                foreach (var f in j.RootElement.GetProperty("friends").EnumerateArray())
                    list.Add(new(f.GetProperty("id").GetInt32(), f.GetProperty("name").GetString() ?? "?",
                        f.GetProperty("online").GetBoolean(), f.GetProperty("unread").GetInt32(),
                        f.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
                        f.TryGetProperty("live", out var lv) && lv.ValueKind == JsonValueKind.True));
                Friends = list;
                // The total unread count comes from the root, not from adding up the friends'
                // counts.
                Unread = j.RootElement.GetProperty("unread").GetInt32();
                var r = j.RootElement.GetProperty("ring");
                // A JSON object becomes a Call, and null or any other value clears Ring.
                Ring = r.ValueKind == JsonValueKind.Object ? new Call(r.GetProperty("id").GetInt32(), r.GetProperty("from").GetInt32(),
                    r.GetProperty("name").GetString() ?? "?", r.GetProperty("video").GetBoolean()) : null;
                // How JalteTro sees this player — shown as the button's label. Not while a
                // change is on its way, or the poll would put back what was there before.
                if (j.RootElement.TryGetProperty("presence", out var pr) && pr.GetString() is { Length: > 0 } p && !_presenceSending) Presence = p;
                // Set only after the whole answer has been parsed, so a failed first poll leaves
                // the panel loading.
                SocialLoaded = true;
            }
            catch { }
            finally { _socialBusy = false; }
        });
    }

    /// <summary>Choose how JalteTro sees the player.</summary>
    public void SetPresence(string token, string presence)
    {
        // Set locally first so the label changes at once. The sending flag keeps polls from
        // putting the old value back until the POST finishes.
        Presence = presence;
        _presenceSending = true;
        _ = Task.Run(async () =>
        {
            try
            {
                var r = Authed(HttpMethod.Post, "presence", token);
                r.Content = new StringContent(JsonSerializer.Serialize(new { presence }), System.Text.Encoding.UTF8, "application/json");
                (await _http.SendAsync(r)).Dispose();
            }
            catch { }
            finally { _presenceSending = false; }
        });
    }

    /// <summary>Say no to the call that's ringing.</summary>
    public void Decline(string token, int callId)
    {
        // Cleared locally at once so the ringing stops on screen before the server has answered.
        Ring = null;
        _ = Task.Run(async () =>
        {
            try
            {
                var r = Authed(HttpMethod.Post, "decline", token);
                r.Content = new StringContent(JsonSerializer.Serialize(new { call = callId }), System.Text.Encoding.UTF8, "application/json");
                (await _http.SendAsync(r)).Dispose();
            }
            catch { }
        });
    }

    /// <summary>
    /// Put a captured screenshot on the jaltetro.com feed. Calls done with "" on success or
    /// the message for what JalteTro said (too_many / login / the raw code) — and never throws.
    /// </summary>
    public void ShareShot(string token, byte[] png, string mime, string text, bool everyone, Action<string> done)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The caption is escaped into the query, and everyone adds audience=members. The
                // image bytes travel as the raw body.
                var r = Authed(HttpMethod.Post, "shot&text=" + Uri.EscapeDataString(text) + (everyone ? "&audience=members" : ""), token);
                r.Content = new ByteArrayContent(png);
                r.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
                using var res = await _http.SendAsync(r);
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (j.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean()) { done(""); return; }
                // A missing "error" becomes "?". Codes other than too_many and login are shown raw
                // after the generic message.
                var err = j.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "?";
                done(err switch
                {
                    "too_many" => L.T("Vent lidt – højst ét billede i minuttet (20 om dagen).", "Wait a little — one picture a minute at most (20 a day).", "Warte kurz – höchstens ein Bild pro Minute."),
                    "login" => L.T("Log ind med JalteTro først.", "Log in with JalteTro first.", "Melde dich zuerst an."),
                    _ => L.T("Kunne ikke dele billedet: ", "Couldn't share the picture: ", "Bild nicht geteilt: ") + err
                });
            }
            catch (Exception e) { done(L.T("Kan ikke nå jaltetro.com: ", "Can't reach jaltetro.com: ", "jaltetro.com nicht erreichbar: ") + e.Message); }
        });
    }

    /// <summary>
    /// One stream step: upload a frame (with the mic's voice in front of it) and hand back
    /// what the chat said since <paramref name="since"/>.
    /// </summary>
    public void LiveFrame(string token, byte[] jpeg, byte[] voice, int since, string who, Action<string, LiveReply> done)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The a parameter tells the server where the voice bytes end and the JPEG begins.
                // For example, 3000 voice bytes and a 40000-byte JPEG make a 43000-byte body with
                // the JPEG starting at offset 3000. Empty voice sends a=0 and only the JPEG.
                var req = Authed(HttpMethod.Post, $"live_frame&since={since}&a={voice.Length}&w={Uri.EscapeDataString(who)}", token);
                var body = new byte[voice.Length + jpeg.Length];
                Buffer.BlockCopy(voice, 0, body, 0, voice.Length);
                Buffer.BlockCopy(jpeg, 0, body, voice.Length, jpeg.Length);
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                using var res = await _http.SendAsync(req);
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (j.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                {
                    var chat = new List<LiveChat>();
                    // "chat" is optional, and its absence gives an empty list. Each message's
                    // "react" defaults to "", and "streamer" counts only when it is literally
                    // true.
                    if (j.RootElement.TryGetProperty("chat", out var ch) && ch.ValueKind == JsonValueKind.Array)
                        foreach (var m in ch.EnumerateArray())
                            chat.Add(new LiveChat(m.GetProperty("id").GetInt32(), m.GetProperty("name").GetString() ?? "?", m.GetProperty("text").GetString() ?? "",
                                m.TryGetProperty("react", out var re) ? re.GetString() ?? "" : "",
                                m.TryGetProperty("streamer", out var s) && s.ValueKind == JsonValueKind.True));
                    // Success calls done with "" and a reply. Failure calls it with the error code
                    // (or "?") or the exception message, and a null reply.
                    done("", new LiveReply(j.RootElement.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                        j.RootElement.TryGetProperty("viewers", out var v) ? v.GetInt32() : 0,
                        j.RootElement.TryGetProperty("last", out var la) ? la.GetInt32() : 0, chat));
                }
                else done(j.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "?" : "?", null);
            }
            catch (Exception e) { done(e.Message, null); }
        });
    }

    /// <summary>Say something in chat as the streamer.</summary>
    public void LiveSay(string token, string text, Action<string> done)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var r = Authed(HttpMethod.Post, "live_say", token);
                r.Content = new StringContent(JsonSerializer.Serialize(new { text }), System.Text.Encoding.UTF8, "application/json");
                using var res = await _http.SendAsync(r);
                using var j = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                // Calls done with "" on success, or otherwise with the server's error code, "?",
                // or the exception's message.
                done(j.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean() ? "" :
                    (j.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "?" : "?"));
            }
            catch (Exception e) { done(e.Message); }
        });
    }

    /// <summary>End the stream on jaltetro.com right away.</summary>
    /// <param name="wait">Block (briefly) for the stop to land — used on quit, since the
    /// process exits right after and a fire-and-forget could die mid-flight.</param>
    public void LiveStop(string token, bool wait = false)
    {
        // Any failure inside the task is swallowed, so the Wait below never throws for it.
        var t = Task.Run(async () => { try { (await _http.SendAsync(Authed(HttpMethod.Post, "live_stop", token))).Dispose(); } catch { } });
        // Blocks for at most 1.5 seconds and returns earlier if the stop is done. Running out of
        // time is not treated as an error.
        if (wait) t.Wait(1500);
    }

    public void CheckVersion()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var j = JsonDocument.Parse(await _http.GetStringAsync(_api + "?op=version"));
                // Both strings are parsed as System.Version when possible, because plain string
                // comparison would rank "1.48.10" below "1.48.5". String comparison is used only
                // when either one fails to parse.
                if (j.RootElement.GetProperty("version").GetString() is { } v
                    && (System.Version.TryParse(Version, out var cur) && System.Version.TryParse(v, out var next) ? cur < next : Version.CompareTo(v) < 0))
                    NewVersion = v;
                // Newest downloads, read off the same page as the version.
                if (j.RootElement.TryGetProperty("windows", out var w) && w.GetString() is { Length: > 0 } uw) DownloadWindows = uw;
                // Missing or empty download values keep the links already in place.
                if (j.RootElement.TryGetProperty("linux", out var l) && l.GetString() is { Length: > 0 } ul) DownloadLinux = ul;
            }
            catch { }
        });
    }
}
