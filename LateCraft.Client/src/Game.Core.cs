/*
 * Runs the client's per-frame game logic: Update times each frame and ticks this game plus any
 * couch partner, and UpdateInner does the work. UpdateInner first handles settings sync,
 * connection state and audio, then stops early unless a world is being played. When play is on, it
 * runs sky, input, movement, mobs, fluids, machines, pickups and network sends in a fixed order,
 * because later steps read what earlier ones set (for example, mob senses use this frame's speed
 * and light). Periodic jobs share one clock, _time, and each keeps its own next-due field.
 * CloudTick keeps the settings in step with the signed-in account.
 */
using System.Numerics;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.Windowing;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// The player we are looking at, if any: nothing between here and their chest. A ray
    /// against a capsule is plenty — the reach is short and they stand upright.
    /// </summary>
    private RemotePlayer PlayerInSight(float reach)
    {
        if (_net == null) return null;
        var eye = CameraEye();
        var fwd = _me.Forward;
        RemotePlayer best = null;
        float bestT = reach;
        foreach (var p in _net.Players.Values)
        {
            // Aims at the chest, 0.9 above the feet, and projects it onto the view ray; t is how
            // far along the ray that point lies.
            var c = p.Shown.Pos + new Vector3(0, 0.9f, 0);
            float t = Vector3.Dot(c - eye, fwd);
            // Only players ahead of the eye and nearer than the best found so far stay in the
            // running, so the closest one wins.
            if (t < 0 || t > bestT) continue;
            // The capsule test: the ray passes within 0.6 of the chest point. For example, a chest
            // 5 ahead and 0.4 to the side is hit at t=5.
            if (Vector3.Distance(eye + fwd * t, c) < 0.6f) { best = p; bestT = t; }
        }
        if (best != null && _world != null)
        {
            // Any block on the ray before the chosen player, up to distance bestT, hides them and
            // gives no target.
            var hit = Raycast.Cast(_world, eye, fwd, bestT, null);
            if (hit.HasValue) return null;
        }
        return best;
    }

    /// <summary>Where the camera is.</summary>
    private Vector3 CameraEye() => _me.EyePos;

    /// <summary>
    /// Times the whole frame, the partner included, under "update"; the finally block records the
    /// time even when the update throws.
    /// </summary>
    private void Update(double dt)
    {
        var prof0 = Prof.Now;
        try
        {
            UpdateInner(dt);
            // A couch partner is a Game of its own, ticked alongside this one.
            if (_partner != null)
            {
                _partner.UpdateInner(dt);
                if (_partner._screen == Screen.Menu)
                {
                    // They went back to the main menu: end the couch session and pass on what they were told last.
                    var their = _partner._time < _partner._messageUntil ? _partner._message : "";
                    EndCoop();
                    if (their != "") Say(T("Spiller 2: ", "Player 2: ", "Spieler 2: ") + their);
                }
            }
        }
        finally { Prof.Add("update", prof0); }
    }

    /// <summary>
    /// Wall-clock milliseconds since the Unix epoch, used to stamp settings so the local copy and
    /// the account copy can be compared by age.
    /// </summary>
    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Runs in two phases. Until _cloudReady is set, it fetches the account's copy and settles
    /// which side wins. After that, every ten seconds it pushes local changes whenever the
    /// serialized settings differ from what was last sent.
    /// </summary>
    private void CloudTick()
    {
        // Guests never sync. Screenshot or test runs sync only when LC_TEST_CLOUD is "1".
        if (_guest || (_shotPath != null && Environment.GetEnvironmentVariable("LC_TEST_CLOUD") != "1")) return;
        // A new token means a different account, so the fetch starts over and any answer still in
        // flight for the old one is dropped.
        if (_set.LcToken != _cloudToken)
        {
            _cloudToken = _set.LcToken; _cloudReady = false; _cloudAskAt = 0; _cloudIn = null;
        }
        if (_cloudToken == "") return;
        if (!_cloudReady)
        {
            if (_cloudIn is { } got)
            {
                _cloudIn = null; _cloudReady = true;
                var (levels, at) = got;
                var before = _set.CloudJson();
                // The account copy is taken only when it is strictly newer than the local stamp.
                // On equal stamps the local settings stay.
                if (levels.HasValue && at > _set.CloudAt)
                {
                    _set.ApplyCloud(levels.Value);
                    _set.CloudAt = at;
                    L.Set(_set.Language);
                    _set.Save();
                    // Skin and notice go out only when applying actually changed something,
                    // compared on the serialized form taken before applying.
                    if (_set.CloudJson() != before)
                    {
                        _net?.SendSkin(_set.Skin);
                        Say(T("Dine indstillinger er hentet fra din JalteTro-konto", "Your settings came from your JalteTro account", "Deine Einstellungen kamen von deinem JalteTro-Konto"));
                    }
                    if (_shotPath != null) Console.WriteLine($"CLOUD took the account's settings (at {at}) changed={_set.CloudJson() != before}");
                    _cloudSent = _set.CloudJson();
                }
                // No newer account copy: ours stays, and counts as sent only when the account holds the same.
                else _cloudSent = !levels.HasValue ? ""
                    : _set.CloudJson() == JsonOf(levels.Value) ? _set.CloudJson() : "";
                // Zero makes the change check run on the very next tick after the fetch settles.
                _cloudCheckAt = 0;
                return;
            }
            if (_time >= _cloudAskAt)
            {
                _cloudAskAt = _time + 60;       // ask again in a minute if no answer came
                var asked = _cloudToken;
                // the answer lands in _cloudIn, unless the account changed in the meantime
                _jalteTro.CloudGet(asked, (c, at) => { if (asked == _cloudToken) _cloudIn = new(c, at); });
            }
            return;
        }
        // Checks for local changes at most every ten seconds of game time.
        if (_time < _cloudCheckAt) return;
        _cloudCheckAt = _time + 10;
        var now = _set.CloudJson();
        if (now == _cloudSent) return;                      // nothing to say
        // The new stamp is saved locally before the push, so a later fetch compares against the
        // time of this send.
        _cloudSent = now; _set.CloudAt = NowMs; _set.Save();   // local copy first, then the account
        _jalteTro.CloudPut(_cloudToken, now, _set.CloudAt);
        if (_shotPath != null) Console.WriteLine($"CLOUD sent the settings (at {_set.CloudAt})");
    }

    /// <summary>
    /// Round-trips the account's JSON through fresh Settings, so it is compared in the same
    /// serialized form that CloudJson gives for ours.
    /// </summary>
    private static string JsonOf(System.Text.Json.JsonElement e)
    { var t = new Settings(); t.ApplyCloud(e); return t.CloudJson(); }

    private void UpdateInner(double dt)
    {
        // Caps the step at 0.1 s, so a 0.5 s hitch moves physics and timers by only 0.1. _time
        // still advances by the full dt.
        float step = (float)Math.Min(dt, 0.1);
        _time += dt;
        PadUpdate(step);
        CloudTick();
        StatsTick(step);
        ReplayTick(step);
        // While a replay plays offline, nothing past this point runs.
        if (Replaying && _net == null) return;
        if (_restartForUpdate)
        {
            _restartForUpdate = false;
            // Closing the window ends the run. The frame stops here so nothing else touches the
            // game afterwards.
            _win.Close();
            return;
        }
        if (_coopJoinPending)
        {
            _coopJoinPending = false;
            // Joining a couch game under the same name as the partner clears the stored token
            // before logging in.
            if (_coopWith != "" && string.Equals(_set.Name, _coopWith, StringComparison.OrdinalIgnoreCase))
            {
                _set.LcToken = "";
                _set.Save();
                CoopLogin(true);
            }
            else StartMulti();
        }
        // Poll comes first, so the chat, failure and welcome checks below see this frame's network
        // traffic.
        _net?.Poll();
        // A player we have heard nothing from for three seconds is no longer shown as live.
        if (_net != null)
            foreach (var p in _net.Players.Values)
                if (p.HasState && Environment.TickCount64 - p.LastAt > 3000) p.HasState = false;
        FlushDig();
        LandTick();
        if (!_guest)
        {
            _audio.Volume = _set.Volume;
            _audio.MusicVolume = _set.MusicVolume;
            _audio.Categories(_set.VolBlocks, _set.VolSteps, _set.VolAnimals, _set.VolWeather, _set.VolAmbient, _set.VolVoice);
            _audio.Update(_time, _screen == Screen.Playing ? 2 : 1);
            if (_screen == Screen.Playing && _world != null) SoundTick((float)Math.Min(dt, 0.1));
            else
            {
                // Off the play screen, the weather and lava loops are driven to zero volume so
                // they fade out.
                _audio.Loop("rain", 0f, 1f);
                _audio.Loop("wind", 0f, 1f);
                _audio.Loop("lava", 0f, 1f);
            }
        }
        if (_net != null)
        {
            while (_net.Chat.TryDequeue(out var line)) AddChat(line);
            if (_screen == Screen.Connecting)
            {
                if (_net.Failed)
                {
                    _screen = Screen.Menu;
                    Say(T("Kunne ikke forbinde: ", "Could not connect: ", "Verbindung fehlgeschlagen: ") + _net.Error);
                    _net.Stop();
                    _net = null;
                }
                else if (_net.Welcomed && _net.World != null
                    && (_net.WorldReady || Environment.TickCount64 / 1000d - _net.WelcomedAt > 30))
                {
                    // Play begins once the world is ready, or 30 seconds after the welcome even if
                    // it is not, so a slow world can't hold the player on the connecting screen.
                    _world = _net.World;
                    BeginPlay(_net.Spawn);
                    StarterKit();
                }
            }
            else if (_screen == Screen.Playing && _net.Failed)
            {
                var error = _net.Error;
                Leave();
                Say(error);
            }
        }
        // Everything below needs a world in play.
        if (_screen != Screen.Playing || _world == null) return;

        // The server's clock wins; between its updates we run it forward ourselves.
        if (_net?.Sky != null)
        {
            _skyState.Time = _net.Sky.Time;
            _skyState.Weather = _net.Sky.Weather;
            // Advances the server's time by one day per DayLength minutes. With DayLength 20, that
            // is 1200 s per unit of Time. Offline, Time advances one unit per 1200 s.
            _net.Sky.Time += dt / (_net.DayLength * 60f);
        }
        else _skyState.Time += dt / 1200;
        _skyState.Advance(0, 1200, _rng);
        // Rain and wind ease toward the weather's targets. Rain closes 30% of the gap per second
        // and wind 10%, so weather changes blend in.
        _skyState.Rain += (LateCraft.Core.Sky.RainOf(_skyState.Weather) - _skyState.Rain) * Math.Min(1f, step * 0.3f);
        _skyState.Wind += (LateCraft.Core.Sky.WindOf(_skyState.Weather) - _skyState.Wind) * Math.Min(1f, step * 0.1f);
        SeasonTick(dt);
        ReplayRecord();
        DisasterTick(step);

        bool free = _overlay == Overlay.None;
        if (free && !_guest && _mouse.Cursor.CursorMode == CursorMode.Raw)
        {
            float sens = 0.0025f * _set.Sensitivity;
            _me.Yaw += _mouseDelta.X * sens;
            // Pitch stays within ±1.55 rad, just short of straight up or down (about 1.571).
            _me.Pitch = Math.Clamp(_me.Pitch + _mouseDelta.Y * sens, -1.55f, 1.55f);
        }
        // Mouse movement is used once per frame. It is cleared even when the mouse is not in use,
        // so input doesn't build up behind an overlay.
        _mouseDelta = Vector2.Zero;

        var move = Vector2.Zero;
        if (free)
        {
            if (Kd(Key.W)) move.Y++;
            if (Kd(Key.S)) move.Y--;
            if (Kd(Key.D)) move.X++;
            if (Kd(Key.A)) move.X--;
            _me.Sneaking = (Kd(Key.ShiftLeft) || _sneakTest) && !_me.Flying;
            // SkinSize cycles through three sizes: remainder 1 is small (0.55), 2 is large (1.55)
            // and 0 is normal.
            _me.Scale = (_set.SkinSize % 3) switch { 1 => 0.55f, 2 => 1.55f, _ => 1f };
            _me.Sprinting = Kd(Key.ControlLeft) && move.Y > 0;
            // A gamepad stick past the 0.2 dead zone replaces the keys. Values longer than 1 are
            // normalized, so diagonals aren't faster.
            if (_padMove.Length() > 0.2f) move = _padMove.Length() > 1f ? Vector2.Normalize(_padMove) : _padMove;
        }

        // Vehicles ask the machines whether a block is powered. The hook is set once, on first
        // use.
        if (_veh.IsPowered == null) _veh.IsPowered = (x, y, z) => _tech.Powered.Contains((x, y, z));
        var riding = _veh.Riding;
        if (riding != null)
        {
            _veh.Update(_world, step, move.Y, move.X);
            _me.Pos = Vehicles.Seat(riding);
            _me.Vel = Vector3.Zero;
            _me.Sneaking = false;
            // _boardShift stays set only while Shift stays held. Shift must be let go and pressed
            // again to get off.
            _boardShift &= Kd(Key.ShiftLeft);
            if (free && Kd(Key.ShiftLeft) && !_boardShift)
            {
                _veh.Riding = null;
                _me.Pos = GetOffSpot(riding);
            }
        }
        else
        {
            // Vehicles keep updating with no input while nobody rides them.
            _veh.Update(_world, step, 0f, 0f);
            // No physics until the chunk under us has arrived.
            if (_world.TryGetChunk(ChunkPos.Of((int)MathF.Floor(_me.Pos.X), (int)MathF.Floor(_me.Pos.Z)), out _))
                _me.Step(_world, step, _cineOn ? Vector2.Zero : move,
                    free && !_cineOn && Kd(Key.Space), free && !_cineOn && Kd(Key.ShiftLeft));
        }

        // Every village keeps a grocer and a smith at its door.
        if (_time >= _traderAt)
        {
            // Traders are checked every three seconds of game time.
            _traderAt = _time + 3;
            // & -16 rounds down to a multiple of 16, including for negatives: -5 becomes -16.
            int hx = (int)MathF.Floor(_me.Pos.X) & -16, hz = (int)MathF.Floor(_me.Pos.Z) & -16;
            foreach (var (vx, vz) in Structures.VillagesNear(_world.Gen, hx, hz))
                for (int shop = 0; shop < 2; shop++)
                {
                    // Shop 0 stands at (+3.5, +0.5) from the village point and shop 1 at (-2.5,
                    // +3.5).
                    var home = new Vector3(vx + (shop == 0 ? 3.5f : -2.5f), 0f, vz + (shop == 0 ? 0.5f : 3.5f));
                    // A trader already within 2 of this spot counts as the shop's keeper, so none
                    // are duplicated. Spawning waits for the chunk.
                    if (_mobs.Mobs.Any(m => m.Kind == MobKind.Trader && Vector3.Distance(m.Home, home) < 2f)) continue;
                    if (!_world.TryGetChunk(ChunkPos.Of((int)home.X, (int)home.Z), out _)) continue;
                    // The trader stands 1.05 above the surface block.
                    home.Y = _world.SurfaceY((int)MathF.Floor(home.X), (int)MathF.Floor(home.Z)) + 1.05f;
                    _mobs.Mobs.Add(new Mob
                    {
                        Kind = MobKind.Trader, Pos = home, Home = home, Shop = shop,
                        Name = "Staff · " + (shop == 0 ? T("Købmand", "Grocer", "Händler") : T("Smed", "Smith", "Schmied")),
                        W = 0.6f, H = 1.9f, Health = 30f, Think = 2f,
                    });
                }
        }

        float speed = new Vector2(_me.Vel.X, _me.Vel.Z).Length();
        // The walk and bob phases grow with horizontal speed, so they stand still when the player
        // stops.
        _walk += speed * step * 2.2f;
        _bob += speed * step * 2.2f;
        // Effect timers count down to zero. A full swing of 1 lasts about 0.29 s.
        _swing = Math.Max(0f, _swing - step * 3.5f);
        _hurtFlash = Math.Max(0f, _hurtFlash - step * 1.5f);
        _flash = Math.Max(0f, _flash - step * 2.5f);
        _slamShake = Math.Max(0f, _slamShake - step * 1.6f);
        _me.ArmorProtect = _inv.Protection;
        DiveTick(step);
        var bodyNote = _me.BodyTick(step);
        if (bodyNote != null) Say(bodyNote);
        // Checking the overlay makes a death count once, not every frame while health is zero.
        if (_me.Health <= 0f && _overlay != Overlay.Dead)
        {
            _overlay = Overlay.Dead;
            _deaths++;
            Capture(false);
        }
        AimTick(step, free);

        // Digging needs a held item that is not a weapon, and _aim under 0.1. Letting go resets
        // the block's progress.
        bool digging = free && (_testDig || Md(MouseButton.Left))
            && Items.Get(_inv.Held.Id)?.Kind != ItemKind.Weapon && _aim < 0.1f;
        if (digging) Break(step);
        else { _breakProgress = 0f; _breakAt = null; }

        // Holding the right button places blocks again and again after a short pause.
        bool rightDown = free && (Md(MouseButton.Right) || _testPlace);
        if (rightDown && Items.Get(_inv.Held.Id)?.Kind == ItemKind.Block)
        {
            // Holding the button starts a 0.3 s wait, then places a block every 0.2 s.
            if (!_rightWasDown) _rightRepeatAt = _time + 0.3;
            else if (_time >= _rightRepeatAt)
            {
                _rightRepeatAt = _time + 0.2;
                MouseAction(MouseButton.Right);
                if (_testPlace) Console.WriteLine($"PLACE try at {_time:0.00}: {_inv.Held.Count} left");
            }
        }
        // Remembers this frame's button state, so the next frame can tell a fresh press from a
        // hold.
        _rightWasDown = rightDown;
        WeatherTick(step);
        VoiceTick(free);
        Stream();

        // What the mobs can sense of us: light on us, noise we make, our voice.
        bool torch = _inv.Held.Id == 35 || _inv.Offhand.Id == 35;
        // Light on the player is the brightest of sky light scaled by daylight, nearby light
        // sources, and a full 1 for the item id treated as a torch in either hand.
        float skyLight = SkyAt(_me.EyePos) * (float)_skyState.Daylight;
        float light = Math.Max(torch ? 1f : 0f, Math.Max(skyLight, _lightVol.At(_me.EyePos)));
        float ground = new Vector2(_me.Vel.X, _me.Vel.Z).Length();
        // Noise by gait: still (under 0.5) makes 0, sneaking 4, walking 28, sprinting 66. Breaking
        // a block raises it to at least 38.
        float made = ground < 0.5f ? 0 : _me.Sneaking ? 4 : _me.Sprinting ? 66 : 28;
        if (_breakAt.HasValue) made = Math.Max(made, 38f);
        // Noise fades by 60 per second, but never below what is being made now or picked up by the
        // microphone.
        _noise = Math.Max(_noise - step * 60f, Math.Max(made, _audio.MicLevel));
        _mobs.Sense = new Senses
        {
            Light = light, Noise = _noise, Voice = _audio.MicLevel, Torch = torch,
            Sprinting = _me.Sprinting && ground > 3f, Sneaking = _me.Sneaking,
        };
        RegionsUpdate();
        // With regions present, every half second mobs other than traders are removed where their
        // kind is barred.
        if (_regions.Count > 0 && (_regCull += step) > 0.5f)
        {
            _regCull = 0f;
            _mobs.Mobs.RemoveAll(m => m.Kind != MobKind.Trader && MobBarred(m.Kind, m.Pos));
        }
        var profMobs = Prof.Now;
        _mobs.Update(_world, _me, step, _skyState.Daylight);
        Prof.Add("mobs", profMobs);
        // Mobs push the player only when not flying.
        if (!_me.Flying) _mobs.PushPlayer(_world, _me);

        // Water and lava spread locally only; on a server the server does it.
        if (_net == null && (_flow.Pending > 0 || _lava.Pending > 0) && (_flowAt -= step) <= 0f)
        {
            // Fluids step every 0.15 s, at most 48 water cells and 24 lava cells per step. The
            // changes go through SetNet.
            _flowAt = 0.15f;
            var w = _world;
            Func<int, int, int, ushort?> cell = (cx, cy, cz) => FluidCell(w, cx, cy, cz);
            foreach (var (x, y, z, id) in _flow.Step(cell, 48)) SetNet(x, y, z, id);
            foreach (var (x, y, z, id) in _lava.Step(cell, 24)) SetNet(x, y, z, id);
        }
        _fx.Update(_world, step, SetNet);
        UpdateFliers();
        TreesTick(step);
        _tech.Update(_world, _me.Pos, _time, step, SetNet, _net == null, Refuel);
        WindTick(step);
        CineTick(step);
        _mobs.KingAllowed = _skyState.Time >= 3;

        // Flames on standing and wall torches close by.
        foreach (var (tx, ty, tz, id) in _tech.Near)
        {
            bool wall = id is >= 79 and <= 82;
            if (id != 35 && !wall) continue;
            var flame = new Vector3(tx + 0.5f, ty + 0.92f, tz + 0.5f);
            if (wall)
            {
                var (ox, oz) = Blocks.WallTorchOut(id);
                flame = new Vector3(tx + 0.5f + ox * 0.2f, ty + 0.95f, tz + 0.5f + oz * 0.2f);
            }
            // Flames appear within 14 blocks (196 is 14²), about 1.6 times per second per torch.
            if (Vector3.DistanceSquared(flame, _me.Pos) < 196f && _rng.NextDouble() < step * 1.6) _fx.Flame(flame, 0.18f);
        }

        bool pulling = _overlay == Overlay.None && !SocialOpen && Kd(Key.R);
        // The whoosh plays only when pulling starts, when PullRadius is still 0.
        if (pulling && _drops.PullRadius == 0f && _set.WhooshVolume > 0.01f)
            _audio.Play("whoosh", Vector3.Zero, 0.3f * _set.WhooshVolume, 0.7f);
        // Pull reach is clamped to 2..24. Otherwise it falls back to _testPull.
        _drops.PullRadius = pulling ? Math.Clamp(_set.PullRange, 2f, 24f) : _testPull;
        // Drops are picked up only if there is room: an empty slot, or a stack of the same id that
        // stays within its max stack (64 if unknown).
        foreach (var got in _drops.Update(_world, _me.Pos, step,
                     st => _inv.Items.Any(i => i.Empty || (i.Id == st.Id && i.Count + st.Count <= (Items.Get(i.Id)?.MaxStack ?? 64)))))
        {
            GiveStack(got);
            _audio.Play("pop", Vector3.Zero, 0.35f, 1.3f + (float)_rng.NextDouble() * 0.3f);
        }
        if (_net != null) SharedTick();
        // Printed every 100 frames when started with --netreport.
        if (_net != null && _args.Contains("--netreport") && _frameCount % 100 == 0)
            Console.WriteLine($"NETREPORT id {_net.MyId} frame {_frameCount}: mobs own {_mobs.Mobs.Count(m => !m.Remote)} remote {_mobs.Mobs.Count(m => m.Remote)} · drops {_drops.All.Count} · inv {_inv.Items.Sum(i => i.Count)}");

        // Our state out at 20 Hz.
        if (_net != null && _time >= _stateSendAt)
        {
            // Flag bits: 1 sneak, 2 sprint, 4 swinging, 8 on ground; 16 boat, 48 minecart, 32
            // other vehicle; 64 radio mode 2; 128 off-hand torch id.
            _stateSendAt = _time + 0.05;
            _net.SendState(new PlayerState
            {
                Gesture = SignNow,
                Pos = _me.Pos, Yaw = _me.Yaw, Pitch = _me.Pitch, Held = _inv.Held.Id, Health = _me.Health,
                Limbs = _me.LimbBits,
                Flags = (byte)((_me.Sneaking ? 1 : 0) | (_me.Sprinting ? 2 : 0) | (_swing > 0.5f ? 4 : 0)
                             | (_me.OnGround ? 8 : 0)
                             | (_veh.Riding?.Kind == VehicleKind.Boat ? 16 : _veh.Riding?.Kind == VehicleKind.Minecart ? 48 : _veh.Riding != null ? 32 : 0)
                             | (_radioMode == 2 ? 64 : 0) | (_inv.Offhand.Id == 35 ? 128 : 0)),
            });
        }
        // Other players glide towards their last known state.
        if (_net != null)
            foreach (var p in _net.Players.Values)
            {
                // Others close the same share of the gap each frame. At 60 fps, k is about 0.2.
                float k = Math.Min(1f, step * 12f);
                var was = p.Shown.Pos;
                p.Shown.Pos = Vector3.Lerp(p.Shown.Pos, p.Target.Pos, k);
                // AngleDiff makes yaw turn the short way across the ±π seam.
                p.Shown.Yaw += AngleDiff(p.Shown.Yaw, p.Target.Yaw) * k;
                p.Shown.Pitch += (p.Target.Pitch - p.Shown.Pitch) * k;
                p.Shown.Flags = p.Target.Flags;
                p.Shown.Held = p.Target.Held;
                p.Shown.Limbs = p.Target.Limbs;
                p.Shown.Gesture = p.Target.Gesture; p.Shown.Health = p.Target.Health;
                // Their walk phase comes from the distance they were actually moved on screen,
                // matching the local rate of 2.2.
                p.Walk += new Vector2(p.Shown.Pos.X - was.X, p.Shown.Pos.Z - was.Z).Length() * 2.2f;
            }
        // Offline, the world saves every 60 seconds of game time.
        if (_net == null && _time >= _saveAt)
        {
            _saveAt = _time + 60;
            SaveWorld();
        }
        if (_net != null)
        {
            // The server's saved player record is applied once per connection, when it first
            // arrives.
            if (!_savedApplied && _net.Saved != null)
            {
                _savedApplied = true;
                var save = PlayerSave.FromJson(_net.Saved);
                if (save != null)
                {
                    save.ApplyTo(_me, _inv, true);
                    _xp = save.Xp;
                    BringDogs(save.Dogs);
                    BringVehicles(save);
                }
            }
            // The player record goes to the server every 20 seconds, and at once when the server
            // asks.
            if (_time >= _savePlayerAt || _net.SaveRequested)
            {
                _savePlayerAt = _time + 20;
                _net.SaveRequested = false;
                _net.SendSave(SaveMe().ToJson());
            }
            SpectateTick();
            // A position sent by the server moves the player and stops their motion. It is cleared
            // once used.
            if (_net.SetPos is { } to)
            {
                _me.Pos = to;
                _me.Vel = Vector3.Zero;
                _net.SetPos = null;
            }
        }
        // Offline, crops get a growth pass every five seconds, with the season and whether they
        // stand under glass.
        if (_net == null && _time >= _growAt)
        {
            _growAt = _time + 5;
            foreach (var (x, y, z, id) in Farming.Grow(_world.Deltas, _rng, 0.04, _skyState.Season,
                         (gx, gy, gz) => Farming.UnderGlass(_world, gx, gy, gz)))
                _world.SetBlock(x, y, z, id, true);
        }
    }

    /// <summary>The shortest turn from one angle to another, in -π..π.</summary>
    private static float AngleDiff(float from, float to)
    {
        // % keeps the sign of the left side, so d falls in (-2π, 2π) and the two folds bring it
        // into -π..π. From 3.0 to -3.0: -6.0 plus 2π gives 0.283.
        float d = (to - from) % MathF.Tau;
        if (d > MathF.PI) d -= MathF.Tau;
        if (d < -MathF.PI) d += MathF.Tau;
        return d;
    }

    /// <summary>Digs go out in batches, at most ten times a second.</summary>
    private void FlushDig()
    {
        // Digs gather in _digPending between sends. Without a connection they are still cleared
        // when due, but not sent.
        if (_digPending.Count == 0 || _time < _digSendAt) return;
        _digSendAt = _time + 0.1;
        foreach (var ((x, y, z), (id, gone)) in _digPending) _net?.SendDig(x, y, z, id, gone);
        _digPending.Clear();
    }

    private static bool IsLog(ushort b) => Blocks.IsLog(b);
}
