/*
 * Starts, saves and ends play sessions. StartSingle rebuilds a world from its folder's header,
 * block deltas, chests and player file, then BeginPlay places the player and hooks the world's
 * block-change handlers. StartMulti swaps in a new NetClient and wires its callbacks, which turn
 * server events into particles, sounds, inventory changes and admin state; it leaves the screen on
 * Connecting and does not call BeginPlay. SaveWorld writes only when there is a world, no network
 * client and a world folder. Leave saves, hands the player save to the server, drops world and
 * meshes, and returns to the menu.
 */
using System.Numerics;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace LateCraft.Client;

public sealed partial class Game
{
    private void StartSingle(long seed, string name, bool limited = false)
    {
        _worldFolder = Path.Combine(Settings.WorldsFolder, name);
        // A stored header wins: its seed, type and limit replace the arguments, so an existing
        // world name ignores the passed seed and limited flag.
        var h = DeltaStore.ReadHeader(_worldFolder);
        _world = h is null
            ? new World(seed, limited ? WorldType.Limited : WorldType.Infinite)
            : new World(h.Value.seed, h.Value.type, h.Value.limit);
        DeltaStore.Load(_world, _worldFolder);
        // A null _net marks single-player; SaveWorld and the BeginPlay handlers test it to decide
        // whether to save and run water, lava and torch logic.
        _net = null!;
        // Cleared first so chests of a previously loaded world are not merged with this folder's
        // chests.
        _chestsSP.All.Clear();
        _chestsSP.Load(_worldFolder);

        // The +0.5 offsets center the player on the spawn block in x and z; +0.05 lifts the feet
        // just above the found height.
        var (sx, sy, sz) = _world.FindSpawn();
        BeginPlay(new Vector3(sx + 0.5f, sy + 0.05f, sz + 0.5f));

        // Inventory, body, xp, mobs, vehicles and drops are reset so nothing of the previous
        // world carries over when no save exists; mobs are cleared before saved dogs come back.
        Array.Clear(_inv.Items);
        _me.ResetBody(); _xp=0;
        _mobs.Mobs.Clear(); _veh.All.Clear(); _veh.Riding = null; _drops.All.Clear();
        // A player file, when present, restores body, inventory, xp, dogs and vehicles; without
        // one the starter kit is given.
        PlayerSave? save = File.Exists(PlayerPath) ? PlayerSave.FromJson(File.ReadAllText(PlayerPath)) : null;
        if (save is not null)
        {
            save.ApplyTo(_me, _inv, keepHealth: true);
            _xp = save.Xp;
            BringDogs(save.Dogs);
            BringVehicles(save);
        }
        else StarterKit();

        // Only an exact 0.0 sky time is replaced by 0.30; any other value is kept.
        if (_skyState.Time == 0.0) _skyState.Time = 0.30;
    }

    private void StarterKit()
    {
        // Items are given only when every slot is empty, so the kit never adds to an existing
        // inventory.
        if (_inv.Items.All(i => i.Empty))
        {
            _inv.Add(28, 1);
            _inv.Add(257, 1);
            _inv.Add(35, 16);
            _inv.Add(Items.Apple, 5);
        }
    }

