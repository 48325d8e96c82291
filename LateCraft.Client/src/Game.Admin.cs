/*
 * Draws the admin overlay as an immediate-mode UI in which every control is drawn and tested in
 * the same pass, and a click acts in that frame. A row of shortcut buttons toggles creative and
 * vanish, and sets `_admTab` (0 players, 1 items, 2 cheat log, 3 looked-at block, 4 regions); each
 * tab body is then drawn and the method returns early. Tab bodies parse the JSON text in
 * `_admList`, `_admCheats`, `_admWho` and `_admInfo` on each call, and swallow any parse error so
 * that drawing just stops. Actions go out through `_net.SendAdmin` and are gated by the viewer's
 * role. `SearchHit` and `CatOf` are helpers for filtering and grouping item definitions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Each button's action runs inside the condition that draws it, so a click acts in the same
    /// call that draws the frame.
    /// </summary>
    private void AdminPanel()
    {
        float s = _ui.Scale;
        // Mørk overlay over verden.
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.02f, 0.02f, 0.05f, 0.78f));
        // The role is read once here, and every gate below compares against this snapshot.
        var myRole = MyRole;
        var tagColor = RoleColor(LateCraft.Core.Roles.Tag(myRole));
        _ui.Text($"{T("Admin-menu", "Admin menu", "Admin-Menü")}", 24 * s, 16 * s, 28 * s, new Vector4(1, 1, 1, 1), true);
        // The tag is drawn right after the title: its x is the title's width plus three spaces at
        // the title size, and its y is 8 units lower because the text is smaller.
        _ui.Text($"[{LateCraft.Core.Roles.Tag(myRole)}] {_set.Name}", 24 * s + _ui.TextWidth($"{T("Admin-menu", "Admin menu", "Admin-Menü")}   ", 28 * s), 24 * s, 18 * s, tagColor, true);
        // Genveje øverst.
        float x = 24 * s, by = 56 * s, bw = MathF.Min(180 * s, (_ui.W - 60 * s) / 7 - 8 * s), bh = 32 * s;
        // This is an ordered comparison on the role enum, so any role ranked at or above Admin
        // passes. Button width fits seven buttons, capped at 180 units: at W=1280 and s=1 it is
        // 1220/7−8 ≈ 166.
        bool isAdmin = myRole >= LateCraft.Core.Role.Admin;
        if (isAdmin && _ui.Button($"Creative: {(_creative ? T("til", "on", "an") : T("fra", "off", "aus"))}", x, by, bw, bh)) { SetCreative(!_creative); }
        // Vanish needs a connection, unlike creative, which also works in single player.
        if (isAdmin && _net != null && _ui.Button($"{T("Usynlig: ", "Invisible: ", "Unsichtbar: ")}{(_vanish ? T("til", "on", "an") : T("fra", "off", "aus"))}",
            x + bw + 8 * s, by, bw, bh)) { SetVanish(!_vanish); }
        // Pressing a tab's button while that tab is open returns to tab 0, and the label shows a
        // back arrow in that state.
        if (isAdmin && _ui.Button(_admTab == 1 ? T("◂ Spillere", "◂ Players", "◂ Spieler") : $"{T("Alle ting ▸", "All items ▸", "Alle Dinge ▸")}", x + (bw + 8 * s) * 2, by, bw, bh)) { _admTab = _admTab == 1 ? 0 : 1; }
        if (_net != null && _ui.Button(_admTab == 2 ? T("◂ Spillere", "◂ Players", "◂ Spieler") : $"{T("Snydelog", "Cheat log", "Cheat-Log")}", x + (bw + 8 * s) * 3, by, bw, bh))
        {
            _admTab = _admTab == 2 ? 0 : 2;
            // Only the opening click requests the log; closing the tab sends nothing.
            if (_admTab == 2) { _net.SendAdmin("cheats"); } // log først ved valg — ingen uopfordret data
        }
        if (_net != null && _ui.Button(_admTab == 3 ? T("◂ Spillere", "◂ Players", "◂ Spieler") : $"{T("Blokken jeg ser på", "The block I look at", "Block ansehen")}", x + (bw + 8 * s) * 4, by, bw, bh))
        {
            // This tab sends no request and shows whatever `_admWho` already holds.
            _admTab = _admTab == 3 ? 0 : 3;
        }
        if (isAdmin && _net != null && _ui.Button(_admTab == 4 ? T("◂ Spillere", "◂ Players", "◂ Spieler") : $"{T("Områder", "Regions", "Bereiche")}", x + (bw + 8 * s) * 5, by, bw, bh)) { _admTab = _admTab == 4 ? 0 : 4; }
        // The seventh slot is used only while spectating someone.
        if (_spectate >= 0 && _ui.Button(T("Stop med at følge", "Stop watching", "Beobachten beenden"), x + (bw + 8 * s) * 6, by, bw, bh)) { StopSpectate(); }

        // This branch returns in every case, so the player list is never drawn under it.
        if (_admTab == 3 && _net != null) // blokken under markøren
        {
            float ty = by + 50 * s;
            // An empty string means no block is known; it is checked before parsing because
            // parsing "" throws.
            if (_admWho == "") { _ui.Text($"{T("Kig på en blok og åbn F1 igen.", "Look at a block and open F1 again.", "Schau einen Block an und öffne F1 erneut.")}", 24 * s, ty, 16 * s, new Vector4(1, 1, 1, 0.7f)); return; }
            try
            {
                // The expected shape is an object with integer x, y and z plus a "list" array of
                // who/at/old/now strings. A missing property throws, and the empty catch simply
                // stops drawing rows.
                using var doc = JsonDocument.Parse(_admWho);
                var root = doc.RootElement;
                _ui.Text($"{T("Blok ", "Block ", "Block ")}{root.GetProperty("x").GetInt32()} {root.GetProperty("y").GetInt32()} {root.GetProperty("z").GetInt32()}", 24 * s, ty, 18 * s, new Vector4(1, 1, 1, 1));
                int row = 0;
                foreach (var e in root.GetProperty("list").EnumerateArray())
                {
                    // Because of the post-increment, the first row sits 34 units below the header
                    // and each next row another 34 lower.
                    float ry = ty + 34 * s + row++ * 34 * s;
                    string who = e.GetProperty("who").GetString() ?? "", when = e.GetProperty("at").GetString() ?? "";
                    _ui.Text(when, 24 * s, ry + 6 * s, 15 * s, new Vector4(1, 1, 1, 0.55f));
                    _ui.Text(who, 140 * s, ry + 6 * s, 15 * s, new Vector4(1, 0.75f, 0.4f, 1));
                    _ui.Text($"{e.GetProperty("old").GetString()} → {e.GetProperty("now").GetString()}", 330 * s, ry + 6 * s, 15 * s, new Vector4(1, 1, 1, 0.9f));
                    // The rollback argument is the player name, a colon and the minutes, so ":60"
                    // undoes one hour.
                    if (isAdmin && _ui.Button(T("Rul personens sidste time tilbage", "Undo their last hour", "Letzte Stunde rückgängig"), 640 * s, ry, 300 * s, 28 * s)) { _net.SendAdmin("rollback", 0, who + ":60"); }
                }
                // If row is still 0, the list array was empty.
                if (row == 0) { _ui.Text(T("Ingen har ændret denne blok (den er, som verden lavede den).", "Nobody has changed this block (it is as the world made it).", "Niemand hat diesen Block verändert."), 24 * s, ty + 34 * s, 16 * s, new Vector4(0.6f, 1, 0.6f, 0.9f)); }
            } catch { }
            return;
        }

        // Tabs 4 and 1 also need admin. A non-admin with either value set falls through to the
        // player list.
        if (_admTab == 4 && isAdmin && _net != null) { AdminRegions(24 * s, by + 50 * s, s); return; }
        if (_admTab == 1 && isAdmin) { AdminItems(24 * s, by + 50 * s, s); return; }
        if (_admTab == 2 && _net != null) // snydelog
        {
            float ly = by + 50 * s;
            if (_ui.Button(T("Opdater", "Refresh", "Neu"), 24 * s, ly, 120 * s, 30 * s)) { _net.SendAdmin("cheats"); }
            try
            {
                using var doc = JsonDocument.Parse(_admCheats);
                int row = 0;
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    // At most 22 entries are drawn; the rest of the array is ignored.
                    if (row >= 22) break;
                    float ry = ly + 40 * s + row++ * 24 * s;
                    _ui.Text(e.GetProperty("at").GetString() ?? "", 24 * s, ry, 15 * s, new Vector4(1, 1, 1, 0.55f));
                    _ui.Text(e.GetProperty("name").GetString() ?? "", 110 * s, ry, 15 * s, new Vector4(1, 0.75f, 0.4f, 1));
                    _ui.Text(e.GetProperty("what").GetString() ?? "", 300 * s, ry, 15 * s, new Vector4(1, 1, 1, 0.9f));
                    // This button is anchored 210 units from the right edge, so it moves with the
                    // window width.
                    if (isAdmin && _ui.Button($"{T("Rul 1 time tilbage", "Undo 1 hour", "1 Std. zurück")}", _ui.W - 210 * s, ry - 3 * s, 180 * s, 22 * s)) { _net.SendAdmin("rollback", 0, e.GetProperty("name").GetString() + ":60"); }
                }
                if (row == 0) { _ui.Text(T("Intet mistænkeligt endnu.", "Nothing suspicious yet.", "Noch nichts Verdächtiges."), 24 * s, ly + 44 * s, 16 * s, new Vector4(0.6f, 1, 0.6f, 0.9f)); }
            }
            catch { }
            return;
        }
        // Without a connection there is no list to show, so only a hint is drawn.
        if (_net == null)
        {
            _ui.Text($"{T("I singleplayer er verden din: creative og alle ting ovenfor.", "In single player the world is yours: creative and all items above.", "Im Einzelspieler gehört die Welt dir.")}", 24 * s, by + 50 * s + 10 * s, 16 * s, new Vector4(1, 1, 1, 0.7f));
            return;
        }

        // Spillerliste.
        float lx = 24 * s, ly0 = by + 50 * s, lw = 300 * s, rh = 30 * s;
        // The count is `_net.Players.Count` plus one, while the rows below come from `_admList`,
        // so the two can differ.
        _ui.Text($"{T("Online", "Online", "Online")} ({_net.Players.Count + 1})", lx, ly0, 18 * s, new Vector4(1, 1, 1, 0.9f));
        if (_ui.Button(T("Opdater", "Refresh", "Neu"), lx + lw - 90 * s, ly0 - 4 * s, 90 * s, 26 * s)) { _net.SendAdmin("list"); }
        // The list is rebuilt from JSON on every call. If parsing fails partway, the players added
        // before the bad entry are kept.
        var players = new List<(int id, string name, string role, bool verified, int ping, float health)>();
        try
        {
            using var doc = JsonDocument.Parse(_admList);
            foreach (var e in doc.RootElement.EnumerateArray())
                players.Add((e.GetProperty("id").GetInt32(), e.GetProperty("name").GetString() ?? "", e.GetProperty("role").GetString() ?? "", e.GetProperty("verified").GetBoolean(), e.GetProperty("ping").GetInt32(), e.GetProperty("health").GetSingle()));
        }
        catch { }
        // At most 18 rows are drawn.
        for (int i = 0; i < players.Count && i < 18; i++)
        {
            var p = players[i]; float ry = ly0 + 28 * s + i * rh;
            // The viewer is matched by name, not id.
            bool isMe = p.name == _set.Name, sel = p.id == _admSel;
            // The bottom edge of the hover test uses an unscaled 2 units, while the drawn row is 3
            // units short.
            bool hot = _ui.Mouse.X >= lx && _ui.Mouse.X < lx + lw && _ui.Mouse.Y >= ry && _ui.Mouse.Y < ry + rh - 2;
            _ui.Rect(lx, ry, lw, rh - 3 * s, sel ? new Vector4(0.30f, 0.25f, 0.5f, 0.9f) : hot ? new Vector4(0.2f, 0.2f, 0.3f, 0.9f) : new Vector4(0.1f, 0.1f, 0.15f, 0.85f));
            _ui.Text($"[{p.role}]", lx + 6 * s, ry + 5 * s, 14 * s, RoleColor(p.role));
            _ui.Text($"{p.name}{(p.verified ? "" : T(" (gæst)", " (guest)", " (Gast)"))}{(isMe ? T(" (dig)", " (you)", " (du)") : "")}", lx + 82 * s, ry + 5 * s, 15 * s, new Vector4(1, 1, 1, 1));
            _ui.Text($"{p.ping} ms", lx + lw - 60 * s, ry + 6 * s, 12 * s, new Vector4(1, 1, 1, 0.5f));
            // Selecting clears `_admInfo`, so the detail area shows "loading" until new text
            // arrives. Only admins request details, and the viewer's own row cannot be selected.
            if (hot && _ui.Click && !isMe) { _admSel = p.id; _admInfo = ""; if (myRole >= LateCraft.Core.Role.Admin) { _net.SendAdmin("info", p.id); } }
        }
        // The selection is shown only while its id is still in the parsed list; otherwise the hint
        // in the else branch appears.
        if (_admSel >= 0 && players.Any(p => p.id == _admSel))
        {
            var sel = players.First(p => p.id == _admSel);
            float ax = lx + lw + 30 * s, ay = ly0, aw = _ui.W - ax - 24 * s;
            _ui.Text($"[{sel.role}] ", ax, ay, 22 * s, RoleColor(sel.role));
            _ui.Text(sel.name, ax + _ui.TextWidth($"[{sel.role}] ", 22 * s), ay, 22 * s, new Vector4(1, 1, 1, 1));
            float bw2 = 140 * s; int row = 0;
            // The grid holds six buttons per row. `row` advances only when `Adm` is actually
            // called, and each gate short-circuits before it, so hidden actions leave no gaps. A
            // moderator, for example, sees Kick at column 0.
            bool Adm(string label) { float cx = ax + (row % 6) * (bw2 + 8 * s), cy = ay + 34 * s + (row / 6) * (bh + 6 * s); row++; return _ui.Button(label, cx, cy, bw2, bh); }
            if (isAdmin && Adm(T("Følg (spectate)", "Watch", "Beobachten"))) { StartSpectate(_admSel); }
            // This teleports 1.5 units along x and 0.2 units up from the player's shown position,
            // zeroes velocity, closes the overlay and captures input. If the id is not in
            // `_net.Players`, the click does nothing.
            if (isAdmin && Adm(T("Gå derhen", "Go there", "Hingehen")) && _net.Players.TryGetValue(_admSel, out var rp)) { _me.Pos = rp.Shown.Pos + new Vector3(1.5f, 0.2f, 0); _me.Vel = Vector3.Zero; _overlay = Overlay.None; Capture(true); }
            if (myRole >= LateCraft.Core.Role.Moderator && Adm(T("Smid ud (kick)", "Kick", "Rauswerfen"))) { _net.SendAdmin("kick", _admSel); }
            if (isAdmin && Adm(T("Opdater data", "Refresh data", "Daten neu"))) { _net.SendAdmin("info", _admSel); }
            if (isAdmin && Adm(T("Udeluk (ban)", "Ban", "Sperren"))) { _net.SendAdmin("ban", _admSel); }
            // As with the block tab, the suffix is minutes, here 30.
            if (isAdmin && Adm(T("Rul 30 min tilbage", "Undo 30 min", "30 Min zurück"))) { _net.SendAdmin("rollback", 0, sel.name + ":30"); }
            // Rolle: kun hvis den, der ser, kan uddele den (og aldrig sin egen).
            var grantable = myRole == LateCraft.Core.Role.Owner ? new[] { "member", "staff", "moderator", "admin" }
                : myRole == LateCraft.Core.Role.Admin ? new[] { "member", "staff", "moderator" } : Array.Empty<string>();
            // The Owner can grant up to admin and an Admin up to moderator; every other role gets
            // none. This row is placed two grid rows below the action buttons.
            if (grantable.Length > 0)
            {
                float ry = ay + 34 * s + 2 * (bh + 6 * s) + 4 * s;
                _ui.Text($"{T("Giv rolle:", "Give role:", "Rolle geben:")}", ax, ry + 7 * s, 15 * s, new Vector4(1, 1, 1, 0.8f));
                for (int i = 0; i < grantable.Length; i++)
                {
                    // The label is built by parsing the role string and then tagging it, so it
                    // matches the tags shown elsewhere.
                    string tag = LateCraft.Core.Roles.Tag(LateCraft.Core.Roles.Parse(grantable[i]));
                    if (_ui.Button(tag, ax + 110 * s + i * (110 * s), ry, 104 * s, bh)) { _net.SendAdmin("role", _admSel, grantable[i]); }
                }
            }
            // The detail text starts three grid rows down, below the role row.
            float ity = ay + 34 * s + 3 * (bh + 6 * s) + 16 * s;
            // Non-admins see only the buttons, never the details.
            if (!isAdmin) { return; }
            if (_admInfo == "") { _ui.Text($"{T("Henter data …","Loading data …","Lade Daten …")}", ax, ity, 16 * s, new Vector4(1, 1, 1, 0.6f)); return; }
            try
            {
                using var doc = JsonDocument.Parse(_admInfo);
                var r = doc.RootElement;
                // Details belonging to an earlier selection are ignored until matching text
                // arrives.
                if (r.GetProperty("id").GetInt32() != _admSel) { return; }
                var dim = new Vector4(0.85f, 0.88f, 0.95f, 0.95f);
                // Health is shown out of 20, with at most one decimal.
                _ui.Text($"{T("Liv","Health","Leben")} {r.GetProperty("health").GetSingle():0.#}/20 · {T("Position","Position","Position")} {r.GetProperty("x").GetSingle():0} {r.GetProperty("y").GetSingle():0} {r.GetProperty("z").GetSingle():0} · Ping {r.GetProperty("ping").GetInt32()} ms · {T("Online i","Online for","Online seit")} {r.GetProperty("minutes").GetInt32()} min · {(r.GetProperty("verified").GetBoolean() ? T("JalteTro-bekræftet","JalteTro verified","JalteTro bestätigt") : T("gæst (ikke logget ind)","guest (not logged in)","Gast"))}", ax, ity, 15 * s, dim);
                // Har spilleren nogen ting tilbageholdt?
                if (r.TryGetProperty("held", out var held) && held.GetString() is { Length: > 0 } heldNames)
                {
                    // The held-back line is drawn 26 units above the detail text, between the role
                    // row and the details.
                    _ui.Text($"{T("Tilbageholdt: ", "Held back: ", "Einbehalten: ")}{heldNames}", ax, ity - 26 * s, 15 * s, new Vector4(1, 0.6f, 0.3f, 1));
                    // Release is sent first, then a new info request, so the list can update.
                    if (_ui.Button(T("Giv tilbage", "Give back", "Zurückgeben"), ax + aw - 150f * s, ity - 32 * s, 150 * s, 26 * s)) { _net.SendAdmin("release", _admSel); _net.SendAdmin("info", _admSel); }
                }
                // The save is a JSON string nested inside the info JSON; a null string is passed
                // on as "".
                var save = PlayerSave.FromJson(r.GetProperty("save").GetString() ?? "");
                if (save == null) { _ui.Text($"{T("Ingen gemte data endnu (de kommer om lidt).","No saved data yet (it comes in a moment).","Noch keine Daten.")}", ax, ity + 26 * s, 15 * s, dim); return; }
                // Only limbs with a non-zero state are listed, each named from its index.
                string limbs = string.Join(", ", save.Limbs.Select((l, i) => l == 0 ? null : $"{PlayerBody.LimbName(i)}: {(LimbState)l}").Where(x => x != null));
                // The progress bars scale raw counters and cap at 100%. A RunDistance of 2000
                // gives 2000/40 = 50%, a DigCount of 1500 gives 100%, and 150 Shots give 50%.
                _ui.Text($"Stamina {save.Stamina:0.#} · {T("Mæthed","Fed","Satt")} {(int)(save.Nourish * 100)}% · XP {save.Xp:0.#} · {T("Kondition","Endurance","Ausdauer")} {(int)MathF.Min(100f, save.RunDistance / 40f)}% · {T("Styrke","Strength","Stärke")} {(int)MathF.Min(100f, save.DigCount / 15f)}% · {T("Bue","Archery","Bogen")} {(int)MathF.Min(100f, save.Shots / 3f)}% · {T("Værktøj lavet","Tools made","Werkzeuge")} {save.ToolsMade}{(limbs != "" ? " · " + limbs : "")}", ax, ity + 24 * s, 14 * s, dim);
                // Rådighedsrum — op til 44 px per rude.
                float slot = MathF.Min(44f * s, aw / 11f);
                float gy = ity + 56 * s;
                _ui.Text("Inventory", ax, gy, 16 * s, new Vector4(1, 1, 1, 0.9f));
                // `tip` is passed by ref into each slot, so the hovered stack survives the loops.
                // It is drawn last, on top of every slot.
                ItemStack? tip = null;
                // One read-only slot: its cell and icon; the hovered stack becomes the tooltip.
                void DrawSlot(ItemStack st, float x, float y, ref ItemStack? tip)
                {
                    // The hit area matches the drawn cell, which is the slot size minus a 4-unit
                    // gap.
                    bool hov = _ui.Mouse.X >= x && _ui.Mouse.X < x + slot - 4 * s && _ui.Mouse.Y >= y && _ui.Mouse.Y < y + slot - 4 * s;
                    _ui.Rect(x, y, slot - 4 * s, slot - 4 * s, hov ? new Vector4(0.35f, 0.4f, 0.55f, 0.9f) : new Vector4(0.12f, 0.13f, 0.17f, 0.9f));
                    ItemIcon(st, x + 4 * s, y + 4 * s, slot - 12 * s);
                    if (hov && !st.Empty) tip = st;
                }
                for (int n = 0; n < save.Inv.Length && n < Inventory.Slots; n++)
                {
                    int line = n < 9 ? 4 : (n - 9) / 9, col = n % 9;
                    DrawSlot(S(save.Inv[n]), ax + col * slot, gy + 24 * s + line * slot + (n < 9 ? 8 * s : 0), ref tip);
                }
                float armorX = ax + 9 * slot + 14 * s;
                _ui.Text($"{T("Rustning","Armour","Rüstung")}", armorX, gy, 13 * s, new Vector4(1, 1, 1, 0.7f));
                // The four armour slots form a column right of the grid, and entries past the
                // array end draw as empty.
                for (int n = 0; n < 4; n++) { DrawSlot(n < save.Armor.Length ? S(save.Armor[n]) : default, armorX, gy + 24 * s + n * slot, ref tip); }
                // The offhand slot sits below the armour column, with 8 more units of space.
                DrawSlot(S(save.Offhand), armorX, gy + 32 * s + 4 * slot, ref tip);
                if (tip.HasValue) { ItemTip(tip.Value); }
            }
            catch { }
            // `S` reads [id, count, wear, ench]. An array shorter than four, an unknown id or a
            // count of zero or less yields the default empty stack.
            ItemStack S(int[] a) => a.Length < 4 || Items.Get((ushort)a[0]) == null || a[1] <= 0 ? default : new ItemStack { Id = (ushort)a[0], Count = a[1], Wear = a[2], Ench = (byte)a[3] };
        }
        else
        {
            // Nothing is selected, or the selected player has left the list.
            _ui.Text(T("Vælg en spiller til venstre.", "Pick a player on the left.", "Wähle links einen Spieler."), lx + lw + 30 * s, ly0 + 30 * s, 16 * s, new Vector4(1, 1, 1, 0.6f));
        }
    }

    /// <summary>
    /// Only the item side is lowercased, so `q` must already be lowercase to match. The three
    /// localized names and the internal name are checked first, then `SearchWords` pairs.
    /// </summary>
    private static bool SearchHit(ItemDef d, string q)
    {
        for (int i = 0; i < 3; i++) { if (d.NameIn(i).ToLowerInvariant().Contains(q)) { return true; } }
        string name = d.Name.ToLowerInvariant();
        if (name.Contains(q)) { return true; }
        foreach (var (en, other) in SearchWords)
        {
            // `&&` binds tighter than `||`. A word matches if it starts with the query and the
            // query has at least 2 characters, or if the query starts with the word and the word
            // has at least 3. For a word "pickaxe", the query "pi" matches and "p" does not, and
            // "pickaxes" also matches.
            if (!en.Any(w => w.StartsWith(q) && q.Length >= 2 || q.StartsWith(w) && w.Length >= 3)) { continue; }
            // Once an entry word matches, it is a hit if the internal name contains any of that
            // pair's substrings; otherwise the next pair is tried.
            if (other.Any(m => name.Contains(m))) { return true; }
        }
        return false;
    }

    // Kategori for en tingdef, til gennemsyn af tingene i grupper.
    private static int CatOf(ItemDef d) => d.Kind switch
    {
        ItemKind.Sword => 5,
        ItemKind.Tool => 4,
        ItemKind.Food => 1,
        ItemKind.Material or ItemKind.Light or ItemKind.Fuel or ItemKind.Water => 3,
        ItemKind.Wire => 2,
        ItemKind.PlaceBlock => 6,
        _ => 7,
    };
}
