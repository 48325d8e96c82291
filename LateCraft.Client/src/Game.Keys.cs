/*
 * Handles keyboard input for the game client. KeyDown routes each press by priority: global
 * toggles and the social and replay handlers come first, then non-playing screens, then overlays
 * that take typed text (inventory search, admin player search, chat), and finally gameplay hotkeys
 * in one switch. Submitted chat lines are sent to the dog, a local command, a refusal or the
 * server. Capture sets the cursor mode whenever an overlay opens or closes. AddChat splits chat
 * lines into a speaker name and a body, and ChatVisible reveals the body over time.
 */
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    private void KeyDown(IKeyboard kb, Key key, int sc)
    {
        if (key == Key.KeypadEnter) key = Key.Enter; // numpad enter behaves like Enter
        // F11 is checked before anything else, so it works on every screen and overlay; a window
        // mode of 0 becomes 1, and any other value becomes 0.
        if (key == Key.F11) { _set.WindowMode = _set.WindowMode == 0 ? 1 : 0; ApplyScreen(); }
        // When SocialKey or ReplayKey reports the key as used, nothing below runs, and SocialKey
        // is asked first.
        if (SocialKey(key)) return;
        if (ReplayKey(key)) return;
        // On non-playing screens only Escape and the seed Backspace are handled, and every key
        // returns here.
        if (_screen != Screen.Playing)
        {
            if (key == Key.Escape)
            {
                // Leaving the connecting screen stops and drops the network session before going
                // back to the menu.
                if (_screen == Screen.Connecting) { _net?.Stop(); _net = null; }
                // With a world loaded, Escape from Skin or Settings goes back into play behind the
                // pause overlay; in all other cases it goes to the menu.
                if (_world != null && _screen is Screen.Skin or Screen.Settings)
                {
                    if (_screen == Screen.Skin && _skinEdit != null)
                    {
                        // Skin edits are stored in the settings and sent to the server before the
                        // settings are saved.
                        _set.SkinPaint = Skin.PaintToText(_skinEdit);
                        _skinEdit = null;
                        _net?.SendSkin(_set.Skin);
                    }
                    _set.Save();
                    _screen = Screen.Playing; _overlay = Overlay.Pause;
                }
                else _screen = Screen.Menu;
            }
            if (_screen == Screen.NewWorld && key == Key.Backspace && _newSeed.Length > 0) _newSeed = _newSeed[..^1];
            return;
        }
        // While the inventory search is focused, every key is swallowed, so letters such as E do
        // not close the inventory.
        if (_overlay == Overlay.Inventory && _searchFocus)
        {
            if (key == Key.Backspace && _search.Length > 0) _search = _search[..^1];
            if (key is Key.Escape or Key.Enter) _searchFocus = false;
            return;
        }
        // Escape and F1 pass through to the switch below so they can still close the admin
        // overlay; all other keys stop here.
        if (_overlay == Overlay.Admin && _admTab == 1 && key != Key.Escape && key != Key.F1)
        {
            if (key == Key.Backspace && _admSearch.Length > 0) { _admSearch = _admSearch[..^1]; _admPage = 0; }
            return; // the player search takes the keys
        }
        if (_overlay == Overlay.Chat)
        {
            if (key == Key.Escape) { _overlay = Overlay.None; Capture(true); return; }
            if (key == Key.Backspace && _chatInput.Length > 0) { _chatInput = _chatInput[..^1]; return; }
            // History of sent lines
            if (key == Key.Up && _sent.Count > 0)
            {
                // An index of -1 means the player is not browsing history. The first Up saves the
                // draft and jumps to the newest line, and later Ups stop at 0. With three sent
                // lines, Up gives 2, then 1, then 0, then 0 again.
                if (_sentIdx < 0) { _sentDraft = _chatInput; _sentIdx = _sent.Count - 1; }
                else if (_sentIdx > 0) _sentIdx--;
                _chatInput = _sent[_sentIdx];
                return;
            }
            if (key == Key.Down && _sentIdx >= 0)
            {
                // Down moves toward newer lines. From index 2 of 3 it reaches 3, which is past the
                // end, so browsing ends and the saved draft comes back.
                _sentIdx++;
                if (_sentIdx >= _sent.Count) { _sentIdx = -1; _chatInput = _sentDraft; }
                else _chatInput = _sent[_sentIdx];
                return;
            }
            if (key == Key.Enter)
            {
                var text = _chatInput.Trim();
                _sentIdx = -1;
                if (text.Length > 0)
                {
                    // A line is not stored again if it repeats the previous one.
                    if (_sent.Count == 0 || _sent[^1] != text) _sent.Add(text);
                    // Lines starting with '/' never reach the dog; a non-null reply means the dog
                    // understood the line.
                    var dogMsg = text.StartsWith('/') ? null : _mobs.DogCommand(text, _me);
                    if (dogMsg != null)
                    {
                        Say(dogMsg);
                        _audio.Play("bark", Vector3.Zero, 0.7f, 1.2f);
                        DogSniffStart();
                    }
                    // Routing order: /trailer, then /live with its argument after "/live ", then
                    // local commands when offline (unless the dog took the line), then /fly in
                    // creative, then a refusal for fly and god commands online; everything else is
                    // sent to the server.
                    if (text == "/trailer") StartTrailer();
                    else if (text == "/live" || text.StartsWith("/live "))
                        LiveSayCommand(text.Length > 6 ? text[6..].Trim() : "");
                    else if (_net == null) { if (dogMsg == null) LocalCommand(text); }
                    else if (text == "/fly" && _creative) LocalCommand(text); // in creative, flying is handled locally
                    else if (text == "/fly" || text == "/godmode" || text == "/god")
                        Say(T("Kun i singleplayer (eller som admin via serveren)", "Singleplayer only (or as admin on the server)", "Nur im Einzelspieler"));
                    else _net.SendChat(text);
                }
                // Enter always clears the input, closes chat and recaptures the mouse, even for an
                // empty line.
                _chatInput = ""; _overlay = Overlay.None; Capture(true);
            }
            return;
        }
        switch (key)
        {
            // E toggles the inventory only from no overlay or from the inventory, and clears
            // _station on both opening and closing.
            case Key.E: if (_overlay == Overlay.None || _overlay == Overlay.Inventory) { _overlay = _overlay == Overlay.None ? Overlay.Inventory : Overlay.None; Capture(_overlay == Overlay.None); ReturnCursor(); _station = ""; } break;
            case Key.T: if (_overlay == Overlay.None) goto case Key.Enter; break;
            // The jump from T keeps key unchanged, so _skipChar is true only when T opened the
            // chat.
            case Key.Enter: if (_overlay == Overlay.None) { _overlay = Overlay.Chat; _chatInput = ""; _sentIdx = -1; _skipChar = key == Key.T; Capture(false); } break;
            // The swap is allowed only when the held slot is empty or holds item id 35.
            case Key.X: if (_inv.Held.Id == 35 || _inv.Held.Empty)
                {
                    // Swap the held slot with the offhand
                    (_inv.Offhand, _inv.Items[_inv.Selected]) = (_inv.Items[_inv.Selected], _inv.Offhand);
                    _audio.Play("click", Vector3.Zero, 0.4f, 1.3f);
                }
                else Say(T("Kun fakler i den anden hånd", "Only torches in the other hand", "Nur Fackeln in die andere Hand"));
                break;
            case Key.Z: if (_overlay == Overlay.None) ShowSign(1); break;
            case Key.C: if (_overlay == Overlay.None) ShowSign(2); break;
            case Key.B: if (_overlay == Overlay.None) ShowSign(3); break;
            case Key.H: if (_overlay == Overlay.None) ShowSign(4); break;
            case Key.N: if (_overlay == Overlay.None) ShowSign(5); break;
            case Key.G: if (_overlay == Overlay.None)
                { // Throw one of the held items like a stone
                    // A ref to the slot, so the decrement below changes the inventory itself.
                    ref var hold = ref _inv.Items[_inv.Selected];
                    var hi = Items.Get(hold.Id);
                    // Empty slots, unknown ids and items with a stack size of 1 cannot be thrown.
                    if (hold.Empty || hi == null || hi.MaxStack == 1) Say(T("Hold en sten (eller noget andet småt) for at kaste – G", "Hold a stone (or something small) to throw it – G", "Halte einen Stein (oder etwas Kleines) zum Werfen – G"));
                    else
                    {
                        // One item is split off the stack; when the last one goes, the slot is
                        // reset to default.
                        var thrown = hold; thrown.Count = 1; hold.Count--;
                        if (hold.Count <= 0) hold = default;
                        // The throw starts 0.6 ahead of the eye, moving 17 forward and 3.5 up,
                        // plus half the player's velocity.
                        _shots.Fire(thrown, CameraEye() + _me.Forward * 0.6f, _me.Forward * 17f + new Vector3(0, 3.5f, 0) + _me.Vel * 0.5f, 1f, false, true);
                        _swing = 1f;
                        _audio.Play("wind", Vector3.Zero, 0.25f, 2.2f);
                    }
                }
                break;
            case Key.Q: if (_overlay == Overlay.None) // Drop the held item ahead of you
                {
                    ref var stk = ref _inv.Items[_inv.Selected];
                    if (!stk.Empty)
                    {
                        // Shift drops the whole stack; otherwise one at a time
                        bool wholeStack = Kd(Key.ShiftLeft) || Kd(Key.ShiftRight);
                        var dropped = stk;
                        // With a stack of 12, Shift drops all 12 and empties the slot; without
                        // Shift it drops 1 and leaves 11.
                        dropped.Count = wholeStack ? stk.Count : 1;
                        stk.Count -= dropped.Count;
                        if (stk.Count <= 0) stk = default;
                        _drops.Throw(_me.EyePos + _me.Forward * 0.5f - new Vector3(0, 0.3f, 0), dropped, _me.Forward * 6f + new Vector3(0, 1.5f, 0) + _me.Vel * 0.5f);
                        _audio.Play("pop", Vector3.Zero, 0.3f, 0.8f);
                    }
                }
                break;
            // F can always turn flying off, but turns it on only offline, in creative, or with
            // _vipFly.
            case Key.F: _me.Flying = !_me.Flying && (_net == null || _creative || _vipFly); break;
            case Key.Escape:
                if (_overlay == Overlay.None) { _overlay = Overlay.Pause; Capture(false); }
                else if (_overlay == Overlay.Dead) break;
                else { ReturnCursor(); _overlay = Overlay.None; Capture(true); }
                break;
            case Key.Number1: case Key.Number2: case Key.Number3: case Key.Number4: case Key.Number5:
            case Key.Number6: case Key.Number7: case Key.Number8: case Key.Number9:
                // Number1 to Number9 are consecutive enum values, so they map to slots 0 to 8.
                _inv.Selected = key - Key.Number1; break;
            case Key.F3: _f3 = !_f3; break;
            case Key.AltLeft: case Key.AltRight:
                if (_overlay != Overlay.None) break;
                // Toggling also clears _breakPauseUntil, so a pause already running is dropped.
                _set.BreakPause = !_set.BreakPause; _set.Save(); _breakPauseUntil = 0;
                Say(_set.BreakPause ? T("Blokbeskyttelse TIL (0,6 s pause efter hver blok) – Alt slår fra", "Block protection ON (0.6 s pause after each block) — Alt turns it off", "Blockschutz AN – Alt schaltet aus") : T("Blokbeskyttelse FRA – du hakker videre uden pause (Alt slår til)", "Block protection OFF — dig on without a pause (Alt turns it on)", "Blockschutz AUS – Alt schaltet an"));
                break;
            case Key.F2:
                // F2 acts only with no overlay or with the land overlay open; opening it asks the
                // server for land info.
                if (_overlay != Overlay.None && _overlay != Overlay.Land) break;
                if (_overlay == Overlay.Land) { _overlay = Overlay.None; Capture(true); }
                else if (_net == null) Say(T("Jobs og grunde findes på servere.", "Jobs and land are on servers.", "Jobs und Grundstücke gibt es auf Servern."));
                else { _overlay = Overlay.Land; Capture(false); _net.SendLand("info", ""); }
                break;
            case Key.F1:
                if (_overlay != Overlay.None && _overlay != Overlay.Admin) break;
                if (_overlay == Overlay.Admin) { _overlay = Overlay.None; Capture(true); break; }
                // Roles below Mod cannot open the admin menu.
                if (MyRole < Role.Mod) { Say(T("Admin-menuen er kun for staff med admin- eller moderatorrolle.", "The admin menu is only for admins and moderators.", "Nur für Admins und Moderatoren.")); break; }
                _overlay = Overlay.Admin; Capture(false);
                _net?.SendAdmin("list", 0, "");
                if (_net != null && _world != null)
                { // open on the block you're looking at
                    // With a network session and a world, a ray of up to 8 blocks finds the block
                    // in view, and the server is asked who it belongs to.
                    var lh = Raycast.Cast(_world, CameraEye(), _me.Forward, 8f, null);
                    if (lh is { } h) { _admLook = (h.X, h.Y, h.Z); _admWho = ""; _net.SendAdmin("who", 0, $"{h.X},{h.Y},{h.Z}"); }
                }
                // A player selected earlier has their info requested again.
                if (_admSel >= 0) _net?.SendAdmin("info", _admSel, "");
                break;
            // Cycles the camera mode through 0, 1 and 2.
            case Key.F5: _camMode = (_camMode + 1) % 3; break;
        }
    }

    private void Capture(bool on = false)
    {
        if (_guest) return; // the recording bot never touches the machine's mouse
        // The cursor is raw only when capture is asked for and _shotPath is null; otherwise it is
        // normal.
        _mouse.Cursor.CursorMode = on && _shotPath == null ? CursorMode.Raw : CursorMode.Normal;
        _firstMouse = true;
    }

    private void LocalCommand(string text)
    {
        // Leading slashes are stripped and the rest is split on spaces, so p[0] is the command
        // word.
        var p = text.TrimStart('/').Split(' ');
        // The whole-day part is kept and the fraction is replaced. A time of 5.7 with "/time 0.25"
        // becomes 5.25. The invariant culture makes "0.25" parse the same in every locale.
        if (p[0] == "time" && p.Length > 1 && double.TryParse(p[1], System.Globalization.CultureInfo.InvariantCulture, out var t)) _skyState.Time = Math.Floor(_skyState.Time) + t;
        else if (p[0] == "weather" && p.Length > 1 && Enum.TryParse<Weather>(p[1], true, out var w)) { _skyState.Weather = w; _spWeatherLeft = w is Weather.Summerstorm or Weather.Aurora ? 240 : 900; }
        else if (p[0] == "boss" && p.Length > 1 && (p[1] == "golem" || p[1] == "kolos" || p[1] == "queen" || p[1] == "dronning"))
        {
            // A point 8 blocks ahead along the yaw. The search starts 3 above the feet and moves
            // down until the block below is solid or y reaches 1.
            var ahead = _me.Pos + new Vector3(MathF.Sin(_me.Yaw), 0, -MathF.Cos(_me.Yaw)) * 8;
            int x = (int)MathF.Floor(ahead.X), z = (int)MathF.Floor(ahead.Z), y = (int)MathF.Floor(_me.Pos.Y) + 3;
            while (y > 1 && !Blocks.IsSolid(_world!.GetBlock(x, y - 1, z))) y--;
            // golem and kolos spawn a Golem; queen and dronning spawn a Spider.
            _mobs.SpawnBoss(p[1] == "golem" || p[1] == "kolos" ? MobKind.Golem : MobKind.Spider, new Vector3(x + 0.5f, y + 0.02f, z + 0.5f));
        }
        else if (p[0] == "king")
        {
            var ahead = _me.Pos + new Vector3(MathF.Sin(_me.Yaw), 0, -MathF.Cos(_me.Yaw)) * 10;
            int x = (int)MathF.Floor(ahead.X), z = (int)MathF.Floor(ahead.Z);
            _mobs.SpawnKing(new Vector3(x + 0.5f, _world!.SurfaceY(x, z) + 1.05f, z + 0.5f));
        }
        else if (p[0] == "fly") { _me.Flying = !_me.Flying; Say(_me.Flying ? T("Flyvning til (mellemrum/shift: op/ned)", "Flying on (space/shift: up/down)", "Fliegen an") : T("Flyvning fra", "Flying off", "Fliegen aus")); }
        else if (p[0] == "godmode" || p[0] == "god")
        {
            _me.God = !_me.God;
            // Turning god mode on also restores full health and stops bleeding.
            if (_me.God) { _me.Health = _me.MaxHealth; _me.Bleeding = 0; }
            Say("Godmode " + (_me.God ? T("til", "on", "an") : T("fra", "off", "aus")));
        }
        else if (p[0] == "give" && p.Length > 1 && ushort.TryParse(p[1], out var id))
            _inv.Add(id, p.Length > 2 && int.TryParse(p[2], out var c) ? c : 1);
        else AddChat(text); // unknown commands just show in the chat
    }

    private void AddChat(string s)
    {
        if (_shotPath != null) Console.WriteLine("CHAT " + s); // the guest's headless view
        var e = new ChatEntry { Text = s, At = _time };
        // An optional leading [tag] is skipped. For "[mod] Player1: hi", tagEnd is 4 and colon is
        // 13, so Name is "Player1" and the body starts at 15. Without a tag, tagEnd is -1 and the
        // name starts at index 0.
        var tagEnd = s.StartsWith('[') ? s.IndexOf(']') : -1;
        int colon = s.IndexOf(": ");
        if (colon > 0 && colon < 60 && tagEnd < colon && !s.StartsWith("[server]"))
        {
            e.Start = colon + 2;
            e.Name = s[(tagEnd + 1)..colon].Trim();
        }
        // blip-tones: the same name always rings the same
        int h = 0;
        // The name hash may wrap around in the default unchecked context; the mask below keeps it
        // non-negative.
        foreach (char ch in e.Name) h = h * 31 + ch;
        // Named lines get a pitch from 0.80 to 1.24 that is fixed for each name; lines with no
        // name get 1.35.
        e.Pitch = e.Name == "" ? 1.35f : 0.80f + (h & 0x7fffffff) % 45 / 100f;
        // The name prefix is shown at once; only the body is revealed over time.
        e.Shown = e.Start;
        _chatLog.Add(e);
        // The log keeps at most 100 entries and drops the oldest first.
        if (_chatLog.Count > 100) _chatLog.RemoveAt(0);
    }

    private int ChatVisible(ChatEntry e)
    {
        int len = e.Text.Length - e.Start;
        // When there is no body, the whole text is visible at once.
        if (len <= 0) return e.Text.Length;
        // The speed is at least 40 characters per second, or half the body length per second, so
        // long lines finish in 2 seconds. A 20-character body takes 0.5 s, and a 200-character
        // body takes 2 s at 100 per second.
        float cps = MathF.Max(40f, len / 2.0f); // reading speed
        return Math.Min(e.Text.Length, e.Start + (int)((_time - e.At) * cps));
    }
}
