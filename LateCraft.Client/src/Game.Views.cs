/*
 * Draws several inventory-side screens each frame in an immediate-mode style: an admin item
 * browser, shop and enchanting panels, item tooltips and a 3D player portrait. It also has helpers
 * that move the cursor stack into slots or back into the inventory. Panels read and change shared
 * state directly (_inv, _cursor, _xp, the _adm paging fields and the _lookYaw/_lookPitch
 * smoothing), so a single call both draws and applies any click made this frame. Order matters: a
 * tooltip is drawn after the grid that triggers it, and PlayerPreview restores the full-window
 * viewport for the GUI pass that follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using System.Numerics;

namespace LateCraft.Client;

public sealed partial class Game
{
    // Admin item browser: every obtainable item, paged, click or right-click to take.
    private void AdminItems(float x0, float y0, float s)
    {
        // The query is trimmed and lower-cased once, so SearchHit can compare against a
        // case-insensitive needle; an empty query switches the search filter off.
        string q = _admSearch.Trim().ToLowerInvariant();
        // Id 0 is skipped. A block item is also hidden when its block is crop-shaped and drops
        // some other nonzero id; it stays listed if the drop is 0, the drop is itself, or the
        // shape is not Crop. The result is sorted by id so the page contents stay stable from
        // frame to frame.
        var items = Items.Defs.Values
            .Where(d => d.Id != 0
                && (d.Kind != ItemKind.Block || Blocks.Defs[d.Block].Drop == 0 || Blocks.Defs[d.Block].Drop == d.Block || Blocks.Defs[d.Block].Shape != BlockShape.Crop))
            .Where(d => q == "" || SearchHit(d, q))
            .Where(d => _admCat == 0 || CatOf(d) == _admCat)
            .OrderBy(d => d.Id)
            .ToList();
        // The array index is the category number: 0 means "all" and lets every item through the
        // _admCat filter, and 1–7 are compared with CatOf.
        string[] cats =
        {
            T("Alle", "All", "Alle"), T("Blokke", "Blocks", "Blöcke"), T("Værktøj", "Tools", "Werkzeug"),
            T("Våben", "Weapons", "Waffen"), T("Rustning", "Armour", "Rüstung"), T("Mad", "Food", "Essen"),
            T("Materialer", "Materials", "Material"), T("Andet", "Other", "Sonstiges")
        };
        // Each button gets the smaller of 120·s and an equal share of the width between the side
        // margins, minus a 4·s gap, so all eight buttons fit on a narrow window.
        float catW = MathF.Min(120 * s, (_ui.W - x0 * 2) / cats.Length - 4 * s);
        for (int i = 0; i < cats.Length; i++)
            if (_ui.Button((_admCat == i ? "> " : "") + cats[i], x0 + i * (catW + 4 * s), y0 + 26 * s, catW, 30 * s, true))
            {
                // Switching category resets the page, because the new list may have fewer pages
                // than the current page number.
                _admCat = i; _admPage = 0;
            }
        // Moves below the category row; the search box is then placed at y0 − 70·s, which is 8·s
        // above the caller's original y0 and right-aligned.
        y0 += 62 * s;

        // Search box.
        float sbW = MathF.Min(420 * s, _ui.W - x0 * 2);
        _ui.Rect(_ui.W - x0 - sbW, y0 - 70 * s, sbW, 30 * s, new Vector4(0, 0, 0, 0.6f));
        _ui.Frame(_ui.W - x0 - sbW, y0 - 70 * s, sbW, 30 * s, 2, new Vector4(1f, 0.85f, 0.4f, 0.7f));
        // The underscore caret toggles whenever _time·2 crosses an integer, which gives a blink.
        // With a query, the match count is shown instead of the hint.
        _ui.Text(T("Søg: ", "Search: ", "Suche: ") + _admSearch + ((int)(_time * 2) % 2 == 0 ? "_" : "")
            + (q == "" ? T("  (skriv for at søge)", "  (type to search)", "  (tippen)") : $"  ({items.Count})"),
            _ui.W - x0 - sbW + 10 * s, y0 - 65 * s, 16 * s, new Vector4(1, 1, 1, 0.9f), true);

        float cell = 44 * s;
        // Columns and rows are sized to fill the space but never drop below a 4×2 grid, so a tiny
        // window still shows items.
        int cols = Math.Max(4, (int)((_ui.W - x0 * 2) / cell));
        int rows = Math.Max(2, (int)((_ui.H - y0 - 60 * s) / cell));
        // Pages use ceiling division; for example, 130 items with per = 40 give (130 + 39) / 40 =
        // 4 pages.
        int per = cols * rows, pages = (items.Count + per - 1) / per;
        // Clamping keeps the page valid after the list shrinks, for example when a search cuts the
        // matches. When pages is 0, Math.Max keeps the upper bound at 0.
        _admPage = Math.Clamp(_admPage, 0, Math.Max(0, pages - 1));
        _ui.Text(T("Klik for en fuld stak (højreklik: én)", "Click for a full stack (right-click: one)", "Klick: voller Stapel"), x0, y0, 15 * s, new Vector4(1, 1, 1, 0.75f), true);
        ItemStack? tip = null;
        // Stops at the end of the list, so the last page can be partly filled.
        for (int i = 0; i < per && _admPage * per + i < items.Count; i++)
        {
            var d = items[_admPage * per + i];
            float x = x0 + (i % cols) * cell, y = y0 + 24 * s + (i / cols) * cell;
            bool hov = _ui.Mouse.X >= x && _ui.Mouse.X < x + cell - 4 && _ui.Mouse.Y >= y && _ui.Mouse.Y < y + cell - 4;
            _ui.Rect(x, y, cell - 4 * s, cell - 4 * s, hov ? new Vector4(0.35f, 0.4f, 0.55f, 0.9f) : new Vector4(0.12f, 0.13f, 0.17f, 0.9f));
            var st = new ItemStack(d.Id, 1);
            ItemIcon(st, x + 4 * s, y + 4 * s, cell - 12 * s);
            if (hov) tip = st;
            // Left click gives a full stack of the item's MaxStack, and right click gives one.
            // Both go through _inv.Add, so the inventory decides where they land.
            if (hov && (_ui.Click || _ui.RightClick))
            {
                int give = _ui.Click ? d.MaxStack : 1;
                _inv.Add(d.Id, give);
                _audio.Play("pop", Vector3.Zero, 0.4f, 1.3f);
            }
        }
        float pY = _ui.H - 44 * s;
        if (_admPage > 0 && _ui.Button("◂", x0, pY, 60 * s, 32 * s, true)) _admPage--;
        _ui.Text($"{_admPage + 1} / {pages}", x0 + 70 * s, pY + 6 * s, 16 * s, new Vector4(1, 1, 1, 0.8f), true);
        if (_admPage < pages - 1 && _ui.Button("▸", x0 + 140 * s, pY, 60 * s, 32 * s, true)) _admPage++;
        // The tooltip is drawn after the whole grid so that later cells are not painted over it.
        if (tip is { } tipSt) ItemTip(tipSt);
    }

    // Put up to n of the cursor stack into arr[i]: place, merge or swap.
    private bool PutDown(ItemStack[] arr, int i, int n, Func<ushort, bool>? accept)
    {
        // Returns false without changing anything when there is nothing to place, the amount is
        // not positive, or the optional accept filter rejects the item id.
        if (_cursor.Empty || n <= 0 || (accept != null && !accept(_cursor.Id))) return false;
        // The slot is a ref, so assignments below write straight into the caller's array element.
        ref var slot = ref arr[i];
        // Falls back to 64 when the item has no definition.
        int max = Items.Get(_cursor.Id)?.MaxStack ?? 64;
        if (slot.Empty)
        {
            n = Math.Min(n, _cursor.Count);
            // Placing into an empty slot copies the whole cursor stack (id, enchant, wear) and
            // then sets the count. For example, n = 1 with 10 on the cursor leaves 1 in the slot
            // and 9 on the cursor.
            slot = _cursor; slot.Count = n; _cursor.Count -= n;
        }
        else if (slot.Id == _cursor.Id && slot.Ench == _cursor.Ench && slot.Wear == 0 && _cursor.Wear == 0 && slot.Count < max)
        {
            // Merging requires the same id and enchant and no wear on either stack. For example,
            // cursor 10 and slot 60 with max 64 move min(n, 10, 4) = 4, leaving 64 and 6.
            n = Math.Min(n, Math.Min(_cursor.Count, max - slot.Count));
            slot.Count += n; _cursor.Count -= n;
        }
        else if (n >= _cursor.Count)                       // swap
            (slot, _cursor) = (_cursor, slot);
        else return false;
        // A cursor emptied by a merge or placement is reset to default, so Empty checks elsewhere
        // see a blank stack.
        if (_cursor.Count <= 0) _cursor = default;
        _audio.Play("click", Vector3.Zero, 0.2f, 1.3f);
        return true;
    }

    // Put the dragged cursor back into the inventory (merge, then empty slots); drop the rest in front of you.
    private void ReturnCursor()
    {
        // Clears the drag source first, so no drag continues whether or not anything is returned.
        _dragArr = null;
        if (_cursor.Empty) return;
        int max = Items.Get(_cursor.Id)?.MaxStack ?? 64;
        // The first pass only tops up matching unworn stacks with the same enchant, so partial
        // stacks fill before new slots are used.
        for (int i = 0; i < _inv.Items.Length && _cursor.Count > 0; i++)
            if (_inv.Items[i].Id == _cursor.Id && _inv.Items[i].Ench == _cursor.Ench && _inv.Items[i].Wear == 0 && _cursor.Wear == 0 && _inv.Items[i].Count < max)
            { int n = Math.Min(_cursor.Count, max - _inv.Items[i].Count); _inv.Items[i].Count += n; _cursor.Count -= n; }
        // The second pass puts the whole remainder into the first empty slot, which ends the loop
        // because the count becomes 0.
        for (int i = 0; i < _inv.Items.Length && _cursor.Count > 0; i++)
            if (_inv.Items[i].Empty) { _inv.Items[i] = _cursor; _cursor = default; }
        // Whatever still doesn't fit is spawned as a drop 0.8 units ahead of the player's eyes.
        // Without a world, it is simply cleared by the next line.
        if (_cursor.Count > 0 && _world != null) _drops.Add(_me.EyePos + _me.Forward * 0.8f, _cursor.Id, _cursor.Count, 2.5f);
        _cursor = default;
    }

    // Hover tooltip: name, category, food value, tool speed, damage, durability, fuel, max stack + hint
    private void ItemTip(ItemStack st)
    {
        // Unknown ids show no tooltip at all.
        var def = Items.Get(st.Id);
        if (def == null) return;
        float S = _ui.Scale, fs = 15 * S, pad = 8 * S;
        // Each line carries its own colour; the first line is the item name, with the count added
        // only when it is more than 1.
        var lines = new List<(string t, Vector4 c)> { (def.NameIn(L.I) + (st.Count > 1 ? $"  ×{st.Count}" : ""), new Vector4(1f, 0.92f, 0.65f, 1)) };
        var dim = new Vector4(0.85f, 0.88f, 0.95f, 0.9f);
        string cat = def.Kind switch
        {
            ItemKind.Block => T("Blok – kan bygges med", "Block — can be placed", "Block — kann gebaut werden"),
            ItemKind.Food => T("Mad", "Food", "Essen"),
            ItemKind.Potion => T("Medicin og førstehjælp", "Medicine and first aid", "Medizin und Erste Hilfe"),
            ItemKind.Tool => T("Værktøj", "Tool", "Werkzeug"),
            ItemKind.Weapon or ItemKind.Club or ItemKind.Bow => T("Våben", "Weapon", "Waffe"),
            ItemKind.Armor => T("Rustning", "Armour", "Rüstung"),
            ItemKind.Seed => T("Frø – plant på pløjet jord", "Seed — plant on farmland", "Samen — auf Ackerboden pflanzen"),
            ItemKind.Vehicle => T("Køretøj", "Vehicle", "Fahrzeug"),
            ItemKind.Ammo => T("Ammunition", "Ammunition", "Munition"),
            _ => T("Materiale", "Material", "Material")
        };
        lines.Add((cat, dim));
        int food = Items.FoodValue(st.Id);
        if (def.Kind == ItemKind.Food && food > 0) lines.Add((T($"Mætter: +{food} (stamina og liv kommer langsomt)", $"Fills: +{food} (stamina and health come slowly)", $"Sättigt: +{food}"), new Vector4(0.6f, 1f, 0.6f, 1)));
        if (st.Id == Items.HealthPotion) lines.Add((T("Giver 12 liv over få sekunder", "Gives 12 health over a few seconds", "Gibt 12 Leben"), new Vector4(1f, 0.5f, 0.5f, 1)));
        if (st.Id == Items.Medicine) lines.Add((T("Giver 6 liv langsomt", "Gives 6 health slowly", "Gibt 6 Leben"), new Vector4(1f, 0.5f, 0.5f, 1)));
        if (st.Id == Items.StaminaPotion) lines.Add((T("Fylder al din stamina op", "Fills all your stamina", "Füllt die Ausdauer"), new Vector4(0.5f, 0.8f, 1f, 1)));
        // The or-pattern applies only to Kind, so this reads as (Tool or Weapon) and Damage > 1.
        // Clubs and bows fall outside it.
        if (def.Kind is ItemKind.Tool or ItemKind.Weapon && def.Damage > 1)
            lines.Add((T($"Skade: {def.Damage:0.#}", $"Damage: {def.Damage:0.#}", $"Schaden: {def.Damage:0.#}"), dim));
        if (def.Kind == ItemKind.Tool && def.Speed > 1) lines.Add((T($"Hastighed: {def.Speed:0.#}×", $"Speed: {def.Speed:0.#}×", $"Tempo: {def.Speed:0.#}×"), dim));
        if (def.Protect > 0) lines.Add((T($"Beskytter: {def.Protect * 100:0}%", $"Protects: {def.Protect * 100:0}%", $"Schützt: {def.Protect * 100:0}%"), dim));
        // Remaining durability is max − wear, floored at 0. For example, durability 250 with wear
        // 40 shows 210/250.
        if (def.Durability > 0) lines.Add((T($"Holdbarhed: {Math.Max(0, def.Durability - st.Wear)}/{def.Durability}", $"Durability: {Math.Max(0, def.Durability - st.Wear)}/{def.Durability}", $"Haltbarkeit: {Math.Max(0, def.Durability - st.Wear)}/{def.Durability}"), dim));
        float fuel = FuelTime(st.Id);
        if (fuel > 0) lines.Add((T($"Brændsel i ovnen: {fuel:0} s", $"Furnace fuel: {fuel:0} s", $"Ofenbrennstoff: {fuel:0} s"), new Vector4(1f, 0.7f, 0.35f, 1)));
        if (st.Ench != 0) lines.Add((Enchants.Describe(st.Ench), new Vector4(0.75f, 0.6f, 1f, 1)));
        if (def.MaxStack > 1) lines.Add((T($"Stak: op til {def.MaxStack}", $"Stacks to {def.MaxStack}", $"Stapel: bis {def.MaxStack}"), new Vector4(1f, 1f, 1f, 0.5f)));
        // Width is the widest line plus padding on both sides. Height stacks rows of fs + 4·S and
        // removes the trailing gap after the last row.
        float w = lines.Max(l => _ui.TextWidth(l.t, fs)) + pad * 2, h = lines.Count * (fs + 4 * S) + pad * 2 - 4 * S;
        float x = _ui.Mouse.X + 18 * S, y = _ui.Mouse.Y + 18 * S;
        // If the tooltip would run past the right edge, it flips to the left of the cursor. If it
        // would run past the bottom, it is pushed up to fit.
        if (x + w > _ui.W) x = _ui.Mouse.X - w - 8 * S;
        if (y + h > _ui.H) y = _ui.H - h - 4 * S;
        // A rect one scale unit larger is drawn first, which leaves a 1·S border around the dark
        // body.
        _ui.Rect(x - S, y - S, w + 2 * S, h + 2 * S, new Vector4(0.45f, 0.35f, 0.7f, 0.95f));
        _ui.Rect(x, y, w, h, new Vector4(0.06f, 0.05f, 0.1f, 0.96f));
        for (int i = 0; i < lines.Count; i++)
            _ui.Text(lines[i].t, x + pad, y + pad + i * (fs + 4 * S), fs, lines[i].c, true);
    }

    // Animated player model in the inventory - turns towards the mouse and wears what you hold + worn armour
    private void PlayerPreview(int fw, int fh)
    {
        var (rx, ry, rw, rh) = _previewRect;
        // The GUI pass that follows draws onto the whole window, so just set the viewport to get the GL y-flip right
        _gl.Viewport((int)rx, (int)(fh - ry - rh), (uint)rw, (uint)rh);
        _gl.Enable(EnableCap.ScissorTest);
        // The scissor limits the depth clear below to the portrait rect, so the rest of the
        // window's depth buffer is not touched.
        _gl.Scissor((int)rx, (int)(fh - ry - rh), (uint)rw, (uint)rh);
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        _gl.Enable(EnableCap.DepthTest);
        _gl.Disable(EnableCap.Blend);
        _gl.Disable(EnableCap.CullFace);
        _modelV.Clear();
        float cx = rx + rw / 2, cy = ry + rh * 0.22f, dist = rh * 1.5f;
        // The angle from the rect's upper area (22 % down) to the mouse is measured against a
        // virtual distance of 1.5·rh, so the turn grows smoothly and stays below π/2.
        float yaw = -MathF.Atan((_ui.Mouse.X - cx) / dist), pitch = MathF.Atan((_ui.Mouse.Y - cy) / dist);
        // Each call moves a quarter of the way toward the target, which eases the turn instead of
        // snapping.
        _lookYaw += (yaw - _lookYaw) * 0.25f; _lookPitch += (pitch - _lookPitch) * 0.25f;
        // head turns first, then the body catches up once the head hits its limit (so the whole body faces the mouse)
        float headYawP = Math.Clamp(_lookYaw * 0.45f, -0.5f, 0.5f);
        // The head takes 45 % of the yaw up to ±0.5, and the rest goes to the body up to ±0.75.
        // For example, 1.0 splits into 0.45 and 0.55, while 2.0 gives 0.5 and 0.75.
        float bodyYawP = Math.Clamp(_lookYaw - headYawP, -0.75f, 0.75f);
        // The PI offset turns the model to face the camera. The body share is passed as the named
        // headYaw argument.
        Models.Player(_modelV, Vector3.Zero, MathF.PI + headYawP, Math.Clamp(_lookPitch, -0.6f, 0.6f), 0f, 0f, 0f,
            _set.Skin, _inv.Held.Id, false, false, _me.LimbBits, false, _inv.Offhand.Id, _set.LeftHanded, false, _inv.Armor.Select(a => a.Id).ToArray(), headYaw: bodyYawP);
        // The fixed camera sits 3.6 units in front, looking slightly down at chest height, so the
        // framing doesn't depend on the world camera.
        var view = Matrix4x4.CreateLookAt(new Vector3(0, 1.1f, 3.6f), new Vector3(0, 0.95f, 0), Vector3.UnitY);
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(0.6f, rw / rh, 0.1f, 20f);
        _model.Use();
        _model.Set("uVP", view * proj);
        _model.Set("uUnlit", 0);
        _model.Set("uShadows", 0);
        _model.Set("uSkyLight", 1.0f);
        _model.Set("uSunDir", Vector3.Normalize(new Vector3(0.4f, 0.8f, 0.6f)));
        _model.Set("uSunColor", new Vector3(1.1f, 1.05f, 1.0f));
        _model.Set("uAmbient", new Vector3(0.45f, 0.47f, 0.55f));
        _model.Set("uFogStart", 1000f);
        _model.Set("uFogEnd", 2000f);
        // Fog distances far beyond the 20-unit far plane keep the portrait unfogged.
        _model.Set("uLightOrigin", new Vector3(1e6f)); // no torchlight in the portrait
        _model.Set("uCamPos", Vector3.Zero);
        // The span views the vertex list's backing storage directly instead of copying it into a
        // new array first.
        _models.Upload(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_modelV), true);
        _models.Draw(Silk.NET.OpenGL.PrimitiveType.Triangles);
        _gl.Disable(EnableCap.ScissorTest);
        // Turns off the scissor and restores the full-window viewport for the GUI pass.
        _gl.Viewport(0, 0, (uint)fw, (uint)fh);
    }

    /// <summary>
    /// Flags are tested in a fixed order and the hint for the first set one is returned. When none
    /// of the five is set, the firearms hint is the result.
    /// </summary>
    private static string KnowHow(Knowledge k) =>
        (k & Knowledge.Woodwork) != 0 ? T("Lær træarbejde: fæld et træ", "Learn woodwork: fell a tree", "Holzarbeit lernen: einen Baum fällen") :
        (k & Knowledge.Stonework) != 0 ? T("Lær stenarbejde: hug sten", "Learn stonework: mine stone", "Steinarbeit lernen: Stein abbauen") :
        (k & Knowledge.Metallurgy) != 0 ? T("Lær metallurgi: find jern- eller kobbermalm", "Learn metallurgy: find iron or copper ore", "Metallurgie lernen: Eisen- oder Kupfererz finden") :
        (k & Knowledge.Smithing) != 0 ? T("Lær smedning: lav 5 værktøjer eller våben", "Learn smithing: make 5 tools or weapons", "Schmieden lernen: 5 Werkzeuge herstellen") :
        (k & Knowledge.Chemistry) != 0 ? T("Lær kemi: find svovl", "Learn chemistry: find sulfur", "Chemie lernen: Schwefel finden") :
        T("Lær skydevåben: smedning + kemi + byg en ovn", "Learn firearms: smithing + chemistry + build a furnace", "Feuerwaffen: Schmieden + Chemie + Ofen bauen");

    // What a thing is worth to the shopkeeper, going by the recipe: bar > dust > raw ore > flat cost > what it takes to make.
    private static float ItemValue(ushort id, int depth = 0)
    {
        // Fixed prices for ores, their bars and XP bottles come before any recipe lookup.
        if (id is Blocks.DiamondOre or Items.Diamond) return 10;
        if (id is Blocks.GoldOre or Items.GoldIngot) return 4;
        if (id is 11 or 41 or Items.IronIngot or Items.CopperIngot) return 2;
        if (id == Items.XpBottle) return 1;
        // Uses only the first recipe that outputs this id. Past depth 4 no recipe is consulted,
        // which bounds recursion through cyclic recipes.
        var r = depth < 4 ? Recipes.All.FirstOrDefault(r => r.Output == id) : null;
        // Items with no recipe, and anything past the depth cap, are worth a flat 0.15.
        if (r == null) return 0.15f;
        // The value is the input value per output item. For example, one input worth 2 making 4
        // outputs gives 2·1/4 = 0.5 each.
        return r.Inputs.Sum(i => ItemValue(i.Item, depth + 1) * i.Count) / r.OutputCount;
    }

    private void ShopPanel(int shop, float x, float y, float s)
    {
        // Shop 0 is titled as the grocer and any other index as the smith; the same index picks
        // the Buy and Sell lists.
        _ui.Text(shop == 0 ? T("Købmanden", "The grocer", "Der Händler") : T("Smeden", "The smith", "Der Schmied"), x, y, 30 * s, new Vector4(0.85f, 0.7f, 1f, 1f));
        _ui.Text(T($"Du har {_inv.CountOf(Items.Coin)} mønter", $"You have {_inv.CountOf(Items.Coin)} coins",
            $"Du hast {_inv.CountOf(Items.Coin)} Münzen"), x + 230 * s, y + 10 * s, 18 * s, new Vector4(1f, 0.85f, 0.3f, 1f));
        float ry = y + 46 * s, w = 260 * s, h = 30 * s;
        _ui.Text(T("Køb", "Buy", "Kaufen"), x, ry, 18 * s, new Vector4(1, 1, 1, 0.8f));
        ry += 26 * s;
        foreach (var (item, give, eachCost) in Shops.Buy[shop])
        {
            // A buy is only enabled when coins cover the single price.
            bool afford = _inv.CountOf(Items.Coin) >= eachCost;
            if (_ui.Button($"{give}× {Items.Get(item)?.NameIn(L.I)}", x, ry, w, h, afford))
            {
                // One click spends eachCost coins for the whole batch of give items.
                _inv.Take(Items.Coin, eachCost);
                _inv.Add(item, give);
                _audio.Play("pop", Vector3.Zero, 0.5f, 1.2f);
            }
            _ui.Text($"{eachCost} mønt{(eachCost > 1 ? "er" : "")}", x + w + 10 * s, ry + 7 * s, 15 * s,
                afford ? new Vector4(1f, 0.85f, 0.3f, 1f) : new Vector4(1, 1, 1, 0.45f));
            ry += h + 5 * s;
        }
        float sx = x + 340 * s, sy = y + 72 * s;
        _ui.Text(T("Sælg", "Sell", "Verkaufen"), sx, sy - 26 * s, 18 * s, new Vector4(1, 1, 1, 0.8f));
        foreach (var (item, count, coins) in Shops.Sell[shop])
        {
            // A sell button is enabled only while the inventory holds the full batch count. One
            // click trades the batch for the listed coins.
            bool has = _inv.CountOf(item) >= count;
            if (_ui.Button($"{count}× {Items.Get(item)?.NameIn(L.I)}", sx, sy, 150 * s, h, has))
            {
                _inv.Take(item, count);
                _inv.Add(Items.Coin, coins);
                _audio.Play("pop", Vector3.Zero, 0.5f, 0.9f);
            }
            _ui.Text($"+{coins}", sx + 158 * s, sy + 7 * s, 15 * s, has ? new Vector4(1f, 0.85f, 0.3f, 1f) : new Vector4(1, 1, 1, 0.45f));
            sy += h + 5 * s;
        }
    }

    private void EnchantPanel(float x, float y, float s)
    {
        _ui.Text("Fortryllelsesbord", x, y, 30 * s, new Vector4(0.85f, 0.7f, 1f, 1f));
        // A ref to the selected hotbar slot, so enchant reads always see the live stack.
        ref var st = ref _inv.Items[_inv.Selected];
        var def = Items.Get(st.Id);
        // An undefined item, or one Enchants.For offers nothing for, shows only the hint and
        // returns.
        var avail = def == null ? Array.Empty<Enchant>() : Enchants.For(def);
        if (avail.Length == 0)
        {
            _ui.Text(T("Hold et værktøj eller et våben i hånden (vælg det i hotbaren).", "Hold a tool or a weapon (pick it in the hotbar).", "Halte ein Werkzeug oder eine Waffe in der Hand."), x, y + 50 * s, 17 * s, new Vector4(1, 1, 1, 0.8f));
            return;
        }
        _ui.Text(def!.NameIn(L.I) + (st.Ench != 0 ? " · " + Enchants.Describe(st.Ench) : ""), x, y + 46 * s, 19 * s, new Vector4(1f, 0.9f, 0.6f, 1f));
        _ui.Text(T($"Du har niveau {XpLevel}.", $"You are level {XpLevel}.", $"Du hast Stufe {XpLevel}."), x, y + 74 * s, 16 * s, new Vector4(0.6f, 1f, 0.5f, 1f));
        float ry = y + 108 * s;
        foreach (var e in avail)
        {
            int cur = Enchants.Level(st.Ench, e);
            // Level 3 is the cap. Maxed enchants get a plain label but still take the same 44·s
            // row height.
            if (cur >= 3)
            {
                _ui.Text(Enchants.Da[(int)e] + " III — max", x, ry + 8 * s, 17 * s, new Vector4(1, 1, 1, 0.6f));
                ry += 44 * s;
                continue;
            }
            // The price depends on the next level: a level requirement plus one unit of a
            // material.
            var (cost, mat) = Enchants.Cost(cur + 1);
            // The button is enabled only when both the level and the single material are covered.
            bool ok = XpLevel >= cost && _inv.CountOf(mat) >= 1;
            if (_ui.Button(Enchants.Da[(int)e] + " " + Enchants.Roman[cur + 1], x, ry, 240 * s, 36 * s, ok))
            {
                _inv.Take(mat, 1);
                // The raw XP pool drops by ten times the listed level cost, and the new level is
                // stored in the selected stack's enchant value.
                _xp -= cost * 10;
                _inv.Items[_inv.Selected].Ench = Enchants.With(_inv.Items[_inv.Selected].Ench, e, cur + 1);
                _audio.Play("chime", Vector3.Zero, 0.8f, 0.9f);
                Say($"{def!.NameIn(L.I)}: {Enchants.Da[(int)e]} {Enchants.Roman[cur + 1]}");
            }
            _ui.Text($"{cost} niveauer + 1 {Items.Get(mat)?.NameIn(L.I)}", x + 250 * s, ry + 9 * s, 15 * s, ok ? new Vector4(0.8f, 1f, 0.8f, 1f) : new Vector4(1, 1, 1, 0.5f));
            ry += 44 * s;
        }
        _ui.Text(T("Effektivitet: graver hurtigere · Skarphed: slår hårdere · Holdbarhed: slides langsommere · Held: mere malm",
            "Efficiency: digs faster · Sharpness: hits harder · Unbreaking: wears slower · Luck: more ore",
            "Effizienz: gräbt schneller · Schärfe: trifft härter · Haltbarkeit · Glück: mehr Erz"), x, ry + 10 * s, 14 * s, new Vector4(1, 1, 1, 0.55f));
    }

    // Read the current frame back from the GPU and write it as a PNG.
    private unsafe void Screenshot(string path, int w, int h)
    {
        // Four bytes per pixel for RGBA, so a 1920×1080 frame needs 8,294,400 bytes.
        var px = new byte[w * h * 4];
        // Reads the framebuffer from its origin; the array is pinned with fixed only for the
        // length of the call.
        fixed (byte* p = px) _gl.ReadPixels(0, 0, (uint)w, (uint)h, Silk.NET.OpenGL.PixelFormat.Rgba, Silk.NET.OpenGL.PixelType.UnsignedByte, p);
        Png.Write(path, px, w, h, true);
    }

    /// <summary>
    /// The Vector4 is read as (x, y, width, height), and points on the edges count as inside.
    /// </summary>
    private static bool InRect(Vector4 r, Vector2 p) => p.X >= r.X && p.X <= r.X + r.Z && p.Y >= r.Y && p.Y <= r.Y + r.W;
    private static Vector2 Centre(Vector4 r) => new(r.X + r.Z / 2, r.Y + r.W / 2);
}
