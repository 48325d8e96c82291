/*
 * Draws the menu screens for the server list, login and new-world setup, and holds the helpers
 * that pick a graphics preset and apply window settings. Each screen method paints one frame of
 * immediate-mode UI: it draws a background and title, lays widgets out from the UI scale and
 * window size, and acts right away when a button reports a click. Screens switch by assigning
 * _screen, and chosen values are written to _set and saved before a game is started. AutoPreset
 * fills _set from the GPU name, and ApplyScreen then turns _set into VSync, frame cap and window
 * mode.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using LiteNetLib.Utils;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using StbTrueTypeSharp;

namespace LateCraft.Client;

public sealed partial class Game
{
    // ---------------- Servere ----------------
    private void ServersScreen()
    {
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1));
        Title(T("Servere", "Servers", "Server"));
        // Buttons are centred horizontally and the list starts at 30% of the height. At scale 1 in
        // a 1280-wide window, bw is 560 and cx is (1280 − 560) / 2 = 360.
        float s = _ui.Scale, bw = 560 * s, bh = 44 * s, cx = (_ui.W - bw) / 2, y = _ui.H * 0.3f;
        if (_jalteTro.LoadingServers)
        {
            _ui.TextCentered(T("Henter …", "Loading …", "Lade …"), _ui.W / 2, y, 18 * s, new Vector4(1, 1, 1, 0.7f));
        }

        // With an empty fetched list, one built-in official entry is offered instead. The tuple
        // fields are name, address, player count (null when unknown) and official flag.
        var list = _jalteTro.Servers.Count > 0 ? _jalteTro.Servers : new List<(string, string, int?, bool)>
        {
            ("LateCraft Official", "playhub.example:25600", null, true)
        };
        // At most eight servers get a button, so any further entries are not drawn.
        foreach (var (nm, addr, players, official) in list.Take(8))
        {
            if (_ui.Button((official ? "★ " : "") + nm + (players != null ? $"  ·  {players} {T("spillere", "players", "Spieler")}" : ""), cx, y, bw, bh))
            {
                // The chosen address is stored and saved before StartMulti runs.
                _set.Server = addr; _set.Save(); StartMulti();
            }
            // Rows advance by 112% of the button height, which is 44 × 1.12 = 49.28 pixels at
            // scale 1, leaving a small gap between them.
            y += bh * 1.12f;
        }
        // The status line sits just under the last drawn row, so its position depends on how many
        // servers are listed.
        if (_jalteTro.Status != "") _ui.TextCentered(_jalteTro.Status, _ui.W / 2, y + 8 * s, 15 * s, new Vector4(1, 0.8f, 0.5f, 1));
        _ui.TextCentered(T("Egen server? Lej den på playhub.example/latecraft.php eller kør latecraft-server selv.",
                           "Your own server? Rent it at playhub.example/latecraft.php or run latecraft-server yourself.",
                           "Eigener Server? Miete ihn auf playhub.example/latecraft.php."),
            _ui.W / 2, _ui.H - 130 * s, 14 * s, new Vector4(1, 1, 1, 0.55f));
        if (_ui.Button(T("Opdater", "Refresh", "Aktualisieren"), cx, _ui.H - 90 * s, bw * 0.48f, bh)) _jalteTro.RefreshServers();
        if (_ui.Button(T("Tilbage", "Back", "Zurück"), cx + bw * 0.52f, _ui.H - 90 * s, bw * 0.48f, bh)) _screen = Screen.Menu;
    }

    // ---------------- Login ----------------
    private void LoginScreen()
    {
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1));
        Title(T("Log ind med Playhub", "Log in with Playhub", "Mit Playhub anmelden"));
        float s = _ui.Scale;
        // The code is drawn large and only while it is non-empty.
        if (_jalteTro.Code != "")
            _ui.TextCentered(_jalteTro.Code, _ui.W / 2, _ui.H * 0.38f, 64 * s, new Vector4(1, 0.85f, 0.4f, 1));
        _ui.TextCentered(_jalteTro.Status, _ui.W / 2, _ui.H * 0.52f, 18 * s, new Vector4(1, 1, 1, 0.85f));
        // In guest mode the screen explains how a second player enters the code from another
        // device and shows any co-op message. Otherwise it shows the link URL when there is one.
        if (_guest)
        {
            _ui.TextCentered(T("Spiller 2: åbn playhub.example/latecraft.php på din telefon (eller i et privat browservindue),",
                               "Player 2: open playhub.example/latecraft.php on your phone (or in a private browser window),",
                               "Spieler 2: öffne playhub.example/latecraft.php auf deinem Handy (oder privat),"),
                _ui.W / 2, _ui.H * 0.57f, 16 * s, new Vector4(0.6f, 0.8f, 1f, 0.9f));
            _ui.TextCentered(T("log ind med DIN egen konto og skriv koden ovenfor.",
                               "log in with YOUR own account and type the code above.",
                               "melde dich mit DEINEM Konto an und gib den Code ein."),
                _ui.W / 2, _ui.H * 0.61f, 16 * s, new Vector4(0.6f, 0.8f, 1f, 0.9f));
            if (_coopMsg != "") _ui.TextCentered(_coopMsg, _ui.W / 2, _ui.H * 0.68f, 17 * s, new Vector4(1, 0.6f, 0.5f, 1));
        }
        else if (_jalteTro.LinkUrl != "")
            _ui.TextCentered(_jalteTro.LinkUrl, _ui.W / 2, _ui.H * 0.57f, 15 * s, new Vector4(0.6f, 0.8f, 1f, 0.8f));
        // The welcome line appears only when a token is stored and this is not a guest session.
        if (_set.LcToken != "" && !_guest)
            _ui.TextCentered(T("Velkommen, ", "Welcome, ", "Willkommen, ") + _set.Name + "!", _ui.W / 2, _ui.H * 0.64f, 24 * s, new Vector4(0.6f, 1, 0.6f, 1));
        if (_ui.Button(T("Tilbage", "Back", "Zurück"), (_ui.W - 300 * s) / 2, _ui.H - 90 * s, 300 * s, 44 * s)) _screen = Screen.Menu;
    }

    // ---------------- Ny verden ----------------
    private void NewWorld()
    {
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1));
        Title(T("Ny verden", "New world", "Neue Welt"));
        float s = _ui.Scale;
        float bw = 420 * s, bh = 50 * s, cx = (_ui.W - bw) / 2;
        float y = _ui.H * 0.4f;
        // Seed-felt
        _ui.Rect(cx, y, bw, bh, new Vector4(0, 0, 0, 0.5f));
        _ui.Frame(cx, y, bw, bh, 2 * s, new Vector4(1, 1, 1, 0.3f));
        // The trailing underscore shows while the integer part of _time × 2 is even, which gives a
        // blinking cursor.
        _ui.Text("Seed: " + _newSeed + ((int)(_time * 2) % 2 == 0 ? "_" : ""), cx + 14 * s, y + 12 * s, 24 * s, new Vector4(1, 1, 1, 1));
        // Each click flips the limited flag, and the label shows the current choice.
        if (_ui.Button(_newLimited ? T("Verden: Begrænset 1024×1024", "World: limited 1024×1024", "Welt: begrenzt 1024×1024")
                                   : T("Verden: Uendelig", "World: endless", "Welt: unendlich"), cx, y + bh * 1.3f, bw, bh))
            _newLimited = !_newLimited;
        if (_ui.Button(T("Skab og spil", "Create and play", "Erstellen und spielen"), cx, y + bh * 2.6f, bw, bh))
        {
            // Text that parses as a whole number is used as the seed directly; any other text is
            // hashed, the same in every run (string.GetHashCode is not). For example, "42" with the
            // limited toggle on gives seed 42 and the world name "world-42-limited".
            long seed = long.TryParse(_newSeed, out var v) ? v : _newSeed.Aggregate(0, (h, c) => unchecked(h * 31 + c));
            _set.LastSeed = seed;
            StartSingle(seed, "world-" + seed + (_newLimited ? "-limited" : ""), _newLimited);
        }
        if (_ui.Button(T("Tilbage", "Back", "Zurück"), cx, y + bh * 3.9f, bw, bh)) _screen = Screen.Menu;
    }

    /// <summary>
    /// Returns a shadow-map size limit based on the GPU's maximum texture size. The value is
    /// clamped to 2048–16384, so 32768 gives 16384 and 1024 gives 2048.
    /// </summary>
    private int MaxShadowSize()
    {
        // _maxTex of 0 means the GPU has not been queried yet, so the query runs once and the
        // result is cached. If the query throws, 8192 is used.
        if (_maxTex == 0)
            try { _maxTex = _gl.GetInteger(GetPName.MaxTextureSize); }
            catch { _maxTex = 8192; }
        return Math.Min(16384, Math.Max(2048, _maxTex));
    }

    /// <summary>
    /// Picks a graphics preset by searching the lower-cased renderer and vendor strings for
    /// substrings. It then writes every preset field into _set and saves it.
    /// </summary>
    private void AutoPreset()
    {
        string name = "";
        try { name = _gl.GetStringS(StringName.Renderer) + " " + _gl.GetStringS(StringName.Vendor); } catch { }
        string lw = name.ToLowerInvariant();
        // Integrated GPUs are recognised by name. A "vega" name counts as integrated only when it
        // lacks "rx".
        bool igpuName = lw.Contains("intel") || lw.Contains("uhd") || lw.Contains("iris")
            || (lw.Contains("vega") && !lw.Contains("rx")) || lw.Contains("radeon(tm) graphics")
            || lw.Contains("radeon graphics") || lw.Contains("mali") || lw.Contains("adreno");
        // The checks run in order and the first match wins. Software renderers give tier 0, "RTX"
        // or newer Radeon RX names give 3, and GTX, Pro or Quadro give 2. Integrated names give
        // −1, and anything else gives 1. For example, "nvidia geforce rtx 3060" becomes tier 3.
        int tier = lw.Contains("llvmpipe") || lw.Contains("softpipe")
                   || lw.Contains("swiftshader") ? 0
            : (lw.Contains("rtx") || lw.Contains("radeon rx") || lw.Contains("arc a")
               || lw.Contains("rx 6") || lw.Contains("rx 7")) ? 3
            : (lw.Contains("gtx") || lw.Contains("radeon pro") || lw.Contains("quadro")) ? 2
            : igpuName ? -1
            : 1;
        // The tuple fields, in order, are preset name, render distance, shadows on, shadow size,
        // shadow distance, texture resolution, far blur, motion blur and render scale.
        var p = tier switch
        {
            0 => ("Lav", 6, false, 1024, 48f, 16, 0f, 0f, 0.6f),
            -1 => ("Laptop", 7, true, 1024, 40f, 16, 0f, 0f, 0.75f),
            1 => ("Mellem", 8, true, 2048, 64f, 32, 0.5f, 0.25f, 1f),
            2 => ("Høj", 12, true, 4096, 96f, 64, 0.7f, 0.35f, 1f),
            _ => ("Ultra", 16, true, 4096, 128f, 128, 0.7f, 0.35f, 1f),
        };
        _set.Preset = p.Item1; _set.RenderDistance = p.Item2; _set.Shadows = p.Item3;
        _set.ShadowSize = p.Item4; _set.ShadowDistance = p.Item5; _set.TextureRes = p.Item6; _set.FarBlur = p.Item7;
        _set.MotionBlur = p.Item8; _set.RenderScale = p.Item9;
        // Every preset also resets dynamic scaling and turns VSync on with no frame cap, so frame
        // pacing follows the buffer swap.
        _set.AutoRes = true; _dynScale = 1f; _set.VSync = true; _set.FpsCap = 0;
        Console.WriteLine($"Graphics: {name.Trim()} → preset {_set.Preset}");
        _set.Save();
    }

    /// <summary>
    /// Copies the VSync, frame cap and window mode settings from _set onto the window.
    /// </summary>
    private void ApplyScreen()
    {
        if (_guest) return; // gæst arver værtens vindue
        int hz = 60;
        // A missing monitor, or an exception while reading it, leaves the refresh rate at 60.
        try { hz = _win.Monitor?.VideoMode.RefreshRate ?? 60; } catch {}
        _win.VSync = _set.VSync;
        // A cap of 0 with VSync leaves pacing to the swap. Without VSync the frame rate is held to
        // the monitor's refresh rate, or to 60 when that rate cannot be read.
        _win.FramesPerSecond = _set.FpsCap > 0 ? _set.FpsCap : (_set.VSync ? 0 : hz); // loft uden VSync
        switch (_set.WindowMode)
        {
            case 1: // kant på uden ramme = borderløs fuldskærm, Alt+Tab-venlig
                _win.WindowState = WindowState.Normal;
                _win.WindowBorder = WindowBorder.Hidden;
                // The borderless window covers the monitor's bounds only when a monitor is
                // available. Otherwise only the border is hidden.
                if (_win.Monitor is { } m) { _win.Position = m.Bounds.Origin; _win.Size = m.Bounds.Size; }
                break;
            case 2: _win.WindowBorder = WindowBorder.Resizable; _win.WindowState = WindowState.Fullscreen; break;
            default: // almindeligt vindue med ramme
                _win.WindowBorder = WindowBorder.Resizable;
                // The state is assigned only when it differs, which brings the window back from
                // fullscreen or maximised.
                if (_win.WindowState != WindowState.Normal) _win.WindowState = WindowState.Normal;
                break;
        }
    }
}
