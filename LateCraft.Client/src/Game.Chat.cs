/*
 * Draws the chat log and the typing bar, the name tags over other players and the admin region
 * page, and switches creative, vanish and spectate mode, all as part of the partial Game class and
 * its shared fields. ChatBox wraps the typed input and each shown log entry, reveals entries
 * letter by letter with a blip sound, and passes each entry's first wrapped line to ChatLine,
 * which peels off a bracketed role tag and the sender name before drawing the rest. StartSpectate
 * saves where the player stood, SpectateTick moves them behind the watched player on each call,
 * and StopSpectate puts them back. AdminRegions turns two looked-at corners and three flag bits
 * into a region_add request and lists the regions already held.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// W and H are the screen size in pixels and s is the UI scale; every offset and font size
    /// below is multiplied by s.
    /// </summary>
    private void ChatBox(float W, float H, float s)
    {
        bool open = _overlay == Overlay.Chat;
        float size = 17 * s, lh = 25 * s;
        float eleft = 10 * s;
        // Baseline of the newest log line; it is lifted further when the typed input wraps over
        // several lines.
        float bottom = H - 142 * s;
        // while typing, long messages wrap instead of running off the bar
        float isize = 19 * s, ilh = 26 * s, maxLine = MathF.Min(W - 16 * s, 1100 * s);
        List<string> lines = new();
        if (open)
        {
            // The input is wrapped with the same fit-then-back-to-a-space scheme as WrapAt, with
            // the "> " prompt counted as part of the first line.
            string rem = "> " + _chatInput;
            while (rem.Length > 0)
            {
                // t starts at the full remainder and shrinks one character at a time until the
                // piece fits; it never drops below 1, so each pass consumes at least one character
                // and the loop ends.
                int t = rem.Length;
                while (t > 1 && _ui.TextWidth(rem[..t], isize) > maxLine - 30 * s) t--;
                // When the piece was cut short, the break moves to just after the last space in
                // it, so the space stays on the upper line; the space in the prompt counts, so one
                // long word with no spaces breaks right after "> ".
                if (t < rem.Length) { int sp = rem.LastIndexOf(' ', t - 1, t); if (sp > 0) t = sp + 1; }
                lines.Add(rem[..t]);
                rem = rem[t..];
            }
            if (lines.Count == 0) lines.Add("> ");
            // Each extra input line lifts the log by one input line height, so three input lines
            // lift it by 2 * ilh.
            bottom -= (lines.Count - 1) * ilh;
        }
        // letter by letter and a tiny ping as the text appears
        foreach (var e in _chatLog.GetRange(Math.Max(0, _chatLog.Count - 8), Math.Min(8, _chatLog.Count)))
        {
            // Shown holds how many characters of the entry were revealed before; only the newly
            // revealed ones are checked for sound.
            int want = ChatVisible(e);
            if (want <= e.Shown) continue;
            bool letter = false;
            // Spaces and punctuation alone give no blip; only a new letter or digit does.
            for (int k = e.Shown; k < want; k++) if (char.IsLetterOrDigit(e.Text[k])) letter = true;
            e.Shown = want;
            // One blip per 0.055 seconds at most, however many entries grow at once.
            if (letter && _set.ChatSound && _time - _lastBlip > 0.055)
            {
                _lastBlip = _time;
                // Pitch varies randomly between 0.97 and 1.03 times the entry's own pitch.
                _audio.Play("blip", Vector3.Zero, 0.55f, e.Pitch * (0.97f + (float)_rng.NextDouble() * 0.06f));
            }
        }
        float maxW = MathF.Min(W - 40 * s, 900 * s);
        // The limit counts wrapped lines, not messages, and a message is always drawn whole, so
        // the last one can run past max.
        int drawn = 0, max = open ? 14 : 8, i = _chatLog.Count - 1;
        // Walks from the newest entry backwards, stacking each one above the previous.
        while (i >= 0 && drawn < max)
        {
            ChatEntry e = _chatLog[i];
            double age = _time - e.At;
            // With chat closed, the walk stops at the first entry older than 10 seconds.
            if (!open && age > 10) break;
            // Closed chat fades out over the last 1.2 seconds (age 9.4 gives 0.6 / 1.2 = 0.5) and
            // fades in from 0.2 to full during the first 0.1 second.
            float a = open ? 1f : (float)Math.Clamp((10 - age) / 1.2, 0, 1) * MathF.Min(1f, (float)age * 8f + 0.2f);
            List<int> wrap = WrapAt(e.Text, size, maxW);
            drawn += wrap.Count;
            // y is the top line of this message; after a two-line message that brings drawn to 3,
            // y is bottom - 2 * lh and its second line sits at bottom - lh.
            float y = bottom - (drawn - 1) * lh;
            int vis = ChatVisible(e);
            // Only the first segment goes through ChatLine for tag and name colouring, with the
            // reveal count clipped to that segment.
            ChatLine(e, Math.Min(vis, wrap[0]), eleft, y, size, lh, a, s, wrap[0]);
            for (int k = 1; k < wrap.Count; k++)
            {
                int start = wrap[k - 1], end = wrap[k];
                string wl = e.Text[start..end];
                float wy = y + k * lh, mw = MathF.Min(_ui.TextWidth(wl, size) + 22 * s, W - 20 * s);
                _ui.Rect(eleft, wy - 3 * s, mw, lh - 2 * s, new(0.03f, 0.04f, 0.08f, 0.55f * a));
                _ui.Rect(eleft, wy - 3 * s, 3 * s, lh - 2 * s, new(0.7f, 0.72f, 0.78f, 0.60f * a));
                // vis - start is how far the reveal has reached into this segment.
                if (vis > start) ShadowText(wl[..Math.Min(wl.Length, vis - start)], eleft + 10 * s, wy, size, new(1f, 1f, 1f, a), s);
            }
            i--;
        }
        if (open)
        {
            float inW = 0; foreach (var ln in lines) inW = MathF.Max(inW, _ui.TextWidth(ln, isize));
            // The bar is at least min(760 * s, maxLine) wide and grows with the text up to
            // maxLine.
            float ix = 8 * s, ih = 34 * s + (lines.Count - 1) * ilh, iy = H - 70 * s - ih, iw = Math.Clamp(inW + 34 * s, MathF.Min(760 * s, maxLine), maxLine);
            _ui.Rect(ix, iy, iw, ih, new(0.04f, 0.05f, 0.09f, 0.82f));
            _ui.Frame(ix, iy, iw, ih, 2 * s, new(1f, 0.8f, 0.35f, 0.75f));
            // The "_" caret on the last line is on for half a second and off for the next half.
            for (int k = 0; k < lines.Count; k++)
                ShadowText(lines[k] + (k == lines.Count - 1 && ((int)(_time * 2)) % 2 == 0 ? "_" : ""),
                    ix + 10 * s, iy + 7 * s + k * ilh, isize, new(1f, 1f, 1f, 1f), s);
            // The history hint shows only while the input is empty and something has been sent
            // before.
            if (_sent.Count > 0 && _chatInput == "")
                _ui.Text(T("↑ ↓ det du har skrevet", "↑ ↓ what you wrote", "↑ ↓ was du geschrieben hast"), ix + iw - 230 * s, iy + 10 * s, 14 * s, new(1, 1, 1, 0.35f), true);
        }
    }

    // Player names above the others — names in colour, Live as a red pill.
    // Only when the other player is actually in sight.
    private void NameTags(float W, float H, float s)
    {
        if (_net == null || _world == null || _overlay == Overlay.Dead) return;
        foreach (RemotePlayer p in _net.Players.Values)
        {
            // Skips players with no state yet, with flag bit 1 set, or the one being spectated.
            if (!p.HasState || (p.Shown.Flags & 1) != 0 || p.Id == _spectate) continue;
            // The tag floats 2.4 or 2.15 units above the position depending on flag bits 16 and
            // 32, scaled by the skin's scale.
            Vector3 at = p.Shown.Pos + new Vector3(0, ((p.Shown.Flags & 48) != 0 ? 2.4f : 2.15f) * p.Skin.Scale, 0);
            Vector3 dd = at - _camWorld; float dist = dd.Length();
            if (dist > 48f || dist < 0.5f) continue;
            // A block hit between the camera and a point 0.4 short of the tag hides the tag, so
            // walls block names.
            if (Raycast.Cast(_world, _camWorld, dd / dist, dist - 0.4f, null).HasValue) continue;
            Vector4 clip = Vector4.Transform(new Vector4(dd, 1), _vp);
            // A W at or below 0.05 means the point is behind or almost at the camera, where
            // dividing by W breaks.
            if (clip.W <= 0.05f) continue;
            // Clip coordinates to pixels, with y flipped so the top of the screen is 0.
            float sx = (clip.X / clip.W * 0.5f + 0.5f) * W, sy = (1 - (clip.Y / clip.W * 0.5f + 0.5f)) * H;
            if (sx < -100 || sx > W + 100 || sy < -50 || sy > H + 50) continue;
            // Size shrinks with distance: 21 close up, 17.4 at 20 units, and the 13 floor from
            // about 44 units.
            float size = Math.Clamp(21 - dist * 0.18f, 13, 21) * s;
            // Fully opaque up to 40 units, fading to nothing at the 48 unit cutoff.
            float tw = _ui.TextWidth(p.Name, size), fade = Math.Clamp((48 - dist) / 8, 0, 1);
            _ui.Rect(sx - tw / 2 - 6 * s, sy - size * 0.9f, tw + 12 * s, size * 1.35f, new(0.03f, 0.04f, 0.08f, 0.5f * fade));
            ShadowText(p.Name, sx - tw / 2, sy - size * 0.75f, size, NameColor(p.Name) with { W = fade }, s);
            if (p.Live)
            {
                float fs = size * 0.62f, lw = _ui.TextWidth("LIVE", fs) + 8 * s;
                _ui.Rect(sx - lw / 2, sy - size * 0.95f - fs * 1.25f, lw, fs * 1.2f, new(0.8f, 0.1f, 0.08f, 0.9f * fade));
                _ui.Text("LIVE", sx - lw / 2 + 4 * s, sy - size * 0.95f - fs * 1.15f, fs, new(1, 1, 1, fade), true);
            }
        }
    }

    // Text with a dark edge you can read on a bright sky.
    private void ShadowText(string t, float x, float y, float size, Vector4 col, float s)
    {
        // The shadow goes down first, offset and at 70% of the text's alpha, so the text covers
        // it.
        _ui.Text(t, x + 1.6f * s, y + 1.6f * s, size, new(0, 0, 0, 0.7f * col.W), true);
        _ui.Text(t, x, y, size, col, true);
    }

    // A steady colour for each name, always the same for that name.
    private static Vector4 NameColor(string name)
    {
        int h = 0;
        // A base-31 string hash; unchecked lets it wrap on overflow, and the same name always
        // gives the same hue.
        foreach (char c in name) h = unchecked(h * 31 + c);
        // Clearing the sign bit keeps the modulo non-negative, so the hue is in [0, 1).
        float hue = (h & 0x7fffffff) % 360 / 360f;
        // bright tones only so the dark chip reads
        float r = Math.Clamp(MathF.Abs(hue * 6 - 3) - 1, 0, 1), gg = Math.Clamp(2 - MathF.Abs(hue * 6 - 2), 0, 1), b = Math.Clamp(2 - MathF.Abs(hue * 6 - 4), 0, 1);
        // Each channel is lifted into 0.55..1.
        return new(0.55f + r * 0.45f, 0.55f + gg * 0.45f, 0.55f + b * 0.45f, 1f);
    }

    // Break a message where it FITS, so it flows to the next line instead of running off.
    private List<int> WrapAt(string text, float size, float maxW)
    {
        // Returns the end index of each wrapped segment, the last equal to the text length; empty
        // text gives [0], so callers can always read wrap[0].
        var breaks = new List<int>();
        for (int start = 0; start < text.Length;)
        {
            int end = text.Length;
            while (end > start + 1 && _ui.TextWidth(text[start..end], size) > maxW - 30 * _ui.Scale) end--;
            // sp > start keeps a space at the start of the segment from giving an empty segment.
            if (end < text.Length) { int sp = text.LastIndexOf(' ', end - 1, end - start); if (sp > start) end = sp + 1; }
            breaks.Add(end); start = end;
        }
        if (breaks.Count == 0) breaks.Add(0);
        return breaks;
    }

    // One chat line. Admins and mods get a coloured chip so it's obvious who's talking.
    private void ChatLine(ChatEntry e, int vis, float x, float y, float size, float lh, float a, float s, int len = -1)
    {
        // len limits drawing to the first wrapped segment handed in by ChatBox.
        string rest = len >= 0 && len < e.Text.Length ? e.Text[..len] : e.Text;
        int close = rest.StartsWith('[') ? rest.IndexOf(']') : -1;
        string tag = close > 0 ? rest[1..close] : "";
        bool roleTag = close > 0 && tag is "OWNER" or "ADMIN" or "MOD" or "STAFF" or "MEMBER";
        // A "server" tag or an entry with no name is drawn as a server message.
        bool server = tag == "server" || e.Name == "";
        Vector4 col = roleTag ? RoleColor(tag)
            : server ? new Vector4(1f, 0.8f, 0.35f, 1)
            : new Vector4(0.7f, 0.72f, 0.78f, 1);
        // The background bar is capped at 10 * s short of the right screen edge.
        float w = MathF.Min(_ui.TextWidth(rest, size) + 22 * s, _ui.W - x - 10 * s);
        _ui.Rect(x, y - 3 * s, w, lh - 2 * s, new(0.03f, 0.04f, 0.08f, 0.55f * a));     // behind, so it reads on a bright sky
        _ui.Rect(x, y - 3 * s, 3 * s, lh - 2 * s, new(col.X, col.Y, col.Z, 0.9f * a));
        float tx = x + 10 * s;
        Vector4 w2 = new(1f, 1f, 1f, a);
        if (roleTag)
        {
            string chip = $"[{tag}]";
            Vector4 cc = col with { W = a };
            // The owner chip is drawn twice, one pixel apart, to look bold.
            if (tag == "OWNER") _ui.Text(chip, tx + 1, y, size, cc, true);   // a little bold
            ShadowText(chip, tx, y, size, cc, s);
            tx += _ui.TextWidth(chip + " ", size);
            rest = rest[(close + 1)..];
            int gap = rest.Length - rest.TrimStart().Length; rest = rest.TrimStart();
            // The reveal count drops by the characters consumed so it still lines up with rest; a
            // negative result is clamped to 0 below.
            vis -= close + 1 + gap;
        }
        if (e.Name != "" && !server)
        {
            // The name ends at the first ": "; the colon stays in rest and is drawn in white with
            // the message.
            int colon = rest.IndexOf(": ");
            if (colon > 0)
            {
                ShadowText(rest[..colon], tx, y, size, NameColor(e.Name) with { W = a }, s);
                tx += _ui.TextWidth(rest[..colon], size);
                rest = rest[colon..];
                vis -= colon;
            }
        }
        string shown = rest[..Math.Clamp(vis, 0, rest.Length)];
        ShadowText(shown, tx, y, size, server ? new Vector4(1f, 0.9f, 0.65f, a) : w2, s);
    }

    private void SetCreative(bool on)
    {
        // Turning creative on needs at least the Admin role; turning it off always works.
        if (on && MyRole < Role.Admin) return;            // only staff get it, and they get it for themselves
        _creative = on;
        // Turning it on keeps the current flying state; turning it off also stops flying.
        _me.God = on; _me.Flying = on && _me.Flying;
        if (on) { _me.Health = _me.MaxHealth; _me.Bleeding = 0; }
        Say(on ? T("Creative: flyv med /fly, udødelig, uendelige blokke, knus alt med ét slag", "Creative: fly, can't die, endless blocks, break anything in one hit", "Kreativ an") : T("Creative fra", "Creative off", "Kreativ aus"));
    }

    private void SetVanish(bool on)
    {
        _vanish = on;
        // Without a connection only the local flag changes.
        _net?.SendAdmin("vanish", 0, on ? "1" : "0");
    }

    private void StartSpectate(int id)
    {
        if (_net == null || !_net.Players.ContainsKey(id)) return;
        // The return spot is saved only when not already spectating, so switching targets keeps
        // the first one.
        if (_spectate < 0) _specReturn = _me.Pos;       // remember where to come back to
        _spectate = id;
        _me.Flying = true; _me.God = true; SetVanish(true);
        _overlay = Overlay.None;
        Capture(true);
        Say(T("Du følger ", "Watching ", "Du beobachtest ") + _net.Players[id].Name + T(" – F1 og \"Stop\" for at komme tilbage", " — F1 and \"Stop\" to come back", " — F1 zum Beenden"));
    }

    private void StopSpectate()
    {
        if (_spectate < 0) return;
        _spectate = -1;
        _me.Pos = _specReturn; _me.Vel = Vector3.Zero;
        // God mode and flying go back to what creative mode allows.
        _me.God = _creative; _me.Flying = _creative && _me.Flying;
        SetVanish(false);
    }

    private void SpectateTick()
    {
        if (_spectate < 0 || _net == null) return;
        // If the watched player is gone, spectating ends on its own.
        if (!_net.Players.TryGetValue(_spectate, out RemotePlayer p)) { Say(T("Spilleren er gået.", "The player left.", "Spieler weg.")); StopSpectate(); return; }
        PlayerState ps = p.Shown;
        // a little behind and above them, looking the way they look
        Vector3 back = new(MathF.Sin(ps.Yaw), 0, -MathF.Cos(ps.Yaw));
        // The viewer sits 3.2 units against the direction vector and 1.2 units up.
        _me.Pos = ps.Pos - back * 3.2f + new Vector3(0, 1.2f, 0);
        _me.Vel = Vector3.Zero; _me.Yaw = ps.Yaw; _me.Pitch = 0.25f;
    }

    // Corners and options for a region, with the list of the ones already there under the world page.
    private void AdminRegions(float x0, float y0, float s)
    {
        Vector4 w = new(1, 1, 1, 1), b = new(1, 1, 1, 0.65f);
        _ui.Text(T("Kig på en blok, åbn F1, og sæt den som hjørne. Gør det samme i det modsatte hjørne.", "Look at a block, open F1 and set it as a corner. Do the same at the opposite corner.", "Schau einen Block an, öffne F1 und setze ihn als Ecke."), x0, y0, 16 * s, b, true);
        _ui.Text(T("Blokken du kigger på: ", "The block you look at: ", "Angeschauter Block: ") + FormatCoords(_admLook), x0, y0 + 26 * s, 16 * s, w, true);
        float gw = 220 * s, gh = 32 * s, gy = y0 + 56 * s;
        // A corner is set only while a block is being looked at.
        if (_ui.Button(T("Hjørne 1: ", "Corner 1: ", "Ecke 1: ") + FormatCoords(_corner1), x0, gy, gw + 60 * s, gh, true) && _admLook != null) _corner1 = _admLook;
        if (_ui.Button(T("Hjørne 2: ", "Corner 2: ", "Ecke 2: ") + FormatCoords(_corner2), x0 + gw + 70 * s, gy, gw + 60 * s, gh, true) && _admLook != null) _corner2 = _admLook;
        gy += 44 * s;
        string[] names = { T("Ingen zombier/monstre", "No zombies/monsters", "Keine Zombies"), T("Ingen dyr", "No animals", "Keine Tiere"), T("Byggebeskyttet", "Build protected", "Bauschutz") };
        for (int i = 0; i < 3; i++)
        {
            // Flag bits: 1 no monsters, 2 no animals, 4 build protected.
            bool on = (_regFlags & (1 << i)) != 0;
            if (_ui.Button((on ? "☑ " : "☐ ") + names[i], x0 + i * (gw + 10 * s), gy, gw, gh, true)) _regFlags ^= 1 << i;
        }
        gy += 44 * s;
        // Save appears only with both corners set and at least one flag; the request carries six
        // coordinates and the flags, comma separated.
        if (_corner1 is { } a1 && _corner2 is { } a2 && _regFlags != 0 && _ui.Button(T("Gem område", "Save region", "Bereich speichern"), x0, gy, gw, gh, true))
            _net.SendAdmin("region_add", 0, $"{a1.Item1},{a1.Item2},{a1.Item3},{a2.Item1},{a2.Item2},{a2.Item3},{_regFlags}");
        // Sizes are inclusive, so x at 10 and 14 gives 5.
        if (_corner1 is { } a3 && _corner2 is { } a4)
            _ui.Text($"{Math.Abs(a3.Item1 - a4.Item1) + 1} × {Math.Abs(a3.Item2 - a4.Item2) + 1} × {Math.Abs(a3.Item3 - a4.Item3) + 1}",
                x0 + gw + 14 * s, gy + 7 * s, 16 * s, b, true);
        gy += 54 * s;
        _ui.Text(T("Områder på serveren", "Regions on the server", "Bereiche auf dem Server") + $" ({_regions.Count})", x0, gy, 18 * s, w, true);
        gy += 30 * s;
        // Loops over a copied array of the regions rather than the list itself.
        foreach (int[] r in _regions.ToArray())
        {
            // Stops listing once the next row would come within 40 * s of the screen bottom.
            if (gy > _ui.H - 40 * s) break;
            var fl = new List<string>();
            // Each region array holds the id, the six corner coordinates and the flags, in that
            // order.
            for (int i = 0; i < 3; i++) if ((r[7] & (1 << i)) != 0) fl.Add(names[i]);
            _ui.Text($"#{r[0]}  {r[1]},{r[2]},{r[3]} → {r[4]},{r[5]},{r[6]}   {string.Join(", ", fl)}", x0, gy + 6 * s, 15 * s, w, true);
            if (_ui.Button(T("Slet", "Remove", "Löschen"), x0 + 820 * s, gy, 110 * s, 28 * s, true)) _net.SendAdmin("region_del", 0, r[0].ToString());
            // Load copies the region's corners and flags back into the editor above.
            if (_ui.Button(T("Brug", "Load", "Laden"), x0 + 940 * s, gy, 110 * s, 28 * s, true))
            { _corner1 = (r[1], r[2], r[3]); _corner2 = (r[4], r[5], r[6]); _regFlags = r[7]; }
            gy += 34 * s;
        }
    }
}
