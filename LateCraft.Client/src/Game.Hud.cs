/*
 * Draws the in-game heads-up display each frame, builds a small drawn model of a block for an icon
 * slot, and runs the timed splash screen. Hud reads player, mob, inventory, network and audio
 * state and stacks its panels in a fixed order, so whatever is drawn later covers what came
 * before, and the active overlay comes last. Every size and offset is multiplied by the UI scale.
 * Splash keeps its own clock from its first call: it loads its textures once, plays logo stages, a
 * jumpscare and a loading bar, then fades out, switches to the menu and deletes the textures.
 */
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Called once per frame. It draws straight through with no early return, so the draw order
    /// below is also the layering order.
    /// </summary>
    private void Hud()
    {
        var sc = _ui.Scale; float w = _ui.W, h = _ui.H;
        // The scoreboard only shows when no overlay is open, either while Tab is held or when
        // _shotTab is set.
        if (_overlay == Overlay.None && (Kd(Key.Tab) || _shotTab)) Scoreboard();
        if (_floats.Count > 0) DrawFloats();

        // live streaming tally
        if (_live)
        {
            // The viewer count is shown only when it is positive; otherwise the badge reads just
            // LIVE.
            var lt = _liveViewers > 0 ? $"LIVE · {_liveViewers}" : "LIVE";
            // The badge width is the text width plus room for the dot, and the badge is anchored
            // 12 scaled pixels in from the top-right corner.
            float lw = _ui.TextWidth(lt, 16f * sc) + 34f * sc, lx = w - lw - 12f * sc, ly = 12f * sc;
            _ui.Rect(lx, ly, lw, 26f * sc, new Vector4(0.75f, 0.08f, 0.06f, 0.85f));
            // The dot's alpha switches every half second: (int)(_time * 2) flips parity twice per
            // second.
            _ui.Rect(lx + 9f * sc, ly + 8f * sc, 10f * sc, 10f * sc, new Vector4(1f, 1f, 1f, (int)(_time * 2) % 2 == 0 ? 1f : 0.35f));
            _ui.Text(lt, lx + 25f * sc, ly + 4f * sc, 16f * sc, new Vector4(1f, 1f, 1f, 1f), true);
        }

        // boss health bar (golem or queen, whichever walks this area)
        if (_mobs.King == null)
        {
            // A boss bar is only looked for while there is no king. It needs a boss within 40
            // units that is awake, meaning Sleep is at or below zero.
            var boss = _mobs.BossNear(_me.Pos, 40f);
            if (boss != null && boss.Sleep <= 0)
            {
                // The bar width is capped at 520 scaled pixels or 70% of the screen width,
                // whichever is smaller, and it is centred horizontally.
                float bw = MathF.Min(520f * sc, w * 0.7f), bx = (w - bw) / 2f, by = 34f * sc;
                _ui.TextCentered(boss.Kind == MobKind.Golem ? T("Stenkolossen", "The Stone Colossus", "Der Steinkoloss") : T("Grottedronningen", "The Cave Queen", "Die Höhlenkönigin"), w / 2f, by - 24f * sc, 18f * sc, new Vector4(1f, 0.85f, 0.4f, 1f));
                _ui.Rect(bx - 2 * sc, by - 2 * sc, bw + 4 * sc, 14f * sc, new Vector4(0, 0, 0, 0.6f));
                // The fill fraction is health over that boss's maximum, clamped to 0..1, so
                // overheal or negative health can't push the bar past its frame.
                _ui.Rect(bx, by, bw * Math.Clamp(boss.Health / MobManager.BossHealth(boss), 0f, 1f), 10f * sc, boss.Kind == MobKind.Golem ? new Vector4(0.85f, 0.45f, 0.1f, 1f) : new Vector4(0.5f, 0.1f, 0.45f, 1f));
            }
        }

        // the zombie king's health bar (only once you've got close, so he doesn't haunt the menus)
        var king = _mobs.King;
        // The king's bar is shown only for a local (non-remote) king within 48 units. It is drawn
        // in the same spot as the boss bar.
        if (king != null && !king.Remote && Vector3.Distance(king.Pos, _me.Pos) < 48f)
        {
            float kw = MathF.Min(520f * sc, w * 0.7f), kx = (w - kw) / 2f, ky = 34f * sc;
            _ui.TextCentered(T("Zombiekongen", "The Zombie King", "Der Zombiekönig"), w / 2f, ky - 24f * sc, 18f * sc, new Vector4(1f, 0.85f, 0.4f, 1f));
            _ui.Rect(kx - 2 * sc, ky - 2 * sc, kw + 4 * sc, 14f * sc, new Vector4(0, 0, 0, 0.6f));
            // The maximum of 300 is fixed here. For example, a king at 150 health fills half the
            // bar.
            _ui.Rect(kx, ky, kw * Math.Clamp(king.Health / 300f, 0f, 1f), 10f * sc, new Vector4(0.75f, 0.1f, 0.15f, 1f));
        }

        // crosshair
        if (_overlay == Overlay.None)
        {
            // The crosshair is two centred bars, one vertical and one horizontal, 18 by 2 scaled
            // pixels each, and it is hidden while any overlay is open.
            _ui.Rect(w / 2 - 1 * sc, h / 2 - 9f * sc, 2 * sc, 18f * sc, new Vector4(1, 1, 1, .8f));
            _ui.Rect(w / 2 - 9f * sc, h / 2 - 1 * sc, 18 * sc, 2 * sc, new Vector4(1, 1, 1, .8f));
        }

        // hotbar
        float slot = 46f * sc, cx = (w - slot * 9) / 2f, cy = h - slot - 10f * sc;
        // Nine slots on a 46-pixel pitch are centred across the screen. Each drawn square is 3
        // pixels smaller than the pitch, which leaves a gap between slots.
        for (int i = 0; i < 9; i++)
        {
            float x = cx + i * slot;
            _ui.Rect(x, cy, slot - 3 * sc, slot - 3 * sc, new Vector4(0, 0, 0, .45f));
            // The selection frame is drawn slightly outside the slot so it surrounds the darkened
            // square.
            if (i == _inv.Selected) _ui.Frame(x - 2 * sc, cy - 2 * sc, slot + 1 * sc, slot + 1 * sc, 3f * sc, new Vector4(1, 1, 1, .95f));
            ItemIcon(_inv.Items[i], x + 5 * sc, cy + 5 * sc, slot - 13 * sc);
        }
        // held item name
        var heldDef = Items.Get(_inv.Held.Id);
        // The name is drawn only when the held id resolves to an item definition.
        if (heldDef != null) _ui.TextCentered(heldDef.NameIn(L.I), w / 2, cy - 74f * sc, 18 * sc, new Vector4(1, 1, 1, .85f));

        // body figure, lower-left
        BodyFigure(16f * sc, h - 200f * sc, sc);

        // bow charge bar
        if (_aim > 0.3f)
        {
            // The bar only appears once _aim passes 0.3. Its fill is _charge, and it turns orange
            // once _charge reaches 0.99.
            float bw = 120f * sc;
            _ui.Rect(w / 2 - bw / 2, h / 2 + 22f * sc, bw, 7 * sc, new Vector4(0, 0, 0, .5f));
            _ui.Rect(w / 2 - bw / 2, h / 2 + 22f * sc, bw * _charge, 7 * sc, _charge >= 0.99f ? new Vector4(1, .4f, .2f, 1) : new Vector4(1, .85f, .3f, 1));
        }

        // meal buff tell
        if (_me.MealBoost > 0) _ui.Text(T("Mæt og stærk", "Well fed", "Satt und stark") + $" {(int)(_me.MealBoost / 60f) + 1} min", w - 230f * sc, h - 200f * sc, 14f * sc, new Vector4(1f, 0.85f, 0.5f, 1), true);

        // mic level meter
        if (_set.MicMode == 2 || _talking)
        {
            float level = _audio.MicLevel;
            float mx = w - 230f * sc, my = h - 160f * sc;
            _ui.Rect(mx, my, 200f * sc, 10f * sc, new Vector4(0, 0, 0, .5f));
            // Level runs 0..100 across a 200-pixel bar. It is green up to 30, yellow above 30 and
            // red above 60. For example, a level of 45 fills 90 scaled pixels in yellow.
            _ui.Rect(mx, my, 200f * sc * level / 100f, 10f * sc, level > 60 ? new Vector4(1, .3f, .2f, .9f) : level > 30 ? new Vector4(1, .85f, .3f, .9f) : new Vector4(.4f, .9f, .5f, .9f));
            // The label bands are below 10, below 30, below 60 and the rest. They don't line up
            // with the colour thresholds at the low end.
            _ui.Text($"{(int)level} · " + (level < 10 ? T("stille", "quiet", "still") : level < 30 ? T("hvisker", "whispering", "flüstert") : level < 60 ? T("taler", "talking", "spricht") : T("råber!", "shouting!", "schreit!")), mx, my - 20 * sc, 14 * sc, new Vector4(1, 1, 1, .8f), true);
        }

        // talk / radio indicators
        float ty = 12f * sc;
        // Each indicator row pushes ty down, so remote talkers listed next start below the local
        // one.
        if (_talking) { _ui.Rect(12 * sc, ty, 150 * sc, 24 * sc, new Vector4(.1f, .5f, .2f, .7f)); _ui.Text(_radioMode == 2 ? "Taler i radioen" : "Du taler", 20 * sc, ty + 3 * sc, 16 * sc, new Vector4(1, 1, 1, 1), true); ty += 28 * sc; }
        // A remote player is listed while their talk deadline is still ahead of _time and they are
        // still in the player table.
        if (_net != null)
            foreach (var (id, until) in _talkingUntil)
                if (until > _time && _net.Players.TryGetValue(id, out var rp)) { _ui.Text("> " + rp.Name, 16 * sc, ty, 16 * sc, new Vector4(.6f, 1, .6f, 1), true); ty += 22 * sc; }
        // Mode 1 and mode 2 show different labels; mode 0 shows nothing.
        if (_radioMode != 0) _ui.Text(_radioMode == 1 ? "Radio: JalteTro FM" : "Radio: walkie-talkie (V)", w - 230f * sc, 14 * sc, 16 * sc, new Vector4(1, .85f, .5f, 1), true);

        // named NPCs float their title above them
        foreach (var n in _mobs.Mobs)
        {
            // Only traders within 24 units get a floating title. The distance check compares
            // squared lengths to avoid a square root.
            if (n.Kind != MobKind.Trader) continue;
            if (Vector3.DistanceSquared(n.Pos, _me.Pos) > 24f * 24f) continue;
            // The point 2.25 units above the trader is taken relative to the camera before the
            // view-projection transform, which matches a camera-relative _vp.
            var cv = Vector4.Transform(new Vector4(n.Pos + new Vector3(0, 2.25f, 0) - _camWorld, 1f), _vp);
            // Points with clip W at or below 0.1 are behind or almost at the camera; dividing by W
            // there would flip or blow up the position.
            if (cv.W <= 0.1f) continue;
            // Normalised device coordinates run -1..1; they are mapped to pixels with Y flipped,
            // because screen Y grows downward.
            float sx = (cv.X / cv.W * 0.5f + 0.5f) * w, sy = (1f - (cv.Y / cv.W * 0.5f + 0.5f)) * h;
            float fs = 16f * sc, tw = _ui.TextWidth(n.Name, fs);
            _ui.Rect(sx - tw / 2 - 5 * sc, sy - 3 * sc, tw + 10 * sc, fs + 6 * sc, new Vector4(0, 0, 0, .45f));
            _ui.Text(n.Name, sx - tw / 2, sy, fs, new Vector4(.9f, .8f, 1f, 1), false);
        }

        // xp bar
        _ui.Rect(cx, cy - 9 * sc, slot * 9 - 3 * sc, 5 * sc, new Vector4(0, 0, 0, .5f));
        // Only the remainder of _xp mod 10 is shown. For example, an _xp of 27 fills 70% of the
        // bar.
        _ui.Rect(cx, cy - 9 * sc, (slot * 9 - 3 * sc) * ((_xp % 10) / 10f), 5 * sc, new Vector4(.45f, .95f, .3f, .95f));
        // experience level, above the xp bar
        if (XpLevel > 0) _ui.TextCentered(XpLevel.ToString(), w / 2f, cy - 30f * sc, 17 * sc, new Vector4(.55f, 1f, .4f, 1f));

        // survival row, above the hotbar: 10 heart icons, two health points each ...
        var pp = 2.2f * sc; float slotStep = 9f * pp;
        // At 4 health or below, the odd hearts bob down by one pixel step, six times a second.
        bool low = _me.Health <= 4 && (int)(_time * 6) % 2 == 0;
        for (int i = 0; i < 10; i++)
        {
            // Each heart stands for two points. For example, at Health 7 heart 3 gets hp 1, so the
            // partial form (last argument 4) is drawn, and heart 4 gets hp -1, so only its dark
            // outline is drawn.
            float hp = _me.Health - i * 2; float ex = cx + i * slotStep, ey = cy - 22f * sc + ((low && i % 2 == 1) ? pp : 0);
            _ui.Pixels(Heart, ex, ey, pp, ch => ch switch { 'o' => new Vector4(.1f, .02f, .02f, .9f), 'X' => new Vector4(.25f, .06f, .06f, .85f), _ => null });
            if (hp > 0)
                _ui.Pixels(Heart, ex, ey, pp, ch => ch switch { 'w' => new Vector4(1f, .75f, .75f, 1), 'X' => new Vector4(.92f, .12f, .15f, 1), _ => null }, hp >= 2 ? 99 : 4);
        }
        // ... stamina as legs over the right half, in the pants colour, greyed out when spent
        for (int i = 0; i < 10; i++)
        {
            // Each leg holds a tenth of MaxStamina. Index 0 is drawn rightmost, so legs empty from
            // the left. For example, with MaxStamina 100 and Stamina 35, leg 3 has fill 0.5: pants
            // at 0.75 alpha, with the 'S' pixels shown.
            float per = _me.MaxStamina / 10f, fill = (_me.Stamina - i * per) / per;
            float ex = cx + 9f * slot - (i + 1) * slotStep + 2f * pp, ey = cy - 22f * sc;
            if (fill <= 0)
                _ui.Pixels(Leg, ex, ey, pp, ch => ch == 'P' ? new Vector4(.2f, .2f, .24f, .35f) : null);
            else
                _ui.Pixels(Leg, ex, ey, pp,
                    ch => ch switch { 'P' => Ui.Rgba(_set.Pants, 1f) * new Vector4(1, 1, 1, fill >= 1 ? 1f : 0.75f), 'S' when fill >= 0.5f => new Vector4(.95f, .95f, .92f, 1), _ => null });
        }
        // ... and the food drumsticks above them, tinted when at half strength and under
        for (int i = 0; i < 10; i++)
        {
            // Nourish times 10 gives the number of drumsticks. For example, a Nourish of 0.45
            // gives 4.5: drumstick 4 has food 0.5, so it is drawn at 0.6 alpha.
            float food = _me.Nourish * 10 - i, ex = cx + 9f * slot - (i + 1) * slotStep + 2f * pp, ethy = cy - 44f * sc;
            // Hungry tinting applies to the whole row once the count is 5 or fewer.
            var hungry = _me.Nourish * 10 <= 5;
            if (food <= 0)
                _ui.Pixels(Drumstick, ex, ethy, pp, ch => ch is 'B' or 'M' or 'h' ? new Vector4(.2f, .2f, .24f, .35f) : null);
            else
            {
                float a = food >= 1 ? 1 : 0.6f;
                // Unlike the other lambdas, this local function returns a fully transparent colour
                // for unlisted characters instead of null.
                Vector4? Food(char ch) => ch switch
                { 'B' => hungry ? new Vector4(.75f, .22f, .28f, a) : new Vector4(.85f, .55f, .25f, a),
                  'M' => hungry ? new Vector4(.25f, .06f, .06f, .9f) : new Vector4(.7f, .4f, .12f, .9f),
                  'F' => new Vector4(.95f, .95f, .92f, a),
                  'h' => new Vector4(.3f, .2f, .1f, a),
                  _ => new Vector4(0, 0, 0, 0) };
                _ui.Pixels(Drumstick, ex, ethy, pp, Food, food >= 0.5f ? 99 : 4);
            }
        }

        // air: a row of bubbles above the food row while under water or catching breath
        if (_me.HeadUnderwater || _me.Air < _me.MaxAir)
            for (int i = 0; i < 10; i++)
                if (_me.Air > i)
                {
                    // One bubble is drawn for each whole unit of Air above its index, in the row
                    // 66 scaled pixels above the hotbar.
                    float ex = cx + 9f * slot - (i + 1) * slotStep + 2f * pp, ey = cy - 66f * sc;
                    _ui.Pixels(Bubble, ex, ey, pp, ch => ch switch { 'w' => new Vector4(1f, 1f, 1f, 1f), 'o' => new Vector4(0.55f, 0.8f, 1f, 1f), '.' => new Vector4(0.3f, 0.55f, 0.9f, 0.45f), _ => null });
                }

        // head under water: bubbles rising across the screen, placed pseudo-randomly by slot
        if (_me.HeadUnderwater)
        {
            // The bubbles come from fixed hash inputs per index, so each bubble keeps the same
            // column, speed and size from frame to frame.
            const int n = 26;
            for (int i = 0; i < n; i++)
            {
                float x0 = (float)Noise.Hash(4, i, 0, 0, 2) * w;
                float speed = 60f + (float)Noise.Hash(4, i, 1, 0, 2) * 90f;
                float sz = (3f + (float)Noise.Hash(4, i, 2, 0, 2) * 5f) * sc;
                // Each bubble rises at its own speed from the bottom edge and wraps after
                // travelling h + 40 pixels, so it leaves past the top before coming back. Its hash
                // offset staggers where in that cycle each one starts.
                float y = h - ((float)_time * speed + (float)Noise.Hash(4, i, 3, 0, 2) * h) % (h + 40f);
                float x = x0 + MathF.Sin((float)_time * 2f + i) * 8f * sc;    // a little side-to-side sway
                _ui.Frame(x, y, sz, sz, Math.Max(1f, sz / 4f), new Vector4(0.8f, 0.92f, 1f, 0.55f));
                _ui.Rect(x + sz * 0.25f, y + sz * 0.2f, sz * 0.25f, sz * 0.25f, new Vector4(1f, 1f, 1f, 0.6f));
            }
        }

        // world tag floating over each player
        NameTags(w, h, sc);

        DiveHud(w, h, sc);
        ChatBox(w, h, sc);
        if (_f3) DebugScreen();
        // The inventory script step runs before the inventory screen is drawn, so its changes show
        // in the same frame.
        if (_invScript != null && _overlay == Overlay.Inventory) InvScriptStep();
        switch (_overlay)
        {
            case Overlay.Pause: PauseMenu(); break;
            case Overlay.Replay: ReplayOverlay(); break;
            case Overlay.Inventory:
                // _tip is cleared first so that only a tip set during this frame's InventoryScreen
                // call survives.
                _tip = null; InventoryScreen();
                // A tooltip is suppressed while a stack is held on the cursor.
                if (_tip is { } tip && _cursor.Empty) ItemTip(tip);
                // The held stack is drawn last, centred on the mouse, so it sits above the
                // inventory.
                if (!_cursor.Empty) { float z = 40f * _ui.Scale; ItemIcon(_cursor, _ui.Mouse.X - z / 2, _ui.Mouse.Y - z / 2, z); }
                break;
            case Overlay.Dead: DeadScreen(); break;
            case Overlay.Admin: AdminPanel(); break;
            case Overlay.Land: LandPanel(); break;
        }
    }

    // one block as a small model for its slot
    private void ModelIcon(ushort b, float x, float y, float sz)
    {
        // Every shape is laid out on a 16×16 grid. For example, with sz 32, u is 2, and R(2, 2, 3,
        // 14) becomes a 6×28 pixel rectangle at x + 4, y + 4.
        static Vector4 C(float r, float g, float bl) => new(r, g, bl, 1);
        float u = sz / 16f;
        void R(float x0, float y0, float w, float h, Vector4 c) => _ui.Rect(x + x0 * u, y + y0 * u, w * u, h * u, c);
        var wood = C(.55f, .36f, .18f);     // handle and door
        var dark = C(.32f, .2f, .1f);       // bands
        var steel = C(.55f, .57f, .62f);
        switch (b)
        {
            case Blocks.Fence: R(2, 2, 3, 14, wood); R(11, 2, 3, 14, wood); R(0, 5, 16, 2, dark); R(0, 10, 16, 2, dark); break;                  // two posts and two rails
            case Blocks.Wire: R(1, 7, 14, 2, C(.8f, .45f, .2f)); R(1, 7.5f, 14, .6f, C(1f, .7f, .4f)); break;                                 // a copper bar with a bright edge
            case Blocks.Lever or Blocks.LeverOn: R(4, 10, 8, 5, C(.45f, .45f, .47f)); R(7, 3, 2, 8, dark); R(6.3f, 2, 3.4f, 2.5f, b == Blocks.LeverOn ? C(.3f, .9f, .3f) : C(.9f, .25f, .2f)); break; // a stone base, a stick and a knob, green when on
            // The eight paddles are placed at 45° steps on a radius of 5 around (7.5, 8). Each one
            // is shifted by 1.2 so that its centre lands on the circle.
            case var _ when b == Blocks.WaterTurbine: R(1, 14, 14, 1.5f, steel); R(2, 2, 1.5f, 13, steel); R(12.5f, 2, 1.5f, 13, steel); for (int p = 0; p < 8; p++) { float a = p * MathF.PI / 4; R(7.5f + MathF.Cos(a) * 5 - 1.2f, 8 + MathF.Sin(a) * 5 - 1.2f, 2.4f, 2.4f, wood); } R(6.8f, 7.3f, 1.6f, 1.6f, C(.55f, .26f, .1f)); break;   // a frame and eight paddles around a hub
            case var _ when b == Blocks.HangingLamp || b == Blocks.HangingLampOn:
                R(7.5f, 0, 1, 6, C(.3f, .3f, .32f)); R(4, 6, 8, 3, C(.15f, .25f, .2f)); R(6, 9, 4, 3, C(1f, .85f, .5f)); break;
            case var _ when Blocks.IsWindFan(b):
                R(3, 14, 10, 1.5f, C(.2f, .2f, .22f)); R(7.3f, 9, 1.4f, 5, steel); R(2.5f, 1.5f, 11, 11, C(.25f, .27f, .3f)); R(3.5f, 2.5f, 9, 9, C(.12f, .13f, .15f));
                R(7, 3, 2, 9, C(.7f, .82f, .9f)); R(3.5f, 6.5f, 9, 2, C(.7f, .82f, .9f)); R(6.8f, 6.3f, 2.4f, 2.4f, C(.75f, .2f, .15f)); break;     // a stand, a dark housing and a two-blade propeller with a red hub
            default:
                // Cases that match no shape fall through this chain to the block's first atlas
                // tile, drawn at full size.
                if (b is >= 62 and <= 67)  // the wooden doors: panel, window and a brass knob
                {
                    R(4, 0, 8, 16, dark); R(5, 1, 6, 14, wood); R(5.5f, 1.5f, 5, 4, C(.55f, .75f, .9f)); R(7.8f, 1.5f, .5f, 4, dark); R(5.5f, 3.3f, 5, .5f, dark); R(5f, 8, 6, .6f, dark); R(9.3f, 9, 1.2f, 1.2f, C(.85f, .75f, .3f));
                }
                else if (Blocks.DoorStyle(b) == 1)  // a steel door: a small window, three bands, a dark handle
                {
                    R(4, 0, 8, 16, C(.3f, .31f, .34f)); R(5, 1, 6, 14, steel); R(6, 2, 4, 3, C(.55f, .75f, .9f));
                    for (int h = 0; h < 3; h++) R(5, 6 + h * 3, 6, .6f, C(.4f, .41f, .45f));
                    R(9.5f, 9, .8f, 3, C(.15f, .15f, .17f));
                }
                else if (b == Blocks.Ladder) { R(3, 0, 2, 16, wood); R(11, 0, 2, 16, wood); for (int i = 0; i < 4; i++) R(3, 2 + i * 4, 10, 1.5f, dark); }
                else if (Blocks.IsStair(b))
                {
                    // Kind 0 is wood and the kinds below StairKinds.Length are grey. Any other
                    // stair takes its first tile's average colour at full alpha.
                    var wc = Blocks.StairKind(b) == 0 ? wood
                             : Blocks.StairKind(b) < Blocks.StairKinds.Length ? C(.55f, .55f, .57f) // smooth stone kinds
                             : new Vector4(Atlas.TileAvg[Blocks.Defs[b].Tiles[0]], 1);        // other stairs, in their tile's average colour
                    R(1, 8, 14, 7, wc); R(8, 1, 7, 7, wc);                                    // the two steps
                    R(1, 8, 14, .8f, wc * .75f); R(8, 1, .8f, 7, wc * .75f);                  // a little shade along each lip
                }
                else if (b is Blocks.IronWindowClosed or Blocks.EnergySlab)  // steel frame and dark pane: slats for the window, a cross for the slab
                {
                    R(1, 1, 14, 14, steel); R(2, 2, 12, 12, C(.2f, .22f, .25f));
                    if (b == Blocks.EnergySlab) { R(7, 3, 2, 10, steel); R(3, 7, 10, 2, steel); R(6.5f, 6.5f, 3, 3, C(.3f, .3f, .32f)); }
                    else for (int i = 0; i < 4; i++) R(2, 3 + i * 3, 12, 1.2f, steel);
                }
                else if (Blocks.Defs[b].Light > 0) { R(7, 5, 2, 10, wood); R(6.5f, 3, 3, 3, C(1f, .75f, .25f)); R(7, 1, 2, 2.5f, C(1f, .5f, .15f)); } // torch
                else _ui.Icon(Blocks.Defs[b].Tiles[0], x, y, sz, 1f);
                // Every branch of the default chain ends here, so nothing falls into another case.
                break;
        }
    }

    // the splash screen: logo stages, a short jumpscare, then the title and loading bar
    private unsafe void Splash()
    {
        // load an RGBA sprite stored gzipped as width, height, then the pixels
        uint Load(string f)
        {
            // The file holds two Int32 values, width and height, read in machine byte order,
            // followed by raw RGBA bytes starting at offset 8.
            using var gz = new System.IO.Compression.GZipStream(System.IO.File.OpenRead(f), System.IO.Compression.CompressionMode.Decompress);
            using var ms = new System.IO.MemoryStream(); gz.CopyTo(ms);
            var raw = ms.ToArray();
            int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
            uint t = _gl.GenTexture(); _gl.BindTexture(TextureTarget.Texture2D, t);
            // The pixels are uploaded straight from the pinned array, so a GL context must be
            // current. The internal format is sRGB with alpha.
            fixed (byte* p = &raw[8]) _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.SrgbAlpha, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            return t;
        }
        float w = _ui.W, h = _ui.H, sc = _ui.Scale;
        // A negative _splashAt marks the first call. Textures load only once, and _splashAt
        // becomes the zero point of the splash clock.
        if (_splashAt < 0) { _splashAt = _time;
            // The files are sorted by name, which sets the stage order. A file whose name starts
            // with "jumpscare" goes to _scareTex, and a later such file replaces an earlier one.
            // Any exception, such as a missing folder, is swallowed, which leaves no stages.
            try { foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "splash"), "*.rgba.gz").OrderBy(f => f)) { if (Path.GetFileName(f).StartsWith("jumpscare")) _scareTex = Load(f); else _splashTex.Add(Load(f)); } }
            catch { } }
        double e = _time - _splashAt;
        // any click or key skips the rest
        if (_splashLeaveAt < 0 && (e >= 5.2 || _ui.Click || Kd(Key.Escape) || Kd(Key.Space) || Kd(Key.Enter))) _splashLeaveAt = _time;
        _ui.Rect(0, 0, w, h, new Vector4(0, 0, 0, 1));
        // the logo stages: each fades in over the previous one while slowly zooming and drifting sideways
        if (_splashTex.Count > 0)
        {
            // The 5.2 seconds are split evenly among the stages. For example, with 4 textures each
            // segment is 1.3 s, and at e = 2.0 the current stage i is 1.
            double segment = 5.2 / _splashTex.Count, tail = 0.8;
            int i = Math.Min(_splashTex.Count - 1, (int)(e / segment));
            // Only the current stage and the one before it are drawn, since the earlier one is
            // fully covered by then.
            for (int j = Math.Max(0, i - 1); j <= i; j++)
            {
                double t = e - j * segment;                 // seconds since stage j's slot opened
                // Only the newest stage fades in, over 0.8 s. Using the example above, t = 0.7
                // gives a = 0.875 before easing. Stage 0 starts fully opaque.
                float a = j == i && i > 0 ? (float)Math.Clamp(t / tail, 0, 1) : 1f;
                a = a * a * (3 - 2 * a);                    // smoothstep
                // Zoom grows from 0 to 0.1 over the segment plus the fade tail and is passed as
                // the crop inset in the last four Image arguments.
                float zoom = 0.1f * (float)Math.Clamp(t / (segment + tail), 0, 1);
                float drift = (j % 2 == 0 ? 1 : -1) * zoom * 0.5f;  // sideways, alternating direction
                _ui.Image(_splashTex[j], 0, 0, w, h, a, zoom + drift, zoom, 1 - zoom + drift, 1 - zoom);
            }
        }
        // the jumpscare: a shaking image with a scream and a fading red flash
        if (e >= 3.55 && e < 4.0 && _scareTex != 0)
        {
            // _scared makes the two sounds play only once, even though this branch runs on many
            // frames.
            if (!_scared) { _scared = true; _audio.Play("scream", Vector3.Zero, 1f, 0.9f); _audio.Play("groan", Vector3.Zero, 1f, 0.8f); }
            // k runs from 0 to 1 across the 0.45-second window. The shake amplitude shrinks from
            // 18 scaled pixels toward zero as k rises.
            float k = (float)((e - 3.55) / 0.45), shake = (1 - k) * 18f * sc;
            float sx = ((float)_rng.NextDouble() - 0.5f) * shake, sy = ((float)_rng.NextDouble() - 0.5f) * shake;
            // The image is drawn 20 scaled pixels larger on each side so the shake never shows the
            // edges.
            _ui.Image(_scareTex, sx - 20 * sc, sy - 20 * sc, w + 40 * sc, h + 40 * sc, 1f, 0.06f * k, 0.06f * k, 1f - 0.06f * k, 1f - 0.06f * k);
            _ui.Rect(0, 0, w, h, new Vector4(0.9f, 0, 0, 0.35f * (1f - k)));
        }
        else
        {
            // the title, the tagline and the loading bar with its fake steps
            _ui.Rect(0, h * 0.6f, w, h * 0.4f, new Vector4(0, 0, 0, .5f));
            // The title fades and slides up into place between 0.3 s and 1.0 s.
            float lf = (float)Math.Clamp((e - 0.3) / 0.7, 0, 1);
            _ui.TextCentered("latecraft", w / 2f, h * 0.645f - (1 - lf) * 20 * sc, 64 * sc, new Vector4(1, .82f, .3f, lf));
            _ui.TextCentered("best game so far, my oppinion!", w / 2f, h * 0.645f + 70 * sc, 20 * sc, new Vector4(1, 1, 1, .9f * lf));
            // Bar progress follows elapsed time, not real loading, and is eased with smoothstep.
            float p = (float)Math.Clamp(e / 5.2, 0, 1); p = p * p * (3 - 2 * p);    // smoothstep easing
            float barW = MathF.Min(w - 80 * sc, 640 * sc), barX = (w - barW) / 2;
            _ui.Rect(barX, h * 0.86f, barW, 14 * sc, new Vector4(.15f, .16f, .2f, .9f));
            _ui.Rect(barX, h * 0.86f, barW * p, 14 * sc, new Vector4(.35f, .85f, .45f, 1));
            // The highlight follows the leading edge of the fill and pulses with a sine of e.
            _ui.Rect(barX + barW * p - 30 * sc, h * 0.86f, 30 * sc, 14 * sc, new Vector4(.7f, 1, .75f, .35f + .25f * MathF.Sin((float)e * 9)));
            // The step text is picked by progress. For example, with 4 steps, p = 0.5 picks index
            // 2; the Math.Min stops p = 1 from indexing past the end.
            _ui.TextCentered(SplashSteps[Math.Min(SplashSteps.Length - 1, (int)(p * SplashSteps.Length))] + $"  {(int)(p * 100)} %", w / 2f, h * 0.86f + 22 * sc, 16 * sc, new Vector4(1, 1, 1, .85f));
            _ui.TextCentered("Lavet af Mads Lindqvist · JalteTro", w / 2f, h - 30 * sc, 14 * sc, new Vector4(1, 1, 1, .5f));
        }
        // the fade at either end: in at the start, and out when leaving
        float blinkIn = 1 - (float)Math.Clamp(e / 0.5, 0, 1);
        // The fade-out only starts once a leave time is set, then ramps to full black over 0.3 s.
        float blinkOut = _splashLeaveAt < 0 ? 0 : (float)Math.Clamp((_time - _splashLeaveAt) / 0.3, 0, 1);
        // The darker of the fade-in and the fade-out wins, and it is eased with smoothstep before
        // being used as the alpha.
        float blink = MathF.Max(blinkIn, blinkOut);
        if (blink > 0) _ui.Rect(0, 0, w, h, new Vector4(0, 0, 0, blink * blink * (3 - 2 * blink)));
        // The switch to the menu happens only at full black, so the change of screen is hidden.
        // The textures are deleted then because the splash no longer draws them.
        if (blinkOut >= 1)
        {
            _screen = Screen.Menu; _menuFadeAt = _time;    // the menu fades in from this moment
            foreach (var t in _splashTex) _gl.DeleteTexture(t);
            _splashTex.Clear();
            if (_scareTex != 0) { _gl.DeleteTexture(_scareTex); _scareTex = 0; }
        }
    }
}
