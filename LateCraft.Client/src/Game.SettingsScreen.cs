/*
 * Draws the settings screen and handles its input each frame as an immediate-mode UI: every button
 * and slider both renders and returns its result, which is written straight back into _set, so
 * edits take effect while the screen is open. The tab row sets _setTab, and the switch then draws
 * that page, stacking controls by a shared row counter. Some controls also rebuild the texture
 * atlas or call ApplyScreen or ApplyFeel to push the change out at once. The six category volumes
 * go to _audio every frame. Save writes the settings and returns either to the paused game or to
 * the menu. Hsv packs a hue, saturation and value colour into an opaque ARGB integer.
 */
using System;
using System.Numerics;
using Silk.NET.OpenAL;
using Silk.NET.OpenGL;
using LateCraft.Core;
namespace LateCraft.Client;

public sealed partial class Game
{
    void SettingsScreen()
    {
        // Truncates toward zero rather than rounding, so 0.999 shows as "99%".
        string pct(float f) => ((int)(f * 100f)) + "%";
        // Flight times at or below 0.010 s read as "at once", which covers the 0 that the
        // 0.05-step rounding produces.
        string sec(float f) => f <= 0.010f ? T("med det samme","at once","sofort") : f.ToString("0.00") + " s";
        string onoff(bool b) => b ? T("til", "on", "an") : T("fra", "off", "aus");
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1f));
        Title(T(T("Indstillinger","Settings","Einstellungen"),"Settings","Einstellungen"));
        // Rows are 560 px wide at scale 1, centred, and start at 35% of the screen height, with a
        // 10% gap between rows; on a 1920 px wide screen x = 680.
        float s = _ui.Scale; float w = 560f * s, h = 31f * s, x = (_ui.W - w) / 2f, y = _ui.H * 0.35f, step = h * 1.1f;
        string[] tabs = { T("Grafik","Graphics","Grafik"), T("Skærm","Screen","Bildschirm"), T("Lyd","Sound","Ton"), T("Effekter","Effects","Effekte"), T("Spil","Game","Spiel") };
        for (int i = 0; i < tabs.Length; i++)
        {
            // Each tab gets an equal share of the row width, so with w = 560 each is 112 px, drawn
            // 4 px narrower and offset 2 px to leave a gap.
            float bw = w / tabs.Length;
            // The tabs sit above the first row. The switch below runs after this loop, so a newly
            // clicked tab's page is already drawn in the same frame.
            if (_ui.Button((_setTab == i ? "▸ " : "") + tabs[i], x + i * bw + 2, y - h * 1.4f, bw - 4, h * 0.9f, true)) _setTab = i;
        }
        int row = 0;
        // Returns the current row's y and then advances row, so controls appear in the order their
        // Y calls are made.
        float Y() { return y + step * (row++); }
        // Same as Y. It is used for the right column of the effects page, where row is reset so
        // both columns start at the same height.
        float YR() { return y + step * (row++); }
        switch (_setTab)
        {
            case 0: // Grafik
                _ui.TextCentered(T("Forudindstilling: ","Preset: ","Voreinstellung: ") + _set.Preset, _ui.W / 2f, y - h * 0.62f, 13 * s, new Vector4(1, 1, 1, 0.6f));
                // The slider gives a float that is rounded to whole chunks between 4 and 48; the
                // label adds a memory warning above 24.
                _set.RenderDistance = (int)MathF.Round(_ui.Slider(T("Sigtbarhed","Render distance","Sichtweite"), _set.RenderDistance, 4, 48, x, Y(), w, h, _set.RenderDistance + " chunks" + (_set.RenderDistance > 24 ? T(" (meget RAM)", " (lots of RAM)"," (viel RAM)") : "")));
                // The button cycles off, then 1024 px, then doubles up to MaxShadowSize, then off.
                // With a maximum of 4096 the sequence is off, 1024, 2048, 4096, off.
                if (_ui.Button(T("Skygger: ","Shadows: ","Schatten: ") + (!_set.Shadows ? T("fra","off","aus") : _set.ShadowSize + " px"), x, Y(), w, h, true))
                { if (!_set.Shadows) { _set.Shadows = true; _set.ShadowSize = 1024; } else if (_set.ShadowSize < MaxShadowSize()) _set.ShadowSize *= 2; else _set.Shadows = false; }
                _set.ShadowSoft = _ui.Slider(T("Skyggekanter (skarp - blød)","Shadow edges (sharp - soft)","Schattenkanten (scharf - weich)"), _set.ShadowSoft, 0f, 1f, x, Y(), w, h, _set.ShadowSoft < 0.05f ? T("knivskarpe","razor sharp","messerscharf") : pct(_set.ShadowSoft));
                _set.ShadowStrength = _ui.Slider(T("Skyggernes mørke","Shadow darkness","Schattendunkelheit"), _set.ShadowStrength, 0.2f, 1f, x, Y(), w, h, pct(_set.ShadowStrength));
                (_set.ShadowDistance) = MathF.Round(_ui.Slider(T("Skygge-afstand","Shadow distance","Schattenweite"), _set.ShadowDistance, 32, 256, x, Y(), w, h, (int)_set.ShadowDistance + " m"));
                { int ti = Array.IndexOf(TexRes, _set.TextureRes); if (ti < 0) ti = 1;
                  if (_ui.Button(T("Tekstur-opløsning: ","Texture resolution: ","Texturauflösung: ") + _set.TextureRes + "x" + (_set.TextureRes >= 256 ? T(" (kræver stærk GPU)", " (needs a strong GPU)"," (starke GPU nötig)") : ""), x, Y(), w, h, true))
                  { _set.TextureRes = TexRes[(ti + 1) % TexRes.Length]; _atlas = Atlas.Upload(_gl, _set.TextureRes, _atlas); _ui.Atlas = _atlas; }
                }
                _set.FarBlur = _ui.Slider(T("Sløring på afstand","Distance blur","Fernunschärfe"), _set.FarBlur, 0f, 1f, x, Y(), w, h, pct(_set.FarBlur));
                _set.MotionBlur = _ui.Slider(T("Bodycam-sløring","Bodycam blur","Bodycam-Unschärfe"), _set.MotionBlur, 0f, 1f, x, Y(), w, h, pct(_set.MotionBlur));
                if (_ui.Button(T("Blade & græs i vinden: ","Leaves & grass in the wind: ","Blätter im Wind: ") + (_set.WavingPlants ? T("til","on","an") : T("fra","off","aus")), x, Y(), w, h, true)) _set.WavingPlants = !_set.WavingPlants;
                // AutoPreset can change TextureRes, so the atlas is rebuilt afterwards.
                if (_ui.Button(T("Nulstil til denne computer","Reset to this computer","Auf diesen Computer zurücksetzen"), x, Y(), w, h, true)) { AutoPreset(); _atlas = Atlas.Upload(_gl, _set.TextureRes, _atlas); _ui.Atlas = _atlas; }
                break;
            case 1: // Skærm
            {
                string[] modes = { T("Vindue","Window","Fenster"), T("Fuldskærm i vindue","Borderless full screen","Randloses Vollbild"), T("Fuldskærm","Full screen","Vollbild") };
                // WindowMode cycles through 0, 1 and 2, matching the three entries in modes, and
                // is applied at once.
                if (_ui.Button(T("Visning: ","Display: ","Anzeige: ") + modes[_set.WindowMode], x, Y(), w, h, true)) { _set.WindowMode = (_set.WindowMode + 1) % 3; ApplyScreen(); }
                // Snaps to steps of 0.05: a slider value of 0.73 becomes 14.6, rounds to 15 and
                // gives 0.75.
                _set.RenderScale = MathF.Round(_ui.Slider(T("Render-skala (lavere = hurtigere)","Render scale (lower = faster)","Renderskala (niedriger = schneller)"), _set.RenderScale, 0.5f, 1f, x, Y(), w, h, pct(_set.RenderScale)) * 20f) / 20f;
                // Toggling resets _dynScale to 1, so any dynamic scaling starts again from full
                // resolution.
                if (_ui.Button(T("Automatisk opløsning ved lav FPS: ","Automatic resolution at low FPS: ","Automatische Auflösung bei wenig FPS: ") + (_set.AutoRes ? T("til","on","an") : T("fra","off","aus")), x, Y(), w, h, true)) { _set.AutoRes = !_set.AutoRes; _dynScale = 1f; }
                if (_ui.Button(T("Laptop-indstilling (hurtig)","Laptop preset (fast)","Laptop-Voreinstellung (schnell)"), x, Y(), w, h, true))
                { _set.Preset="Laptop"; _set.RenderDistance=7; _set.Shadows=true; _set.ShadowSize=1024; _set.ShadowDistance=40; _set.TextureRes=16; _set.FarBlur=0f; _set.MotionBlur=0f; _set.RenderScale=0.75f; _set.AutoRes=true; _atlas=Atlas.Upload(_gl,_set.TextureRes,_atlas); _ui.Atlas=_atlas; _set.Save(); }
                if (_ui.Button("VSync: " + (_set.VSync ? T("til","on","an") : T("fra","off","aus")), x, Y(), w, h, true)) { _set.VSync = !_set.VSync; ApplyScreen(); }
                // The refresh rate only feeds the label. It falls back to 60 Hz when there is no
                // monitor or reading it throws.
                int hz = 60; try { hz = _win.Monitor?.VideoMode.RefreshRate ?? 60; } catch { }
                // A cap not in the list gives IndexOf -1, which is clamped to 0, so the next click
                // selects 30. A cap of 0 means follow the screen.
                int[] caps = { 0, 30, 60, 75, 120, 144, 165, 240 }; int ci = Math.Max(0, Array.IndexOf(caps, _set.FpsCap));
                if (_ui.Button(T("Maks FPS: ","Max FPS: ","Max FPS: ") + (_set.FpsCap != 0 ? _set.FpsCap.ToString() : T($"skærmens ({hz} Hz)", $"the screen's ({hz} Hz)", $"Bildschirm ({hz} Hz)")), x, Y(), w, h, true)) { _set.FpsCap = caps[(ci + 1) % caps.Length]; ApplyScreen(); }
                _set.Fov = MathF.Round(_ui.Slider(T("Synsfelt","Field of view","Sichtfeld"), _set.Fov, 50, 110, x, Y(), w, h, (int)_set.Fov + "°"));
                break;
            }
            case 2: // Lyd
                // Master and music volume are only stored in _set here, while the six category
                // sliders below are pushed to _audio after the switch.
                _set.Volume = _ui.Slider(T("Alt","Master","Gesamt"), _set.Volume, 0f, 1f, x, Y(), w, h, pct(_set.Volume));
                _set.MusicVolume = _ui.Slider(T("Musik","Music","Musik"), _set.MusicVolume, 0f, 1f, x, Y(), w, h, pct(_set.MusicVolume));
                _set.VolBlocks = _ui.Slider(T("Blokke (hak, bygge)","Blocks (digging, building)","Blöcke"), _set.VolBlocks, 0f, 1f, x, Y(), w, h, pct(_set.VolBlocks));
                _set.VolSteps = _ui.Slider(T("Skridt og løb","Footsteps","Schritte"), _set.VolSteps, 0f, 1f, x, Y(), w, h, pct(_set.VolSteps));
                _set.VolAnimals = _ui.Slider(T("Dyr og monstre","Animals and monsters","Tiere und Monster"), _set.VolAnimals, 0f, 1f, x, Y(), w, h, pct(_set.VolAnimals));
                _set.VolWeather = _ui.Slider(T("Vejr (regn, torden, vind)","Weather","Wetter"), _set.VolWeather, 0f, 1f, x, Y(), w, h, pct(_set.VolWeather));
                _set.VolAmbient = _ui.Slider(T("Natur og huler","Nature and caves","Natur und Höhlen"), _set.VolAmbient, 0f, 1f, x, Y(), w, h, pct(_set.VolAmbient));
                _set.VolVoice = _ui.Slider(T("Stemmer (voice chat)","Voices (voice chat)","Stimmen"), _set.VolVoice, 0f, 1f, x, Y(), w, h, pct(_set.VolVoice));
                break;
            case 3: // Effekter - to spalter
            {
                // Splits the row into two columns with an 8 px scaled gap; at scale 1 each column
                // is 276 px wide and the right one starts at x + 284.
                float cw = (w - 8 * s) / 2f, x2 = x + cw + 8 * s;
                // Remembers the starting row so the right column can begin level with the left
                // one.
                int r2 = row;
                // Snaps to 0.05 s steps between 0 and 2.5 s.
                _set.FlyTime = MathF.Round(_ui.Slider(T("Placering: flyvetid","Placing: flight time","Platzieren: Flugzeit"), _set.FlyTime, 0f, 2.5f, x, Y(), cw, h, sec(_set.FlyTime)) * 20f) / 20f;
                // FlyStyle flips between 0 and 1 through 1 - value.
                if (_ui.Button(T("Flugt: ","Flight: ","Flug: ") + (_set.FlyStyle == 0 ? T("telekinese (glider)","telekinesis (glides)","Telekinese (gleitet)") : T("skud (hurtigt ud)","shot (fast out)","Schuss (schnell)")), x, Y(), cw, h, true)) _set.FlyStyle = 1 - _set.FlyStyle;
                _set.FlyArc = _ui.Slider(T("Flugtens bue","Flight arc","Flugbogen"), _set.FlyArc, 0f, 1.5f, x, Y(), cw, h, _set.FlyArc.ToString("0.00") + " m");
                _set.FlySpin = _ui.Slider(T("Drejer i luften","Spin in the air","Drehung im Flug"), _set.FlySpin, 0f, 3f, x, Y(), cw, h, pct(_set.FlySpin));
                _set.WhooshVolume = _ui.Slider(T("Whoosh-lyd","Whoosh sound","Whoosh-Ton"), _set.WhooshVolume, 0f, 1f, x, Y(), cw, h, _set.WhooshVolume < 0.01f ? T("fra","off","aus") : pct(_set.WhooshVolume));
                _set.PullRange = MathF.Round(_ui.Slider(T("Hold R: træk ting til dig","Hold R: pull things to you","R halten: Dinge ziehen"), _set.PullRange, 2f, 24f, x, Y(), cw, h, (int)_set.PullRange + " m"));
                if (_ui.Button(T("Støv når den lander: ","Dust when it lands: ","Staub bei Landung: ") + onoff(_set.LandEffect), x, Y(), cw, h, true)) _set.LandEffect = !_set.LandEffect;
                if (_ui.Button(T("Blokke svæver over hånden: ","Blocks float over the hand: ","Blöcke schweben: ") + onoff(_set.HoverBlocks), x, Y(), cw, h, true)) _set.HoverBlocks = !_set.HoverBlocks;
                // Shown in centimetres and truncated, so 0.257 m reads "25 cm".
                _set.HoverHeight = _ui.Slider(T("Svæve-højde","Float height","Schwebehöhe"), _set.HoverHeight, 0.10f, 0.5f, x, Y(), cw, h, ((int)(_set.HoverHeight * 100f)) + " cm");
                _set.HoverBob = _ui.Slider(T("Op og ned","Up and down","Auf und ab"), _set.HoverBob, 0f, 0.08f, x, Y(), cw, h, (_set.HoverBob * 100f).ToString("0.0") + " cm");
                _set.HoverSpin = _ui.Slider(T("Svæve-drejning","Float spin","Schwebedrehung"), _set.HoverSpin, 0f, 4f, x, Y(), cw, h, _set.HoverSpin.ToString("0.0"));
                // hr holds where the left column's 11 rows ended; row then goes back to r2 for the
                // right column.
                int hr = row; row = r2;
                _set.HandBob = _ui.Slider(T("Hånden svajer når du går","Hand sway when walking","Handschwanken"), _set.HandBob, 0f, 2f, x2, YR(), cw, h, pct(_set.HandBob));
                _set.Breath = _ui.Slider(T("Vejrtrækning og bevægelse","Breathing and idle movement","Atmung und Bewegung"), _set.Breath, 0f, 2.5f, x2, YR(), cw, h, pct(_set.Breath));
                // Snaps to tenths of a second between 1 and 10 s.
                _set.SignTime = MathF.Round(_ui.Slider(T("Håndtegn (Z, C, B) varer","Hand signs (Z, C, B) last","Handzeichen dauern"), _set.SignTime, 1f, 10f, x2, YR(), cw, h, _set.SignTime.ToString("0.0") + " s") * 10f) / 10f;
                if (_ui.Button(T("Blokbeskyttelse: ","Block protection: ","Blockschutz: ") + onoff(_set.BreakPause), x2, YR(), cw, h, true)) _set.BreakPause = !_set.BreakPause;
                _set.BreakPauseTime = MathF.Round(_ui.Slider(T("Pause efter en blok","Pause after a block","Pause nach Block"), _set.BreakPauseTime, 0f, 1.5f, x2, YR(), cw, h, _set.BreakPauseTime.ToString("0.00") + " s") * 20f) / 20f;
                _set.DigBits = _ui.Slider(T("Stumper når du hakker","Bits flying when digging","Splitter beim Graben"), _set.DigBits, 0f, 3f, x2, YR(), cw, h, pct(_set.DigBits));
                // A fresh Settings supplies the default values. Only the effect fields on this
                // page are copied back; every other setting keeps its current value.
                if (_ui.Button(T("Nulstil effekter","Reset effects","Effekte zurücksetzen"), x2, YR(), cw, h, true)) { var d = new Settings();
                    (_set.PullRange, _set.WhooshVolume, _set.FlyTime, _set.FlyStyle, _set.FlyArc, _set.FlySpin, _set.LandEffect, _set.HoverBlocks, _set.HoverHeight, _set.HoverBob, _set.HoverSpin) = (d.PullRange, d.WhooshVolume, d.FlyTime, d.FlyStyle, d.FlyArc, d.FlySpin, d.LandEffect, d.HoverBlocks, d.HoverHeight, d.HoverBob, d.HoverSpin);
                    (_set.HandBob, _set.Breath, _set.SignTime, _set.BreakPause, _set.BreakPauseTime, _set.DigBits) = (d.HandBob, d.Breath, d.SignTime, d.BreakPause, d.BreakPauseTime, d.DigBits); }
                // Continues below whichever column is taller, so the note that follows clears
                // both.
                row = Math.Max(row, hr);
                _ui.TextCentered(T("Alt gemmes også i settings.json (LateCraft-mappen), hvis du vil rette det i hånden", "Everything is also saved in settings.json (the LateCraft folder), to edit by hand","Alles steht auch in settings.json"), _ui.W / 2f, y + step * row + 6 * s, 13 * s, new Vector4(1, 1, 1, 0.5f));
                // Called every frame while this page is shown, so slider movements take effect
                // immediately.
                ApplyFeel();
                break;
            }
            default: // Spil
                // Cycles through three languages, matching the three arguments every T call takes;
                // the chosen code is stored for saving.
                if (_ui.Button(T("Sprog: ", "Language: ", "Sprache: ") + L.Names[L.I], x, Y(), w, h, true))
                { L.I = (L.I + 1) % 3; _set.Language = L.Codes[L.I]; }
                _set.Sensitivity = _ui.Slider(T("Mus", "Mouse", "Maus"), _set.Sensitivity, 0.2f, 3f, x, Y(), w, h, _set.Sensitivity.ToString("0.00"));
                { string[] mm = { T("fra", "off", "aus"), T("hold V for at tale", "hold V to talk", "V halten zum Sprechen"), T("lytter altid (monstre og dyr hører dig)", "always listening (monsters and animals hear you)", "hört immer zu") }; if (_ui.Button(T("Mikrofon: ","Microphone: ","Mikrofon: ") + mm[_set.MicMode], x, Y(), w, h, true)) _set.MicMode = (_set.MicMode + 1) % 3; }
                if (_ui.Button(T("Chat-lyd når tekst skrives frem: ","Chat sound as text is written: ","Chat-Ton beim Schreiben: ") + (_set.ChatSound ? T("til","on","an") : T("fra","off","aus")), x, Y(), w, h, true)) _set.ChatSound=!_set.ChatSound;
                // Prepare runs only when voice commands are switched on; switching them off calls
                // nothing.
                if (_ui.Button(T("Talekommandoer til hunden: ", "Voice commands for the dog: ", "Sprachbefehle für den Hund: ") + (_set.VoiceCommandsOn ? T("til","on","an") : T("fra","off","aus")), x, Y(), w, h, true)) { _set.VoiceCommandsOn=!_set.VoiceCommandsOn; if (_set.VoiceCommandsOn) _voiceCmd.Prepare(); }
                // row has already advanced past the button, so the status text is drawn 4 px above
                // the next row's slot, and only when Status is non-empty.
                if (_voiceCmd.Status != "") _ui.TextCentered(_voiceCmd.Status, _ui.W / 2f, y + step * row - 4 * s, 14 * s, new Vector4(1f, 0.85f, 0.5f, 1f));
                _set.PadLook = _ui.Slider(T("Controller-kamera", "Controller look", "Controller-Kamera"), _set.PadLook, 0.25f, 3f, x, Y(), w, h, _set.PadLook.ToString("0.00"));
                if (_ui.Button(T("Controller: kig op/ned ", "Controller: look up/down ", "Controller: hoch/runter ") + (_set.PadInvertY ? T("omvendt", "inverted", "invertiert") : T("normal", "normal", "normal")), x, Y(), w, h, true)) _set.PadInvertY = !_set.PadInvertY;
                if (_ui.Button(T("Hånd: ","Hand: ","Hand: ") + (_set.LeftHanded ? T("venstrehåndet", "left-handed", "Linkshänder") : T("højrehåndet", "right-handed", "Rechtshänder")), x, Y(), w, h, true)) _set.LeftHanded = !_set.LeftHanded;
                break;
        }
        // Categories can be changed while a sound plays - follow the sliders live
        _audio.Categories(_set.VolBlocks, _set.VolSteps, _set.VolAnimals, _set.VolWeather, _set.VolAmbient, _set.VolVoice);
        // Saves, then goes back to play with the pause overlay if a world is loaded, and to the
        // menu otherwise.
        if (_ui.Button(T(T("Gem","Save","Speichern"),"Save","Speichern"), x, _ui.H - 80 * s, w, h * 1.1f, true)) { _set.Save(); _screen = _world != null ? Screen.Playing : Screen.Menu; if (_world != null) _overlay = Overlay.Pause; }
    }

    /// <summary>
    /// Expects h, s and v between 0 and 1. Each channel starts as a triangle wave of the hue to
    /// give the pure hue, then is mixed toward white by saturation and scaled by value. For h = 0,
    /// r = clamp(|-3| - 1) = 1, g = clamp(2 - 2) = 0 and b = clamp(2 - 4) = 0, which is red.
    /// </summary>
    static uint Hsv(float h, float s, float v)
    {
        // (c - 1) * s + 1 moves from 1 (white) at s = 0 to c at s = 1, and is then scaled by v
        // into 0..255. For c = 0, s = 0.5 and v = 1 this gives 0.5 * 255, truncated to 127.
        uint P(float c) => (uint)Math.Clamp((int)(((c - 1f) * s + 1f) * v * 255f), 0, 255);
        float r = Math.Clamp(MathF.Abs(h * 6f - 3f) - 1f, 0f, 1f), g = Math.Clamp(2f - MathF.Abs(h * 6f - 2f), 0f, 1f), b = Math.Clamp(2f - MathF.Abs(h * 6f - 4f), 0f, 1f);
        // Alpha is fixed at 0xff, with red in bits 16-23, green in bits 8-15 and blue in bits 0-7.
        return 0xff000000u | (P(r) << 16) | (P(g) << 8) | P(b);
    }
}
