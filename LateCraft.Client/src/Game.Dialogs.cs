/*
 * Draws several modal screens, an item icon renderer, a few furnace and painting helpers, the
 * boss-portal event and two camera cutscenes for the game. The drawing methods redraw their whole
 * panel every time they are called and act on button clicks straight away. They switch screens by
 * changing shared fields such as _overlay, _screen and _updOpen. StartCine saves the camera mode
 * and forces mode 1, CineTick advances the camera along a timeline, and EndCine restores the saved
 * mode. CineTick also starts the escape cutscene when the player stands in the portal blocks that
 * OpenPortal places.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Picks one of three states from _jalteTro, and each early return keeps the other states'
    /// controls hidden: a download in progress (progress not negative and no saved path), a
    /// finished download (UpdateDone set), or the platform choice.
    /// </summary>
    private void UpdateDialog()
    {
        float s = _ui.Scale;
        // The panel is 520 scaled units wide but shrinks to leave a 20-unit margin on each side;
        // at scale 1 in a 400-wide window, w becomes 360.
        float w = MathF.Min(_ui.W - 40 * s, 520 * s), h = 270 * s;
        float x = (_ui.W - w) / 2, y = (_ui.H - h) / 2;
        var white = new Vector4(1, 1, 1, 1);
        var dim = new Vector4(1, 1, 1, 0.7f);
        var gold = new Vector4(1, 0.85f, 0.4f, 1f);
        // The full-screen translucent rectangle goes down first so the panel drawn next sits on
        // top of it.
        _ui.Rect(0, 0, _ui.W, _ui.H, new(0, 0, 0, 0.55f));
        _ui.Rect(x, y, w, h, new(0.07f, 0.09f, 0.14f, 0.98f));
        _ui.Frame(x, y, w, h, 2 * s, new(1, 0.8f, 0.35f, 0.7f));
        _ui.TextCentered(T("Ny version: ", "New version: ", "Neue Version: ") + _jalteTro.NewVersion, x + w / 2, y + 18 * s, 26 * s, gold);
        _ui.TextCentered(T("Du har ", "You have ", "Du hast ") + JalteTroApi.Version, x + w / 2, y + 54 * s, 16 * s, dim);
        float pr = _jalteTro.UpdateProgress;
        // A negative progress value means no download is running, and an empty UpdateDone means it
        // has not finished.
        if (pr >= 0 && _jalteTro.UpdateDone == "")
        {
            // At progress 1 or more the text switches to the installing message; below that the
            // percentage is truncated, so 0.456 shows as 45 %.
            _ui.TextCentered(pr >= 1 ? T("Installerer – spillet starter igen om lidt …", "Installing — the game restarts in a moment …", "Installiere …") : T("Henter … ", "Downloading … ", "Lade … ") + (int)(pr * 100) + " %", x + w / 2, y + 100 * s, 18 * s, white);
            _ui.Rect(x + 30 * s, y + 140 * s, w - 60 * s, 18 * s, new(0.2f, 0.22f, 0.28f, 1));
            // The fill width is clamped so a progress value outside 0..1 never draws past the
            // track.
            _ui.Rect(x + 30 * s, y + 140 * s, (w - 60 * s) * Math.Clamp(pr, 0f, 1f), 18 * s, new(0.35f, 0.85f, 0.45f, 1));
            return;
        }
        if (_jalteTro.UpdateDone != "")
        {
            _ui.TextCentered(T("Gemt i: ", "Saved in: ", "Gespeichert: ") + _jalteTro.UpdateDone, x + w / 2, y + 100 * s, 14 * s, white);
            // Resetting UpdateDone to empty and UpdateProgress to -1 makes the next opening start
            // at the platform choice again.
            if (_ui.Button("OK", x + w / 2 - 80 * s, y + h - 56 * s, 160 * s, 40 * s)) { _updOpen = false; _jalteTro.UpdateDone = ""; _jalteTro.UpdateProgress = -1; }
            return;
        }
        _ui.TextCentered(T("Til hvilken computer?", "For which computer?", "Für welchen Computer?"), x + w / 2, y + 88 * s, 16 * s, white);
        // The two buttons fit exactly: a 30 margin, bw, a 20 gap, bw and a 30 margin add up to w.
        float bw = (w - 80 * s) / 2;
        // A leading "> " marks the platform that is currently selected.
        if (_ui.Button((_updWindows ? "> " : "") + "Windows", x + 30 * s, y + 114 * s, bw, 38 * s)) _updWindows = true;
        if (_ui.Button((!_updWindows ? "> " : "") + "Linux", x + 50 * s + bw, y + 114 * s, bw, 38 * s)) _updWindows = false;
        if (_jalteTro.UpdateError != "") _ui.TextCentered(T("Fejl: ", "Error: ", "Fehler: ") + _jalteTro.UpdateError, x + w / 2, y + 162 * s, 13 * s, new(1f, 0.5f, 0.4f, 1f));
        // The selected platform is passed on, and the callback only sets _restartForUpdate.
        if (_ui.Button(T("Opdater nu", "Update now", "Jetzt aktualisieren"), x + 30 * s, y + h - 62 * s, bw, 44 * s)) _jalteTro.DownloadUpdate(_updWindows, () => _restartForUpdate = true);
        // Choosing later only hides the dialog; UpdateError keeps its text.
        if (_ui.Button(T("Senere", "Later", "Später"), x + 50 * s + bw, y + h - 62 * s, bw, 44 * s)) _updOpen = false;
    }

    /// <summary>
    /// Chooses one drawing path per item: a model with a "3" badge for the tall door, a sprite for
    /// non-block items that have one, a model for pane blocks, a tile icon for other blocks, and
    /// otherwise pixel art on an 8×8 grid. The enchant glow, count and durability bar are drawn on
    /// top afterwards.
    /// </summary>
    private void ItemIcon(ItemStack st, float x, float y, float size)
    {
        // Empty stacks and unknown ids draw nothing at all, including no count and no bar.
        if (st.Empty) return;
        ItemDef? it = Items.Get(st.Id);
        if (it == null) return;
        if (it.Id == Items.TallDoor)
        {
            ModelIcon(62, x, y, size);
            _ui.Text("3", x + size * 0.02f, y - size * 0.02f, size * 0.36f, new(1f, 0.9f, 0.5f, 1), true);
        }
        else if (it.Kind != 0 && ItemSprites.Has(it.Id)) _ui.Sprite(it.Id, x - size * 0.06f, y - size * 0.06f, size * 1.12f);
        else if (it.Kind == 0 && Blocks.Defs[it.Block].Shape == BlockShape.Pane) ModelIcon(it.Block, x, y, size);
        else if (it.Kind == 0) _ui.Icon(Blocks.Defs[it.Block].Tiles[Blocks.Defs[it.Block].Shape == BlockShape.Cross ? 0 : 0], x, y, size, 1);
        else
        {
            var col = Ui.Rgba(it.Color); var wood = new Vector4(0.55f, 0.36f, 0.18f, 1f);
            // One grid cell, so a 32-unit icon has 4-unit cells.
            float u = size / 8f;
            // P fills a rectangle of w by h cells whose top-left cell is (gx, gy).
            void P(int gx, int gy, int w, int h, Vector4 c) => _ui.Rect(x + gx * u, y + gy * u, w * u, h * u, c);
            // Handle draws a diagonal of l cells, starting at cell (1,6) and moving up and to the
            // right; Handle(5) covers (1,6) through (5,2).
            void Handle(int l) { for (int i = 0; i < l; i++) P(1 + i, 6 - i, 1, 1, wood); }
            switch (it.Tool)
            {
                case ToolKind.Sword:
                    Handle(5);
                    // Hammers share the sword tool kind but get a 3×3 head instead of a blade.
                    if (it.Id is Items.Hammer or Items.StoneHammer) P(4, 0, 3, 3, col);
                    else { P(2, 0, 5, 1, col); P(6, 1, 1, 2, col); P(1, 1, 1, 1, col); }
                    break;
                case ToolKind.Pickaxe:
                    Handle(5);
                    P(4, 0, 3, 3, col); P(5, 3, 1, 1, col);
                    break;
                case ToolKind.Axe:
                    Handle(4);
                    P(5, 0, 2, 3, col);
                    break;
                case ToolKind.Shovel:
                    // Spears get a six-cell shaft and a 2×2 tip at (6,0), which reaches column 7.
                    if (it.Id is Items.Spear or Items.IronSpear) { for (int i = 0; i < 6; i++) P(1 + i, 6 - i, 1, 1, wood); P(6, 0, 2, 2, col); }
                    else if (it.Id == Items.Knife)
                    {
                        P(1, 5, 2, 2, wood);
                        for (int i = 0; i < 3; i++) P(3 + i, 4 - i, 1, 1, col);
                    }
                    else { P(1, 6, 1, 1, wood); P(2, 5, 1, 1, wood); P(1, 4, 3, 1, new(0.4f, 0.3f, 0.15f, 1)); for (int i = 0; i < 5; i++) P(3 + i, 4 - i, 1, 1, col); }
                    break;
                default:
                    if (it.Kind == ItemKind.Bucket) { P(1, 2, 6, 2, col); P(1, 4, 2, 3, new(0.25f, 0.18f, 0.12f, 1)); }
                    else if (it.Id == Items.Apple) { P(2, 2, 4, 4, col); P(3, 1, 2, 5, col); P(4, 0, 1, 2, wood); P(5, 0, 2, 1, new(0.2f, 0.6f, 0.2f, 1)); }
                    else if (it.Kind == ItemKind.Cruiser) { P(1, 2, 5, 4, col); P(5, 5, 2, 1, new(0.9f, 0.88f, 0.82f, 1)); }
                    else if (it.Id == Items.Stick) Handle(7);
                    else if (it.Id is >= Items.IronIngot and <= Items.GoldIngot) { P(1, 3, 6, 3, col); P(2, 2, 4, 1, col * 1.2f); }
                    else { P(2, 2, 4, 4, col); P(3, 1, 2, 6, col); }
                    break;
            }
        }
        // The glow alpha swings between 0.06 and 0.30 over time, and the x term offsets the phase
        // so neighbouring slots do not pulse together.
        if (st.Ench != 0) { _ui.Rect(x, y, size, size, new(0.7f, 0.35f, 1f, 0.18f + 0.12f * MathF.Sin((float)_time * 3 + x * 0.05f))); }
        // A count is shown only when the stack holds more than one item.
        if (st.Count > 1) _ui.Text(st.Count.ToString(), x + size * 0.45f, y + size * 0.55f, size * 0.42f, new(1, 1, 1, 1), true);
        if (it.Durability > 0 && st.Wear > 0)
        {
            // f is the fraction of durability left: wear 25 out of 100 gives f = 0.75, a bar three
            // quarters wide and colour (0.25, 0.75, 0.2), which turns from green to red as wear
            // grows.
            float f = 1f - (float)st.Wear / it.Durability;
            _ui.Rect(x, y + size - 3, size * f, 3, new(1 - f, f, 0.2f, 1));
        }
    }

    /// <summary>
    /// Draws a column of status text lines, each on its own backdrop, and then a bar graph of
    /// recent frame times below them.
    /// </summary>
    private void DebugScreen()
    {
        float s = _ui.Scale;
        var white = new Vector4(1, 1, 1, 1);
        // Zero entries are ignored as unfilled slots; if every entry is zero, 16 ms is assumed,
        // which shows as about 62 fps.
        float avg = _frameTimes.Where(f => f > 0).DefaultIfEmpty(16).Average();
        Vector3 p = _me.Pos;
        // The biome comes from the generator's column at the floored player position.
        Biome b = _world.Gen.Column((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z)).biome;
        var lines = new[]
        {
            $"LateCraft · {1000f / avg:0} fps ({avg:0.0} ms) · {(_net != null ? "server " + _net.ServerName : "singleplayer")}",
            $"XYZ {p.X:0.0} / {p.Y:0.0} / {p.Z:0.0} · chunk {ChunkPos.Of((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z))}",
            $"Biome {b} · retning {((_me.Yaw % (MathF.PI * 2) + MathF.PI * 2) % (MathF.PI * 2)) * 180 / MathF.PI:0}° · {(_me.Flying ? "flyver" : _me.OnGround ? "på jorden" : "i luften")}",
            $"Chunks {_gpu.Count} tegnet · {_world.Chunks.Count} i hukommelsen · {_jobs} job · seed {_world.Gen.Seed} ({_world.Type})",
            $"Tid {((_skyState.Time % 1.0) * 24 + 6) % 24:00.0} · vejr {_skyState.Weather} · vind {_skyState.Wind:0.00} · regn {_skyState.Rain:0.00}",
            _net == null ? "Ping —" : $"Ping {_net.Ping} ms · ind {_net.BytesIn / 1024} KB · ud {_net.BytesOut / 1024} KB · tab {_net.PacketLoss} · spillere {_net.Players.Count + 1}",
            $"Viden: {_me.Known}"
        };
        for (int i = 0; i < lines.Length; i++)
        {
            // The backdrop is the measured text width plus 12 units, and rows are spaced 24 scaled
            // units apart.
            _ui.Rect(6 * s, 6 * s + i * 24 * s, _ui.TextWidth(lines[i], 17 * s) + 12 * s, 23 * s, new(0, 0, 0, 0.45f));
            _ui.Text(lines[i], 12 * s, 8 * s + i * 24 * s, 17 * s, white, true);
        }
        // frame-time graph
        float gx = 10 * s, gy = 6 * s + lines.Length * 24 * s + 70 * s, bw = 2 * s;
        // The backdrop is sized for 180 bars of width bw, whatever the buffer length is.
        _ui.Rect(gx - 4 * s, gy - 64 * s, 180 * bw + 8 * s, 70 * s, new(0, 0, 0, 0.45f));
        for (int i = 0; i < _frameTimes.Length; i++)
        {
            // Indexing from _frameIdx and wrapping with modulo draws the ring buffer rotated so
            // that it starts at that slot.
            float ft = _frameTimes[(_frameIdx + i) % _frameTimes.Length];
            // Each millisecond is 1.8 units tall, capped at 60, so a 16.7 ms frame is about 30
            // units and anything over 33.3 ms hits the cap.
            float h = Math.Min(60, ft * 1.8f) * s;
            // Bars are green under 16.8 ms (60 fps), yellow under 33.4 ms (30 fps), and red
            // otherwise.
            _ui.Rect(gx + i * bw, gy - h, bw, h, ft < 16.8f ? new(0.3f, 0.9f, 0.4f, 0.9f) : ft < 33.4f ? new(1, 0.85f, 0.2f, 0.9f) : new(1, 0.3f, 0.25f, 0.9f));
        }
        // A faint reference line marks the height of a 16.7 ms frame.
        _ui.Rect(gx, gy - 16.7f * 1.8f * s, 180 * bw, 1, new(1, 1, 1, 0.4f));
        _ui.Text("net_graph · 60 fps", gx, gy + 2 * s, 14 * s, new(1, 1, 1, 0.7f), true);
    }

    private void PauseMenu()
    {
        float s = _ui.Scale;
        float w = 360 * s, h = 50 * s;
        float x = (_ui.W - w) / 2, y = _ui.H * 0.35f;
        _ui.Rect(0, 0, _ui.W, _ui.H, new(0, 0, 0, 0.5f));
        _ui.TextCentered(T("Pause", "Paused", "Pause"), _ui.W / 2, y - 80 * s, 44 * s, new(1, 1, 1, 1));
        // Resuming clears the overlay and calls Capture(true).
        if (_ui.Button(T("Tilbage til spillet", "Back to the game", "Zurück zum Spiel"), x, y, w, h)) { _overlay = Overlay.None; Capture(true); }
        // The settings and figure buttons both switch _screen and also clear the overlay, so the
        // pause menu does not stay on top.
        if (_ui.Button(T("Indstillinger", "Settings", "Einstellungen"), x, y + h * 1.25f, w, h)) { _screen = Screen.Settings; _overlay = Overlay.None; }
        if (_ui.Button(T("Din figur", "Your figure", "Deine Figur"), x, y + h * 2.5f, w, h)) { _screen = Screen.Skin; _overlay = Overlay.None; }
        if (_ui.Button(_net != null ? T("Forlad serveren", "Leave the server", "Server verlassen") : T("Gem og forlad", "Save and leave", "Speichern und verlassen"), x, y + h * 3.75f, w, h)) Leave();
        // Co-op controls appear only in networked sessions when _guest is false.
        if (_net != null && !_guest)
        {
            bool coop = _partner != null;
            // Whether _partner is set decides whether this button stops co-op or starts it.
            if (_ui.Button(coop ? T("Stop co-op (spiller 2 forlader serveren)", "Stop co-op (player 2 leaves the server)", "Koop beenden") : T("Spil sammen på denne PC (splitscreen co-op)", "Play together on this PC (split-screen co-op)", "Zusammen an diesem PC (Splitscreen)"), x - 80 * s, y + h * 5, w + 160 * s, h)) { if (coop) EndCoop(); else StartCoop(); }
            // 1 - value toggles CoopSplit between 0 and 1, and the setting is saved right away;
            // any value other than 0 gets the top/bottom label.
            if (_ui.Button(T("Skærm: ", "Screen: ", "Bildschirm: ") + (_set.CoopSplit == 0 ? T("side om side (lodret delt)", "side by side (split down the middle)", "nebeneinander") : T("over/under (vandret delt)", "top and bottom (split across)", "oben/unten")), x - 80 * s, y + h * 6.25f, w + 160 * s, h)) { _set.CoopSplit = 1 - _set.CoopSplit; _set.Save(); }
            if (!coop) _ui.TextCentered(T("Spiller 2 logger ind med sin egen JalteTro-konto og styrer med en controller", "Player 2 logs in with their own JalteTro account and plays with a controller", "Spieler 2: eigenes JalteTro-Konto, Controller"), _ui.W / 2, y + h * 7.5f, 15 * s, new(1, 1, 1, 0.6f));
        }
    }

    private void DeadScreen()
    {
        float s = _ui.Scale;
        float w = 360 * s, h = 50 * s;
        _ui.Rect(0, 0, _ui.W, _ui.H, new(0.5f, 0, 0, 0.45f));
        _ui.TextCentered(T("Du døde!", "You died!", "Du bist gestorben!"), _ui.W / 2, _ui.H * 0.3f, 56 * s, new(1, 1, 1, 1));
        if (_ui.Button(T("Genopstå", "Respawn", "Wiederbeleben"), (_ui.W - w) / 2, _ui.H * 0.5f, w, h))
        {
            // Respawn uses FindSpawn(0, 0) and centres the player on that block, 0.05 above its y.
            var sp = _world.FindSpawn(0, 0);
            // Zeroing the velocity keeps any fall speed from before death from carrying over.
            _me.Pos = new Vector3(sp.x + 0.5f, sp.y + 0.05f, sp.z + 0.5f); _me.Vel = Vector3.Zero; _me.Health = _me.MaxHealth;
            _me.ResetBody(); _overlay = Overlay.None; Capture(true);
        }
    }

    /// <summary>
    /// Returns the open furnace station if its block is still a lit furnace. Otherwise it scans r
    /// blocks out in x and z but a fixed -2..+3 in y; r = 4 covers 9×9×6 = 486 blocks, and the
    /// first hit in y, z, x order wins.
    /// </summary>
    private (int x, int y, int z)? LitFurnaceNear(int r = 4)
    {
        if (_station == "furnace" && Blocks.IsLitFurnace(_world.GetBlock(_furnaceAt.x, _furnaceAt.y, _furnaceAt.z))) return _furnaceAt;
        int bx = (int)MathF.Floor(_me.Pos.X), by = (int)MathF.Floor(_me.Pos.Y), bz = (int)MathF.Floor(_me.Pos.Z);
        for (int y = by - 2; y <= by + 3; y++)
            for (int z = bz - r; z <= bz + r; z++)
                for (int x = bx - r; x <= bx + r; x++)
                    if (Blocks.IsLitFurnace(_world.GetBlock(x, y, z))) return (x, y, z);
        return null;
    }

    // Seconds a fuel burns (0 = not fuel).
    private static float FuelTime(ushort id)
    {
        return Items.FuelTime(id);
    }

    /// <summary>
    /// Returns the recoloured variant of block b for colour c, or 0 when b cannot be painted or no
    /// concrete has that colour.
    /// </summary>
    private static ushort Painted(ushort b, int c)
    {
        int n = Blocks.Colors.Length;
        // Id 43 and every wool block map to WoolFirst + c, so c must be a valid colour index;
        // glass on the next line works the same way.
        if (b == 43 || (b >= Blocks.WoolFirst && b < Blocks.WoolFirst + n)) return (ushort)(Blocks.WoolFirst + c);
        if (b == 30 || (b >= Blocks.GlassFirst && b < Blocks.GlassFirst + n)) return (ushort)(Blocks.GlassFirst + c);
        if (b >= Blocks.ConcreteFirst && b < Blocks.ConcreteFirst + Blocks.Concretes.Length)
        {
            // Concretes are not laid out by colour index, so the first entry whose color equals c
            // is searched for.
            int idx = Array.FindIndex(Blocks.Concretes, x => x.color == c);
            return idx < 0 ? (ushort)0 : (ushort)(Blocks.ConcreteFirst + idx);
        }
        return 0;
    }

    // Takes one fuel item from the furnace and returns how long it burns.
    private float Refuel(int x, int y, int z)
    {
        if (_net != null)
        {
            // In multiplayer, a furnace more than 8 blocks away (a squared distance of 64) yields
            // no fuel.
            if (Vector3.DistanceSquared(_me.Pos, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)) > 64) return 0f;
            // The first call for a position records it and sends a chest-open request, returning 0
            // without using fuel; later calls for that position use the local slot.
            if (_genAsked.Add((x, y, z)))
            {
                _net.SendChestOpen(x, y, z);
                return 0f;
            }
        }
        var fuel = FuelSlot(x, y, z);
        float t = fuel[0].Empty ? 0 : FuelTime(fuel[0].Id);
        if (t <= 0) return 0;
        // Removes one item; taking the last one leaves the slot as default, which is empty.
        fuel[0] = fuel[0].Count > 1 ? new ItemStack(fuel[0].Id, fuel[0].Count - 1) : default;
        // The change is sent only after the local slot has been updated.
        SendFuel(x, y, z);
        return t;
    }

    // ---------- gameplay: the boss, the portal, the escape ----------
    private void OpenPortal(Vector3 at)
    {
        // og keeps the boss's real position for the drops and the server message, even if the
        // portal gets moved.
        var og = at;
        // In multiplayer a boss more than 5 blocks away gets its portal moved 4 blocks toward it
        // horizontally; a boss 10 blocks east puts the portal 4 blocks east. The tiny x offset
        // keeps Normalize from getting a zero vector when d is zero.
        if (_net != null && Vector3.Distance(at, _me.Pos) > 5f)
        {
            var d = at - _me.Pos;
            d.Y = 0;
            at = _me.Pos + Vector3.Normalize(d + new Vector3(0.001f, 0, 0)) * 4f;
        }
        // gy is the first air block above the surface in that column.
        int ax = (int)MathF.Floor(at.X), az = (int)MathF.Floor(at.Z), gy = _world.SurfaceY(ax, az) + 1;
        // The portal is built along Z when the player is farther from the spot in Z than in X.
        bool alongZ = MathF.Abs(_me.Pos.Z - at.Z) > MathF.Abs(_me.Pos.X - at.X);
        // Builds a 4-wide, 5-tall structure whose outer ring is the frame, leaving a 2×3 opening
        // of portal blocks.
        for (int d = -1; d <= 2; d++)
            for (int y = -1; y <= 3; y++)
            {
                int x = alongZ ? ax + d : ax, z = alongZ ? az : az + d;
                bool frame = d == -1 || d == 2 || y == -1 || y == 3;
                SetNet(x, gy + y, z, frame ? Blocks.ObsidianBricks : Blocks.Portal);
            }
        // The centre is offset 1 along the long axis, so it falls between the two opening columns,
        // and 0.5 across it.
        _portalAt = new Vector3(ax + (alongZ ? 1 : 0.5f), gy, az + (alongZ ? 0.5f : 1));
        // Networked games report the kill with og; only single-player spawns the drops locally.
        if (_net != null) _net.SendKingDown(og);
        else
        {
            _drops.Add(og + new Vector3(0, 1, 0), 276, 3, 2.5f);
            _drops.Add(og + new Vector3(0, 1, 0), 275, 6, 2.5f);
        }
        GainXp(60);
        _audio.Play("thunder", Vector3.Zero, 1f, 0.8f);
        Say(T("Zombiekongen er faldet! En portal har åbnet sig, hvor han stod - gå igennem den for at flygte.", "The zombie king has fallen! A portal has opened where he stood - step through it to escape.", "Der Zombiekönig ist gefallen! Ein Portal hat sich geöffnet."));
    }

    // ---------- cutscenes ----------
    private void StartCine(string kind) { _cineOn = true; _cineKind = kind; _cineT = 0; _cineBase = _me.Pos; _cineCamMode = _camMode; _camMode = 1; _overlay = Overlay.None; }
    /// <summary>
    /// Restores the camera mode that StartCine saved before it forced mode 1.
    /// </summary>
    private void EndCine() { _cineOn = false; _camMode = _cineCamMode; }
    private void StartTrailer() { StartCine("trailer"); _audio.Play("chime", Vector3.Zero, 0.4f); }

    /// <summary>
    /// Outside a cutscene, checks whether the player's feet or head are in a portal block and
    /// starts the escape. Inside one, advances _cineT and sets _cineCam, _cineYaw and _cinePitch
    /// from the escape or trailer timeline.
    /// </summary>
    private void CineTick(float dt)
    {
        Vector3 LookAt(Vector3 from, Vector3 to)
        {
            var d = Vector3.Normalize(to - from);
            // Yaw is 0 when looking toward -Z; looking up gives a negative pitch, and the clamp
            // keeps rounding from pushing Asin past ±1.
            _cineYaw = MathF.Atan2(d.X, -d.Z);
            _cinePitch = -MathF.Asin(Math.Clamp(d.Y, -1f, 1f));
            return from;
        }
        float ground(float x, float z) => _world.SurfaceY((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1;
        if (!_cineOn)
        {
            if (_overlay == Overlay.None && _me.Health > 0)
            {
                int px = (int)MathF.Floor(_me.Pos.X), pz = (int)MathF.Floor(_me.Pos.Z), py = (int)MathF.Floor(_me.Pos.Y + 0.3f);
                // The check that Portal is not zero stops ordinary block 0 from being mistaken for
                // a portal.
                if (Blocks.Portal != 0
                    && (_world.GetBlock(px, py, pz) == Blocks.Portal || _world.GetBlock(px, py + 1, pz) == Blocks.Portal)) { _portalAt = new Vector3(px + 0.5f, py, pz + 0.5f); StartCine("escape"); _audio.Play("whoosh", Vector3.Zero, 0.8f, 0.5f); }
            }
            return;
        }
        // Escape can skip only the trailer; the escape cutscene always plays to its end.
        if (Kd(Key.Escape) && _cineKind == "trailer") { EndCine(); return; }
        _cineT += dt;
        float t = _cineT;
        if (_cineKind == "escape")
        {
            if (t < 2.4f)
            {
                // A lerp factor of dt·2 (capped at 1) pulls the player toward the portal centre a
                // little each frame.
                _me.Pos = Vector3.Lerp(_me.Pos, _portalAt, MathF.Min(1f, dt * 2));
                _me.Vel = Vector3.Zero;
                float a = t * 0.9f;
                // The camera circles at angle 0.9·t while its radius shrinks from 5 to 2.6 and its
                // height rises from 2.2 to 3.64 by t = 2.4.
                _cineCam = LookAt(_portalAt + new Vector3(MathF.Sin(a) * (5 - t), 2.2f + t * 0.6f, MathF.Cos(a) * (5 - t)), _portalAt + new Vector3(0, 1.2f, 0));
            }
            else
            {
                // True only on the first frame after 2.4 s, so the teleport home and the 30
                // bottles happen exactly once.
                if (_cineT - dt < 2.4f)
                {
                    // home
                    var sp = _world.FindSpawn(0, 0);
                    _me.Pos = new Vector3(sp.x + 0.5f, sp.y + 0.05f, sp.z + 0.5f); _me.Vel = Vector3.Zero; _me.Burning = 0;
                    _inv.Add(Items.XpBottle, 30);
                }
                // u runs from 0 to about 1 over 2.6 s, and the cutscene ends once t passes 5.
                float u = (t - 2.4f) / 2.6f;
                _cineCam = LookAt(_me.Pos + new Vector3(2 + u * 3, 1.6f + u * 4, 3 + u * 5), _me.Pos + new Vector3(0, 1f, 0));
                if (t > 5f) { EndCine(); Say(T("Du slap væk gennem portalen! (+30 erfaringsflasker)", "You escaped through the portal! (+30 bottles of experience)", "Du bist durch das Portal entkommen!")); }
            }
            return;
        }
        var b = _cineBase;
        // The trailer is five 7-second camera segments placed relative to _cineBase, plus a final
        // drift that ends the cutscene after 34 s.
        if (t < 7f) // orbit the start point
        {
            float a = t * 0.18f;
            _cineCam = LookAt(b + new Vector3(MathF.Sin(a) * 22, 12, MathF.Cos(a) * 22), b + new Vector3(0, 1, 0));
        }
        else if (t < 14f) // sweep along just above the ground
        {
            float u = t - 7f;
            Vector3 spot = b + new Vector3(-24 + u * 4.5f, 0, 6);
            // Taking the higher ground of this spot and one 3 blocks ahead, plus 2.5, keeps the
            // camera above rising terrain.
            spot.Y = MathF.Max(ground(spot.X, spot.Z), ground(spot.X + 3, spot.Z)) + 2.5f;
            _cineCam = spot; _cineYaw = MathF.PI / 2 - 0.25f; _cinePitch = 0.08f;
        }
        else if (t < 21f) // rise into the sky
        {
            // Smoothstep easing: at u = 0.5 it stays 0.5, but motion starts and stops gently.
            float u = (t - 14f) / 7f; u = u * u * (3 - 2 * u);
            _cineCam = LookAt(b + new Vector3(1.5f + u * 10, 1.2f + u * 30, 3 + u * 14), b + new Vector3(0, 1.2f + u * 4, 0));
        }
        else if (t < 28f) // high overhead, turning slowly
        {
            float u = t - 21f;
            _cineCam = b + new Vector3(0, 45, 0); _cineYaw = u * 0.12f; _cinePitch = 0.45f;
        }
        else { _cineCam = b + new Vector3(0, 46, 0); _cineYaw = 0.84f + (t - 28f) * 0.05f; _cinePitch = 0.45f; if (t > 34f) EndCine(); }
    }
}
