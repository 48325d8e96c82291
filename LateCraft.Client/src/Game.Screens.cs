/*
 * Draws the full-screen menus and the inventory as immediate-mode UI, where each call both draws
 * and reacts to the current frame's input from _ui. A button that switches screens sets _screen,
 * and the new screen is drawn from the next frame on. The inventory screen first registers every
 * slot it draws, including chest, fuel, armour and off-hand slots, and handles the mouse once
 * after all drawing is done. Its pointer stack, sweep set and drag source (_cursor, _swept,
 * _dragArr, _dragSlot) persist across frames, so a pick-up, a sweep or a drop can span several
 * frames. CraftPanel is drawn inside the inventory screen for the plain, table and furnace
 * stations.
 */
using System.Numerics;
using LateCraft.Core;
using Silk.NET.Input;

namespace LateCraft.Client;

public sealed partial class Game
{
    // The saved-worlds list is read from disk at most every two seconds.
    private List<(string Name, long Seed, WorldType Type, DateTime At)> _savedList = new();
    /// <summary>
    /// Starting at -99 makes _time - _savedAt exceed 2 on the first draw, so the list is read at
    /// once. Menu sets it back to -99 each time this screen is entered.
    /// </summary>
    private double _savedAt = -99;
    /// <summary>
    /// Zero-based page index, clamped to the valid range on every draw of SavedGames.
    /// </summary>
    private int _savedPage;
    // The off-hand is one stack, not an array: it lives in this one-slot array while the inventory draws.
    private readonly ItemStack[] _offArr = new ItemStack[1];

    /// <summary>A screen's heading, above the settings tabs and the server list.</summary>
    private void Title(string text) =>
        _ui.TextCentered(text, _ui.W / 2, _ui.H * 0.1f, 40 * _ui.Scale, new Vector4(1, 0.85f, 0.4f, 1));

