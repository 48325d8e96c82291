/*
 * Streams the running game, records GIF clips, uploads play statistics and applies disaster
 * weather. LiveMixTick turns game sound and microphone frames into fixed 40 ms voice packets in
 * _liveVoice. LiveTick drains those packets together with a downscaled screen grab and sends them
 * on a background task; the reply callback updates the viewer counters and fills the chat and
 * reaction queues. ClipTick and HighlightTick grab frames every 0.1 s, and SaveClip encodes them
 * to a GIF off the main thread. DisasterTick moves _tornado and _tornadoY, which DrawTornadoCloud
 * and DrawTornado then read to draw the funnel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Sends at most one frame every 0.45 s. The _liveSending flag keeps a second request from
    /// starting while one is still in flight.
    /// </summary>
    private void LiveTick(int w, int h)
    {
        // While the screen is not Playing, every call turns the stream off and calls LiveStop
        // again.
        if (_screen != Screen.Playing) { _live = false; _jalteTro.LiveStop(_set.LcToken, false); return; }
        if (_liveSending || _time < _liveNext || w < 16 || h < 16) return;
        _liveNext = _time + 0.45;
        // Width is capped at LiveWidth and rounded down to a multiple of 8, and height keeps the
        // aspect ratio, rounded down to even with a floor of 8. For example, with a 1366x768
        // window and LiveWidth of at least 1366, cw is 1360 and ch is 768*1360/1366 = 764. The
        // long cast keeps the product from overflowing.
        int cw = Math.Min(LiveWidth, w) & ~7; int ch = Math.Max(8, (int)((long)h * cw / w) & ~1);
        // The flip below reads this buffer as ch rows of cw*4 bytes.
        byte[] px = Grab(w, h, cw, ch);
        // Up to 12150 bytes of voice are taken per send, and frames of the wrong length are
        // dropped. The cap is checked before each add, so the total can pass it by one frame.
        // Whatever is still queued past 50 packets is then trimmed from the oldest end.
        var voice = new List<byte>();
        while (voice.Count < 12150 && _liveVoice.TryDequeue(out var vf)) if (vf.Length == VoiceCodec.FrameBytes) voice.AddRange(vf);
        while (_liveVoice.Count > 50) _liveVoice.TryDequeue(out _);
        // This is set before the task starts and cleared only in the reply callback, so a failed
        // or slow send still blocks the next one until the reply arrives.
        _liveSending = true;
        Task.Run(() =>
        {
            // Billedet fra skaermen ligger paa hovedet; raekkerne vendes, inden det bliver til JPEG.
            var up = new byte[px.Length]; int row = cw * 4;
            // Row y of the output takes source row ch-1-y.
            for (int y = 0; y < ch; y++) Buffer.BlockCopy(px, (ch - 1 - y) * row, up, y * row, row);
            byte[] jpg = Jpeg.Encode(up, cw, ch, 55);
            // _liveSince tells the server which chat ids the client has already received.
            _jalteTro.LiveFrame(_set.LcToken, jpg, voice.ToArray(), _liveSince, _set.LiveWho, (err, rep) =>
            {
                // This is cleared first, whatever the outcome, so the next LiveTick can send
                // again.
                _liveSending = false;
                // On success the failure count resets and the viewer statistics grow. On failure,
                // "too_many" backs off for 2 s, the fifth failure in a row while live stops the
                // stream, and any other error retries after 1.5 s.
                if (err == "" && rep != null)
                {
                    _liveFails = 0; _liveSent++; _liveBytes += jpg.Length; _liveViewers = rep.Viewers; _livePeak = Math.Max(_livePeak, rep.Viewers); _liveViewerSum += rep.Viewers; _liveViewerN++;
                    if (rep.Last < _liveSince) _liveSince = 0; // serveren er ny: spol tilbage og hent historikken
                    foreach (var c in rep.Chat)
                    {
                        // Ids at or below the marker were already handled. Advancing the marker to
                        // each new id keeps a message from being shown twice.
                        if (c.Id <= _liveSince) continue;
                        _liveSince = c.Id;
                        // Reactions go to the floating-icon queue. Lines from the streamer are
                        // skipped because LiveSayCommand already showed them locally.
                        if (c.React != "") _liveReacts.Enqueue(c.React);
                        else if (!c.Streamer) _liveChat.Enqueue("[LIVE] " + Plain(c.Name) + ": " + Plain(c.Text));
                    }
                    if (rep.Url != "" && _liveUrl != rep.Url) { _liveUrl = rep.Url; _liveCopy = rep.Url; } // nyt link: laeg det i udklipsholderen
                }
                else if (err == "too_many") _liveNext = _time + 2.0;
                else if (++_liveFails >= 5 && _live) { _live = false; Say(T("Livestream stoppet: ", "Live stream stopped: ", "Livestream beendet: ") + err); }
                else _liveNext = _time + 1.5;
            });
        });
    }

    /// <summary>Blander spillets lyd og mikrofonen til stemmepakker paa 40 ms, mens der sendes live.</summary>
    private void LiveMixTick()
    {
        // Mirror is switched on only while mixed game sound is actually being streamed.
        bool live = _live && _set.LiveGameSound && _screen == Screen.Playing; _audio.Mirror = live;
        // Buffered microphone frames are discarded while not mixing, so stale audio is not sent
        // when mixing resumes.
        if (!live) { _liveMic.Clear(); _liveMixT = 0; return; }
        // If the mix clock has fallen more than 0.5 s behind, it is restarted instead of catching
        // up, which would enqueue a burst of packets.
        if (_liveMixT == 0 || _liveMixT < _time - 0.5) _liveMixT = _time - 0.04; // start, eller genstart efter en pause
        // The loop emits one packet per elapsed 40 ms. For example, with _liveMixT at 10.00 and
        // _time at 10.30, it runs seven times and leaves _liveMixT at 10.28.
        while (_liveMixT + 0.04 <= _time)
        {
            _liveMixT += 0.04;
            // Each packet uses at most one microphone frame, or null when none is waiting.
            short[] mix = _audio.MixLive(_liveMic.Count > 0 ? _liveMic.Dequeue() : null);
            _liveVoice.Enqueue(VoiceCodec.Encode(mix));
        }
    }

    /// <summary>Skriver en opsummering af livestreamen i chatten: varighed, flest seere paa en gang og gennemsnittet.</summary>
    private void LiveSummary()
    {
        double min = (_time - _liveStart) / 60.0;
        // The average is formatted with one decimal at most. A sum of 7 over 2 samples gives
        // "3.5", and the point is then replaced by a separator passed to T. With no samples the
        // result is "0".
        string avg = (_liveViewerN > 0 ? _liveViewerSum / _liveViewerN : 0.0).ToString("0.#", CultureInfo.InvariantCulture).Replace(".", T(",", ".", ","));
        string line = T($"Livestream slut: {min:0} min · flest seere på én gang: {_livePeak} · i snit {avg}",
                        $"Stream over: {min:0} min · most viewers at once: {_livePeak} · on average {avg}",
                        $"Stream beendet: {min:0} Min · höchstens {_livePeak} Zuschauer · im Schnitt {avg}");
        AddChat("[LIVE] " + line);
        if (_liveTest) Console.WriteLine("LIVESUM " + line);
    }

    /// <summary>Sender en chatlinje til livestreamen og viser den straks lokalt.</summary>
    private void LiveSayCommand(string text)
    {
        // Nothing is sent unless a stream is running.
        if (!_live) { Say(T("Du er ikke live (Ctrl+F12).", "You are not live (Ctrl+F12).", "Du bist nicht live (Strg+F12).")); return; }
        if (text == "") return;
        // The line is shown right away under the player's name or a fallback, before the server
        // answers.
        AddChat("[LIVE] " + (_set.Name != "" ? _set.Name : T("Dig", "You", "Du")) + ": " + text);
        _jalteTro.LiveSay(_set.LcToken, text, err => { if (err != "") Say(T("Kunne ikke sende: ", "Couldn't send: ", "Nicht gesendet: ") + err); });
    }

    /// <summary>Flydende ikoner tegnet som ASCII-pixelkunst; de stiger op og toner ud over 2,6 sekund.</summary>
    private void DrawFloats()
    {
        float d = _ui.Scale, w = _ui.W, h = _ui.H;
        // The loop runs backwards so that RemoveAt does not skip the next icon.
        for (int i = _floats.Count - 1; i >= 0; i--)
        {
            var f = _floats[i];
            float age = (float)(_time - f.At);
            if (age > 2.6f) { _floats.RemoveAt(i); continue; }
            float px = 3.2f * d;
            // The icon sways ±10 scaled pixels around its horizontal position, with a phase set by
            // X. It rises from 82% of the screen height by 22% of the height per second.
            float x = w * f.X + MathF.Sin(age * 3f + f.X * 20f) * 10f * d, y = h * 0.82f - age * h * 0.22f;
            // The icon fades in over its first 1/6 s and fades out over its last second. At age
            // 0.05 alpha is 0.3, and at age 2.0 it is 0.6.
            float alpha = Math.Clamp(2.6f - age, 0f, 1f) * Math.Clamp(age * 6f, 0f, 1f);
            var (rows, tint) = Icon(f.Kind);
            for (int row = 0; row < rows.Length; row++) for (int col = 0; col < rows[row].Length; col++)
            {
                // In the pattern, '.' is transparent, 'x' takes the tint, 'o' is dark, and any
                // other character, such as '*', is light yellow.
                char c = rows[row][col]; if (c == '.') continue;
                var col4 = c == 'x' ? tint : c == 'o' ? new Vector4(0.1f, 0.05f, 0.05f, 1f) : new Vector4(1f, 0.95f, 0.6f, 1f); col4.W *= alpha;
                _ui.Rect(x + col * px, y + row * px, px, px, col4);
            }
        }
    }

    /// <summary>
    /// Returns a 9-column character pattern with a tint for each reaction kind. Any unrecognised
    /// kind gets the last pattern.
    /// </summary>
    private static (string[] Rows, Vector4 Tint) Icon(string kind) => kind switch
    {
        "clap" => (new[]{"..x...x..",".x.x.x.x.",".xxx.xxx.",".xxx.xxx.",".xxx.xxx.","..xx.xx..","..xxxxx..","...xxx...","...xxx..."},
            new Vector4(1.00f, 0.78f, 0.45f, 1)),
        "laugh" => (new[]{"..xxxxx..",".xxxxxxx.","xxoxxxoxx","xxxxxxxxx","xooooooox","xo*****ox",".xxoooxx.","..xxxxx.."},
            new Vector4(1.00f, 0.82f, 0.15f, 1)),
        "fire" => (new[]{"....x....","...xx....","...xxx.x.","..xxxxxx.",".xxx*xxx.",".xx***xx.",".xx***xx.","..xx*xx..","...xxx..."},
            new Vector4(1.00f, 0.42f, 0.08f, 1)),
        _ => (new[]{".xx...xx.","xxxx.xxxx","xxxxxxxxx","xxxxxxxxx",".xxxxxxx.","..xxxxx..","...xxx...","....x...."},
            new Vector4(0.92f, 0.12f, 0.20f, 1)),
    };

    private static string Plain(string s)
    {
        // Seernes tekst renses: tegn uden for latin falder vaek, typografiske tegn bliver til ASCII, og mellemrum samles.
        var sb = new System.Text.StringBuilder(s.Length);
        // Enumerating runes treats a surrogate pair as one character, so emoji are dropped whole
        // rather than as halves.
        foreach (var rune in s.EnumerateRunes())
        {
            int c = rune.Value;
            // Controls below 32 are removed, and code points up to 591 (the end of Latin
            // Extended-B) are kept. Dashes, curly quotes and the ellipsis become ASCII, and
            // everything else is dropped.
            sb.Append(c switch
            {
                < 32 => "",
                <= 591 => rune.ToString(),
                8211 or 8212 => "-",
                8216 or 8217 => "'",
                8220 or 8221 => "\"",
                8230 => "...",
                _ => "",
            });
        }
        // Runs of remaining whitespace become one space, and the ends are trimmed.
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Optager et billede hvert tiendedel sekund til et klip; naar der er billeder nok, gemmes klippet som GIF.</summary>
    private void ClipTick(int w, int h)
    {
        // A clip is recording only while _clip is not null.
        if (_clip == null || w < 16 || h < 16) return;
        if (_time < _clipNext) return;
        // The first frame is scheduled from now. Later frames step the schedule by a fixed 0.1 s,
        // so the average rate holds even if frames arrive late.
        _clipNext = _clipNext == 0 ? _time + 0.1 : _clipNext + 0.1;
        // The frame size is fixed by the first frame for the whole clip, so later window resizes
        // still grab at that size.
        if (_clipW == 0) { _clipW = Math.Min(ClipWidth, w) & ~1; _clipH = Math.Max(2, (int)((long)h * _clipW / w) & ~1); }
        int cw = _clipW, ch = _clipH;
        _clip.Add(Grab(w, h, cw, ch));
        // Once the clip is full, the list is handed to SaveClip and _clip is set to null, which
        // ends the recording.
        if (_clip.Count < ClipFrames) return;
        var frames = _clip; _clip = null;
        SaveClip(frames, cw, ch);
    }

    /// <summary>Holder de seneste billeder i en ringbuffer, saa et hoejdepunkt kan gemmes bagefter.</summary>
    private void HighlightTick(int w, int h)
    {
        if (w < 16 || h < 16 || _time < _hlNext) return;
        // The schedule restarts from now after a gap of more than a second, so a pause does not
        // trigger a run of catch-up grabs.
        _hlNext = _hlNext == 0 || _hlNext < _time - 1 ? _time + 0.1 : _hlNext + 0.1;
        int cw = Math.Min(ClipWidth, w) & ~1, ch = Math.Max(2, (int)((long)h * cw / w) & ~1);
        // Any size change empties the buffer, so every frame passed to the encoder shares one
        // size.
        if (cw != _hlW || ch != _hlH) { _hl.Clear(); _hlW = cw; _hlH = ch; }
        _hl.Enqueue(Grab(w, h, cw, ch));
        while (_hl.Count > ClipFrames) _hl.Dequeue();
    }

    private void SaveHighlight()
    {
        // At least 10 frames, about one second, must be buffered first.
        if (_hl.Count < 10) { Say(T("Vent et øjeblik - der er ikke optaget nok endnu.", "Wait a moment - not enough recorded yet.", "Einen Moment - noch nicht genug aufgenommen.")); return; }
        _audio.Play("click", Vector3.Zero, 0.7f, 1.2f);
        // ToList takes a snapshot, so frames that HighlightTick enqueues later do not touch the
        // list being encoded.
        SaveClip(_hl.ToList(), _hlW, _hlH);
    }

    /// <summary>
    /// Encoding and writing run on the thread pool. Success stores the result for sharing, and any
    /// exception is reported in chat.
    /// </summary>
    private void SaveClip(List<byte[]> frames, int cw, int ch)
    {
        Say(T("Klippet laves ...", "Making the clip ...", "Clip wird erstellt ..."));
        Task.Run(() =>
        {
            try
            {
                byte[] gif = Gif.Encode(frames, cw, ch, 10);
                string pic = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // If the Pictures folder path is empty, the clip goes under the user profile
                // instead.
                string dir = Path.Combine(pic is { Length: > 0 } ? pic : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LateCraft");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "LateCraft-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".gif");
                File.WriteAllBytes(file, gif);
                // The GIF replaces the latest screenshot fields, marked image/gif, so the share
                // key offered below sends it.
                _shotPng = gif; _shotFile = file; _shotNote = ""; _shotMime = "image/gif";
                if (_clipTest || _liveTest) Console.WriteLine($"CLIP {frames.Count} frames {cw}x{ch} {gif.Length} bytes {file}");
                Say(SocialOn ? T("Klip gemt · F4 for at dele det", "Clip saved · F4 to share it", "Clip gespeichert · F4 zum Teilen")
                              : T("Klip gemt i Billeder/LateCraft", "Clip saved in Pictures/LateCraft", "Clip gespeichert"));
            }
            catch (Exception ex) { Say(T("Kunne ikke gemme klippet: ", "Couldn't save the clip: ", "Clip nicht gespeichert: ") + ex.Message); }
        });
    }

    // ---- Rekordtavlen (online) ----

    private void StatsBlock(ushort id) { if (id == 0) _stBroken++; else _stPlaced++; }

    private void StatsTick(float dt)
    {
        // Nothing is collected for guests or without a token. During screenshot runs, collection
        // needs LC_TEST_STATS set.
        if (_guest || _set.LcToken == "" || (_shotPath != null && Environment.GetEnvironmentVariable("LC_TEST_STATS") == null)) return;
        if (_screen == Screen.Playing && _world != null)
        {
            // A step counts toward distance only below 15 units per second of frame time, with a
            // floor of 0.05 s. At dt 0.016 the limit is 0.75 units, so teleports are ignored.
            _stSecs += dt; float step = Vector3.Distance(_stLast, _me.Pos); if (step < 15f * Math.Max(dt, 0.05f)) _stDist += step;
            _stLast = _me.Pos;
            // The count is checked only before the loop, so the collection can pass 40 entries,
            // and Take(40) trims it when sending.
            if (_net != null && _stWith.Count < 40) foreach (var pl in _net.Players.Values) if (pl.Name != "") _stWith.Add(pl.Name);
        }
        // Statistics are sent every 300 s unless LC_TEST_STATS gives another interval.
        double every = double.TryParse(Environment.GetEnvironmentVariable("LC_TEST_STATS"), out var e) ? e : 300;
        // The first call only schedules a send and sets the starting position for the distance
        // count.
        if (_stSendAt < 0) { _stSendAt = _time + every; _stLast = _me.Pos; return; }
        if (_time < _stSendAt) return;
        // With less than a second played, the send is skipped but the counters keep accumulating.
        _stSendAt = _time + every; if (_stSecs < 1f) return;
        // Kills and deaths are sent as differences from the totals at the last send. A port is
        // appended only when the server string has no colon.
        var payload = new Dictionary<string, object>
            { ["secs"] = (int)_stSecs, ["placed"] = _stPlaced, ["broken"] = _stBroken,
              ["kills"] = Math.Max(0, _kills - _stKillsSent), ["deaths"] = Math.Max(0, _deaths - _stDeathsSent),
              ["fish"] = _stFish, ["dist"] = (int)_stDist,
              ["server"] = _net != null ? _set.Server + (_set.Server.Contains(':') ? "" : ":" + _set.Port) : "",
              ["with"] = _stWith.Take(40).ToArray() };
        _jalteTro.StatsPut(_set.LcToken, JsonSerializer.Serialize(payload));
        if (_shotPath != null) Console.WriteLine("STATS sent " + JsonSerializer.Serialize(payload));
        // Everything sent is reset, and the kill and death totals become the new baselines.
        _stSecs = 0; _stDist = 0; _stPlaced = _stBroken = _stFish = 0; _stKillsSent = _kills; _stDeathsSent = _deaths; _stWith.Clear();
    }

    // ---- Katastrofevejr ----

    /// <summary>I netspil melder serveren skypumpens position og retning.</summary>
    private void TornadoFromServer(bool on, Vector2 at, Vector2 dir)
    {
        if (_tornadoTest >= 0) Console.WriteLine("TORNADO from server: " + (on ? $"at {at.X:0} {at.Y:0}, me at {_me.Pos.X:0} {_me.Pos.Z:0}" : "over"));
        if (!on) { _tornado = null; return; }
        _tornado = at; _tornadoDir = dir;
    }

    private void StartTornadoHere()
    {
        // The tornado spawns 70 units away at a random angle. It heads back toward the player with
        // up to ±0.35 rad of jitter, at a speed of 4.2 units per second.
        float a = (float)(_rng.NextDouble() * Math.PI * 2);
        _tornado = new Vector2(_me.Pos.X + MathF.Cos(a) * 70f, _me.Pos.Z + MathF.Sin(a) * 70f);
        float dir = a + MathF.PI + ((float)_rng.NextDouble() - 0.5f) * 0.7f;
        _tornadoDir = new Vector2(MathF.Cos(dir), MathF.Sin(dir)) * 4.2f;
    }

    /// <summary>Hagl, skypumpe og hedeboelge: virkningerne af katastrofevejret paa spilleren, dyrene og landskabet.</summary>
    private void DisasterTick(float dt)
    {
        var w = _skyState.Weather;
        // I soloespil skifter vejret her; i netspil er det serveren der bestemmer.
        if (_net == null && !_weatherFixed && (_spWeatherLeft -= dt) <= 0)
        {
            (w, _spWeatherLeft) = Sky.NextWeather(_rng, _skyState.Season);
            _skyState.Weather = w;
        }
        // Announcements and tornado start and stop happen once per change of weather.
        if (w != _lastWeather)
        {
            _lastWeather = w;
            if (_net == null) // i netspil melder serveren besked til dem der er ude i det
            {
                switch (w)
                {
                    case Weather.Hail: Say(T("Hagl! Find tag over hovedet.", "Hail! Get under a roof.", "Hagel! Such dir ein Dach.")); break;
                    case Weather.Tornado: Say(T("En skypumpe nærmer sig - søg ly under jorden!", "A tornado is coming - get underground!", "Ein Tornado kommt - geh unter die Erde!")); break;
                    case Weather.Scorching: Say(T("Hedebølge: hold dig i skyggen, du bliver hurtigere sulten og træt.", "Heat wave: stay in the shade, you tire and hunger faster.", "Hitzewelle: bleib im Schatten.")); break;
                }
                if (w == Weather.Tornado) StartTornadoHere(); else _tornado = null;
            }
        }
        // In solo play the funnel exists only during tornado weather.
        if (w != Weather.Tornado && _net == null) _tornado = null;

        // Hagl: rammer den der staar uden tag over hovedet.
        bool open = SkyAt(_me.EyePos) >= 1f && !_me.HeadUnderwater;
        // Hail needs rain above 0.3 and a season other than 3.
        if (w == Weather.Hail && _skyState.Rain > 0.3f && _skyState.Season != 3)
        {
            // Standing in the open costs 1 health every 2.5 s, unless the player is god, creative
            // or spectating. The warning repeats at most every 30 s.
            if (open && _time >= _hailAt) { _hailAt = _time + 2.5; if (!_me.God && !_creative && _spectate < 0) _me.Damage(1); if (_time > _hailSaid) { Say(T("Haglene slår - find tag over hovedet!", "The hail hurts - find a roof!", "Der Hagel tut weh!")); _hailSaid = _time + 30; } }
            // This spawns about 30 ice particles per second, only where the sky is open.
            if (_rng.NextDouble() < dt * 30f)
            {
                var hp = _me.Pos + new Vector3((float)_rng.NextDouble() * 16f - 8f, 5f, (float)_rng.NextDouble() * 16f - 8f);
                if (SkyAt(hp) >= 1f) _fx.Burst(Blocks.Ice, hp, 1, 0.05f, 0.1f);
            }
            if (open && _rng.NextDouble() < dt * 5f) _audio.Hit(Blocks.Ice, Rel(_me.Pos + new Vector3((float)_rng.NextDouble() * 6f - 3f, 0, (float)_rng.NextDouble() * 6f - 3f)));
        }
        // Hedeboelgen: ude i solen og uden for vand taerer den paa mad og udholdenhed - men draeber aldrig.
        if (w == Weather.Scorching && _skyState.Daylight > 0.5f && open && !_me.InWater && !_creative)
        {
            // Both values are clamped at 0, so heat drains them but never pushes them below zero.
            _me.Nourish = MathF.Max(0, _me.Nourish - dt * 0.0008f);
            _me.Stamina = MathF.Max(0, _me.Stamina - dt * 0.06f);
            if (_time > _heatSaid) { Say(T("Solen bager - find skygge eller vand.", "The sun is scorching - find shade or water.", "Die Sonne brennt - such Schatten.")); _heatSaid = _time + 90; }
        }

        // Skypumpen driver af sted og foelger terraenets hoejde.
        _tornadoNear = 0f;
        if (!_tornado.HasValue) return;
        // _tornadoDir is a velocity, so each tick moves the tornado by that velocity times dt.
        var cc = _tornado.Value + _tornadoDir * dt; _tornado = cc;
        int ccX = (int)MathF.Floor(cc.X), ccZ = (int)MathF.Floor(cc.Y);
        // The base height eases toward one above the column's SunTop, indexed as (z & 15) * 16 +
        // (x & 15), at rate min(1, 2dt). It holds still over unloaded chunks.
        if (_world.TryGetChunk(ChunkPos.Of(ccX, ccZ), out var tch))
            _tornadoY += (tch.SunTop[((ccZ & 15) << 4) + (ccX & 15)] + 1 - _tornadoY) * MathF.Min(1, dt * 2);
        var center = new Vector3(cc.X, _tornadoY, cc.Y);
        var toYou = new Vector3(center.X - _me.Pos.X, 0, center.Z - _me.Pos.Z); float dist = toYou.Length();
        // Closeness is 1 at the centre and falls to 0 at 70 units.
        _tornadoNear = Math.Clamp(1f - dist / 70f, 0f, 1f);
        if (dist < 40f) _slamShake = MathF.Max(_slamShake, (1f - dist / 40f) * 0.45f);        // kameraet ryster, naar den er taet paa
        // The rumble plays every 3 to 6 s within 90 units, louder when closer.
        if ((_rumbleIn -= dt) <= 0 && dist < 90f) // lav rumlen fra hvirvlen
        {
            _rumbleIn = 3f + (float)_rng.NextDouble() * 3f;
            _audio.Play("thunder", Rel(center + new Vector3(0, 8, 0)), MathF.Min(1f, 1.2f - dist / 90f), 0.4f);
        }
        // The player is pulled within 18 units, only under open sky, when not flying and not
        // spectating.
        if (dist < 18f && dist > 0.01f && SkyAt(_me.Pos + new Vector3(0, 1, 0)) >= 1f && !_me.Flying && _spectate < 0)
        {
            var inward = toYou / dist; var side = new Vector3(-inward.Z, 0, inward.X);
            float pull = 1f - dist / 18f;
            // Pull grows linearly toward the centre. At 9 units, pull is 0.5, giving 4.5 inward
            // and 7 sideways per second.
            _me.Vel += (inward * 9f * pull + side * 14f * pull) * dt;
            // Near the core the player is lifted until 7 units above the base, at up to 9 upward
            // speed.
            if (dist < 4.5f && _me.Pos.Y - _tornadoY < 7f) _me.Vel.Y = MathF.Min(9f, MathF.Max(_me.Vel.Y, 0) + 35f * dt);
            else if (dist < 4.5f) _me.Vel += inward * -10f * dt; // oeverst i hvirvlen kastes man ud
        }
        // Remote mobs, bosses and traders are left alone. Other mobs under open sky within 14
        // units get a similar pull and lift.
        foreach (var m in _mobs.Mobs) if (!m.Remote && !MobManager.IsBoss(m) && m.Kind != MobKind.Trader)
        {
            var td = new Vector3(center.X - m.Pos.X, 0, center.Z - m.Pos.Z); float d = td.Length();
            if (d > 14f || d < 0.01f || SkyAt(m.Pos + new Vector3(0, 1, 0)) < 1f) continue;
            var to = td / d; float pull = 1f - d / 14f;
            m.Vel += (to * 8f * pull + new Vector3(-to.Z, 0, to.X) * 12f * pull) * dt;
            if (d < 4f && m.Pos.Y - _tornadoY < 6f) m.Vel.Y = MathF.Min(8f, MathF.Max(m.Vel.Y, 0) + 30f * dt);
        }
        // Stoev fra jorden rundt om foden af skypumpen.
        if (dist < 160f && _rng.NextDouble() < dt * 20f)
        {
            float a = (float)(_rng.NextDouble() * Math.PI * 2), r = 1 + (float)_rng.NextDouble() * 2.5f;
            var p = center + new Vector3(MathF.Cos(a) * r, 0.5f, MathF.Sin(a) * r);
            // The dust uses the block under the foot, or dirt if that is air.
            ushort blk = _world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(_tornadoY - 1f), (int)MathF.Floor(p.Z));
            _fx.Burst(blk == 0 ? Blocks.Dirt : blk, p, 2, 0.8f, 3.5f);
        }
        // I soloespil river den blade og planter op fra overfladen paa sin vej.
        if (_net == null) // i netspil goer serveren det
        if ((_ripT -= dt) <= 0)
        {
            // Every 0.3 s one column is picked within 3.5 units. The square root spreads the picks
            // evenly over the disc's area.
            _ripT = 0.3f;
            float a = (float)(_rng.NextDouble() * Math.PI * 2), r = MathF.Sqrt((float)_rng.NextDouble()) * 3.5f;
            int rx = (int)MathF.Floor(cc.X + MathF.Cos(a) * r), rz = (int)MathF.Floor(cc.Y + MathF.Sin(a) * r);
            if (_world.TryGetChunk(ChunkPos.Of(rx, rz), out _))
                for (int ry = 254; ry > 30; ry--) // oppefra og ned: kun den oeverste blok, og kun hvis det er blade eller en plante
                {
                    ushort blk = _world.GetBlock(rx, ry, rz);
                    if (blk == 0) continue;
                    // The first non-air block from the top decides: leaves or a plant are removed,
                    // and anything else stops the scan.
                    if (!Blocks.IsLeaves(blk) && Blocks.Defs[blk]?.Shape != BlockShape.Plant) break;
                    SetNet(rx, ry, rz, 0);
                    _fx.Burst(blk, new Vector3(rx + 0.5f, ry + 0.5f, rz + 0.5f), 6, 1f, 4f);
                    break;
                }
        }
    }

    /// <summary>Skypumpens tragt tegnet som mange smaa graa klumper, der drejer rundt i ringe op mod skyen.</summary>
    private void DrawTornadoCloud(Vector3 camPos)
    {
        if (_tornado == null) return;
        var c2 = _tornado.Value; var center = new Vector3(c2.X, _tornadoY, c2.Y);
        if (Vector3.DistanceSquared(center, camPos) > 280f * 280f) return; // for langt vaek til at tegne
        float t = (float)_time;
        for (int ring = 0; ring < 56; ring++)
        {
            float y = ring * 0.80f;
            float r = 0.5f + y * 0.2f + y * y * 0.003f;                         // hvirvlens radius: smal forneden og bred foroven
            var drift = new Vector3(MathF.Sin(t * 0.7f + y * 0.08f), 0f, MathF.Cos(t * 0.6f + y * 0.07f)) * (y * 0.08f); // hver ring driver for sig
            float phase = t * (5f - y * 0.05f) + ring * 0.9f;
            // Each ring has more pieces going up: ring 0 has 7, ring 55 has 18.
            int n = 7 + ring / 5;
            for (int k = 0; k < n; k++)
            {
                float h = (float)Noise.Hash(4, ring, k, 0, 1);                  // deterministisk: alle ser den samme tragt
                float a = phase + k * (MathF.Tau / n) + h;
                // At ring 55, y is 44 and the radius is 0.5 + 8.8 + 5.808 ≈ 15.1.
                float rr = r * (0.85f + h * 0.30f);
                float breadth = 0.35f + y * 0.03f + h * 0.30f, grey = 0.11f + 0.11f * h;
                // The spin angles come from the piece's angle, so each box tumbles as it circles.
                var s = Matrix4x4.CreateRotationY(a * 1.7f) * Matrix4x4.CreateRotationX(a)
                    * Matrix4x4.CreateTranslation(center + drift + new Vector3(MathF.Cos(a) * rr, y + h * 0.6f, MathF.Sin(a) * rr) - camPos);
                Models.Box(_modelV, s, new Vector3(breadth), Vector3.Zero, new Vector3(grey, grey * 0.97f, grey * 0.92f));
            }
        }
    }

    /// <summary>Tragtens streger: korte linjer, der snor sig i spiral op gennem hvirvlen.</summary>
    private void DrawTornado(Vector3 camPos, Action<Vector3, Vector3, Vector4> line)
    {
        if (_tornado == null) return;
        var c2 = _tornado.Value; var center = new Vector3(c2.X, _tornadoY, c2.Y);
        if (Vector3.DistanceSquared(center, camPos) > 280f * 280f) return;
        float t = (float)_time;
        // The funnel has 90 rings of 16 short segments, 1440 lines in all, reaching y 44.5.
        for (int ring = 0; ring < 90; ring++)
        {
            float y = ring * 0.5f;
            // The radius widens with height like the cloud and pulses over time, differently for
            // each ring.
            float r = 0.6f + y * 0.2f + y * y * 0.003f + MathF.Sin(t * 2f + ring * 0.3f) * 0.25f;
            var drift = new Vector3(MathF.Sin(t * 0.7f + y * 0.08f), 0f, MathF.Cos(t * 0.6f + y * 0.07f)) * y * 0.08f;
            float phase = t * (5f - y * 0.05f) + ring * 0.9f;
            for (int k = 0; k < 16; k++)
            {
                // Each segment is a short arc that climbs 0.15, so the strokes form a rising
                // spiral.
                float a0 = phase + k * MathF.Tau / 16f, a1 = a0 + 0.2945243f;
                var from = center + drift + new Vector3(MathF.Cos(a0) * r, y, MathF.Sin(a0) * r);
                var to = center + drift + new Vector3(MathF.Cos(a1) * r, y + 0.15f, MathF.Sin(a1) * r);
                float grey = 0.22f + 0.14f * (float)Noise.Hash(3, ring, k, 0, 1);
                line(from - camPos, to - camPos, new Vector4(grey, grey, grey * 1.06f, 0.6f));
            }
        }
    }
}
