/*
 * Gathers per-frame helpers of the game: the cutscene overlay timed by _cineT, powered wind fans,
 * furnace and generator fuel, a scripted inventory test, gamepad input, split-screen co-op, and
 * oxygen tanks for diving. Each frame PadUpdate reads the selected controller and writes _padMove,
 * _padRT/_padLT and the menu cursor. PadKey, Kd and Md then let the rest of the game read the pad
 * as if it were keys and mouse buttons. _padPrev holds each button's state from the previous frame
 * for edge detection. DiveTick wears and refills the slots that Tanks finds, and DiveHud shows the
 * seconds left from that same wear.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>Cutscenens tekster, toninger og sorte bjælker.</summary>
    void CineOverlay()
    {
        // t is seconds since the cutscene began, and every timing below is compared against it.
        float s = _ui.Scale, W = _ui.W, H = _ui.H, t = _cineT;
        // Draws a full-screen rectangle with alpha clamped to 0..1, and skips it when it is nearly
        // transparent.
        void Fade(Vector4 col, float a)
        {
            if (a > .001f) _ui.Rect(0, 0, W, H, col with { W = Math.Clamp(a, 0, 1) });
        }
        void Words(string text, float from, float to, float y, float size, Vector4 col)
        {
            if (t < from || t > to) return;
            // Alpha ramps in and out over about 0.67 s: with from 1.2 and to 6.6, t=1.5 gives
            // min(0.3, 5.1)*1.5 = 0.45.
            float a = MathF.Min(1f, MathF.Min(t - from, to - t) * 1.5f);
            // A shadow offset by 2*scale is drawn first at 60% of the text alpha.
            _ui.TextCentered(text, W / 2 + 2 * s, y + 2 * s, size, new Vector4(0, 0, 0, .6f * a));
            _ui.TextCentered(text, W / 2, y, size, col with { W = a });
        }
        // The letterbox bars each take 11% of the height, at the top and at the bottom.
        float bar = H * .11f;
        if (_cineKind == "escape")
        {
            // A purple tint rises to half opacity over 2.4 s, then drops to zero.
            Fade(new Vector4(.55f, .2f, .85f, 1), t < 2.4f ? t / 2.4f * .5f : 0);
            // A white flash rises from 1.6 s to 2.4 s and fades over 1.4 s; after 3.8 s its alpha
            // is negative, so Fade draws nothing.
            Fade(new Vector4(1, 1, 1, 1), t < 1.6f ? 0 : t < 2.4f ? (t - 1.6f) / .8f : 1 - (t - 2.4f) / 1.4f);
            _ui.Rect(0, 0, W, bar, new Vector4(0, 0, 0, 1));
            _ui.Rect(0, H - bar, W, bar, new Vector4(0, 0, 0, 1));
            Words(T("Du slap væk", "You got away", "Du bist entkommen"), 2.8f, 5f, H * .42f, 44 * s, new Vector4(1, .9f, .6f, 1));
            return;
        }
        // The intro fades in from black over the first 1.2 s.
        Fade(new Vector4(0, 0, 0, 1), t < 1.2f ? 1 - t / 1.2f : 0);
        // Short black blinks centred on 7, 14, 21 and 28 s, each 0.9 s wide, fall in the gaps
        // between captions: at t=7.2 the alpha is 1-0.2/0.45 ≈ 0.56.
        foreach (float at in new[] { 7f, 14f, 21f, 28f }) Fade(new Vector4(0, 0, 0, 1), 1 - MathF.Abs(t - at) / .45f);
        _ui.Rect(0, 0, W, bar, new Vector4(0, 0, 0, 1));
        _ui.Rect(0, H - bar, W, bar, new Vector4(0, 0, 0, 1));
        Vector4 c = new Vector4(1, .95f, .85f, 1);
        Words(T("En verden af blokke", "A world of blocks", "Eine Welt aus Blöcken"), 1.2f, 6.6f, H - bar - 70 * s, 34 * s, c);
        Words(T("Hak. Byg. Dyrk.", "Mine. Build. Grow.", "Abbauen. Bauen. Anbauen."), 7.6f, 13.6f, H - bar - 70 * s, 34 * s, c);
        Words(T("Overlev natten", "Survive the night", "Überlebe die Nacht"), 14.6f, 20.6f, H - bar - 70 * s, 34 * s, c);
        Words(T("Alene - eller sammen med venner", "Alone - or with friends", "Allein - oder mit Freunden"), 21.6f, 27.6f, H - bar - 70 * s, 34 * s, c);
        // Til sidst: billedet mørkner, mens logoet kommer frem
        Fade(new Vector4(0, 0, 0, 1), t < 28.3f ? 0 : MathF.Min(.75f, (t - 28.3f) / 1.2f));
        // The logo and the two lines under it start 0.8 s apart and all end at 34 s.
        Words("LateCraft", 28.6f, 34f, H * .36f, 86 * s, new Vector4(1, .82f, .35f, 1));
        Words(T("Til Windows og Linux · jaltetro.example", "For Windows and Linux · jaltetro.example", "Für Windows und Linux · jaltetro.example"), 29.4f, 34f, H * .36f + 104 * s, 24 * s, c);
        Words("Lavet af Mads Holmgaard", 30.2f, 34f, H * .36f + 146 * s, 18 * s, new Vector4(.8f, .8f, .85f, 1));
        // A final fade to black runs from 33.2 s and is complete at 34 s, when the text ends.
        Fade(new Vector4(0, 0, 0, 1), t > 33.2f ? (t - 33.2f) / .8f : 0);
    }

    /// <summary>Strømførte ventilatorer skubber spilleren, genstande på jorden og dyr.</summary>
    void WindTick(float dt)
    {
        // Reset every tick, so only fans that are powered in this tick push the player.
        _me.Wind = Vector3.Zero;
        foreach (var (x, y, z, block) in _tech.Near)
        {
            // Only wind-fan blocks that appear in the Powered set blow.
            if (!Blocks.IsWindFan(block) || !_tech.Powered.Contains((x, y, z))) continue;
            var (dx, dz) = Blocks.WindFanDir(block);
            // The cone starts at the centre of the fan block, 0.6 above its base.
            Vector3 dir = new(dx, 0, dz), src = new(x + .5f, y + .6f, z + .5f);

            // Blæsekonen: 8 blokke ud og 1,4 bred, taber styrke med afstanden og stoppes af faste blokke.
            float Strength(Vector3 p)
            {
                Vector3 d = p - src;
                float along = Vector3.Dot(d, dir);
                // along is the distance along the fan axis; targets closer than 0.2 or farther
                // than 8 get nothing.
                if (along < .2f || along > 8) return 0;
                // Perpendicular distance from the axis, which must be at most 1.4.
                if ((d - dir * along).Length() > 1.4f) return 0;
                // Checks blocks at the fan's own height at whole steps 1 to floor(along)-1: for
                // along 3.7 it checks steps 1 and 2.
                for (int s = 1; s < (int)along; s++)
                    if (Blocks.IsSolid(_world!.GetBlock(x + dx * s, y, z + dz * s))) return 0;
                // Linear falloff: along 2 gives strength 0.75.
                return 1 - along / 8;
            }

            float me = Strength(_me.Pos + new Vector3(0, .9f, 0));
            // Player wind is set as a velocity not scaled by dt, and sneaking cuts it from 5.5 to
            // 1.2.
            if (me > 0) _me.Wind += dir * (_me.Sneaking ? 1.2f : 5.5f) * me;
            foreach (var d in _drops.All)
            {
                float k = Strength(d.Pos);
                // Drops and mobs are accelerated, so their push is scaled by dt.
                if (k > 0) d.Vel += dir * 14 * k * dt;
            }
            foreach (var mob in _mobs.Mobs)
            {
                // Mobs flagged Remote are skipped.
                if (mob.Remote) continue;
                float k = Strength(mob.Pos + new Vector3(0, .5f, 0));
                if (k > 0) mob.Vel += dir * 10 * k * dt;
            }
        }
    }

    /// <summary>Brændselsbeholderen for en ovn eller smelter: lagres lokalt og hos serveren.</summary>
    ItemStack[] FuelSlot(int x, int y, int z) => Chests.Get(x, y, z);

    /// <summary>Sekunder brændsel tilbage i en generator: lokalt fra Tech, i netværksspil fra serverens tal.</summary>
    float GenBurning(int x, int y, int z)
    {
        // Without a network game, the fuel comes from the local Tech state.
        if (_net == null) return _tech.Fuel(x, y, z);
        int block = _world?.GetBlock(x, y, z) ?? -1;
        // Online, only block id 72 with an entry in the server table reports fuel; everything else
        // reports 0.
        if (block != 72 || !_net.GenFuel.TryGetValue((x, y, z), out var f)) return 0;
        // The server stamp counts down: Secs 30 stamped 12 s ago gives 18, floored at 0.
        return MathF.Max(0, f.Secs - (float)(DateTime.UtcNow - f.Since).TotalSeconds);
    }

    /// <summary>
    /// Sends the whole container contents to the server after a local change.
    /// </summary>
    void SendFuel(int x, int y, int z) => _net?.SendChestPut(x, y, z, Chests.Get(x, y, z));

    /// <summary>Tænder kullene, når der er brændsel i beholderen og ingen kul tilbage.</summary>
    void BurnFurnace((int, int, int) k, float need)
    {
        // Refuels only when the remaining burn time is at most need.
        if (_furnaceFuel.GetValueOrDefault(k) > need) return;
        var (x, y, z) = k;
        var b = FuelSlot(x, y, z);
        // Only the first slot counts, and an item without fuel time stops here.
        float secs = b[0].Empty ? 0 : FuelTime(b[0].Id);
        if (secs <= 0) return;
        // Consumes one item; a stack that reaches zero becomes the default empty stack.
        if (--b[0].Count <= 0) b[0] = default;
        SendFuel(x, y, z);
        // Burn time adds to whatever is left, so no fuel is lost when refuelling.
        _furnaceFuel[k] = _furnaceFuel.GetValueOrDefault(k) + secs;
        ushort block = _world!.GetBlock(x, y, z);
        // Switches an unlit furnace to its lit state over the network and plays the ignition
        // sound.
        if (Blocks.IsFurnace(block) && !Blocks.IsLitFurnace(block))
        {
            SetNet(x, y, z, Blocks.FurnaceState(block, true));
            _audio.Play("lava", Rel(new Vector3(x + .5f, y + .5f, z + .5f)), .4f, 1.3f);
        }
    }
    /// <summary>Om blokken findes inden for r blokke vandret og fra 2 under til 3 over spilleren.</summary>
    bool Near(ushort block, int r = 4)
    {
        // Floors to block coordinates; with r=4 the box is 9x9 by 6 layers, which is 486 lookups.
        int px = (int)MathF.Floor(_me.Pos.X), py = (int)MathF.Floor(_me.Pos.Y), pz = (int)MathF.Floor(_me.Pos.Z);
        for (int y = py - 2; y <= py + 3; y++)
            for (int z = pz - r; z <= pz + r; z++)
                for (int x = px - r; x <= px + r; x++)
                    if (_world!.GetBlock(x, y, z) == block) return true;
        return false;
    }
    /// <summary>Tager næste trin i snapshot-scriptet: P x:y flytter markøren, L venstreklik, R højreklik, U slip; C foran holder Ctrl.</summary>
    void InvScriptStep()
    {
        // The pre-increment lets negative _invStep values act as wait frames before the script
        // starts.
        if (++_invStep < 0) return;
        if (_invStep >= _invScript!.Length)
        {
            // The summary of the first 12 slots and the cursor prints only once, when the step
            // equals the length; later calls just return.
            if (_invStep == _invScript.Length)
                System.Console.WriteLine("INV " + string.Join(" ", _inv.Items.Take(12).Select((st, k) =>
                    $"{k}:{(st.Empty ? "-" : Items.Get(st.Id)?.Name + "x" + st.Count)}")) +
                    " cursor:" + (_cursor.Empty ? "-" : Items.Get(_cursor.Id)?.Name + "x" + _cursor.Count));
            return;
        }
        string tok = _invScript[_invStep];
        // A C prefix holds Ctrl for this step only, because the flag is reassigned on every step.
        _fakeCtrl = tok.StartsWith('C');
        if (_fakeCtrl) tok = tok[1..];
        if (tok[0] == 'P')
        {
            var p = tok[1..].Split(':');
            // Coordinates are fractions of the UI size and are parsed with the invariant culture,
            // so '.' is always the decimal mark.
            _ui.Mouse = new Vector2(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture) * _ui.W,
                                    float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) * _ui.H);
            return;
        }
        // R/L/U: peg på pladsen først (plads 0-8 er hotbaren nederst, ellers linje (N-9)/9 og kolonne N%9)
        int slot = int.Parse(tok[1..]);
        float sc = _ui.Scale, sl = 48 * sc;
        // Slot 23 gives row 1, column 5; slot 3 gives row 4, column 3, with an extra 12*scale gap
        // for the hotbar.
        int row = slot < 9 ? 4 : (slot - 9) / 9, col = slot % 9;
        // Aims at the cell centre, minus 2 px.
        _ui.Mouse = new Vector2(_ui.W * .08f + col * sl + sl / 2 - 2,
            _ui.H * .18f + row * sl + (slot < 9 ? 12 * sc : 0) + sl / 2 - 2);
        // L presses and holds, U releases, and R is a single right click.
        if (tok[0] == 'L') { _ui.Click = true; _ui.MouseDown = true; }
        if (tok[0] == 'U') { _ui.Released = true; _ui.MouseDown = false; }
        if (tok[0] == 'R') _ui.RightClick = true;
    }

    /// <summary>
    /// Shows the message and returns false, so a guard can fail in one expression.
    /// </summary>
    bool ShowNo(string why) { Say(why); return false; }

    /// <summary>Spiller 1's controller: den tilsluttede controller nummer _padIndex, ellers null.</summary>
    IGamepad? Pad
    {
        get
        {
            // A negative _padIndex turns the pad off for this game.
            if (_padIndex < 0 || _input == null) return null;
            int i = 0;
            foreach (var g in _input.Gamepads)
                if (g.IsConnected && i++ == _padIndex) return g;
            return null;
        }
    }

    /// <summary>
    /// A button the pad lacks yields the default struct, which reads as not pressed.
    /// </summary>
    static bool Btn(IGamepad g, ButtonName b) =>
        g.Buttons.FirstOrDefault(x => x.Name == b).Pressed;

    /// <summary>Controlleren som tastatur i spillet: A hopper, B eller R3 sniger, L3 sprinter,
    /// og venstre stick går.</summary>
    bool PadKey(Key k)
    {
        var g = Pad;
        // The pad acts as keys only while playing with no overlay open.
        if (g == null || _overlay != Overlay.None || _screen != Screen.Playing) return false;
        return k switch
        {
            Key.Space => Btn(g, ButtonName.A),
            Key.ShiftLeft => Btn(g, ButtonName.B) || Btn(g, ButtonName.RightStick),
            Key.ControlLeft => Btn(g, ButtonName.LeftStick),
            Key.W => _padMove.Y > .35f,
            Key.S => _padMove.Y < -.35f,
            Key.D => _padMove.X > .35f,
            Key.A => _padMove.X < -.35f,
            _ => false
        };
    }

    /// <summary>
    /// The keyboard is ignored in the guest game, so that instance answers only to its pad.
    /// </summary>
    bool Kd(Key k) => (!_guest && _kb.IsKeyPressed(k)) || PadKey(k);
    /// <summary>Kreativ blokvælger: blokken i sigtet lægges som fuld stak i hotbaren – i pladsen der allerede har den,
    /// ellers i den valgte eller første tomme plads.</summary>
    void PickBlock()
    {
        if (!_creative || _world == null) return;
        // Casts a ray up to 8 blocks from the eye along the look direction.
        var hit = Raycast.Cast(_world, CameraEye(), _me.Forward, 8f);
        if (hit == null) return;
        ushort id = PickItemOf(hit.Value.Block);
        var def = Items.Get(id);
        if (def == null) return;
        int slot = -1;
        // Order: a hotbar slot already holding the item, then an empty selected slot, then the
        // first empty slot, and finally the selected slot is overwritten.
        for (int k = 0; k < 9; k++) if (_inv.Items[k].Id == id && !_inv.Items[k].Empty) { slot = k; break; }
        if (slot < 0) slot = _inv.Items[_inv.Selected].Empty ? _inv.Selected : -1;
        if (slot < 0) for (int k = 0; k < 9; k++) if (_inv.Items[k].Empty) { slot = k; break; }
        if (slot < 0) slot = _inv.Selected;
        // Always gives a full stack of the item's maximum size.
        _inv.Items[slot] = new ItemStack(id, def.MaxStack);
        _inv.Selected = slot;
        _audio.Play("pop", Vector3.Zero, .4f, 1.3f);
    }

    /// <summary>Tingen man får for en blok: trapper som grundtrappen, afgrøder intet, ellers blokken selv eller dens drop.</summary>
    static ushort PickItemOf(ushort b)
    {
        // Stairs map to the base variant of their kind.
        if (Blocks.IsStair(b)) return Blocks.StairOf(Blocks.StairKind(b), 0, false);
        if (Blocks.IsCrop(b)) return 0;
        if (Items.Get(b) != null) return b;
        ushort d = Blocks.DropOf(b);
        // Falls back to the block's drop if it is a known item, otherwise 0 (nothing).
        return d != 0 && Items.Get(d) != null ? d : (ushort)0;
    }

    /// <summary>
    /// The right trigger counts as the left mouse button and the left trigger as the right.
    /// </summary>
    bool Md(MouseButton b) => (!_guest && _mouse.IsButtonPressed(b)) || (b == MouseButton.Left && _padRT) || (b == MouseButton.Right && _padLT);

    /// <summary>Dødzone og kurve: små udsving er fingeren, ikke sigtet.</summary>
    static Vector2 Dead(Vector2 v)
    {
        float l = v.Length();
        // Rescales so the magnitude runs from 0 at 0.18 to 1 at 1, keeping the direction: length
        // 0.59 becomes 0.5.
        return l < .18f ? Vector2.Zero : v * ((l - .18f) / .82f / l);
    }

    void PadUpdate(float fdt)
    {
        var g = Pad;
        // Both Edge and Up overwrite _padPrev, so only the first such call for a button in a frame
        // can see its change.
        bool Edge(ButtonName b)
        {
            bool now = Btn(g!, b);
            _padPrev.TryGetValue(b, out bool was);
            _padPrev[b] = now;
            return now && !was;
        }
        bool Up(ButtonName b)
        {
            bool now = Btn(g!, b);
            _padPrev.TryGetValue(b, out bool was);
            _padPrev[b] = now;
            return !now && was;
        }
        // With no pad, movement and triggers are cleared so nothing stays held.
        if (g == null) { _padMove = Vector2.Zero; _padRT = _padLT = false; return; }
        // Stick 0 moves and stick 1 aims; trigger 1 is right and trigger 0 is left, and both count
        // as pressed past half travel.
        var stick = g.Thumbsticks.Count > 0 ? Dead(new Vector2(g.Thumbsticks[0].X, g.Thumbsticks[0].Y)) : Vector2.Zero;
        var cam = g.Thumbsticks.Count > 1 ? Dead(new Vector2(g.Thumbsticks[1].X, g.Thumbsticks[1].Y)) : Vector2.Zero;
        bool rt = g.Triggers.Count > 1 && g.Triggers[1].Position > .5f;
        bool lt = g.Triggers.Count > 0 && g.Triggers[0].Position > .5f;
        bool menu = _screen != Screen.Playing || _overlay != Overlay.None;
        // Any pad input stamps _padUsedAt with the current time.
        if (stick != Vector2.Zero || cam != Vector2.Zero || rt || lt || g.Buttons.Any(b => b.Pressed)) _padUsedAt = _time;
        if (menu)
        {
            _padMove = Vector2.Zero;
            // Cursor mode turns on once the left stick moves in a menu, and stays on until
            // gameplay resumes.
            if (stick != Vector2.Zero) _padCursor = true;
            if (_padCursor)
            {
                // Markøren bevæges og klikkes som musen, så alle beholdere virker uden særtilfælde.
                _ui.Mouse = Vector2.Clamp(_ui.Mouse + stick * fdt * 1100 * _ui.Scale, Vector2.Zero, new Vector2(_ui.W - 2, _ui.H - 2));
                // A is read inline, because one reading must give both the press (click) and the
                // release.
                bool a = Btn(g, ButtonName.A); _padPrev.TryGetValue(ButtonName.A, out bool pa); _padPrev[ButtonName.A] = a;
                if (a && !pa) { _ui.Click = true; _ui.MouseDown = true; }
                if (!a && pa) { _ui.MouseDown = false; _ui.Released = true; }
                if (Edge(ButtonName.X)) _ui.RightClick = true;
                // The right stick scrolls the craft list at up to 12 rows/s; truncation keeps the
                // fraction, so 1.3 scrolls 1 row and leaves 0.3.
                _padScrollAcc -= cam.Y * fdt * 12;
                int rows = (int)_padScrollAcc;
                _padScrollAcc -= rows;
                _craftScroll += rows;
            }
            PadMenuNav(g, fdt);
            if (Replaying)
            {
                if (Edge(ButtonName.LeftBumper)) ReplayKey(Key.Left);
                if (Edge(ButtonName.RightBumper)) ReplayKey(Key.Right);
                if (Edge(ButtonName.Y)) ReplayKey(Key.C);
                if (Edge(ButtonName.Back)) ReplayKey(Key.Space);
                ReplayPadTurn(cam, fdt, rt, lt);
            }
            // B or Start sends Escape, the same as the keyboard.
            if (Edge(ButtonName.B) || Edge(ButtonName.Start)) KeyDown(_kb, Key.Escape, 0);
            if (Edge(ButtonName.Y) && _overlay == Overlay.Inventory) KeyDown(_kb, Key.E, 0);
        }
        else
        {
            _padCursor = false;
            // Stick Y is negated, so W in PadKey fires when the raw stick Y is below -0.35.
            _padMove = new Vector2(stick.X, -stick.Y);
            // Kurven følger musens følsomhed og controllerens egen indstilling.
            float look = 3.2f * MathF.Max(.3f, _set.Sensitivity) * Math.Clamp(_set.PadLook, .25f, 3f);
            float dx = cam.X, dy = _set.PadInvertY ? -cam.Y : cam.Y;
            // Squaring while keeping the sign makes half tilt turn at a quarter speed, for fine
            // aim.
            _me.Yaw += dx * MathF.Abs(dx) * look * fdt;
            // Pitch is clamped to ±1.55 rad, just short of straight up or down.
            _me.Pitch = Math.Clamp(_me.Pitch + dy * MathF.Abs(dy) * look * fdt, -1.55f, 1.55f);
            // Only the trigger's first frame fires an action; holding it continues through Md.
            if (rt && !_padRT) MouseAction(MouseButton.Left);
            if (lt && !_padLT) MouseAction(MouseButton.Right);
            if (Edge(ButtonName.Y)) KeyDown(_kb, Key.E, 0);
            if (Edge(ButtonName.X)) KeyDown(_kb, Key.Q, 0);
            if (Edge(ButtonName.Start)) KeyDown(_kb, Key.Escape, 0);
            if (Edge(ButtonName.Back)) KeyDown(_kb, Key.F5, 0);
            if (Edge(ButtonName.DPadDown)) ReplayKey(Key.F9);
            // RB/LB og D-pad højre/venstre skifter hotbar-plads, så højre hånd kan blive ved stick'et.
            if (Edge(ButtonName.RightBumper) | Edge(ButtonName.DPadRight)) _inv.Selected = (_inv.Selected + 1) % 9;
            // Adding 8 mod 9 steps back one slot with wrap-around: 0 becomes 8.
            if (Edge(ButtonName.LeftBumper) | Edge(ButtonName.DPadLeft)) _inv.Selected = (_inv.Selected + 8) % 9;
            // Stores A and B so that a button still held when a menu opens does not count as a new
            // press there.
            foreach (var b in new[] { ButtonName.A, ButtonName.B }) _padPrev[b] = Btn(g, b);
        }
        // Called only to keep Home's stored state current.
        Up(ButtonName.Home);
        // Stored after the menu check, so the next frame sees a fresh press; Md reads these as
        // held triggers.
        _padRT = rt && !menu;
        _padLT = lt && !menu;
    }

    /// <summary>Spiller 2 logger blot ind med JalteTro: samme konto er ikke tilladt (de to karakterer,
    /// overlevelsesbeholdningen og bankboksen må ikke smelte sammen).</summary>
    void CoopLogin(bool sameAccount = false)
    {
        _screen = Screen.Login;
        _coopMsg = sameAccount ? T("Det var spiller 1's konto – log ind med en anden JalteTro-konto.", "That was player 1's account — log in with another JalteTro account.", "Das war das Konto von Spieler 1 – bitte ein anderes.") : "";
        // On success it saves the token and name and marks the join as pending.
        _jalteTro.Login((tok, name) => { _set.LcToken = tok; _set.Name = name; _set.Save(); _coopJoinPending = true; }, false);
    }

    void StartCoop()
    {
        // Only one partner at a time, and only in a network game.
        if (_partner != null || _net == null) return;
        try
        {
            var g = new Game(this);
            g.GuestLoad();
            // The partner game always takes the first connected pad.
            g._padIndex = 0;
            // Spiller 2 forbinder selv til samme server som spiller 1.
            g._coopWith = _set.Name;
            // Appends the port unless the server string already has one.
            g._set.Server = _set.Server.Contains(':') ? _set.Server : _set.Server + ":" + _set.Port;
            // Asks for a login when no token is stored, otherwise queues the join.
            if (g._set.LcToken == "") g.CoopLogin();
            else g._coopJoinPending = true;
            _partner = g;
            // Player 1 keeps the second pad if two are connected, else -1 leaves player 1 on
            // keyboard and mouse.
            _padIndex = _input.Gamepads.Count(p => p.IsConnected) >= 2 ? 1 : -1;
            // Splitskærm: kantløst vindue over hele skærmen.
            _win.WindowState = WindowState.Normal;
            _win.WindowBorder = WindowBorder.Hidden;
            var mon = _win.Monitor;
            // Covers the whole monitor when its bounds are known.
            if (mon != null) { _win.Position = mon.Bounds.Origin; _win.Size = mon.Bounds.Size; }
            _overlay = Overlay.None;
            Capture(true);
            Say(T("Splitscreen: spiller 2 tager controlleren", "Split screen: player 2 grabs the controller", "Splitscreen: Spieler 2 nimmt den Controller"));
        }
        catch (Exception e) { _partner = null; Say(T("Kunne ikke starte spiller 2: ", "Could not start player 2: ", "Spieler 2 konnte nicht starten: ") + e.Message); }
    }

    void EndCoop()
    {
        var g = _partner;
        if (g == null) return;
        // _partner is cleared before Shutdown runs on the partner game.
        _partner = null;
        g.Shutdown();
        // Player 1 gets the first pad back.
        _padIndex = 0;
        ApplyScreen();
    }

    void Shutdown()
    {
        if (_live) { _live = false; _jalteTro.LiveStop(_set.LcToken, true); }
        // With a world loaded, Goodbye sends the saved player as JSON, otherwise the connection
        // just stops; errors are ignored so cleanup continues.
        try { if (_net != null && _world != null) _net.Goodbye(SaveMe().ToJson()); else _net?.Stop(); } catch { }
        _net = null;
        _world = null;
        // Frees every chunk mesh layer before the table is cleared.
        foreach (var gp in _gpu.Values) { gp.Opaque?.Dispose(); gp.Cutout?.Dispose(); gp.Water?.Dispose(); gp.Glass?.Dispose(); }
        _gpu.Clear();
        _viewT?.Dispose();
        _viewT = null;
        _scene?.Dispose();
        _scene = null;
    }

    /// <summary>De første to pladser i inventaret med en iltflaske.</summary>
    System.Collections.Generic.List<int> Tanks()
    {
        var list = new System.Collections.Generic.List<int>();
        // At most two slots, taken in slot order.
        for (int k = 0; k < _inv.Items.Length && list.Count < 2; k++)
            if (_inv.Items[k].Id == Items.OxygenTank) list.Add(k);
        return list;
    }

    void DiveTick(float dt)
    {
        var tanks = Tanks();
        if (tanks.Count == 0) return;
        // Wear rises by one per second under water, so Durability is each tank's air in seconds.
        int max = Items.Get(Items.OxygenTank).Durability;
        if (_me.HeadUnderwater)
        {
            // Uses the first tank not yet worn out.
            int t = tanks.FirstOrDefault(t => _inv.Items[t].Wear < max, -1);
            if (t < 0) return;
            // Keeps the breath meter full while a tank still has air.
            _me.Air = _me.MaxAir;
            _tankAcc += dt;
            // One wear per whole second; leftover time carries over to the next tick.
            while (_tankAcc >= 1) { _tankAcc -= 1; _inv.Items[t].Wear++; }
            // _tankAcc < dt means wear reached max-60 in this tick, so the warning shows once.
            if (_inv.Items[t].Wear == max - 60 && _tankAcc < dt) Say(T("Iltflasken har 1 minut tilbage!", "The oxygen tank has 1 minute left!", "Noch 1 Minute Sauerstoff!"));
        }
        else if (!_me.InWater)
        {
            _tankAcc += dt * 4;                      // over vandet fyldes flaskerne op igen, fire gange så hurtigt
            while (_tankAcc >= 1)
            {
                _tankAcc -= 1;
                // Each second refills one unit on the first worn tank; in water with the head
                // above it, tanks neither drain nor refill.
                foreach (int t in tanks) if (_inv.Items[t].Wear > 0) { _inv.Items[t].Wear--; break; }
            }
        }
    }

    /// <summary>Dykkerurets visning: dybde og resterende ilt, når uret er i inventaret eller i den anden hånd.</summary>
    void DiveHud(float W, float H, float s)
    {
        if (!_me.InWater && !_me.HeadUnderwater) return;
        if (!(_inv.Offhand.Id == Items.DiveWatch || _inv.Items.Any(i => i.Id == Items.DiveWatch))) return;
        // Depth is 63 minus the floored eye height, never below 0.
        int depth = Math.Max(0, 63 - (int)MathF.Floor(_me.EyePos.Y));
        int max = Items.Get(Items.OxygenTank).Durability;
        // Total seconds of air left across both tanks.
        int left = Tanks().Sum(t => Math.Max(0, max - _inv.Items[t].Wear));
        string txt = T("Dybde ", "Depth ", "Tiefe ") + depth + " m" +
            (Tanks().Count > 0 ? T($" · Ilt {left / 60}:{left % 60:00}", $" · Air {left / 60}:{left % 60:00}", $" · Luft {left / 60}:{left % 60:00}") : "");
        float tw = _ui.TextWidth(txt, 20 * s), x = W / 2 - tw / 2 - 14 * s, y = 18 * s;
        _ui.Rect(x, y, tw + 28 * s, 36 * s, new Vector4(.02f, .05f, .09f, .7f));
        _ui.Frame(x, y, tw + 28 * s, 36 * s, 2 * s, new Vector4(.3f, .75f, .95f, .8f));
        // Under 60 s left, the text switches between red and its normal colour every 0.5 s.
        ShadowText(txt, x + 14 * s, y + 7 * s, 20 * s, left > 0 && left < 60 && (int)(_time * 2) % 2 == 0 ? new Vector4(1, .4f, .3f, 1) : new Vector4(.75f, .95f, 1, 1), s);
    }
}