    // ---------------- Hovedmenu ----------------
    private void Menu()
    {
        // A centred column of 420·s-wide buttons that starts at 30% of the height; each following
        // button sits 1.15 button-heights lower through y += step.
        float s = _ui.Scale, bw = 420 * s, bh = 44 * s, cx = (_ui.W - bw) / 2, y = _ui.H * 0.3f, step = bh * 1.15f;
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1));
        _ui.TextCentered("LateCraft", _ui.W / 2, _ui.H * 0.08f, 72 * s, new Vector4(1, 0.85f, 0.4f, 1));
        _ui.TextCentered(T("Version ", "Version ", "Version ") + JalteTroApi.Version, _ui.W / 2, _ui.H * 0.08f + 80 * s, 15 * s, new Vector4(1, 1, 1, 0.5f));
        // The update dialog is modal: the buttons behind it must not take its click.
        bool upd = _jalteTro.NewVersion != null && _updOpen && !_guest;
        // The real click is saved and hidden from the buttons while the dialog is open, then
        // restored before UpdateDialog draws, so only the dialog can receive it.
        bool click = _ui.Click;
        if (upd) _ui.Click = false;
        if (_ui.Button(T("Ny verden", "New world", "Neue Welt"), cx, y, bw, bh)) _screen = Screen.NewWorld;
        // Resetting _savedAt forces an immediate reread of the folder, and the list opens on its
        // first page.
        if (_ui.Button(T("Gemte verdener", "Saved worlds", "Gespeicherte Welten"), cx, y += step, bw, bh)) { _screen = Screen.Saved; _savedAt = -99; _savedPage = 0; }
        if (_ui.Button(T("Servere", "Servers", "Server"), cx, y += step, bw, bh)) { _screen = Screen.Servers; _jalteTro.RefreshServers(); }
        if (_ui.Button(_set.LcToken != "" ? T("Logget ind som ", "Logged in as ", "Angemeldet als ") + _set.Name : T("Log ind", "Log in", "Anmelden"), cx, y += step, bw, bh))
        {
            _screen = Screen.Login;
            // A sign-in is started only when no token is stored; a logged-in player just opens the
            // login screen.
            if (_set.LcToken == "") _jalteTro.Login(OnLoggedIn);
        }
        if (_ui.Button(T("Din figur", "Your figure", "Deine Figur"), cx, y += step, bw, bh)) _screen = Screen.Skin;
        if (_ui.Button(T("Indstillinger", "Settings", "Einstellungen"), cx, y += step, bw, bh)) _screen = Screen.Settings;
        // Because of the && short-circuit, y advances only when SocialOn is true, so a hidden
        // button leaves no gap.
        if (SocialOn && _ui.Button("JalteTro (F4)", cx, y += step, bw, bh)) OpenSocial();
        // The guest shares the host's window, so only the host can quit.
        if (!_guest && _ui.Button(T("Afslut", "Quit", "Beenden"), cx, y += step, bw, bh)) _win.Close();
        // The click is restored before UpdateDialog, which is drawn last so that it sits on top of
        // the buttons.
        _ui.Click = click;
        // Restores the real click before the dialog draws, so the dialog can react to a click that
        // the buttons behind it never saw.
        if (upd) UpdateDialog();
    }

    // ---------------- Gemte verdener ----------------
    private void SavedGames()
    {
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1));
        Title(T("Gemte verdener", "Saved worlds", "Gespeicherte Welten"));
        float s = _ui.Scale, bw = 560 * s, bh = 44 * s, cx = (_ui.W - bw) / 2, y = _ui.H * 0.25f;
        // The disk is read at most once every two seconds; in between, the cached list is drawn as
        // it is.
        if (_time - _savedAt > 2)
        {
            _savedAt = _time;
            _savedList.Clear();
            // If the folder listing itself throws, the list stays empty or holds only the worlds
            // read so far. A single unreadable folder is skipped by the inner catch without losing
            // the rest.
            try
            {
                // Only folders with a readable world.json are worlds; the newest played comes first.
                if (Directory.Exists(Settings.WorldsFolder))
                    foreach (var dir in Directory.GetDirectories(Settings.WorldsFolder))
                        try
                        {
                            // Folders for which ReadHeader returns null are left out, because the
                            // pattern does not match null.
                            if (DeltaStore.ReadHeader(dir) is { } h)
                            {
                                // Only the seed and world type are used; the header's third
                                // element is discarded.
                                var (seed, type, _) = h;
                                // The timestamp shown and sorted on is the last write time of
                                // world.json.
                                _savedList.Add((Path.GetFileName(dir), seed, type, File.GetLastWriteTime(Path.Combine(dir, "world.json"))));
                            }
                        }
                        catch { }
            }
            catch { }
            // Descending order, so the most recently written world is listed first.
            _savedList.Sort((a, b) => b.At.CompareTo(a.At));
        }
        const int per = 8;
        // Ceiling division with a floor of one page: 17 worlds give (17+7)/8 = 3 pages, and 0
        // worlds still give 1 page.
        int pages = Math.Max(1, (_savedList.Count + per - 1) / per);
        // The clamp keeps the page valid when a reload finds fewer worlds than before.
        _savedPage = Math.Clamp(_savedPage, 0, pages - 1);
        if (_savedList.Count == 0)
            _ui.TextCentered(T("Ingen gemte verdener endnu", "No saved worlds yet", "Noch keine gespeicherten Welten"), _ui.W / 2, y, 18 * s, new Vector4(1, 1, 1, 0.7f));
        // Shows at most eight entries, starting at the current page times eight.
        foreach (var (name, seed, type, at) in _savedList.Skip(_savedPage * per).Take(per))
        {
            string kind = type == WorldType.Limited ? T("begrænset", "limited", "begrenzt") : T("uendelig", "endless", "unendlich");
            // The label shows the folder name, the world kind and the time of the last save.
            if (_ui.Button($"{name}  ·  {kind}  ·  {at:yyyy-MM-dd HH:mm}", cx, y, bw, bh))
            {
                _set.LastSeed = seed;
                // The stored seed is remembered as the last one used, and the world is opened by
                // its folder name.
                StartSingle(seed, name, type == WorldType.Limited);
                // Returns right after StartSingle, so the rest of this screen is not drawn during
                // the same frame.
                return;
            }
            y += bh * 1.12f;
        }
        // The Back button and the page arrows share one row, 90·s above the bottom edge.
        float by = _ui.H - 90 * s;
        if (pages > 1)
        {
            // The arrows sit outside the Back button on the left and right, and each is shown only
            // when there is a page in its direction.
            if (_savedPage > 0 && _ui.Button("◂", cx - 70 * s, by, 60 * s, bh)) _savedPage--;
            if (_savedPage < pages - 1 && _ui.Button("▸", cx + bw + 10 * s, by, 60 * s, bh)) _savedPage++;
            _ui.TextCentered($"{_savedPage + 1} / {pages}", _ui.W / 2, by - 30 * s, 15 * s, new Vector4(1, 1, 1, 0.6f));
        }
        // Back returns to the main menu without touching the page index; entering from the menu
        // resets it.
        if (_ui.Button(T("Tilbage", "Back", "Zurück"), cx, by, bw, bh)) _screen = Screen.Menu;
    }

    // ---------------- Inventar, håndværk og stationer ----------------
    private void InventoryScreen()
    {
        // sl is the slot pitch; box is 4·s smaller, which leaves a gap between slots. The grid
        // starts at 8% and 18% of the screen width and height.
        float s = _ui.Scale, sl = 48 * s, box = sl - 4 * s, x0 = _ui.W * 0.08f, y0 = _ui.H * 0.18f;
        var dim = new Vector4(1, 1, 1, 0.7f);
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0, 0, 0, 0.55f));
        // The off-hand stack is copied into a one-slot array so it can be handled by index like
        // any other slot; it is written back at the end of the method.
        _offArr[0] = _inv.Offhand;
        // A sweep left over from an earlier frame is dropped as soon as nothing is held on the
        // pointer.
        if (_cursor.Empty) _swept.Clear();
        // Every slot drawn this frame, so the mouse is handled once after drawing.
        var slots = new List<(ItemStack[] Arr, int I, float X, float Y, Func<ushort, bool>? Accept, Action? Changed)>();
        // Draws one slot and records it, with an optional accept filter for the item ids it takes
        // and an optional callback to run after its contents change.
        void Slot(ItemStack[] arr, int i, float x, float y, Func<ushort, bool>? accept = null, Action? changed = null)
        {
            // Hover uses box rather than sl, so the gaps between slots hover nothing.
            bool hov = _ui.Mouse.X >= x && _ui.Mouse.X < x + box && _ui.Mouse.Y >= y && _ui.Mouse.Y < y + box;
            bool swept = _swept.Contains((arr, i));
            // Colour priority: swept slots first, then the hovered slot, then the plain
            // background.
            _ui.Rect(x, y, box, box, swept ? new Vector4(0.45f, 0.4f, 0.2f, 0.9f) : hov ? new Vector4(0.35f, 0.4f, 0.55f, 0.9f) : new Vector4(0.12f, 0.13f, 0.17f, 0.9f));
            ItemIcon(arr[i], x + 4 * s, y + 4 * s, box - 8 * s);
            // The tooltip shows the last hovered non-empty slot of the frame.
            if (hov && !arr[i].Empty) _tip = arr[i];
            slots.Add((arr, i, x, y, accept, changed));
        }

        // The player's 36 slots, where --invscript points: rows 0-2 hold slots 9-35, the hotbar (0-8) sits on row 4.
        string station = _station switch
        {
            "table" => T("Arbejdsbord", "Crafting table", "Werkbank"),
            "furnace" => T("Ovn", "Furnace", "Ofen"),
            "generator" => "Generator",
            "chest" => _chest2 != null ? T("Dobbeltkiste", "Double chest", "Doppeltruhe") : T("Kiste", "Chest", "Truhe"),
            "cartchest" => T("Vognens kiste", "The cart's chest", "Lorentruhe"),
            _ => T("Inventar", "Inventory", "Inventar")
        };
        _ui.Text(station, x0, y0 - 44 * s, 26 * s, new Vector4(1, 0.85f, 0.4f, 1), true);
        // Draws all of the player's slots through the Slot helper.
        for (int n = 0; n < Inventory.Slots; n++)
        {
            // Slots 9-35 fill rows 0-2, so n = 20 lands in row (20-9)/9 = 1, column 20 % 9 = 2.
            // Slots 0-8 go to row 4 with an extra 12·s gap, which leaves row 3 for the Backpack
            // label.
            int row = n < 9 ? 4 : (n - 9) / 9;
            Slot(_inv.Items, n, x0 + n % 9 * sl, y0 + row * sl + (n < 9 ? 12 * s : 0));
        }
        _ui.Text(T("Rygsæk", "Backpack", "Rucksack"), x0, y0 + 3 * sl + 8 * s, 14 * s, dim);
        // Armour (head, chest, legs, feet) and the off-hand, right of the grid.
        float ax = x0 + 9 * sl + 14 * s;
        for (int n = 0; n < 4; n++)
        {
            // A for-loop variable is shared by every iteration, so each accept lambda captures its
            // own copy k; otherwise all four would see 4.
            int k = n;
            // An armour slot takes only items whose ArmorSlot equals its index; an unknown id
            // gives null, which does not equal k, so it is refused.
            Slot(_inv.Armor, n, ax, y0 + n * sl, id => Items.Get(id)?.ArmorSlot == k);
        }
        Slot(_offArr, 0, ax, y0 + 4 * sl + 12 * s);
        // The preview area lies to the right of the armour column and is 120·s wide and five slots
        // tall.
        _previewRect = (ax + sl + 8 * s, y0, 120 * s, 5 * sl);

        // The station panel starts 16·s to the right of the preview and fills the width that
        // remains, less a 30·s margin.
        float px = _previewRect.X + _previewRect.W + 16 * s, pw = _ui.W - px - 30 * s, py = y0 - 10 * s;
        switch (_station)
        {
            case "enchant": EnchantPanel(px, py, s); break;
            // _station[4] - '0' turns "shop0" or "shop1" into 0 or 1; x is capped so that a
            // 540·s-wide panel still fits on screen.
            case "shop0": case "shop1": ShopPanel(_station[4] - '0', MathF.Min(px, _ui.W - 540 * s), _ui.H * 0.03f, s); break;   // the grocer's list is long: from the top
            case "chest":
            case "cartchest":
            {
                var (cx, cy, cz) = _chestAt;
                // The cart's chest is given no position, so its changes are not sent by this
                // screen.
                var parts = _station == "cartchest" ? new List<(ItemStack[] A, (int, int, int)? At)> { (_cartOpen!.Chest!, null) }
                    : new List<(ItemStack[] A, (int, int, int)? At)> { (Chests.Get(cx, cy, cz), _chestAt) };
                // The second half of a double chest is added as its own part, with its own
                // position.
                if (_station == "chest" && _chest2 is { } c2) parts.Add((Chests.Get(c2.Item1, c2.Item2, c2.Item3), c2));
                float y = py;
                foreach (var (arr, at) in parts)
                {
                    // Each change of a chest goes to the server, which keeps it.
                    Action? sent = at is { } p ? () => _net?.SendChestPut(p.Item1, p.Item2, p.Item3, arr) : null;
                    // Lays the part's slots out in rows of nine, and each slot sends the whole
                    // chest array to the server when it changes.
                    for (int n = 0; n < arr.Length; n++) Slot(arr, n, px + n % 9 * sl, y + n / 9 * sl, null, sent);
                    // Advances y by the part's row count, rounded up: 27 slots give (27+8)/9 = 3
                    // rows.
                    y += (arr.Length + 8) / 9 * sl;
                }
                _ui.Text(T("Ctrl + klik flytter en hel stak over", "Ctrl + click moves a whole stack across", "Strg + Klick verschiebt einen Stapel"), px, y + 8 * s, 14 * s, dim);
                break;
            }
            case "generator":
            {
                var (gx, gy, gz) = _furnaceAt;
                // The fuel slot accepts only items with a positive FuelTime, and every change to
                // it is sent with SendFuel.
                Slot(FuelSlot(gx, gy, gz), 0, px, py + 40 * s, id => FuelTime(id) > 0, () => SendFuel(gx, gy, gz));
                _ui.Text(T("Brændsel", "Fuel", "Brennstoff"), px, py + 10 * s, 16 * s, dim);
                float left = GenBurning(gx, gy, gz);
                // Minutes are shown as the whole-minute part plus one: 30 s left shows 1 min, and
                // 90 s shows 2 min.
                _ui.Text(left > 0 ? T($"Giver strøm: {(int)(left / 60f) + 1} min", $"Giving power: {(int)(left / 60f) + 1} min", $"Liefert Strom: {(int)(left / 60f) + 1} min")
                                  : T("Slukket – læg brændsel i", "Off — put fuel in", "Aus — Brennstoff einlegen"), px + sl + 10 * s, py + 52 * s, 17 * s, new Vector4(1, 0.8f, 0.4f, 1));
                break;
            }
            default:   // "" , "table" and "furnace": crafting
            {
                if (_station == "furnace")
                {
                    var (fx, fy, fz) = _furnaceAt;
                    // After a fuel change the furnace is sent its fuel and BurnFurnace is called
                    // with 0.
                    Slot(FuelSlot(fx, fy, fz), 0, px, py, id => FuelTime(id) > 0, () => { SendFuel(fx, fy, fz); BurnFurnace((fx, fy, fz), 0f); });
                    // A furnace with no entry in _furnaceFuel reads 0 seconds and is shown as out.
                    float secs = _furnaceFuel.GetValueOrDefault((fx, fy, fz));
                    _ui.Text(secs > 0 ? T($"Ovnen brænder ({(int)secs} s)", $"The furnace burns ({(int)secs} s)", $"Der Ofen brennt ({(int)secs} s)")
                                      : T("Ovnen er slukket – læg brændsel i", "The furnace is out — put fuel in", "Der Ofen ist aus — Brennstoff einlegen"), px + sl + 10 * s, py + 12 * s, 17 * s, new Vector4(1, 0.7f, 0.35f, 1));
                    // At the furnace, the recipe list moves down by one slot to make room for the
                    // fuel row.
                    py += sl + 6 * s;
                }
                CraftPanel(px, py, pw, s);
                break;
            }
        }

        // The mouse, after every slot is known.
        int hov = slots.FindIndex(e => _ui.Mouse.X >= e.X && _ui.Mouse.X < e.X + box && _ui.Mouse.Y >= e.Y && _ui.Mouse.Y < e.Y + box);
        // When nothing is hovered, h is the default tuple; each use of it below is guarded by hov
        // >= 0, except the Released branch, which checks hov itself.
        var h = hov >= 0 ? slots[hov] : default;
        // _fakeCtrl makes a click act as Ctrl-click even when no Ctrl key is held.
        bool ctrl = Kd(Key.ControlLeft) || Kd(Key.ControlRight) || _fakeCtrl;
        if (_ui.Click && hov >= 0)
        {
            // The source slot's Changed runs, so a chest that was emptied by the move is also
            // sent.
            if (ctrl && !h.Arr[h.I].Empty) { QuickMove(h.Arr, h.I); h.Changed?.Invoke(); AfterMove(); }
            else if (_cursor.Empty && !h.Arr[h.I].Empty)
            {
                // Picked up: let go on another slot to drop it there, or on the same one to keep it on the pointer.
                _cursor = h.Arr[h.I]; h.Arr[h.I] = default; _dragArr = h.Arr; _dragSlot = h.I;
                // Changed runs after the slot is cleared, so a chest or fuel slot reports that the
                // stack is gone.
                h.Changed?.Invoke();
                _audio.Play("click", Vector3.Zero, 0.2f, 1.1f);
            }
            else if (!_cursor.Empty) { _swept.Clear(); _swept.Add((h.Arr, h.I)); }
        }
        // Holding the button with a stack sweeps it over more slots, to share it out on release.
        else if (_ui.MouseDown && _swept.Count > 0 && hov >= 0 && (h.Accept == null || h.Accept(_cursor.Id))) _swept.Add((h.Arr, h.I));
        // On release, a drag from a pick-up takes priority over a sweep.
        if (_ui.Released)
        {
            if (_dragArr != null)
            {
                // Dropping happens only over a different slot. Releasing over the source leaves
                // the stack on the pointer and clears _dragArr, so the next click starts a
                // one-slot sweep instead.
                if (hov >= 0 && !(h.Arr == _dragArr && h.I == _dragSlot) && PutDown(h.Arr, h.I, _cursor.Count, h.Accept)) h.Changed?.Invoke();
                _dragArr = null;
            }
            else if (_swept.Count > 0)
            {
                // Each swept slot gets the stack divided by the number of swept slots, rounded
                // down but at least 1: 10 items over 3 slots gives 3 each.
                int each = Math.Max(1, _cursor.Count / _swept.Count);
                // The sweep is matched against this frame's slots, so swept slots that are no
                // longer drawn are skipped.
                var swept = slots.Where(e => _swept.Contains((e.Arr, e.I))).ToList();
                // A single swept slot receives the whole pointer stack; otherwise each slot
                // receives the even share.
                foreach (var e in swept) PutDown(e.Arr, e.I, _swept.Count == 1 ? _cursor.Count : each, e.Accept);
                // Distinct runs each callback only once, so a chest with several swept slots is
                // sent one time.
                foreach (var c in swept.Select(e => e.Changed).Distinct()) c?.Invoke();
                _swept.Clear();
            }
        }
        if (_ui.RightClick && hov >= 0)
        {
            // st is a ref into the slot array, so the writes below change the slot itself.
            ref var st = ref h.Arr[h.I];
            if (_cursor.Empty && !st.Empty)
            {
                // Right-click on a stack takes half of it, rounded up.
                int n = (st.Count + 1) / 2;
                // Half is rounded up: a stack of 5 puts 3 on the pointer and leaves 2, and a stack
                // of 1 empties the slot.
                _cursor = st; _cursor.Count = n; st.Count -= n;
                if (st.Count <= 0) st = default;
                h.Changed?.Invoke();
            }
            else if (PutDown(h.Arr, h.I, 1, h.Accept)) h.Changed?.Invoke();
        }
        // Writes the off-hand back, including any change made through _offArr this frame.
        _inv.Offhand = _offArr[0];

        // Ctrl-click: a stack goes across to the open chest or fuel slot, from there back to the player,
        // and within the player between the hotbar and the backpack (armour onto its free slot).
        void QuickMove(ItemStack[] arr, int i)
        {
            ref var st = ref arr[i];
            ushort id = st.Id;
            var def = Items.Get(id);
            // A stack from any array other than the player's 36 slots, whether chest, fuel, armour
            // or off-hand, goes back into those 36 slots.
            if (arr != _inv.Items) { Into(ref st, _inv.Items, 0, Inventory.Slots); return; }
            // The targets are every other slot drawn this frame that is outside the player's own
            // arrays and accepts the item.
            var open = slots.Where(e => e.Arr != _inv.Items && e.Arr != _inv.Armor && e.Arr != _offArr && (e.Accept == null || e.Accept(id))).ToList();
            if (open.Count > 0)
            {
                // The targets are filled one slot at a time in drawing order until the stack runs
                // out.
                foreach (var e in open) if (!st.Empty) Into(ref st, e.Arr, e.I, e.I + 1);
                // Each distinct Changed callback of the targets runs once, so each open container
                // reports its new contents.
                foreach (var c in open.Select(e => e.Changed).Distinct()) c?.Invoke();
                return;
            }
            // An armour item moves whole onto its own armour slot, but only when that slot is
            // empty.
            if (def != null && def.ArmorSlot is >= 0 and < 4 && _inv.Armor[def.ArmorSlot].Empty) { _inv.Armor[def.ArmorSlot] = st; st = default; return; }
            // Otherwise a hotbar stack goes to the backpack (slots 9-35), and a backpack stack
            // goes to the hotbar (slots 0-8).
            if (i < 9) Into(ref st, _inv.Items, 9, Inventory.Slots); else Into(ref st, _inv.Items, 0, 9);
        }
        void AfterMove() => _audio.Play("click", Vector3.Zero, 0.2f, 1.3f);
    }

    /// <summary>Moves st into dst[from..to): first onto like stacks, then into empty slots.</summary>
    private static void Into(ref ItemStack st, ItemStack[] dst, int from, int to)
    {
        // An id that Items.Get does not know stacks to 64.
        int max = Items.Get(st.Id)?.MaxStack ?? 64;
        // The first pass merges only into stacks with the same id and enchantment where neither
        // stack has wear. Example: 40 into a stack of 50 with max 64 moves 14, and the remaining
        // 26 go on to the second pass.
        for (int j = from; j < to && !st.Empty; j++)
            if (dst[j].Id == st.Id && dst[j].Ench == st.Ench && dst[j].Wear == 0 && st.Wear == 0 && dst[j].Count < max)
            { int n = Math.Min(st.Count, max - dst[j].Count); dst[j].Count += n; st.Count -= n; }
        // The second pass puts whatever is left whole into the first empty slot of the range.
        for (int j = from; j < to && !st.Empty; j++)
            if (dst[j].Empty) { dst[j] = st; st = default; }
        // A count that has reached zero becomes the default empty stack.
        if (st.Count <= 0) st = default;
    }

    // The recipe list: categories, search, scroll, and a click to make.
    private void CraftPanel(float x, float y, float w, float s)
    {
        // The table counts as near when it is the open station or when Near(28) holds; the furnace
        // counts only when LitFurnaceNear finds a lit one.
        bool nearTable = _station == "table" || Near(28), nearFurnace = LitFurnaceNear() != null;
        string[] cats = { T("Alle", "All", "Alle"), T("Værktøj", "Tools", "Werkzeug"), T("Våben", "Weapons", "Waffen"), T("Mad", "Food", "Essen"),
                          T("Rustning", "Armour", "Rüstung"), T("Blokke", "Blocks", "Blöcke"), T("Frø", "Seeds", "Samen"), T("Andet", "Other", "Sonstiges") };
        // The eight category tabs share the panel width equally; the marked tab is the selected
        // one.
        float cw = w / cats.Length;
        for (int i = 0; i < cats.Length; i++)
            if (_ui.Button((_craftCat == i ? "▸" : "") + cats[i], x + i * cw, y, cw - 3 * s, 26 * s)) { _craftCat = i; _craftScroll = 0; }
        // The search field takes the keyboard once clicked (typing is handled with the other keys).
        float sy = y + 32 * s;
        _ui.Rect(x, sy, w - 3 * s, 28 * s, new Vector4(0, 0, 0, 0.6f));
        _ui.Frame(x, sy, w - 3 * s, 28 * s, 2, _searchFocus ? new Vector4(1f, 0.85f, 0.4f, 0.9f) : new Vector4(1, 1, 1, 0.25f));
        // The typing cursor blinks: (int)(_time*2) % 2 is 0 for half of every second.
        _ui.Text(T("Søg: ", "Search: ", "Suche: ") + _search + (_searchFocus && (int)(_time * 2) % 2 == 0 ? "_" : ""), x + 8 * s, sy + 5 * s, 16 * s, new Vector4(1, 1, 1, 0.9f));
        // Any click anywhere sets the focus to whether it hit the field, so a click outside the
        // field removes the focus.
        if (_ui.Click) _searchFocus = _ui.Mouse.X >= x && _ui.Mouse.X < x + w && _ui.Mouse.Y >= sy && _ui.Mouse.Y < sy + 28 * s;

        // The search text is trimmed and lower-cased before matching.
        string q = _search.Trim().ToLowerInvariant();
        // At the furnace only furnace recipes are listed, and elsewhere all of them are. Recipes
        // whose output has no item definition are dropped. Tab index 0 matches every category; any
        // other index must equal ItemSortGroup.
        var list = Recipes.All
            .Where(r => _station == "furnace" ? r.NeedsFurnace : true)
            .Select(r => (r, d: Items.Get(r.Output)))
            .Where(e => e.d != null && (_craftCat == 0 || ItemSortGroup(e.d) == _craftCat) && (q == "" || SearchHit(e.d, q)))
            .OrderBy(e => ItemSortGroup(e.d!)).ThenBy(e => e.r.Output)
            .ToList();
        float ly = sy + 36 * s, rh = 40 * s;
        // As many 40·s rows as fit above a 70·s bottom margin, and at least one.
        int rows = Math.Max(1, (int)((_ui.H - 70 * s - ly) / rh));
        // Clamps the scroll so the last page is full: 30 recipes with 12 rows allow a scroll of at
        // most 18.
        _craftScroll = Math.Clamp(_craftScroll, 0, Math.Max(0, list.Count - rows));
        string hint = "";
        for (int k = 0; k < rows && _craftScroll + k < list.Count; k++)
        {
            var (r, d) = list[_craftScroll + k];
            float ry = ly + k * rh;
            // Whether the recipe can be made right now; this decides the row colour and the
            // brightness of its name.
            bool can = Recipes.CanCraft(r, _inv, _me.Known, nearTable, nearFurnace);
            bool hov = _ui.Mouse.X >= x && _ui.Mouse.X < x + w && _ui.Mouse.Y >= ry && _ui.Mouse.Y < ry + rh - 4 * s;
            _ui.Rect(x, ry, w - 3 * s, rh - 4 * s, can ? (hov ? new Vector4(0.3f, 0.5f, 0.35f, 0.95f) : new Vector4(0.17f, 0.3f, 0.2f, 0.9f))
                                                       : (hov ? new Vector4(0.25f, 0.25f, 0.3f, 0.9f) : new Vector4(0.12f, 0.12f, 0.15f, 0.85f)));
            ItemIcon(new ItemStack(r.Output, r.OutputCount), x + 4 * s, ry + 3 * s, rh - 10 * s);
            _ui.Text(d!.NameIn(L.I) + (r.OutputCount > 1 ? " ×" + r.OutputCount : ""), x + rh, ry + 9 * s, 16 * s, can ? new Vector4(1, 1, 1, 1) : new Vector4(1, 1, 1, 0.5f));
            // The inputs, right-aligned; red where there is too little.
            float ix = x + w - 10 * s;
            // The inputs are drawn from right to left, so going through them reversed leaves them
            // in their listed order on screen.
            foreach (var (item, count) in Enumerable.Reverse(r.Inputs))
            {
                string t = "×" + count;
                ix -= _ui.TextWidth(t, 14 * s) + 4 * s;
                // A count is green when the inventory holds at least that many of the item, and
                // red when it holds fewer.
                _ui.Text(t, ix, ry + 11 * s, 14 * s, _inv.CountOf(item) >= count ? new Vector4(0.85f, 1, 0.85f, 1) : new Vector4(1, 0.45f, 0.4f, 1));
                ix -= 26 * s;
                ItemIcon(new ItemStack(item, 1), ix, ry + 5 * s, 24 * s);
                ix -= 6 * s;
            }
            // The tooltip, the hint and crafting apply only to the hovered row.
            if (!hov) continue;
            _tip = new ItemStack(r.Output, r.OutputCount);
            // Knowledge bits the recipe needs that the player lacks; a recipe whose Needs is null
            // needs none.
            var missing = (r.Needs ?? 0) & ~_me.Known;
            // Only the first problem found is shown, in this order: missing knowledge, then no
            // table nearby, then no lit furnace nearby.
            hint = missing != 0 ? KnowHow(missing)
                : r.NeedsTable && !nearTable ? T("Kræver et arbejdsbord i nærheden", "Needs a crafting table nearby", "Braucht eine Werkbank in der Nähe")
                : r.NeedsFurnace && !nearFurnace ? T("Kræver en tændt ovn i nærheden", "Needs a lit furnace nearby", "Braucht einen brennenden Ofen")
                : "";
            // Craft runs only on a click. It reports through left how many of the output did not
            // fit in the inventory.
            if (_ui.Click && Recipes.Craft(r, _inv, _me.Known, nearTable, nearFurnace, out int left))
            {
                // Crafting also teaches the player from the item crafted.
                _me.LearnFromCraft(d);
                // What does not fit in the bag lands in front of the player.
                if (left > 0) _drops.Add(_me.EyePos + _me.Forward * 0.8f, r.Output, left, 2.5f);
                _audio.Play("pop", Vector3.Zero, 0.5f, 1.1f);
            }
        }
        // Shows the visible range, for example "13-24 / 30", only when the list is longer than the
        // panel.
        if (list.Count > rows) _ui.Text($"{_craftScroll + 1}-{Math.Min(list.Count, _craftScroll + rows)} / {list.Count}", x, _ui.H - 62 * s, 13 * s, new Vector4(1, 1, 1, 0.5f));
        // The hint text starts 120·s to the right, clear of the range counter.
        if (hint != "") _ui.Text(hint, x + 120 * s, _ui.H - 62 * s, 15 * s, new Vector4(1, 0.75f, 0.45f, 1), true);
    }
}
