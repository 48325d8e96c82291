/*
 * Draws each frame of the client and, after it, runs a long list of scripted test steps keyed to
 * exact frame numbers. RenderInner records frame timing and adjusts the dynamic resolution scale.
 * It then draws the world, or a plain clear colour, into _outFbo, builds the UI for the current
 * screen and overlays, and flushes it. After _frameCount is incremented, each step compares the
 * counter with its own start frame and edits the world, moves or aims _me, changes _inv, sends
 * messages through _net, or prints a tagged console line. ChainTestStep and StairTestStep are
 * sequences timed from frame 20 that build a small test area, fake right clicks and log what ended
 * up in the world.
 */
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Runs only while _chainTest is not negative: state 0 until the clicks, 1 while waiting for
    /// fliers to land, 2 once the result is logged.
    /// </summary>
    private void ChainTestStep()
    {
        if (_world == null || _chainTest < 0) return;
        // Steps are timed from frame 20, so the area is built at frame 20 and the clicks happen at
        // frame 25.
        int t = _frameCount - 20;
        if (t == 0)
        {
            int x = (int)MathF.Floor(_me.Pos.X), z = (int)MathF.Floor(_me.Pos.Z);
            int y = _world.SurfaceY(x, z) + 1;
            // Clears a 7 by 7 patch (dx -3..3, dz -5..1) with a floor of block 1 under the
            // player's column and eight air blocks above it, so earlier world contents cannot
            // change the outcome.
            for (int dx = -3; dx <= 3; dx++)
                for (int dz = -5; dz <= 1; dz++)
                {
                    _world.SetBlock(x + dx, y - 1, z + dz, 1, true);
                    for (int dy = 0; dy < 8; dy++) _world.SetBlock(x + dx, y + dy, z + dz, 0, true);
                }
            // Puts the player two blocks above the floor with flying on, so gravity cannot move
            // the camera between setup and the aimed clicks.
            _me.Pos = new Vector3(x + 0.5f, y + 2, z + 0.5f);
            _me.Vel = Vector3.Zero; _me.Flying = true;
            _chainBase = new Vector3(x, y, z);
            _inv.Items[0] = new ItemStack(_chainStair ? Blocks.StairOf(1, 0, false) : (ushort)8, 20);
            _inv.Selected = 0;
            return;
        }
        if (t == 5)
        {
            for (int i = 0; i < 3; i++)
            {
                // Aims at the column two and a half blocks ahead, one block higher per click; the
                // 0.001 drop keeps the point just under each whole height rather than exactly on
                // it.
                var to = new Vector3(_chainBase.X + 0.5f, _chainBase.Y + i - 0.001f, _chainBase.Z - 2.5f) - CameraEye();
                // Yaw 0 looks toward -Z and a positive pitch looks down, because the vertical
                // offset is negated.
                _me.Yaw = MathF.Atan2(to.X, -to.Z);
                _me.Pitch = MathF.Atan2(-to.Y, new Vector2(to.X, to.Z).Length());
                MouseAction(MouseButton.Right);
                // The newest flier is the one this click created, if any; its target is logged
                // relative to _chainBase.
                var last = _fliers.Count > 0 ? _fliers[_fliers.Count - 1] : null;
                Console.WriteLine($"CHAIN click {i + 1}: {_fliers.Count} in flight, going to {(last == null ? "-" : $"{last.X - (int)_chainBase.X},{last.Y - (int)_chainBase.Y},{last.Z - (int)_chainBase.Z}")} (floor spot 0,0,-3), world there: {Blocks.Defs[_world.GetBlock((int)_chainBase.X, (int)_chainBase.Y + i, (int)_chainBase.Z - 3)].Name}");
            }
            _chainTest = 1;
        }
        // Also checked on the click frame, but it normally waits until every flier has landed,
        // then logs the four blocks of the target column once.
        if (_chainTest == 1 && _fliers.Count == 0)
        {
            string column = string.Join(", ", Enumerable.Range(0, 4).Select(h => Blocks.Defs[_world.GetBlock((int)_chainBase.X, (int)_chainBase.Y + h, (int)_chainBase.Z - 3)].Name));
            Console.WriteLine("CHAIN landed: column from the floor up: " + column);
            _chainTest = 2;
        }
    }

    /// <summary>
    /// Unlike the chain test there is no state field; it is called only while _stairTest is set and
    /// acts on exact values of t.
    /// </summary>
    private void StairTestStep()
    {
        if (_world == null) return;
        int t = _frameCount - 20;
        if (t == 0)
        {
            int x = (int)MathF.Floor(_me.Pos.X), z = (int)MathF.Floor(_me.Pos.Z);
            int y = _world.SurfaceY(x, z) + 1;
            for (int dx = -3; dx <= 3; dx++)
                for (int dz = -5; dz <= 1; dz++)
                {
                    _world.SetBlock(x + dx, y - 1, z + dz, 1, true);
                    for (int dy = 0; dy < 6; dy++) _world.SetBlock(x + dx, y + dy, z + dz, 0, true);
                }
            // Adds a wall 7 wide and 4 high along z-4, plus one block at height y+3 in front of it
            // to act as a ceiling.
            for (int dx = -3; dx <= 3; dx++)
                for (int dy = 0; dy < 4; dy++)
                    _world.SetBlock(x + dx, y + dy, z - 4, 1, true);
            _world.SetBlock(x + 2, y + 3, z - 3, 1, true);
            _me.Pos = new Vector3(x + 0.5f, y, z + 0.5f);
            _me.Vel = Vector3.Zero; _me.Flying = true;
            _stairBase = new Vector3(x, y, z);
            _inv.Items[0] = new ItemStack(Blocks.StairOf(1, 0, false), 20);
            _inv.Selected = 0;
            return;
        }
        Vector3 b = _stairBase;
        // Each point lies within a thousandth of a block of the face to be clicked; 0.8 and 0.2
        // pick the upper or lower half of the wall.
        var spots = new (Vector3 at, string name)[]
        {
            (new Vector3(b.X - 1.5f, b.Y - 0.001f, b.Z - 2.5f), "top of the floor"),
            (new Vector3(b.X + 0.5f, b.Y + 0.8f, b.Z - 3f + 0.001f), "upper half of the wall"),
            (new Vector3(b.X - 0.5f, b.Y + 0.2f, b.Z - 3f + 0.001f), "lower half of the wall"),
            (new Vector3(b.X + 2.5f, b.Y + 3f + 0.001f, b.Z - 2.5f), "underside of the ceiling"),
        };
        // Each spot gets a six-frame cycle: phase 0 aims, phase 2 clicks, phase 5 reads back. For
        // example t = 19 gives k = 2 and phase 2, so the lower wall half is clicked.
        int k = (t - 5) / 6;
        if (t >= 5 && (t - 5) % 6 == 0 && k < spots.Length)
        {
            var to = spots[k].at - CameraEye();
            _me.Yaw = MathF.Atan2(to.X, -to.Z);
            _me.Pitch = MathF.Atan2(-to.Y, new Vector2(to.X, to.Z).Length());
        }
        if (t >= 5 && (t - 5) % 6 == 2 && k < spots.Length)
        {
            // The ray is cast before the click so the face that was hit can be kept in _stairHit
            // for the read-back three frames later; a miss returns early and leaves _stairHit
            // unchanged.
            RayHit? hit = Raycast.Cast(_world, CameraEye(), _me.Forward, 8f, null);
            MouseAction(MouseButton.Right);
            if (hit == null) { Console.WriteLine($"STAIR {spots[k].name}: no hit"); return; }
            _stairHit = hit.Value;
            var (ax, ay, az) = hit.Value.Adjacent;
            Console.WriteLine($"STAIR {spots[k].name}: placed, {_fliers.Count} in flight, there now: {Blocks.Defs[_world.GetBlock(ax, ay, az)].Name}");
        }
        if (t >= 5 && (t - 5) % 6 == 5 && k < spots.Length)
        {
            var (sx, sy, sz) = _stairHit.Adjacent;
            ushort v = _world.GetBlock(sx, sy, sz);
            Console.WriteLine($"STAIR {spots[k].name}: face {_stairHit.Face} -> {Blocks.Defs[v].Name} stair={Blocks.IsStair(v)} up={Blocks.IsStairUp(v)} dir={(Blocks.IsStair(v) ? Blocks.StairDir(v) : -1)}");
        }
        // With four spots this fires at t = 31: it switches to creative mode, empties slot 0,
        // selects slot 3 and aims just under the ceiling block.
        if (t == 5 + spots.Length * 6 + 2)
        {
            _creative = true;
            _inv.Items[0] = default;
            _inv.Selected = 3;
            var to = new Vector3(b.X + 2.5f, b.Y + 2.75f, b.Z - 2.5f) - CameraEye();
            _me.Yaw = MathF.Atan2(to.X, -to.Z);
            _me.Pitch = MathF.Atan2(-to.Y, new Vector2(to.X, to.Z).Length());
        }
        // At t = 33 a middle click picks the looked-at block, and the log compares the held id
        // with the stair id that was carried.
        if (t == 5 + spots.Length * 6 + 4)
        {
            RayHit? hit = Raycast.Cast(_world, CameraEye(), _me.Forward, 8f, null);
            MouseAction(MouseButton.Middle);
            string seen = hit == null ? "nothing" : Blocks.Defs[hit.Value.Block].Name + " up=" + Blocks.IsStairUp(hit.Value.Block);
            Console.WriteLine($"PICK looking at {seen} -> slot {_inv.Selected}: {Items.Get(_inv.Held.Id)?.Name} x{_inv.Held.Count} (id {_inv.Held.Id}, the carried stair {Blocks.StairOf(1, 0, false)})");
            _me.Pos = new Vector3(b.X + 0.5f, b.Y + 0.6f, b.Z + 2.5f);
            _me.Yaw = 0; _me.Pitch = 0.12f;
        }
    }

    private void RenderInner(double dt)
    {
        // Ring buffer of frame times in milliseconds; _frameIdx keeps growing and only the modulo
        // selects the slot.
        _frameTimes[_frameIdx++ % _frameTimes.Length] = (float)(dt * 1000);
        // Moving average with weight 0.05: from 16 ms, a 36 ms frame moves it to 17 ms.
        _dynAvg += ((float)(dt * 1000) - _dynAvg) * 0.05f;
        if (_screen == Screen.Playing && _set.AutoRes)
        {
            // Checks every half second, but not while a screenshot path is set. Above 22 ms the
            // scale drops by 0.06, down to 0.5. Below 15.5 ms it rises by 0.04, up to 1. The gap
            // between the two limits keeps the scale from flipping every check.
            if ((_dynAt += (float)dt) > 0.5f && _shotPath == null)
            {
                _dynAt = 0;
                if (_dynAvg > 22f) _dynScale = MathF.Max(0.5f, _dynScale - 0.06f);
                else if (_dynAvg < 15.5f) _dynScale = MathF.Min(1f, _dynScale + 0.04f);
            }
        }
        Vector2D<int> s = _viewSize;
        // The scene and the UI both go into _outFbo at the view size.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _outFbo);
        _gl.Viewport(s);
        if (_screen == Screen.Playing && _world != null) DrawWorld(s.X, s.Y);
        else { _gl.ClearColor(0.08f, 0.1f, 0.14f, 1); _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit); }
        _ui.Begin(s.X, s.Y);

        // From frame 30, one character of _padTest is fed every six frames. U, D and L map to
        // their D-pad buttons, and any other character presses right.
        if (_padTest != null && _frameCount >= 30 && (_frameCount - 30) % 6 == 0)
        {
            int i = (_frameCount - 30) / 6;
            if (i < _padTest.Length)
            {
                char c = _padTest[i];
                _padUsedAt = _time;
                var b = c switch { 'U' => ButtonName.DPadUp, 'D' => ButtonName.DPadDown, 'L' => ButtonName.DPadLeft, _ => ButtonName.DPadRight };
                PadStep(b);
                Console.WriteLine($"PADTEST {c}: mouse {_ui.Mouse.X:0},{_ui.Mouse.Y:0} nudge {_ui.Nudge} targets {_ui.LastTargets.Count} look {_set.PadLook:0.00}");
            }
        }

        SocialTick();
        // While the social menu is open over a non-game screen, the screen does not see the click;
        // the flag is restored before DrawSocial so the social panel still gets it.
        bool saveClick = _ui.Click;
        if (_socialMenu && _screen != Screen.Playing) _ui.Click = false;
        switch (_screen)
        {
            case Screen.Menu:
                Menu();
                if (_menuFadeAt >= 0)
                {
                    // Fades from opaque black to clear over 0.45 s, then sets _menuFadeAt to -1 so
                    // the overlay stops.
                    float fade = 1f - (float)Math.Clamp((_time - _menuFadeAt) / 0.45, 0, 1);
                    if (fade > 0) _ui.Rect(0, 0, _ui.W, _ui.H, new(0, 0, 0, fade));
                    else _menuFadeAt = -1;
                }
                break;
            case Screen.Splash: Splash(); break;
            case Screen.NewWorld: NewWorld(); break;
            case Screen.Saved: SavedGames(); break;
            case Screen.Servers: ServersScreen(); break;
            case Screen.Login: LoginScreen(); break;
            case Screen.Settings: SettingsScreen(); break;
            case Screen.Skin: SkinScreen(); break;
            case Screen.Connecting: Connecting(); break;
            case Screen.Playing:
                if (_cineOn) CineOverlay();
                else if (Replaying) { ChatBox(_ui.W, _ui.H, _ui.Scale); ReplayOverlay(); }
                else Hud();
                break;
        }
        _ui.Click = saveClick;
        DrawSocial();
        if (_time < _messageUntil && !_cineOn)
        {
            float ts = 22 * _ui.Scale;
            _ui.TextCentered(_message, _ui.W / 2, _ui.H * 0.18f, ts, new(1, 0.9f, 0.5f, 1));
        }
        // The pad cursor is shown only when a menu screen or an overlay needs pointing.
        if (_padCursor && (_screen != Screen.Playing || _overlay != Overlay.None))
        {
            float cs = 18 * _ui.Scale;
            var m = _ui.Mouse;
            // Arrow, not a cross: a cross covers a third of the button under it, and the
            // player taps with the tip
            _ui.Rect(m.X - 1, m.Y - 1, cs * 0.35f + 2, cs + 2, new(0, 0, 0, 0.8f));
            // Each bar of the arrow is drawn over a black rectangle one pixel larger on every
            // side, giving an outline.
            _ui.Rect(m.X, m.Y, cs * 0.35f, cs, new(1, 0.85f, 0.4f, 1));
            _ui.Rect(m.X - 1, m.Y - 1, cs + 2, cs * 0.35f + 2, new(0, 0, 0, 0.8f));
            _ui.Rect(m.X, m.Y, cs, cs * 0.35f, new(1, 0.85f, 0.4f, 1));
        }
        PadHints();
        _ui.Flush();
        // The previews are drawn after the UI batch is flushed and only when the layout left a
        // preview area wider than 40.
        if (_screen == Screen.Playing && _overlay == Overlay.Inventory && _previewRect.W > 40)
            PlayerPreview(s.X, s.Y);
        if (_screen == Screen.Skin && _previewRect.W > 40)
            SkinPreview(s.X, s.Y);
        // One-frame input flags are cleared here so the next frame starts without stale clicks.
        _ui.Click = false;
        _ui.Released = false;
        _ui.RightClick = false;
        _ui.NextFrameTargets();
        // Every frame check below sees the incremented counter.
        _frameCount++;
        if (_sendSkinAt > 0 && _frameCount == _sendSkinAt) _net?.SendSkin(_set.Skin);
        // Walks backwards because entries are removed during the loop. A negative frame means
        // seconds on _clock: -12 sends once 12 s have elapsed.
        for (int i = _says.Count - 1; i >= 0; i--)
            if (_says[i].frame == _frameCount || (_says[i].frame < 0 && _clock.Elapsed.TotalSeconds >= -_says[i].frame)) { _net?.SendChat(_says[i].text); _says.RemoveAt(i); }
        if (_rollAt > 0 && _frameCount == _rollAt) _net?.SendAdmin("rollback", 0, _rollArg);
        if (_checkAt > 0 && _frameCount == _checkAt && _world != null)
            Console.WriteLine($"CHECKBLOCK {_checkPos} = {Blocks.Defs[_world.GetBlock(_checkPos.X, _checkPos.Y, _checkPos.Z)].Name} (changes received: {_net?.DeltasReceived})");
        if (_chestTakeAt > 0 && _net != null && _world != null)
        {
            // Targets the block one unit along +X from the player, using truncation, not floor.
            int cx = (int)_me.Pos.X + 1, cy = (int)_me.Pos.Y, cz = (int)_me.Pos.Z;
            // The chest is opened 60 frames early so the server's contents have time to arrive in
            // _net.Chests.
            if (_frameCount == _chestTakeAt - 60) _net.SendChestOpen(cx, cy, cz);
            if (_frameCount == _chestTakeAt)
            {
                // Take what the server showed, then send the emptied slots back
                var slots = _net.Chests.Get(cx, cy, cz);
                int took = 0;
                // The slot array from the store is emptied in place and the same array is then
                // sent back.
                for (int i = 0; i < slots.Length; i++) if (!slots[i].Empty) { took += slots[i].Count; _inv.Add(slots[i].Id, slots[i].Count); slots[i] = default; }
                _net.SendChestPut(cx, cy, cz, slots);
                _savePlayerAt = 0;
                Console.WriteLine($"CHESTTAKE took {took} things, now {_inv.CountOf(276)} diamonds");
            }
            // Logs again 260 frames later to compare the local count with what the server sent
            // back.
            if (_frameCount == _chestTakeAt + 260)
                Console.WriteLine($"CHESTTAKE after the server: {_inv.CountOf(276)} diamonds");
        }
        if (_itemCheatAt > 0 && _net != null)
        {
            if (_frameCount == _itemCheatAt - 40)
            {
                // Sends chest contents with 10 diamonds 40 frames before the local inventory is
                // changed.
                var fake = new ItemStack[ContainerStore.ChestSlots]; fake[0] = new ItemStack(Items.Diamond, 10);
                _net.SendChestPut((int)_me.Pos.X + 1, (int)_me.Pos.Y, (int)_me.Pos.Z, fake);
                Console.WriteLine("ITEMCHEAT chest with 10 diamonds sent");
            }
            if (_frameCount == _itemCheatAt)
            {
                _inv.Add(Items.Diamond, 64); _inv.Add(Items.Coin, 50); _savePlayerAt = 0;
                Console.WriteLine($"ITEMCHEAT now has {_inv.CountOf(Items.Diamond)} diamonds, {_inv.CountOf(Items.Coin)} coins");
            }
            // Logs again 260 frames later to compare with the server's view.
            if (_frameCount == _itemCheatAt + 260)
                Console.WriteLine($"ITEMCHEAT after the server: {_inv.CountOf(Items.Diamond)} diamonds, {_inv.CountOf(Items.Coin)} coins");
        }
        if (_oreCountAt > 0 && _frameCount == _oreCountAt && _world != null)
        {
            int n = 0, chunks = 0;
            // Counts ore blocks over every chunk currently held in _world.Chunks.
            foreach (var c in _world.Chunks.Values) { chunks++; for (int i = 0; i < c.Blocks.Length; i++) if (Blocks.IsOre(c.Blocks[i])) n++; }
            Console.WriteLine($"ORECOUNT {n} ores in {chunks} chunks (game seen from {_me.Pos.X:0} {_me.Pos.Y:0} {_me.Pos.Z:0})");
        }
        // Moves 3 units along X each frame for 60 frames, 180 in all, which is why the log at the
        // last frame subtracts 180 to show the start.
        if (_speedAt > 0 && _frameCount >= _speedAt && _frameCount < _speedAt + 60)
        {
            _me.Pos += new Vector3(3f, 0, 0);
            if (_frameCount == _speedAt + 59) Console.WriteLine($"SPEEDHACK ended at {_me.Pos.X:0} (started {(_me.Pos.X - 180f):0})");
        }
        if (_coopStartAt > 0 && _frameCount == _coopStartAt && _net != null) StartCoop();
        if (_stairTest) StairTestStep();
        ChainTestStep();
        WindTestStep();
        KingTestStep();
        if (_net != null && _shotFrames > 0 && _frameCount == _shotFrames - 1)
            foreach (var rp in _net.Players.Values)
                Console.WriteLine($"REMOTE {rp.Name}: sign {rp.Shown.Gesture}, yaw {rp.Shown.Yaw:0.00}");
        if (_rclickAt > 0 && _frameCount == _rclickAt)
        {
            _inv.Selected = 1; int before = _inv.Offhand.Count;
            MouseAction(MouseButton.Right);
            Console.WriteLine($"RCLICK holding {Items.Get(_inv.Held.Id)?.Name}: torches in the other hand {before} -> {_inv.Offhand.Count}");
        }
        // For frames 30 to 39 the player is held in place, flying, and is lifted by _highUp once
        // at frame 30.
        if (_highUp > 0 && _frameCount >= 30 && _frameCount < 40)
        {
            _me.Flying = true; _me.Vel = Vector3.Zero;
            if (_frameCount == 30) _me.Pos += new Vector3(0, _highUp, 0);
        }
        if (_landOpAt > 0 && _frameCount == _landOpAt)
        {
            // Operations starting with "region_" go through the admin channel; all others are land
            // requests.
            if (_landOp.StartsWith("region_")) _net?.SendAdmin(_landOp, 0, _landArg);
            else _net?.SendLand(_landOp, _landArg);
        }
        // After 90 frames the partner copies this player's view, turned 0.3 rad to the side.
        if (_coopStartAt > 0 && _partner != null && _frameCount > _coopStartAt + 90)
        {
            _partner._me.Yaw = _me.Yaw + 0.3f;
            _partner._me.Pitch = _me.Pitch;
        }
        // Digging is on for frames in the half-open range from _digFrom to _digTo.
        if (_digFrom > 0) _testDig = _frameCount >= _digFrom && _frameCount < _digTo;
        // 100 frames at 0.05 each walks the player 5 blocks along X.
        if (_walkAt > 0 && _frameCount >= _walkAt && _frameCount < _walkAt + 100)
            _me.Pos += new Vector3(0.05f, 0, 0);
        if (_speedAt > 0 && _frameCount == _speedAt + 90)
            Console.WriteLine($"SPEEDHACK now at {_me.Pos.X:0}");
        if (_fastBreakAt > 0 && _frameCount == _fastBreakAt && _world != null)
        {
            int kx = (int)MathF.Floor(_me.Pos.X), ky = (int)MathF.Floor(_me.Pos.Y) - 1, kz = (int)MathF.Floor(_me.Pos.Z) + 2;
            int n = 0;
            // Covers X from floor(X)-2 to floor(X)+1, Y from floor(Y)-7 to floor(Y)-4, and Z from
            // floor(Z)+1 to floor(Z)+4, and breaks only blocks of id 1, all in one frame.
            for (int dy = -7; dy < -3; dy++)
                for (int dz = 1; dz <= 4; dz++)
                    for (int dx = -2; dx <= 1; dx++)
                        if (_world.GetBlock(kx + dx, ky + 1 + dy, kz - 2 + dz) == 1)
                        { SetNet(kx + dx, ky + 1 + dy, kz - 2 + dz, 0); n++; }
            Console.WriteLine($"FASTBREAK sent {n} breaks at once");
        }
        if (_adminAt > 0 && _frameCount == _adminAt && _net != null)
        {
            _overlay = Overlay.Admin;
            Capture();
            _net.SendAdmin("list", 0);
        }
        // Thirty frames after the list request, info is asked for the first player in the table.
        if (_adminAt > 0 && _frameCount == _adminAt + 30 && _net != null && _net.Players.Count > 0)
        {
            _admSel = _net.Players.Keys.First();
            _net.SendAdmin("info", _admSel);
        }
        if (_mpFellAt > 0 && _world != null)
        {
            if (_frameCount == _mpFellAt || _frameCount == _mpFellAt + 30)
            {
                int fx = (int)MathF.Floor(_me.Pos.X) + 3, fz = (int)MathF.Floor(_me.Pos.Z);
                int bot = _world.SurfaceY(fx, fz) + 1;
                if (_frameCount == _mpFellAt)
                {
                    // Plant a fresh trunk: the world at this spot is whatever an earlier
                    // test of this run did to it
                    for (int i = 0; i < 6; i++) SetNet(fx, bot + i, fz, 6);
                    Console.WriteLine($"MPFELL tree at {fx},{bot},{fz}");
                }
                else
                {
                    while (bot > 1 && _world.GetBlock(fx, bot - 1, fz) == 6) bot--;
                    SetNet(fx, bot, fz, 0);
                    // The fall is sent to the server and also simulated locally along +Z, with the
                    // cut blocks removed through SetNet.
                    _net?.SendTreeFall(fx, bot, fz, Vector3.UnitZ);
                    var t = FallingTree.Cut(_world, fx, bot, fz, Vector3.UnitZ, SetNet);
                    if (t != null) { _trees.Add(t); Console.WriteLine($"MPFELL cut, {t.Parts.Count} parts"); }
                }
            }
        }
        if (_mpGenAt > 0 && _world != null)
        {
            if (_frameCount == _mpGenAt)
            {
                _mpGen = ((int)MathF.Floor(_me.Pos.X) + 2, (int)MathF.Floor(_me.Pos.Y), (int)MathF.Floor(_me.Pos.Z));
                SetNet(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3, 71);
                Console.WriteLine($"MPGEN placed at {_mpGen}");
            }
            if (_frameCount == _mpGenAt + 20)
            {
                // Twenty frames after placing the block, two of item 256 go into its fuel slot and
                // the slot is sent.
                FuelSlot(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3)[0] = new ItemStack(256, 2);
                SendFuel(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3);
            }
            // Logs the block, its burn time and the fuel count once every 60 frames.
            if (_frameCount > _mpGenAt && (_frameCount - _mpGenAt) % 60 == 0)
                Console.WriteLine($"MPGEN f{_frameCount} t{_time:0} block {Blocks.Defs[_world.GetBlock(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3)].Name}, burns {GenBurning(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3):0.0} s, slot {FuelSlot(_mpGen.Item1, _mpGen.Item2, _mpGen.Item3)[0].Count} sticks");
        }
        if (_mpKingAt > 0 && _world != null)
        {
            int k = _frameCount - _mpKingAt;
            // A portal opens three blocks along -X at k = 0 and again at k = 40.
            if (k == 0 || k == 40)
            {
                OpenPortal(_me.Pos + new Vector3(-3, 0, 0));
                Console.WriteLine($"MPKING fell (#{k / 40 + 1})");
            }
            // A pull of 8 is active from k = 60 to k = 150.
            if (k == 60) _testPull = 8f;
            if (k == 150) _testPull = 0f;
            if (k == 160) Console.WriteLine($"MPKING diamonds {_inv.CountOf(276)}, gold {_inv.CountOf(275)}");
            if (k == 170)
            {
                // The drop is added only to the local list and is not sent.
                _drops.Add(_me.Pos + new Vector3(1, 1, 0), 276, 5);
                Console.WriteLine("MPKING dropped 5 fake diamonds");
            }
            if (k == 300) Console.WriteLine($"MPKING after fake: diamonds {_inv.CountOf(276)}, gold {_inv.CountOf(275)}, drops near {_drops.All.Count}");
        }
        if (_mpBuildAt > 0 && _frameCount == _mpBuildAt && _world != null)
        {
            int bx = (int)MathF.Floor(_me.Pos.X) + 2, bz = (int)MathF.Floor(_me.Pos.Z), by = (int)MathF.Floor(_me.Pos.Y);
            for (int i = 0; i < 4; i++) SetNet(bx, by + i, bz, 30);
            Console.WriteLine($"MPBUILD at {bx},{by},{bz}");
        }
        // The screenshot closes the window only when no partner game runs alongside.
        if (_shotPath != null && _frameCount == _shotFrames && _partner == null) { Screenshot(_shotPath, s.X, s.Y); _win.Close(); }
        if (_breakShot != null && _frameCount == _breakShotAt) Screenshot(_breakShot, s.X, s.Y);
        if (_breakShot != null && _frameCount == 300 && _world != null)
        {
            // lo is the horizontal look direction, and (lo.Z, 0, -lo.X) is perpendicular to it.
            var lo = new Vector3(MathF.Sin(_me.Yaw), 0, -MathF.Cos(_me.Yaw));
            // At frame 300 the camera moves 2.2 back along the view, 1.6 to the side and 2.6 up,
            // then tilts down and turns 0.55 rad.
            _me.Pos = _me.Pos - lo * 2.2f + new Vector3(lo.Z, 0, -lo.X) * 1.6f + new Vector3(0, 2.6f, 0);
            _me.Vel = Vector3.Zero; _me.Flying = true;
            _me.Pitch = 0.95f; _me.Yaw += 0.55f;
        }
        if (_wantShot) { _wantShot = false; TakeShot(s.X, s.Y); }
        if (_clip != null) ClipTick(s.X, s.Y);
        if (_live) { LiveTick(s.X, s.Y); HighlightTick(s.X, s.Y); }
    }

    /// <summary>
    /// Faces the move direction when the horizontal input is longer than 0.01. Otherwise it snaps
    /// the look yaw to the nearest quarter turn: a look of 1.2 rad divided by π/2 is 0.76, which
    /// rounds to 1 and gives π/2.
    /// </summary>
    private static float CartYaw(Vector3 move, float look)
    {
        float stick = new Vector2(move.X, move.Z).LengthSquared();
        return stick > 1e-4f ? MathF.Atan2(move.X, -move.Z) : MathF.Round(look / (MathF.PI / 2)) * (MathF.PI / 2);
    }
    /// <summary>
    /// Gives "-" when there is no hit, otherwise the hit's X plus 0.415 with two decimals.
    /// </summary>
    private static string HitXText(RayHit? h) => h == null ? "-" : ((h.Value.X + 0.415f).ToString("0.00"));
}