    private void StartMulti()
    {
        // The old client is stopped before a new one is made, and the sent-message list and its
        // index are reset.
        _net?.Stop();
        _sent.Clear(); _sentIdx = -1;

        var (ticket, username) = _jalteTro.Ticket(_set.LcToken);
        // A returned username longer than one character that differs from the setting replaces it
        // and is saved before the client is built with it.
        if (username.Length > 1 && username != _set.Name) { _set.Name = username; _set.Save(); }

        _net = new NetClient(_set.Name, _set.Skin) { Ticket = ticket };
        var serverAddr = _set.Server; var portN = _set.Port;
		 { var i = serverAddr.LastIndexOf(':'); if (i > 0 && int.TryParse(serverAddr[(i + 1)..], out var pp)) { portN = pp; serverAddr = serverAddr[..i]; } }
		_net.Connect(serverAddr, portN);
        _net.OnDamage = (dmg, _) => { _me.Damage(dmg); _hurtFlash = 1f; };
        _net.OnSniff = (ore, dir) => DogSniffed(ore, dir);
        _net.OnTornado = TornadoFromServer;
        _net.OnBlockChanged = (x, y, z, was, now) =>
        {
        // Only removals of a non-liquid block with a definition get effects, and only within 48
        // blocks; cross-shaped blocks burst 10 particles, others 30.
        if (_world is not null && now == 0 && was != 0 && !Blocks.IsLiquid(was)
            && Blocks.Defs[was] is { } d)
        {
            var pos = new Vector3(x + .5f, y + .5f, z + .5f);
            if (Vector3.DistanceSquared(pos, _me.Pos) > 48 * 48) return;
            _fx.Burst(was, pos, d.Shape == BlockShape.Cross ? 10 : 30, 0.85f, 1.6f);
            _audio.Break(was, Rel(pos));
            if (FlyTestLog) Console.WriteLine($"BREAKSEEN {x},{y},{z} {d.Name} fell apart");
            if (_breakShot != null && Environment.GetEnvironmentVariable("LC_TEST_DIGSHOT") != "1" && _breakShotAt < 0)
            {
                // Schedules a screenshot three frames later when none is pending and dig-shot mode
                // is off.
                _breakShotAt = _frameCount + 3;}
        }
        };
        _net.OnFly = (who, from, fx, fy, fz, place, flight, style) =>
        {
            // Fliers starting over 80 blocks away are dropped, as are new ones once the list holds
            // more than 200.
            if (Vector3.DistanceSquared(from, _me.Pos) > 80 * 80 || _fliers.Count > 200) return;
            _fliers.Add(new Flier { X = fx, Y = fy, Z = fz, Place = place, Block = place,
                From = from, To = new Vector3(fx + 0.5f, fy + 0.5f, fz + 0.5f), T0 = _time, T1 = _time + flight,
                Spin = (float)((_time * 1.4) % (MathF.PI * 2)), Remote = true, Style = style });
            if (FlyTestLog) Console.WriteLine($"FLYTEST got a flier from {who} to {fx},{fy},{fz} ({Blocks.Defs[place]?.Name}) over {flight:0.00} s");
        };
        _net.BeforeChestPut = () => _net?.SendSave(SaveMe().ToJson());
        _net.OnTreeFall = (x, y, z, dir) =>
        {
            // A near-zero direction (length² below 0.01) is ignored, since normalizing it would
            // give no usable direction.
            if (_world is null || dir.LengthSquared() < 0.01f) return;
            // The cut writes straight to the world and the tree is marked remote.
            var tree = FallingTree.Cut(_world, x, y, z, Vector3.Normalize(dir),
                (a, b, c, id) => _world.SetBlock(a, b, c, id));
            if (tree != null)
            {
                tree.Remote = true;
                _trees.Add(tree);
                _audio.Play("break.wood", Rel(new Vector3(x + .5f, y + 3, z + .5f)), 1f, .55f);
                if (_shotPath != null) Console.WriteLine($"TREEFALL seen at {x},{y},{z}: {tree.Parts.Count} parts");
            }
        };

        _net.OnDig = (x, y, z, b, g) =>
        {
            if (_world is null) return;
            // _den mængde vi selv allerede har vist_
            ulong mine = _dmg.All.TryGetValue((x, y, z), out var h) && h.Block == b ? h.Gone : 0;
            // g is a 64-piece mask; only pieces not already shown locally count: shown 0b0011,
            // received 0b0111 gives one new piece and min(10, 3) = 3 particles.
            int newOnes = BitOperations.PopCount(g & ~mine);
            // lyd og tegn i stedet for et nøgent spring
            var at = new Vector3(x + .5f, y + .5f, z + .5f);
            if (newOnes > 0 && Vector3.DistanceSquared(at, _me.Pos) < 48 * 48
                && Blocks.Defs[b] is { Shape: not BlockShape.Cross } bd)
            {
                var near = _net?.Players.Values.Where(p => p.HasState)
                    .OrderBy(p => Vector3.DistanceSquared(p.Shown.Pos, at)).FirstOrDefault();
                // The nearest player's head, 1.5 above their position, picks which face the burst
                // comes from; with no player it comes from above.
                var from = near is not null ? near.Shown.Pos + new Vector3(0, 1.5f, 0) - at : Vector3.UnitY;
                var af = Vector3.Abs(from);
                // The dominant axis of that vector becomes the face normal, ties going to X, then
                // Y; particles start 0.58 out, just past the face.
                var normal = af.X >= af.Y && af.X >= af.Z ? new Vector3(Math.Sign(from.X), 0, 0)
                    : af.Y >= af.Z ? new Vector3(0, Math.Sign(from.Y), 0) : new Vector3(0, 0, Math.Sign(from.Z));
                _fx.Burst(b, at + normal * 0.58f, Math.Min(10, newOnes * 3), 0.3f, 0.45f);
                if (_breakShot != null && Environment.GetEnvironmentVariable("LC_TEST_DIGSHOT") == "1"
                    && _breakShotAt < 0 && ++_digSeenN == 12) _breakShotAt = _frameCount + 2;
                _audio.Hit(b, Rel(at));
            }
            // The remote state is applied even when no new pieces appeared.
            _dmg.SetRemote(_world, x, y, z, b, g);
            if (_shotPath != null) Console.WriteLine($"DIGSEEN {x},{y},{z} block {b}: {BitOperations.PopCount(g)} of 64 pieces gone, shown {_dmg.All.ContainsKey((x, y, z))}");
        };
        _dmg.Changed = (x, y, z, h) =>
        {
            // Keeps only the latest state per position; removed damage is stored as block 0 with
            // an empty mask.
            _digPending[(x, y, z)] = h == null ? ((ushort)0, 0UL) : (h.Block, h.Gone);
        };
        _net.OnItems = (list, give, quiet) =>
        {
            foreach (var (id, count) in list)
            {
                if (give)
                {
                    int rest = _inv.Add(id, count);
                    // Whatever does not fit is dropped 0.6 ahead of the eyes.
                    if (rest > 0) _drops.Add(_me.EyePos + _me.Forward * 0.6f, id, rest, 2.5f);
                }
                else
                {
                    int n = count;
                    // Taking works from the last slot backwards, emptying slots that reach zero;
                    // then each matching armor piece counts as one, and the offhand is cleared
                    // whole if anything remains.
                    for (int i = Inventory.Slots - 1; i >= 0 && n > 0; i--)
                        if (_inv.Items[i].Id == id) { int t = Math.Min(n, _inv.Items[i].Count); _inv.Items[i].Count -= t; n -= t; if (_inv.Items[i].Count <= 0) _inv.Items[i] = default; }
                    for (int i = 0; i < 4 && n > 0; i++) if (_inv.Armor[i].Id == id) { _inv.Armor[i] = default; n -= 1; }
                    if (n > 0 && _inv.Offhand.Id == id) _inv.Offhand = default;
                }
            }
            // A quiet change plays a chime and shows no message.
            if (quiet) { _audio.Play("chime", System.Numerics.Vector3.Zero, .4f, 1.5f); return; }
            Say(give ? T("En admin har givet dig dine ting tilbage.", "An admin gave your things back.", "Ein Admin hat dir deine Sachen zurückgegeben.")
                     : T("Serveren kunne ikke se, hvor nogle af dine ting kom fra – de er taget væk (en admin kan give dem tilbage).", "The server couldn't see where some of your things came from — they were taken away (an admin can give them back).", "Einige Sachen wurden entfernt."));
        };
        _net.OnKilled = () =>
        {
            // God mode is switched off before the 1000 damage when it was on.
            if (!_me.God) { _me.Damage(1000); return; }
            _me.God = false; _me.Damage(1000);
        };
        _net.OnChestDrop = slots =>
        {
            // Every non-empty slot is handed to GiveStack; empty ones are skipped.
            foreach (var s in slots) if (!s.Empty) GiveStack(s);
        };
        WireShared();

        _net.OnAdminData = (kind, json) =>
        {
            // Unknown kinds are ignored; "perks" only sets whether fly is granted.
            if (kind == "list") _admList = json;
            else if (kind == "info") _admInfo = json;
            else if (kind == "cheats") _admCheats = json;
            else if (kind == "who") _admWho = json;
            else if (kind == "perks") _vipFly = json.Contains("\"fly\":true");
        };
        _admList = "[]"; _admInfo = ""; _admSel = -1; _spectate = -1; _creative = false; _vanish = false;

        _net.OnVoice = (who, ch, data) =>
        {
            // Voice from players not in the list is ignored; the first packet of a talk spell is
            // logged, and each packet keeps the talker marked for 0.4 s.
            if (_net?.Players.TryGetValue(who, out var p) != true) return;
            if (!_talkingUntil.ContainsKey(who)) Console.WriteLine($"voice from {p.Name} ({(ch == 1 ? "radio" : "near")}), {data.Length} bytes");
            _talkingUntil[who] = _time + 0.4;

            // Channel 1 plays as radio, others positionally at head height; guests neither decode
            // nor play.
            if (!_guest) _audio.Voice(who, VoiceCodec.Decode(data, VoiceCodec.Samples), Rel(p.Shown.Pos + new Vector3(0, 1.6f, 0)), radio: ch == 1);
        };

        // Inventory and body are cleared until the server's saved state arrives; play begins
        // later, from Connecting.
        _savedApplied = false;
        Array.Clear(_inv.Items);
        _me.ResetBody(); _xp=0;
        _screen = Screen.Connecting;
    }

