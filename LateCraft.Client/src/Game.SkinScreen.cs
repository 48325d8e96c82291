/*
 * Draws the figure editor, its 3D preview pane, the connecting screen, the injury figure and the
 * scoreboard as immediate-mode UI, where each method lays out its widgets and reacts to input in
 * the same pass. SkinScreen paints on a working copy of the player's paint pixels (_skinEdit) and
 * writes it back to settings as text through Commit after each change. SkinPreview takes its
 * viewport from the rectangle that SkinScreen last stored in _previewRect. It turns the model by
 * _skinYaw, which the part tabs and preview drags in SkinScreen set. Undo snapshots, stroke state
 * and the chosen colour persist in fields across passes until Save and back resets the edit copy
 * and history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Builds the whole editor each pass: part tabs, the paint grid and its tools, the palette and
    /// HSV sliders, base colours, body options, extras and the preview pane, then saves and leaves
    /// when asked.
    /// </summary>
    void SkinScreen()
    {
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1f));
        float s = _ui.Scale, W = _ui.W, H = _ui.H;
        _ui.TextCentered(T("Lav din figur - alle andre ser den også", "Make your figure - everyone else sees it too",
                           "Gestalte deine Figur - alle sehen sie"),
            W / 2f, 16 * s, 26f * s, new Vector4(1f, 0.85f, 0.4f, 1f));
        // The copy is made only once per editing session; Save and back sets _skinEdit to null so
        // the next visit clones the saved pixels afresh.
        if (_skinEdit == null)
            // En kopi af brugerens pixels at male på.
            _skinEdit = _set.PaintPixels?.Clone() as uint[] ?? new uint[Skin.PaintSize];
        // Commit and every tool write into this same array, so undo must copy into it rather than
        // replace it.
        var p = _skinEdit;
        // Serialises the whole pixel array back into the settings text, so the saved skin follows
        // each edit immediately.
        void Commit() => _set.SkinPaint = Skin.PaintToText(p);
        bool In(float rx, float ry, float rw, float rh)
            => _ui.Mouse.X >= rx && _ui.Mouse.X < rx + rw && _ui.Mouse.Y >= ry && _ui.Mouse.Y < ry + rh;

        // Del-faner
        var pvec = new Vector4(1f, 1f, 1f, 1f);
        var mute = new Vector4(1f, 1f, 1f, 0.6f);
        string[] parts = { T("Ansigt", "Face", "Gesicht"), T("Trøje for", "Shirt front", "Hemd vorne"), T("Trøje bag", "Shirt back", "Hemd hinten"), T("Bukser", "Trousers", "Hose") };
        // Start index of each part in the flat pixel array, 8 cells per row: the face has 8 rows
        // (0..63), each shirt side 12 rows (64..159 and 160..255) and the trousers begin at 256.
        int[] regions = { 0, 64, 160, 256 };
        float tabW = 96f * s, tabY = 60 * s, tabH = 30 * s;
        float tabX = W * 0.03f;
        for (int i = 0; i < 4; i++)
        {
            if (_ui.Button((_skinPart == i ? "▸ " : "") + parts[i], tabX + i * (tabW + 4 * s), tabY, tabW, tabH, true))
            { _skinPart = i; _skinYaw = i == 2 ? 0f : (float)Math.PI; } // 180°, trøje-for til ruden
        }
        float gridW = tabW * 4f + 12f * s;
        float gridX = W * 0.03f, gridY = 60 * s + 42 * s;
        int rows = _skinPart == 0 ? 8 : 12, baseIdx = regions[_skinPart];
        // Cells are square and whole pixels, limited by both height and width; at s=1, H=800 and
        // 12 rows, (800-230)/12=47.5 and 396/8=49.5, so cell=47.
        float cell = MathF.Floor(MathF.Min((H - 230 * s) / rows, gridW / 8f));
        // Centres the 8 columns in the grid width; with cell 47 the grid is 376 wide, leaving
        // (396-376)/2=10 on each side.
        float gx = gridX + (gridW - cell * 8) / 2f, gy = gridY;
        // Cells still at 0 are unpainted and show the part's base colour, face on skin tone,
        // trousers on pants colour, both shirt sides on shirt colour.
        uint baseColor = _skinPart == 0 ? _set.SkinTone : _skinPart == 3 ? _set.Pants : _set.Shirt;
        int hoverCx = -1, hoverCy = -1;
        // Pen, fyld-spand og pipette virker på gitteret.
        for (int cy = 0; cy < rows; cy++)
            for (int cx = 0; cx < 8; cx++)
            {
                float x = gx + cx * cell, y = gy + cy * cell;
                uint c = p[baseIdx + cy * 8 + cx];
                var col = Ui.Rgba(c == 0 ? baseColor : c);
                if (c == 0) col = col * new Vector4(0.8f, 0.8f, 0.8f, 1f); // let skygge = standardlag
                _ui.Rect(x, y, cell - 1, cell - 1, col);
                // Hover is found while drawing, so it uses this pass's layout; -1 means the mouse
                // is outside the grid.
                if (In(x, y, cell, cell)) { hoverCx = cx; hoverCy = cy; }
            }
        _ui.Rect(gx + cell * 4 - 1, gy, 2, cell * rows, new Vector4(1, 1, 1, 0.25f)); // krops-midtlinjen
        if (hoverCx >= 0) _ui.Frame(gx + hoverCx * cell - 1, gy + hoverCy * cell - 1, cell + 1, cell + 1, 2, new Vector4(1, 0.85f, 0.3f, 1f));
        bool down = _ui.MouseDown, rdown = Md(MouseButton.Right);
        // A stroke ends only when both buttons are up, so a drag keeps one stroke and one undo
        // entry.
        if (!down && !rdown) _skinStroke = false;
        if (hoverCx >= 0 && (down || rdown))
        {
            if (!_skinStroke)
            { // én fortryd-post per penselstrøg, ikke per pixel
                _skinUndo.Push((uint[])p.Clone());
                // The new snapshot makes 41 entries at most, so trimming keeps the 40 newest.
                if (_skinUndo.Count > 40)
                { // behold kun de 40 nyeste (Take alene ville vende historikken!)
                    // Stack enumeration runs newest first; reversing makes the oldest of the kept
                    // 40 get pushed first, so the newest is on top again.
                    var keep = _skinUndo.Take(40).Reverse().ToList();
                    _skinUndo.Clear();
                    foreach (var x in keep) _skinUndo.Push(x);
                }
                _skinStroke = true;
            }
            int idx = baseIdx + hoverCy * 8 + hoverCx;
            // Picking an unpainted cell takes the base colour instead of 0, and the tool falls
            // back to the pen after one pick.
            if (_skinTool == 2 && down)
            { // pipette: tag farven under musen
                var under = p[idx];
                _skinColor = under != 0 ? under : baseColor;
                _skinTool = 0;
            }
            else if (_skinTool == 1 && down && _ui.Click)
            { // fyldspand: én venstre-klik fylder den sammenhængende farveflade (4-nabo, hele gitteret)
                uint target = p[idx], repl = _skinColor;
                // Without this check a fill with the same colour would refill and re-enqueue cells
                // forever.
                if (target != repl)
                {
                    var q = new System.Collections.Generic.Queue<(int X, int Y)>();
                    q.Enqueue((hoverCx, hoverCy));
                    while (q.Count > 0)
                    {
                        var (qx, qy) = q.Dequeue();
                        // Neighbours are queued without checks, so bounds and colour are tested on
                        // dequeue; a cell set to repl no longer matches target and is not
                        // revisited.
                        if (qx < 0 || qy < 0 || qx >= 8 || qy >= rows) continue;
                        if (p[baseIdx + qy * 8 + qx] != target) continue;
                        p[baseIdx + qy * 8 + qx] = repl;
                        q.Enqueue((qx + 1, qy)); q.Enqueue((qx - 1, qy));
                        q.Enqueue((qx, qy + 1)); q.Enqueue((qx, qy - 1));
                    }
                }
            }
            else if (_skinTool == 0 || rdown)
            {
                // Erasing writes 0, which returns the cell to the base colour layer.
                uint v = rdown ? 0u : _skinColor;
                p[idx] = v;
                if (_skinMirror)
                {
                    // Reflects across the centre line: column 2 maps to 5 and column 0 to 7, so
                    // erasing mirrors too.
                    int mx = 7 - hoverCx;
                    p[baseIdx + hoverCy * 8 + mx] = v;
                }
            }
            // Runs on every pass the button is held over the grid, including when nothing changed.
            Commit();
        }
        // Værktøj under gitteret
        float panelY = gy + rows * cell + 10 * s;
        // Four tool buttons share the grid width with three 4-unit gaps between them.
        float sebw = (gridW - 12 * s) / 4f;
        string[] tools = { T("Pen", "Pen", "Stift"), T("Fyld", "Fill", "Füllen"), T("Pipette", "Picker", "Pipette") };
        for (int i = 0; i < 3; i++)
            if (_ui.Button((_skinTool == i ? "▸ " : "") + tools[i], tabX + i * (sebw + 4 * s), panelY, sebw, 30 * s, true))
                _skinTool = i;
        if (_ui.Button(T("Spejl: ", "Mirror: ", "Spiegeln: ") + (_skinMirror ? T("til", "on", "an") : T("fra", "off", "aus")), tabX + 3 * (sebw + 4 * s), panelY, sebw, 30 * s, true))
            _skinMirror = !_skinMirror;
        // Copying the popped snapshot into p keeps Commit's captured array in use.
        if (_ui.Button(T("Fortryd", "Undo", "Rückgängig"), tabX, panelY + 36 * s, sebw, 30 * s, _skinUndo.Count > 0) && _skinUndo.Count > 0)
        { Array.Copy(_skinUndo.Pop(), p, p.Length); Commit(); }
        // Only the current part's rows are zeroed, from baseIdx for rows*8 cells; this snapshot is
        // pushed without the 40-entry trim.
        if (_ui.Button(T("Ryd denne del", "Clear this part", "Teil leeren"), tabX + sebw + 4 * s, panelY + 36 * s, sebw * 2 + 4 * s, 30 * s, true))
        { _skinUndo.Push((uint[])p.Clone()); Array.Clear(p, baseIdx, rows * 8); Commit(); }
        _ui.Text(T("Venstre klik: tegn · højre klik: visk ud", "Left click: draw · right click: erase", "Links: malen · rechts: radieren"),
                 tabX, panelY + 74 * s, 13 * s, mute);
        // Palet: klik = vælg.
        float px0 = W * 0.39f, py0 = 60 * s, sw = 26 * s;
        _ui.Text(T("Farver", "Colours", "Farben"), px0, py0, 18f * s, pvec);
        for (int i = 0; i < SkinPalette.Length; i++)
        {
            // Swatches fill rows of 8; entry 11 lands in column 3 of the second row.
            float x = px0 + (i % 8) * (sw + 4 * s), y = py0 + 26 * s + (i / 8) * (sw + 4 * s);
            _ui.Rect(x, y, sw, sw, Ui.Rgba(SkinPalette[i]));
            if (_skinColor == SkinPalette[i]) _ui.Frame(x - 2, y - 2, sw + 4, sw + 4, 2, new Vector4(1, 0.85f, 0.3f, 1f));
            // Choosing a swatch also leaves pipette mode so the next grid click paints.
            if (In(x, y, sw, sw) && _ui.Click) { _skinColor = SkinPalette[i]; if (_skinTool == 2) _skinTool = 0; }
        }
        // Sliders start below a palette block of 4 swatch rows.
        float by0 = py0 + 26 * s + 4 * (sw + 4 * s) + 6 * s;
        // Farvehjul-slidere
        float pw = 8 * (sw + 4 * s) - 4 * s, sh = 26 * s;
        // Old values let the code recompute the colour only when a slider moved, so a palette or
        // pipette pick is not overwritten on the next pass.
        float oh = _skinHue, oS = _skinSat, oV = _skinVal;
        _skinHue = _ui.Slider(T("Farvetone", "Hue", "Farbton"), _skinHue, 0, 1, px0, by0, pw, sh, ((int)(_skinHue * 360)) + "°");
        _skinSat = _ui.Slider(T("Mætning", "Saturation", "Sättigung"), _skinSat, 0, 1, px0, by0 + sh + 4 * s, pw, sh, ((int)(_skinSat * 100)) + "%");
        _skinVal = _ui.Slider(T("Lysstyrke", "Brightness", "Helligkeit"), _skinVal, 0, 1, px0, by0 + 2 * (sh + 4 * s), pw, sh, ((int)(_skinVal * 100)) + "%");
        if (_skinHue != oh || _skinSat != oS || _skinVal != oV) { _skinColor = Hsv(_skinHue, _skinSat, _skinVal); if (_skinTool == 2) _skinTool = 0; }
        // A 32-step hue strip under the sliders; each piece is 1 wider than its slot so neighbours
        // overlap.
        for (int i = 0; i < 32; i++)
            _ui.Rect(px0 + i * pw / 32, by0 + 3 * (sh + 4 * s), pw / 32 + 1, 6 * s, Ui.Rgba(Hsv(i / 32f, 1f, 1f)));
        // Valgt farve + de 4 grundfarver til kroppen
        float by = by0 + 3 * (sh + 4 * s) + 14 * s;
        _ui.Text(T("Valgt:", "Chosen:", "Gewählt:"), px0, by + 6 * s, 15f * s, mute);
        _ui.Rect(px0 + 64 * s, by, 60 * s, 28 * s, Ui.Rgba(_skinColor));
        _ui.Frame(px0 + 64 * s, by, 60 * s, 28 * s, 1, pvec);
        float base2 = by + 40 * s, bw2 = pw / 2f - 2 * s;
        _ui.Text(T("Grundfarver (klik = brug den valgte farve):", "Base colours (click = use the chosen one):", "Grundfarben (Klick = gewählte Farbe):"),
            px0, base2, 13f * s, mute);
        // 2×2-grid af swatches med etiket ved siden af
        string[] baseLbl = { T("Hud", "Skin", "Haut"), T("Hår", "Hair", "Haare"), T("Trøje", "Shirt", "Hemd"), T("Bukser", "Trousers", "Hose") };
        // Laid out two per row: i%2 picks the column and i/2 the row, 36 units apart.
        for (int i = 0; i < 4; i++)
        {
            float bx = px0 + (i % 2) * (bw2 + 4 * s), bby = base2 + 20 * s + (i / 2) * 36 * s;
            uint cur = i == 0 ? _set.SkinTone : i == 1 ? _set.Hair : i == 2 ? _set.Shirt : _set.Pants;
            _ui.Rect(bx, bby, 22 * s, 30 * s, Ui.Rgba(cur));
            // Clicking a slot's button stores the currently chosen colour into that base colour.
            if (_ui.Button(baseLbl[i], bx + 26 * s, bby, bw2 - 26 * s, 30 * s, true))
            { if (i == 0) _set.SkinTone = _skinColor; else if (i == 1) _set.Hair = _skinColor;
              else if (i == 2) _set.Shirt = _skinColor; else _set.Pants = _skinColor; }
        }
        // Hårstil + udseende.
        float hairRowY = base2 + 96 * s;
        string[] hairStyles = { T("kort", "short", "kurz"), T("langt", "long", "lang"), T("skaldet", "bald", "Glatze"),
                                 T("hanekam", "mohawk", "Irokese"), T("hestehale", "ponytail", "Pferdeschwanz") };
        // The low 4 bits hold the hair style and bit 16 the face flag; cycling keeps bit 16, so
        // 16|4 becomes 16|0.
        if (_ui.Button(T("Hår: ", "Hair: ", "Haare: ") + hairStyles[(_set.SkinStyle & 15) % 5], px0, hairRowY, pw, 30 * s, true))
            _set.SkinStyle = (_set.SkinStyle & 16) | (((_set.SkinStyle & 15) + 1) % 5); // bit 16 = min egen tegning
        float opw = pw / 2f - 2 * s, bodyRowY = hairRowY + 72 * s;
        string[] builds = { T("2 blokke", "2 blocks", "2 Blöcke"), T("1 blok", "1 block", "1 Block"), T("3 blokke", "3 blocks", "3 Blöcke") };
        string[] builds2 = { T("normal", "normal", "normal"), T("tynd", "thin", "dünn"), T("kraftig", "broad", "kräftig") };
        string[] outfits = { T("normalt", "plain", "normal"), T("overlevelse", "survival", "Überleben"), T("slidt", "worn", "abgenutzt"), T("skrammer", "scratched", "Kratzer") };
        string[] shoes = { T("sko", "shoes", "Schuhe"), T("støvler", "boots", "Stiefel"), T("sneakers", "trainers", "Turnschuhe") };
        // Height, build, outfit and shoes each cycle with wraparound, and the same modulo guards
        // the label index against out-of-range stored values.
        if (_ui.Button(T("Højde: ", "Height: ", "Größe: ") + builds[_set.SkinSize % 3], px0, bodyRowY, opw, 30 * s, true))
            _set.SkinSize = (_set.SkinSize + 1) % 3;
        if (_ui.Button(T("Krop: ", "Build: ", "Körper: ") + builds2[_set.SkinBuild % 3], px0 + opw + 4 * s, bodyRowY, opw, 30 * s, true))
            _set.SkinBuild = (_set.SkinBuild + 1) % 3;
        if (_ui.Button(T("Tøj: ", "Clothes: ", "Kleidung: ") + outfits[_set.SkinOutfit % 4], px0, bodyRowY + 36 * s, opw, 30 * s, true))
            _set.SkinOutfit = (_set.SkinOutfit + 1) % 4;
        if (_ui.Button(T("Fødder: ", "Feet: ", "Füße: ") + shoes[_set.SkinShoes % 3], px0 + opw + 4 * s, bodyRowY + 36 * s, opw, 30 * s, true))
            _set.SkinShoes = (_set.SkinShoes + 1) % 3;
        // Ekstra-tilbehør som fri bitmask.
        string[] extras = { T("Briller", "Glasses", "Brille"), T("Solbriller", "Sunglasses", "Sonnenbrille"), T("Ur", "Watch", "Uhr"),
                            T("Kasket", "Cap", "Mütze"), T("Rygsæk", "Backpack", "Rucksack") };
        float extW = (pw - 8 * s) / 3f;
        for (int i = 0; i < 5; i++)
        {
            // Each extra owns bit i of SkinExtras: glasses 1, sunglasses 2, watch 4, cap 8,
            // backpack 16.
            int mask = 1 << i;
            bool on = (_set.SkinExtras & mask) != 0;
            // Three buttons per row, so extras 3 and 4 go on a second row.
            float ex = px0 + (i % 3) * (extW + 4 * s), ey = bodyRowY + 72 * s + (i / 3) * 36 * s;
            bool clicked = _ui.Button(extras[i], ex, ey, extW, 30 * s, true);
            if (on)
            {
                _ui.Rect(ex + 5 * s, ey + 11 * s, 8 * s, 8 * s, new Vector4(0.35f, 0.95f, 0.45f, 1f)); // tænd-klods
                _ui.Frame(ex, ey, extW, 30 * s, 2, new Vector4(0.35f, 0.95f, 0.45f, 0.8f));        // og grøn ramme
            }
            if (clicked)
            {   // briller og solbriller deler samme ansigtsplads - slå den anden fra
                _set.SkinExtras ^= mask;
                // Only turning one of the pair on clears the other; turning it off leaves the
                // other bit as it was.
                if (mask == 1 && (_set.SkinExtras & mask) != 0) _set.SkinExtras &= ~2;
                if (mask == 2 && (_set.SkinExtras & mask) != 0) _set.SkinExtras &= ~1;
            }
        }
        // The hint is centred under the preview pane, whose centre is W*0.7 plus half of W*0.27.
        if (_set.SkinSize % 3 != 0)
            _ui.TextCentered(_set.SkinSize % 3 == 1 ? T("Lille: kommer gennem 1 blok høje huller", "Small: fits through 1-block gaps", "Klein: passt durch 1-Block-Lücken")
                                                    : T("Høj: skal bruge 3 blokke over hovedet", "Tall: needs 3 blocks of room", "Groß: braucht 3 Blöcke Platz"),
                W * 0.7f + W * 0.27f / 2f, H - 70 * s, 14f * s, new Vector4(1f, 0.85f, 0.4f, 0.9f));
        if (_ui.Button(T("Ansigt: ", "Face: ", "Gesicht: ") + ((_set.SkinStyle & 16) != 0 ? T("kun min tegning", "only my drawing", "nur meins") : T("standard + min tegning", "standard + my drawing", "Standard + meins")), px0, hairRowY + 36 * s, pw, 30 * s, true))
            _set.SkinStyle ^= 16;
        // Figur-rude til højre; træk = drejer figuren.
        float pvX = W * 0.7f, pvSize = W * 0.27f, pvTop = 60 * s;
        float pvSide = H - 150 * s;
        _ui.Rect(pvX, pvTop, pvSize, pvSide, new Vector4(0.1f, 0.12f, 0.18f, 1f));
        // Stored so SkinPreview can place its 3D viewport over this pane.
        _previewRect = (pvX, pvTop, pvSize, pvSide);
        // -1 marks no drag in progress; the first pressed pass only records X, later passes turn
        // by 0.012 radians per pixel, so 100 px gives 1.2 radians.
        if (In(pvX, pvTop, pvSize, pvSide) && _ui.MouseDown)
        {
            if (_skinDragX >= 0) _skinYaw += (_ui.Mouse.X - _skinDragX) * 0.012f;
            _skinDragX = _ui.Mouse.X;
        }
        else _skinDragX = -1f;
        _ui.TextCentered(T("Træk for at dreje", "Drag to turn", "Ziehen zum Drehen"), pvX + pvSize / 2f, pvTop + pvSide + 6 * s, 13f * s, mute);
        _ui.Text(T("Navn: ", "Name: ", "Name: ") + _set.Name, tabX, panelY + 100 * s, 16f * s, mute);
        if (_ui.Button(T("Gem og tilbage", "Save and back", "Speichern und zurück"), W / 2 - 150f * s, H - 50 * s, 300f * s, 38f * s, true))
        {
            Commit();
            // Dropping the edit copy and history makes the next visit start from the saved skin
            // with an empty undo stack.
            _set.Save(); _skinEdit = null; _skinUndo.Clear();
            // Sent only when connected, so other players get the new skin.
            _net?.SendSkin(_set.Skin);
            // In a running world the screen returns to play with the pause overlay; otherwise it
            // returns to the menu.
            _screen = _world != null ? Screen.Playing : Screen.Menu;
            if (_world != null) _overlay = Overlay.Pause; // tilbage til Esc-menuen (som indstillinger)
        }
    }

    /// <summary>Spilleren med alle valgte tilbehør i figur-ruden.</summary>
    void SkinPreview(int fw, int fh)
    {
        var r = _previewRect;
        // GL's origin is bottom-left, so the UI top is flipped: with fh=1000, top 60 and height
        // 850 the viewport starts at y=90.
        _gl.Viewport((int)r.Item1, (int)(fh - r.Item2 - r.Item4), (uint)r.Item3, (uint)r.Item4);
        _gl.Enable(EnableCap.ScissorTest);
        // Scissoring limits the depth clear and drawing to the pane.
        _gl.Scissor((int)r.Item1, (int)(fh - r.Item2 - r.Item4), (uint)r.Item3, (uint)r.Item4);
        // Only depth is cleared, so the pane background drawn by SkinScreen stays underneath the
        // model.
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        _gl.Enable(EnableCap.DepthTest);
        _gl.Disable(EnableCap.Blend);
        _gl.Disable(EnableCap.CullFace);
        _modelV.Clear();
        // Samme krop som for andre spillere (model-space, pitch 0)
        Models.Player(_modelV, Vector3.Zero, _skinYaw, 0, 0, 0, 0, _set.Skin, 0, false);
        float sc = _set.Skin.Scale;
        // Camera distance and target height scale with the skin's size, so short and tall builds
        // are framed alike.
        var view = Matrix4x4.CreateLookAt(new Vector3(0, 1.0f * sc, 3.9f * sc), new Vector3(0, 0.92f * sc, 0), Vector3.UnitY);
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(0.62f, r.Item3 / r.Item4, 0.1f, 20f);
        _model.Use(); _model.Set("uVP", view * proj); _model.Set("uUnlit", 0); _model.Set("uShadows", 0);
        _model.Set("uSkyLight", 1f); _model.Set("uShadow", 5); _model.Set("uLightVol", 6);
        // Units 5 and 6 are where uShadow and uLightVol sample, so binding texture 0 there keeps
        // world shadow and light-volume textures off the preview.
        _gl.ActiveTexture(TextureUnit.Texture5); _gl.BindTexture(TextureTarget.Texture2D, 0);
        _gl.ActiveTexture(TextureUnit.Texture6); _gl.BindTexture(TextureTarget.Texture3D, 0);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _model.Set("uSunDir", Vector3.Normalize(new Vector3(0.3f, 0.8f, 0.7f)));
        _model.Set("uSunColor", new Vector3(1.1f, 1.05f, 1f));
        _model.Set("uAmbient", new Vector3(0.5f, 0.52f, 0.6f));
        _model.Set("uFogStart", 1000f); _model.Set("uFogEnd", 2000f); // tåge ud, så slet ingen
        _model.Set("uLightOrigin", new Vector3(1e6f)); // ingen loftlampe her
        _model.Set("uCamPos", Vector3.Zero);
        _models.Upload(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_modelV), true);
        _models.Draw(Silk.NET.OpenGL.PrimitiveType.Triangles);
        _gl.Disable(EnableCap.ScissorTest);
        // Restores the full-frame viewport for the drawing that follows.
        _gl.Viewport(0, 0, (uint)fw, (uint)fh);
    }

    /// <summary>Forbinder til serveren og viser hvor langt hentningen af verden er.</summary>
    void Connecting()
    {
        // Once welcomed, the title shows the count of received world changes; before that it shows
        // the server being dialled.
        _ui.Rect(0, 0, _ui.W, _ui.H, new Vector4(0.06f, 0.08f, 0.13f, 1f));
        Title(_net?.Welcomed == true
                ? T("Henter verden … ", "Loading the world … ", "Lade die Welt … ") + $"({_net.DeltasReceived} " + T("ændringer", "changes", "Änderungen") + ")"
                : T("Forbinder til ", "Connecting to ", "Verbinde mit ") + _set.Server + "…");
        float s = _ui.Scale;
        float bw = 300 * s, bh = 46 * s;
        // Cancelling stops and drops the network link and goes back to the menu.
        if (_ui.Button("Annullér", (_ui.W - bw) / 2f, _ui.H * 0.6f, bw, bh, true))
        { _net?.Stop(); _net = null; _screen = Screen.Menu; }
    }

    /// <summary>
    /// Shows a small body diagram of limb states and bleeding, and draws nothing while uninjured.
    /// </summary>
    void BodyFigure(float x, float y, float s)
    {
        // Hidden when no bleeding and every limb is healthy.
        if (_me.Bleeding <= 0f && !_me.Limbs.Any(l => l != LimbState.Healthy)) return;
        float b = 12 * s;
        _ui.Rect(x - 6 * s, y - 6 * s, b * 4 + 12 * s, b * 8.4f + 12 * s, new Vector4(0, 0, 0, 0.35f));
        var skin = new Vector4(0.86f, 0.7f, 0.56f, 0.95f);
        var metal = new Vector4(0.6f, 0.63f, 0.68f, 1f);
        // Limb colour by state; infected limbs darken from green as Infection grows, v=0.5 giving
        // (0.25, 0.525, 0.2), and at 1 or more the alpha pulses with sin(time*8).
        Vector4 Col(int i)
        {
            var st = _me.Limbs[i];
            if (st == LimbState.Prosthetic) return metal;
            if (st == LimbState.Amputated) return new Vector4(1, 1, 1, 0.15f);
            if (st == LimbState.Infected)
            {
                float v = _me.Infection[i];
                float a = v >= 1 ? 0.5f + 0.5f * MathF.Sin((float)_time * 8) : 1f;
                return new Vector4(0.35f - v * 0.2f, 0.75f - v * 0.45f, 0.2f, a);
            }
            return skin;
        }
        _ui.Rect(x + b * 1.25f, y, b * 1.5f, b * 1.5f, skin);                              // hoved
        _ui.Rect(x + b, y + b * 1.6f, b * 2f, b * 3f, new Vector4(0.3f, 0.5f, 0.8f, 0.95f)); // krop
        _ui.Rect(x, y + b * 1.6f, b * 0.9f, b * 2.8f, Col(0));                              // venstre arm
        _ui.Rect(x + b * 3.1f, y + b * 1.6f, b * 0.9f, b * 2.8f, Col(1));                   // højre arm
        _ui.Rect(x + b, y + b * 4.7f, b * 0.95f, b * 3.2f, Col(2));                         // venstre ben
        _ui.Rect(x + b * 2.05f, y + b * 4.7f, b * 0.95f, b * 3.2f, Col(3));                 // højre ben
        // Blinks: the blood mark shows for one third of a second, then hides for the next.
        if (_me.Bleeding > 0f && ((int)(_time * 3) & 1) == 0)
            _ui.Rect(x + b * 1.75f, y + b * 2.6f, b * 0.5f, b * 0.8f, new Vector4(0.9f, 0.05f, 0.05f, 1)); // blod på maven
        // Infection percentages for limb indices 0..3 are stacked 1.6 units apart beside the
        // figure.
        for (int i = 0; i < 4; i++)
            if (_me.Limbs[i] == LimbState.Infected)
                _ui.Text($"{(int)(_me.Infection[i] * 100)}%", x + b * 4.6f, y + b * (1.6f + i * 1.6f), 13f * s, new Vector4(0.6f, 1, 0.5f, 1));
    }

    /// <summary>Tab-scoreboard: dig og alle andre spillere.</summary>
    void Scoreboard()
    {
        float s = _ui.Scale;
        float boardW = 520 * s, rowH = 30 * s;
        float x = (_ui.W - boardW) / 2f, y = 70 * s;
        // Ping is included only when networked; the local row also shows kills, deaths and XP
        // level.
        var rows = new List<(string, string)> { (_set.Name + " (" + T("dig", "you", "du") + ")", (_net != null ? $"{_net.Ping} ms · " : "") + T($"{_kills} drab · {_deaths} døde · niveau {XpLevel}", $"{_kills} kills · {_deaths} deaths · level {XpLevel}", $"{_kills} Kills · {_deaths} Tode · Stufe {XpLevel}")) };
        if (_live) rows[0] = (rows[0].Item1 + "  [LIVE]", rows[0].Item2);
        if (_net != null)
            foreach (var rp in _net.Players.Values.OrderBy(p => p.Name))
                rows.Add((rp.Name + (rp.Live ? "  [LIVE]" : ""), rp.HasState ? T("i spillet", "in game", "im Spiel") : "…"));
        // One extra row height leaves room for the header line.
        _ui.Rect(x, y, boardW, rowH * (rows.Count + 1) + 12 * s, new Vector4(0, 0, 0, 0.6f));
        _ui.Text((_net != null ? _set.Server : T("Singleplayer", "Singleplayer", "Einzelspieler")) + $" · {rows.Count} " + T("spillere", "players", "Spieler") + " · " + SeasonName(_skyState.Season) + " " + T($"dag {_skyState.SeasonDay}/{Sky.SeasonDays}", $"day {_skyState.SeasonDay}/{Sky.SeasonDays}", $"Tag {_skyState.SeasonDay}/{Sky.SeasonDays}"),
                 x + 12 * s, y + 6 * s, 17 * s, new Vector4(1, 0.85f, 0.4f, 1f));
        for (int i = 0; i < rows.Count; i++)
        {
            float ry = y + rowH * (i + 1) + 6 * s;
            // Even rows get a faint stripe to keep columns readable.
            if (i % 2 == 0) _ui.Rect(x + 6 * s, ry - 2 * s, boardW - 12 * s, rowH - 2 * s, new Vector4(1, 1, 1, 0.05f));
            _ui.Text(rows[i].Item1, x + 14 * s, ry + 3 * s, 16 * s, new Vector4(1, 1, 1, 1));
            _ui.Text(rows[i].Item2, x + boardW * 0.48f, ry + 4 * s, 14 * s, new Vector4(0.8f, 0.9f, 1f, 0.85f));
        }
    }
}