    private void BeginPlay(Vector3 spawn)
    {
        // All four mesh buffers of every chunk are disposed so no GPU data of a previous world
        // remains.
        foreach (var g in _gpu.Values) { g.Opaque?.Dispose(); g.Cutout?.Dispose(); g.Water?.Dispose(); g.Glass?.Dispose(); }
        _gpu.Clear();
        _me.Pos = spawn; _me.Vel = Vector3.Zero;
        _me.Health = _me.MaxHealth;
        _me.Hurt += _ => _hurtFlash = 1f;
        if (_world != null)
        {
            // Any block change marks the light volume for rebuilding.
            _world.BlockChanged += (_, _, _, _) => { _lightVol.Dirty=true; };
            _lightVol.Dirty = true;
            // Water spreads with a reach of 300, lava with 3.
            _flow = new WaterFlow(Blocks.Water, reach: 300);
            _lava=new WaterFlow(Blocks.Lava,reach:3);
            _world.BlockChanged += (x, y, z, id) =>
            {
                // In single-player, clearing a block or placing a cross-shaped one pokes both
                // flows so liquid can move into the opening.
                if (_net == null && (id == 0 || Blocks.Defs[id].Shape == BlockShape.Cross))
                { _flow.Poke(x, y, z); _lava.Poke(x, y, z); }
            };
            // Hvad der hang
            _world.BlockChanged += (x, y, z, id) =>
            {
                // When a non-solid block appears in single-player, each wall torch on the four
                // sides whose out-direction equals that side's offset is removed and dropped as
                // one item of id 35.
                if (_net != null || Blocks.IsSolid(id)) return;
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    var w = _world.GetBlock(x + dx, y, z + dz);
                    if (!Blocks.IsWallTorch(w)) continue;
                    var (ox, oz) = Blocks.WallTorchOut(w);
                    if (ox == dx && oz == dz)
                    {
                        SetNet(x + dx, y, z + dz, 0);
                        _drops.Add(new Vector3(x + dx + .5f, y + .3f, z + dz + .5f), 35, 1, 2.5f);
                    }
                }
            };
        }
        _screen = Screen.Playing;
        _overlay = Overlay.None;
        // Screenshot runs keep a normal cursor; otherwise it is captured raw for looking around.
        if (!_guest) _mouse.Cursor.CursorMode = _shotPath != null ? CursorMode.Normal : CursorMode.Raw;
    }

    private void SaveWorld()
    {
        try { if (_world != null && _net == null && _worldFolder != "")
            {
                DeltaStore.Save(_world, _worldFolder);
                _chestsSP.Save(_worldFolder);
                // Save failures are caught and shown to the player instead of ending the session.
                File.WriteAllText(PlayerPath, SaveMe().ToJson()); } } catch (Exception e) { Say(T("Kunne ikke gemme: ", "Could not save: ", "Speichern fehlgeschlagen: ") + e.Message); }
    }

    private void Leave()
    {
        // Saving comes first, while the world and folder are still set; SaveMe is sent to the
        // server before the client is dropped.
        SaveWorld();
        _net?.Goodbye(SaveMe().ToJson());
        _net = null;
        _world = null;
        foreach (var g in _gpu.Values) { g.Opaque?.Dispose(); g.Cutout?.Dispose(); g.Water?.Dispose(); g.Glass?.Dispose(); }
        _gpu.Clear();
        _screen = Screen.Menu;
        _overlay = Overlay.None;
        if (!_guest) _mouse.Cursor.CursorMode = CursorMode.Normal;
    }

    /// <summary>
    /// Messages stay on screen for three seconds.
    /// </summary>
    private void Say(string s) { _message = s; _messageUntil = _time + 3; }

    /// <summary>
    /// Picks the Danish, English or German text through L.T.
    /// </summary>
    private static string T(string da, string en, string de) => L.T(da, en, de);
}
