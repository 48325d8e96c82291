/*
 * Runs the season logic for the client game each tick, along with a set of scripted self-tests
 * that build scenes, move the player and print tagged lines to the console. SeasonTick is the
 * entry point. It copies the freeze and winter-fur state from the sky state, announces season
 * changes, advances _testFrame, then checks each enabled test flag against a frame number shifted
 * by netDelay. Most tests set up on one frame and report on a later one, so fields such as
 * _testCart, _slopeAt, _testCat and _tornadoTestY carry state between frames. RailTest receives
 * the already shifted frame number, and the tick ends by charging cold-water damage in winter.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

/// <summary>The game: singleplayer (a local, persisted world) or multiplayer (a server over the net).</summary>
public sealed partial class Game
{
    // ------------------------------------------------------------- rail test

    void RailTest(int tf)
    {
        // tf is the frame count already offset by netDelay. At frame 20 the track is laid relative
        // to the player's block: x0 is two blocks toward +X, z0 two blocks toward -Z, and y six
        // blocks above the feet.
        int px = (int)MathF.Floor(_me.Pos.X), pz = (int)MathF.Floor(_me.Pos.Z);
        if (tf == 20)
        {
            int y = (int)MathF.Floor(_me.Pos.Y) + 6, x0 = px + 2, z0 = pz - 2;
            // Eight blocks run along +X, with power rails at i = 0, 1, 2 and plain rail for the
            // rest; the copper block set next goes directly under the first power rail.
            for (int i = 0; i < 8; i++) PlaceChainBlock(x0 + i, y, z0, i < 3 ? Blocks.PowerRail : Blocks.Rail);
            SetNet(x0, y - 1, z0, Blocks.CopperBlock);
            PlaceChainBlock(x0 + 8, y, z0, Blocks.Rail);
            // After the corner rail at x0 + 8 the track turns along +Z: z0 + 1 to z0 + 5 at height
            // y, z0 + 6 to z0 + 9 one block higher, then z0 + 10 to z0 + 13 back at y, which forms
            // a raised hump.
            for (int k = 1; k <= 4; k++) PlaceChainBlock(x0 + 8, y, z0 + k, Blocks.Rail);
            PlaceChainBlock(x0 + 8, y, z0 + 5, Blocks.Rail);
            for (int k = 6; k <= 9; k++) PlaceChainBlock(x0 + 8, y + 1, z0 + k, Blocks.Rail);
            for (int k = 10; k <= 13; k++) PlaceChainBlock(x0 + 8, y, z0 + k, Blocks.Rail);
            // The player is put just behind the start in god mode. The cart is placed on the first
            // rail with yaw PI/2, and the newest entry of _veh.All is taken as the test cart that
            // the player rides.
            _me.Pos = new(x0 - 1.5f, y + .1f, z0 + .5f);
            _me.Vel = Vector3.Zero;
            _me.God = true;
            _veh.Place(VehicleKind.Minecart, new Vector3(x0 + .5f, y + .05f, z0 + .5f), MathF.PI / 2);
            _testCart = _veh.All[^1];
            _veh.Riding = _testCart;
            _me.Yaw = MathF.PI / 2 + .5f;
            _me.Pitch = -.25f;
            Console.WriteLine($"RAILTEST built at {x0},{y},{z0}");
        }

        // LC_TEST_SLOPE=1: power rails running up a step, to see whether the power follows
        if (Environment.GetEnvironmentVariable("LC_TEST_SLOPE") == "1")
        {
            // _slopeAt is fixed once at frame 22 from the player's block (two toward +X, six up,
            // six toward -Z) and is read on every later frame.
            if (tf == 22)
                _slopeAt = ((int)MathF.Floor(_me.Pos.X) + 2, (int)MathF.Floor(_me.Pos.Y) + 6, (int)MathF.Floor(_me.Pos.Z) - 6);
            var (sx, sy, sz) = _slopeAt;
            if (tf == 22)
            {
                // Clears a slice 6 wide and 5 high. Reading the condition as dy == -1 || (dy == 0
                // && i >= 2), ground is solid under every column and for i >= 2 the dy = 0 layer
                // is solid too, which makes a one-block step. Power rails then sit on the flat at
                // i = 0, 1 and on top of the step at i = 2, 3, 4, with copper under the first.
                for (int i = 0; i < 6; i++)
                    for (int dy = -1; dy <= 3; dy++)
                        SetNet(sx + i, sy + dy, sz, (ushort)(dy == -1 || dy == 0 && i >= 2 ? 1 : 0));
                SetNet(sx, sy - 1, sz, Blocks.CopperBlock);
                SetNet(sx, sy, sz, Blocks.PowerRail);
                SetNet(sx + 1, sy, sz, Blocks.PowerRail);
                SetNet(sx + 2, sy + 1, sz, Blocks.PowerRail);
                SetNet(sx + 3, sy + 1, sz, Blocks.PowerRail);
                SetNet(sx + 4, sy + 1, sz, Blocks.PowerRail);
            }
            // The frame-40 report checks three points: the flat rail next to the copper one, the
            // first rail up the step, and the last rail on top.
            if (tf == 40)
                Console.WriteLine($"SLOPETEST powered: flat {_tech.Powered.Contains((sx + 1, sy, sz))}, " +
                    $"up the slope {_tech.Powered.Contains((sx + 2, sy + 1, sz))}, beyond {_tech.Powered.Contains((sx + 4, sy + 1, sz))}");
        }

        // LC_TEST_TUNNEL=1: wall the cart in, give it a chest, then get off and save/load it
        if (Environment.GetEnvironmentVariable("LC_TEST_TUNNEL") == "1" && _testCart is { } tc)
        {
            // Needs _testCart, so this runs only between RailTest creating the cart at frame 20
            // and the cart being cleared at frame 45.
            if (tf == 21)
            {
                // From the cart's block, blocks are set along X from cx - 2 to cx + 8: a ceiling
                // at cy + 2 and side walls two high at cz - 1 and cz + 1. This leaves a tunnel one
                // wide and two high along the track.
                int cy = (int)MathF.Floor(tc.Pos.Y), cz = (int)MathF.Floor(tc.Pos.Z), cx = (int)MathF.Floor(tc.Pos.X);
                for (int i = -2; i < 9; i++)
                {
                    SetNet(cx + i, cy + 2, cz, 1);
                    SetNet(cx + i, cy, cz - 1, 1);
                    SetNet(cx + i, cy + 1, cz - 1, 1);
                    SetNet(cx + i, cy, cz + 1, 1);
                    SetNet(cx + i, cy + 1, cz + 1, 1);
                }
                // The cells above the ceiling, cy + 3 to cy + 7, are filled as well.
                for (int i = -2; i < 9; i++)
                    for (int up = 3; up < 8; up++)
                        SetNet(cx + i, cy + up, cz, 1);
                // The cart gets a fresh chest of ChestSlots entries with one stack in slot 2,
                // which the save/load check looks for.
                tc.Chest = new ItemStack[ContainerStore.ChestSlots];
                tc.Chest[2] = new ItemStack((ushort)276, 7);
            }
            if (tf == 45)
            {
                // The cart position is copied before dismounting so the log can show where it
                // stood. The Collides result tells whether the spot GetOffSpot chose overlaps
                // blocks.
                var cartAt = tc.Pos;
                _veh.Riding = null;
                _me.Pos = GetOffSpot(tc);
                Console.WriteLine($"CARTTEST off at {_me.Pos.X:0.00},{_me.Pos.Y:0.00},{_me.Pos.Z:0.00} cart {cartAt.X:0.00},{cartAt.Y:0.00},{cartAt.Z:0.00} " +
                    $"inside {_me.Collides(_world, _me.Pos.X, _me.Pos.Y, _me.Pos.Z, .3f)}");
                // SaveMe followed by BringVehicles on the same save is a round trip of the
                // vehicles. Afterwards the first vehicle that has a chest should still hold the 7
                // items in slot 2.
                var save = SaveMe();
                BringVehicles(save);
                var chestCart = _veh.All.FirstOrDefault(v => v.Chest != null);
                Console.WriteLine("CARTTEST chest cart after save/load: " + (chestCart == null ? "none"
                    : chestCart.Chest.Sum(st => st.Count) + " items, slot2 " + chestCart.Chest[2].Count));
                // Clearing _testCart ends both this test and the per-frame cart log below.
                _testCart = null;
            }
        }

        // Logs on every tenth frame after 20, and on every frame where the cart's Bend is nonzero.
        // _railTestMax keeps the highest speed seen. The powered figure counts only powered
        // positions that currently hold a power rail. me-seat is the distance from the player to
        // the cart's seat.
        if (_testCart is { } c && tf > 20 && (tf % 10 == 0 || c.Bend != Vector3.Zero))
        {
            _railTestMax = MathF.Max(_railTestMax, c.Speed);
            Console.WriteLine($"RAILTEST f{tf}: pos {c.Pos.X:0.00},{c.Pos.Y:0.00},{c.Pos.Z:0.00} bend {c.Bend.X:0.00},{c.Bend.Z:0.00} " +
                $"yaw {c.Yaw:0.00} speed {c.Speed:0.00} (max {_railTestMax:0.0}) dir {c.DirI} rail {c.OnRail} " +
                $"powered {_tech.Powered.Count(p => _world.GetBlock(p.Item1, p.Item2, p.Item3) == Blocks.PowerRail)} " +
                $"me-seat {Vector3.Distance(_me.Pos, Vehicles.Seat(c)):0.00}");
        }
    }

    // ------------------------------------------------------------- seasons

    string SeasonName(int s) => s switch
    {
        0 => T("Forår", "Spring", "Frühling"),
        1 => T("Sommer", "Summer", "Sommer"),
        2 => T("Efterår", "Autumn", "Herbst"),
        _ => T("Vinter", "Winter", "Winter"),
    };

    /// <summary>
    /// dt is used only for the cold-water timer at the end. Season indices follow SeasonName's
    /// mapping: 0 spring, 1 summer, 2 autumn, and anything else winter.
    /// </summary>
    void SeasonTick(double dt)
    {
        Mob? boss;
        int s = _skyState.Season;
        _world.Frozen = _skyState.Frozen;
        // WinterFur is 1 in winter and 0 in summer and autumn. In spring it follows the remaining
        // snow, so Snow 0.4 gives 0.4 while it melts.
        _mobs.WinterFur = s == 3 ? 1f : s == 0 ? _skyState.Snow : 0f;
        if (s != _lastSeason)
        {
            // While _lastSeason is negative, a change is only recorded and no message is shown.
            if (_lastSeason >= 0)
                Say(s switch
                {
                    0 => T("Foråret er her: sneen smelter, og hvede, gulerødder og jordbær gror hurtigt",
                        "Spring is here: the snow melts, wheat, carrots and strawberries grow fast",
                        "Frühling: der Schnee schmilzt"),
                    1 => T("Sommer: tomater, majs og bananer gror bedst nu",
                        "Summer: tomatoes, corn and bananas grow best now",
                        "Sommer: Tomaten, Mais und Bananen wachsen am besten"),
                    2 => T("Efterår: græskar, kartofler og kål - høst før vinteren",
                        "Autumn: pumpkins, potatoes and cabbage - harvest before winter",
                        "Herbst: vor dem Winter ernten"),
                    _ => T("Vinteren er kommet: søerne fryser til, og intet gror udenfor (kun under glas)",
                        "Winter has come: lakes freeze and nothing grows outside (only under glass)",
                        "Winter: Seen frieren zu, nur unter Glas wächst etwas"),
                });
            _lastSeason = s;
        }
        // _testFrame counts SeasonTick calls, and every test below keys off it.
        _testFrame++;
        // Every test frame number is offset by this. A networked game runs each test 150 frames
        // later; for example, the ice test fires at _testFrame 170 instead of 20.
        int netDelay = _net != null ? 150 : 0;

        // /test ice: drop next to a lake, watch it freeze and then melt
        if (_iceTest && _testFrame - netDelay == 20)
        {
            // Searches outward in steps of two up to d = 94. For each d it visits every second
            // column along the two rows at z - d and z + d, from x - d to x + d; at d = 0 the
            // player's own column is the only one.
            int x = (int)_me.Pos.X, z = (int)_me.Pos.Z;
            bool done = false;
            for (int d = 0; d < 96 && !done; d += 2)
                for (int off = -d; off <= d && !done; off += 2)
                    foreach (int side in new[] { -d, d })
                    {
                        int wx = x + off, wz = z + side;
                        int g = _world.SurfaceY(wx, wz);
                        // Each column is searched from three above to three below the surface for
                        // water with air directly on top, an open surface. The player is then put
                        // 2.5 blocks above it.
                        for (int y = g + 3; y > g - 4; y--)
                            if (_world.GetBlock(wx, y, wz) == Blocks.Water && _world.GetBlock(wx, y + 1, wz) == 0)
                            {
                                _me.Pos = new(wx + .5f, y + 2.5f, wz + .5f);
                                _me.Vel = System.Numerics.Vector3.Zero;
                                _me.Pitch = .5f;
                                done = true;
                                Console.WriteLine($"ICETEST water at {wx} {y} {wz}, ice {_world.IsIce(wx, y, wz)}");
                                // break leaves only the height loop; done is what stops the
                                // foreach and both outer loops.
                                break;
                            }
                        if (done) break;
                    }
            if (!done) Console.WriteLine("ICETEST no water near");
        }

        // /test fish: stand by the water, cast, and wait for a bite
        if (_fishTest && _testFrame - netDelay == 30)
        {
            // The rod goes into slot 0 and is selected. Heights from 1 above the feet down to 5.5
            // below are tried in half-block steps, and the line is cast at the first water in the
            // player's own column. If none is found, nothing is cast.
            _inv.Items[0] = new ItemStack(Items.FishingRod, 1);
            _inv.Selected = 0;
            for (float t = 1; t > -6; t -= .5f)
                if (_world.GetBlock((int)MathF.Floor(_me.Pos.X), (int)MathF.Floor(_me.Pos.Y + t), (int)MathF.Floor(_me.Pos.Z)) == Blocks.Water)
                { CastLine(_me.Pos + new Vector3(0, t, 0)); break; }
        }
        // The frame-300 report reads _fishTestN and the best weight kept in settings.
        if (_fishTest && _testFrame - netDelay == 300)
            Console.WriteLine($"FISHTEST caught {_fishTestN}, best {_set.FishBestKg:0.00} kg");

        // /test cat: a tame cat, and a spider walking straight up to it
        if (_catTest && _testFrame - netDelay == 20)
        {
            // f is the horizontal forward vector for the yaw: yaw 0 gives (0, 0, -1) and yaw PI/2
            // gives (1, 0, 0). The cat goes 2.2 ahead and faces the player; the spider goes 5
            // ahead and is alerted, so they start about 2.8 apart.
            var f = new Vector3(MathF.Sin(_me.Yaw), 0, -MathF.Cos(_me.Yaw));
            _testCat = new Mob { Kind = MobKind.Cat, Tamed = true, Pos = _me.Pos + f * 2.2f + new Vector3(0, .3f, 0),
                W = .4f, H = .5f, Health = 8, Think = 2, Variant = 0, Yaw = _me.Yaw + MathF.PI, TargetYaw = _me.Yaw + MathF.PI };
            _testSpider = new Mob { Kind = MobKind.Spider, Pos = _me.Pos + f * 5f + new Vector3(0, .3f, 0),
                W = 1.4f, H = .9f, Health = 22, Think = 2, Alert = 10 };
            _mobs.Mobs.Add(_testCat); _mobs.Mobs.Add(_testSpider);
            Console.WriteLine($"CATTEST start: spider-cat {Vector3.Distance(_testSpider.Pos, _testCat.Pos):0.0}");
        }
        // This report needs both test mobs. It prints distances to compare with the start line,
        // the number of tame cats, and the reply of DogCommand("sit").
        if (_catTest && _testFrame - netDelay == 160 && _testSpider != null && _testCat != null)
            Console.WriteLine($"CATTEST after: spider-cat {Vector3.Distance(_testSpider.Pos, _testCat.Pos):0.0}, " +
                $"spider-me {Vector3.Distance(_testSpider.Pos, _me.Pos):0.0}, tame cats {_mobs.Mobs.Count(m => m.Kind == MobKind.Cat && m.Tamed)}, meow says: {_mobs.DogCommand("sit", _me)}");

        // /test sniff: a tame wolf, and the dog asked to find something
        if (_sniffTest && _testFrame - netDelay == 30)
            _mobs.Mobs.Add(new Mob { Kind = MobKind.Wolf, Tamed = true, Pos = _me.Pos + new Vector3(1, .5f, 1),
                W = .6f, H = .85f, Health = 14, Think = 2 });
        // The wolf was added at frame 30, so it exists when the find command is issued here ten
        // frames later.
        if (_sniffTest && _testFrame - netDelay == 40)
        {
            Console.WriteLine("SNIFFCMD " + _mobs.DogCommand("find malm", _me));
            DogSniffStart();
        }

        // /test boss: call the shipped boss and put it somewhere that can be seen in the camera
        if (_bossTest != null && _testFrame - netDelay == 20)
        {
            // looking up at a boss in the open shows the sky, not the model, so the camera looks slightly down
            _me.Pitch = .1f;
            // God mode here stays off unless LC_TEST_GOD is 1.
            _me.God = Environment.GetEnvironmentVariable("LC_TEST_GOD") == "1";
            // a clip must exist without waiting for /boss's random intervals, so it is forced
            LocalCommand("/boss " + _bossTest);
            // Only a boss within 30 of the player is moved. It goes 7 blocks ahead along the
            // forward vector in god mode, or 5 otherwise, and keeps its own height.
            var b = _mobs.BossNear(_me.Pos, 30);
            if (b != null)
            {
                // straight ahead, far enough off that the first attack's jump-movement does not instantly touch it
                var f = new Vector3(MathF.Sin(_me.Yaw), 0, -MathF.Cos(_me.Yaw));
                b.Pos = new Vector3(_me.Pos.X + f.X * (_me.God ? 7 : 5), b.Pos.Y, _me.Pos.Z + f.Z * (_me.God ? 7 : 5));
            }
            // The count runs MobManager.IsBoss over all mobs, so bosses beyond 30 are counted too.
            Console.WriteLine($"BOSSTEST spawned {_mobs.Mobs.Count(MobManager.IsBoss)}");
        }
        // boss is assigned inside the condition. The log runs every 60 frames, only while a
        // boss is within 60. The placement above searched only 30.
        if (_bossTest != null && (_testFrame - netDelay) % 60 == 0 && _testFrame - netDelay > 20
            && (boss = _mobs.BossNear(_me.Pos, 60)) != null)
            Console.WriteLine($"BOSSTEST f{_testFrame - netDelay}: {boss.Kind} z{boss.ZType} sleep {boss.Sleep} rise {boss.Rise:0.0} " +
                $"attack {boss.AttackIn:0.0} dist {Vector3.Distance(boss.Pos, _me.Pos):0.0} hp {boss.Health:0} | me {_me.Health:0.0} " +
                $"spiders {_mobs.Mobs.Count(m => m.Kind == MobKind.Spider && m.ZType != 5)} alert {boss.Alert:0.0} flee {boss.FleeFor:0.0} near: " +
                string.Join(",", _mobs.Mobs.Where(m => m != boss && Vector3.Distance(m.Pos, boss.Pos) < 12).Select(m => m.Kind + (m.Tamed ? "*" : ""))));

        // /test tornado: a twister aimed at the player, local games only
        if (_tornadoTest >= 0)
        {
            // Setup runs only in a local game. In a networked game the logging below still runs
            // whenever _tornado is set.
            int t = _testFrame - netDelay;
            if (t == 20 && _net == null)
            {
                // Weather and _lastWeather get the same value so they agree. The twister starts 14
                // blocks toward +X and moves at -2.5 along X, straight at the player. Yaw PI/2
                // gives forward (1, 0, 0), so it is in view.
                _skyState.Weather = Weather.Hurricane;
                _lastWeather = Weather.Hurricane;
                _tornado = new Vector2(_me.Pos.X + 14, _me.Pos.Z);
                _tornadoDir = new Vector2(-2.5f, 0);
                // straight at the blow so what it does reads off the screen
                _me.Yaw = MathF.PI / 2;
                _me.Pitch = -0.35f;
                // This starting height is the base for the lifted figure in the log.
                _tornadoTestY = _me.Pos.Y;
            }
            // Every 20 frames while a tornado exists, logs the horizontal distance to it, the
            // height gained since setup, and the running maximum of that gain.
            if (t > 20 && t % 20 == 0 && _tornado is { } trn)
            {
                _tornadoTestMax = MathF.Max(_tornadoTestMax, _me.Pos.Y - _tornadoTestY);
                Console.WriteLine($"TORNADO f{t}: dist {Vector2.Distance(trn, new Vector2(_me.Pos.X, _me.Pos.Z)):0.0} " +
                    $"lifted {_me.Pos.Y - _tornadoTestY:0.0} (max {_tornadoTestMax:0.0}) vel {_me.Vel.Length():0.0} hp {_me.Health:0.0}");
            }
        }

        // /test rail: lay powered track by the player, put a minecart on it, ride it
        // and log what it does (so the behaviour can be checked without eyes)
        if (_railTest) RailTest(_testFrame - netDelay);

        // /test shape: build a small scene of shaped blocks and place the player to look at it
        if (_shapeTest >= 0 && _testFrame - netDelay == 20)
        {
            // The scene is built four blocks above the feet, and bx = cx + 3 puts the test blocks
            // straight ahead of a player facing +X.
            int cx = (int)MathF.Floor(_me.Pos.X), cz = (int)MathF.Floor(_me.Pos.Z), cy = (int)MathF.Floor(_me.Pos.Y) + 4;
            // a floor and a few shaped blocks, the same scene for every clip
            int bx = cx + 3;
            // A 13 by 13 area, cx ± 6 by cz ± 6, gets a floor of block 1 at cy - 1 and air from cy
            // to cy + 4.
            for (int x = -6; x <= 6; x++) for (int z = -6; z <= 6; z++) for (int y = -1; y <= 4; y++)
                SetNet(cx + x, cy + y, cz + z, (ushort)(y == -1 ? 1 : 0));
            // Along the bx column the base scene has rails at cz (a second at bx + 1), a two-block
            // stack at cz - 2, a tulip at cz + 2, and a two-high ladder at cz + 4 with solid
            // blocks at bx + 1 behind it.
            SetNet(bx, cy, cz, Blocks.Rail);
            SetNet(bx + 1, cy, cz, Blocks.Rail);
            SetNet(bx, cy, cz - 2, 63);
            SetNet(bx, cy + 1, cz - 2, 66);
            SetNet(bx, cy, cz + 2, Blocks.Tulip);
            SetNet(bx + 1, cy, cz + 4, 1);
            SetNet(bx, cy, cz + 4, Blocks.Ladder);
            SetNet(bx, cy + 1, cz + 4, Blocks.Ladder);
            SetNet(bx + 1, cy + 1, cz + 4, 1);
            // Here the clearing loop swaps axes: x runs across Z and z along X, so the area spans
            // bx - 1 to bx + 6 and cz - 6 to cz + 6, with block 4 at cy - 2 and air from cy - 1 to
            // cy + 2. An upper power-rail line at height cy runs along cz - 2 on block 4, and a
            // lower one at cy - 1 runs from cz - 1 to cz + 4 on the floor.
            if (_shapeTest == 6)
            {
                // power rails by a copper block, with the camera placed for a photo
                for (int x = -6; x <= 6; x++) for (int z = -1; z <= 6; z++) for (int y = -2; y <= 2; y++)
                    SetNet(bx + z, cy + y, cz + x, (ushort)(y <= -2 ? 4 : 0));
                for (int z = 1; z <= 5; z++) { SetNet(bx + z, cy - 1, cz - 2, 4); SetNet(bx + z, cy, cz - 2, Blocks.PowerRail); }
                SetNet(bx, cy - 1, cz - 2, 4);
                SetNet(bx, cy, cz - 2, Blocks.PowerRail);
                SetNet(bx, cy - 1, cz - 1, Blocks.PowerRail);
                for (int z = 0; z <= 4; z++) { SetNet(bx, cy - 1, cz + z, Blocks.PowerRail); }
                // The two copper blocks replace the support at bx + 3, so the upper power rail
                // there stands on copper.
                SetNet(bx + 3, cy - 2, cz - 2, Blocks.CopperBlock);
                SetNet(bx + 3, cy - 1, cz - 2, Blocks.CopperBlock);
                // LC_TEST_CAM=x,y,z,yaw,pitch - where to stand to take the photo
                var cam = Environment.GetEnvironmentVariable("LC_TEST_CAM")?.Split(',');
                if (cam != null && cam.Length == 5)
                {
                    _me.Pos = new(bx + float.Parse(cam[0], System.Globalization.CultureInfo.InvariantCulture),
                        cy + float.Parse(cam[1], System.Globalization.CultureInfo.InvariantCulture),
                        cz + float.Parse(cam[2], System.Globalization.CultureInfo.InvariantCulture));
                    _me.Yaw = float.Parse(cam[3], System.Globalization.CultureInfo.InvariantCulture);
                    _me.Pitch = float.Parse(cam[4], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    _me.Pos = new(bx - 1.6f, cy + .6f, cz + 1.2f);
                    _me.Yaw = MathF.PI * 0.15f;
                    _me.Pitch = 0.55f;
                }
                _me.Vel = System.Numerics.Vector3.Zero;
                _me.God = true;
                _me.Flying = true;
            }
            else if (_shapeTest == 5)
            {
                // a rail loop with power rails on it, seen from above
                for (int z = -6; z <= 6; z++) for (int x = 0; x <= 6; x++) SetNet(bx + x, cy, cz + z, 0);
                // Rails at cz - 1 and cz + 2 from bx to bx + 4, joined by the pieces at bx and bx
                // + 4, form a closed 5 by 4 loop with one power rail at (bx + 4, cz + 1). A
                // separate L of power rails runs at bx + 1 from cz - 5 to cz - 3 and then along cz
                // - 5 to bx + 3.
                for (int x = 0; x <= 4; x++) { SetNet(bx + x, cy, cz - 1, Blocks.Rail); SetNet(bx + x, cy, cz + 2, Blocks.Rail); }
                SetNet(bx, cy, cz, Blocks.Rail);
                SetNet(bx, cy, cz + 1, Blocks.Rail);
                SetNet(bx + 4, cy, cz, Blocks.Rail);
                SetNet(bx + 4, cy, cz + 1, Blocks.PowerRail);
                for (int z = -5; z <= -3; z++) SetNet(bx + 1, cy, cz + z, Blocks.PowerRail);
                SetNet(bx + 2, cy, cz - 5, Blocks.PowerRail);
                SetNet(bx + 3, cy, cz - 5, Blocks.PowerRail);
                // The player hovers three blocks above the centre column, flying and in god mode,
                // facing +X and tilted down.
                _me.Pos = new(cx + .5f, cy + 3.1f, cz + .5f);
                _me.Vel = System.Numerics.Vector3.Zero;
                _me.God = true;
                _me.Flying = true;
                _me.Yaw = MathF.PI / 2;
                _me.Pitch = 0.75f;
            }
            else if (_shapeTest == 4)
            {
                for (int z = -6; z <= 6; z++) SetNet(bx, cy, cz + z, 0);
                // Chests are placed as a pair at cz and cz + 1, a single one at cz - 2, and three
                // in a row from cz - 6 to cz - 4.
                var chest = Blocks.Faced(36, 1);
                SetNet(bx, cy, cz, chest); SetNet(bx, cy, cz + 1, chest);
                SetNet(bx, cy, cz - 2, chest); SetNet(bx, cy, cz - 4, chest);
                SetNet(bx, cy, cz - 5, chest); SetNet(bx, cy, cz - 6, chest);
                _me.Pos = new(cx - 1.5f, cy + .1f, cz - 1.5f);
                _me.Vel = System.Numerics.Vector3.Zero;
                _me.God = true;
                _me.Yaw = MathF.PI / 2;
                _me.Pitch = .25f;
            }
            else
            {
                // The remaining variants stand the player at a different z in front of the base
                // scene: 1 at cz - 2 (the stack), 2 at cz + 2 (the tulip), 3 at cz + 4 (the
                // ladder). Variant 0, and any value not handled above, uses cz (the rails).
                int dx = _shapeTest == 1 ? -2 : _shapeTest == 2 ? 2 : _shapeTest == 3 ? 4 : 0;
                _me.Pos = new(cx + .5f, cy + .1f, cz + dx + .5f);
                _me.Vel = System.Numerics.Vector3.Zero;
                _me.God = true;
                _me.Yaw = MathF.PI / 2;
                _me.Pitch = _shapeTest == 0 ? .45f : .3f;
            }
        }
        if (_shapeTest >= 0 && _testFrame - netDelay == 60)
        {
            // Forty frames after the build, a ray from the camera eye along the view finds the
            // block ahead. box is null both when nothing is hit and when ShapeBox returns null;
            // the log prints either case as full.
            var h = Raycast.Cast(_world, CameraEye(), _me.Forward);
            var box = h != null ? Blocks.ShapeBox(_world.GetBlock, h.Value.X, h.Value.Y, h.Value.Z, h.Value.Block) : null;

            // LC_TEST_OPEN=1: open the chest ahead of the player, with something in each half
            if (_shapeTest == 4 && Environment.GetEnvironmentVariable("LC_TEST_OPEN") == "1")
            {
                // The target comes from where variant 4 placed the player. At X = cx - 1.5 the
                // floor is cx - 2, and adding 5 gives cx + 3 = bx. At Z = cz - 1.5 the floor is cz
                // - 2, and adding 2 gives cz. That is the first chest of the pair, provided the
                // player has not moved.
                int cx = (int)MathF.Floor(_me.Pos.X) + 5, cz = (int)MathF.Floor(_me.Pos.Z) + 2, cy = (int)MathF.Floor(_me.Pos.Y);
                _chestAt = (cx, cy, cz);
                _station = "chest";
                var (dx, dz2) = Blocks.ChestPartner(_world.GetBlock, cx, cy, cz);
                // ChestPartner returns the offset to the other half; (0, 0) means there is none,
                // so _chest2 stays null.
                _chest2 = dx == 0 && dz2 == 0 ? null : (cx + dx, cy, cz + dz2);
                // Contents are filled only in a local game, through _chestsSP: slot 0 of this
                // chest and slot 3 of its partner, if there is one.
                if (_net == null)
                {
                    _world.ChestContents(_chestsSP, cx, cy, cz)[0] = new((ushort)276, 5);
                    if (_chest2 is { } h2)
                        _world.ChestContents(_chestsSP, h2.Item1, h2.Item2, h2.Item3)[3] = new((ushort)9, 64);
                }
                _overlay = Overlay.Inventory; Capture(false);
                Console.WriteLine($"CHESTTEST opened {_chestAt} partner {_chest2}");
            }
            Console.WriteLine($"SHAPETEST aim {(h != null ? Blocks.Defs[h.Value.Block].Name : "none")} box {(box is { } bb ? bb.Item1 + "-" + bb.Item2 : "full")}");
            if (_shapeTest == 1)
            {
                // walk forward and log how far the player got
                var startX = _me.Pos.X;
                // Sixty steps of 1/30 s simulate two seconds of walking with forward input (0, 1),
                // all inside this one frame. The X values before and after show how far the player
                // got.
                for (int i = 0; i < 60; i++) _me.Step(_world, 1 / 30f, new(0, 1), false, false);
                Console.WriteLine($"SHAPETEST walked from {startX:0.00} to {_me.Pos.X:0.00} (door panel at {HitXText(h)})");
            }
        }

        // /test snow: clear a space, build a small roofed scene and face it
        if (_snowTest && _testFrame - netDelay == 20)
        {
            // Clears 19 by 19 around bx = cx + 6, with a floor at cy - 1 and air up to cy + 8.
            int cx = (int)MathF.Floor(_me.Pos.X), cz = (int)MathF.Floor(_me.Pos.Z), cy = (int)MathF.Floor(_me.Pos.Y) + 4;
            int bx = cx + 6;
            for (int x = -9; x <= 9; x++) for (int z = -9; z <= 9; z++) for (int y = -1; y <= 8; y++)
                SetNet(bx + x, cy + y, cz + z, (ushort)(y == -1 ? 1 : 0));
            // A wall of block 9, four blocks high, runs along bx from cz - 5 to cz - 1.
            for (int x = -5; x <= -1; x++) for (int y = 0; y < 4; y++) SetNet(bx, cy + y, cz + x, 9);
            // a stepped roof, narrower each layer
            for (int i = 0; i < 3; i++)
            {
                // Layer i has half-width 2 - i: 5 by 5 at cy + 2, 3 by 3 at cy + 3, and a single
                // block at cy + 4, all centred on (bx + 2, cz + 3).
                int half = 2 - i;
                for (int dx = -half; dx <= half; dx++) for (int dz = -half; dz <= half; dz++)
                    SetNet(bx + 2 + dx, cy + 2 + i, cz + 3 + dz, 7);
            }
            // A two-block pillar of block 6 stands under the roof's centre.
            SetNet(bx + 2, cy, cz + 3, 6); SetNet(bx + 2, cy + 1, cz + 3, 6);
            // The player stands 8.5 blocks toward -X from the roof centre, facing +X and tilted
            // upward.
            _me.Pos = new(bx - 6.5f, cy + .1f, cz + .5f);
            _me.Vel = System.Numerics.Vector3.Zero;
            _me.God = true;
            _me.Yaw = MathF.PI / 2;
            _me.Pitch = -.35f;
        }

        // /test replay: open the replay after the given number of frames and log what it holds
        if (_replayTest > 0 && _testFrame - netDelay == _replayTest)
        {
            // _rpAt starts LC_TEST_RPAT seconds after RpStart, or 1.5 if unset, parsed with the
            // invariant culture. LC_TEST_RPCAM=1 chooses camera mode 1 instead of 0. The log reads
            // _rec[0], so at least one recorded frame is expected.
            ReplayOpen();
            _rpAt = RpStart + double.Parse(Environment.GetEnvironmentVariable("LC_TEST_RPAT") ?? "1.5", System.Globalization.CultureInfo.InvariantCulture);
            _rpPlay = true;
            _rpCam = Environment.GetEnvironmentVariable("LC_TEST_RPCAM") == "1" ? 1 : 0;
            _rpDist = 7f;
            var rc = ReplayCamera();
            Console.WriteLine($"REPLAYTEST open {Replaying}: {_rec.Count} frames over {RpEnd - RpStart:0.0} s, " +
                $"mobs in the first {_rec[0].Mobs.Count}, me then {_rec[0].Me.Pos} now {_me.Pos}, camera {rc.Item1}, pitch then {RpMe().Pitch:0.00} live {_me.Pitch:0.00}");
        }

        // /test ice: how things stand a little later
        if (_iceTest && _testFrame - netDelay == 90)
            Console.WriteLine($"ICETEST after: y {_me.Pos.Y:0.00} ground {_me.OnGround} water {_me.InWater} frozen {_world.Frozen} season {_skyState.Season} snow {_skyState.Snow:0.00}");
        // In winter, in water, without god mode and with open sky at the eye, _coldAt adds dt.
        // Each time it passes 3 s the player takes 1 damage and the timer restarts, which at dt =
        // 1/60 is about every 181 frames. Because of short-circuiting, time under cover or in god
        // mode pauses the timer rather than resetting it.
        if (s == 3 && _me.InWater && !_me.God && SkyAt(_me.EyePos) >= 1f && (_coldAt += dt) > 3) // hvid vinter: vand stjæler varmen
        { _coldAt = 0; _me.Damage(1); _hurtFlash = .5f; Say(T("Iskoldt vand! Kom op", "Ice-cold water! Get out", "Eiskaltes Wasser! Raus da")); }
        // Only leaving the water resets the timer.
        if (!_me.InWater) _coldAt = 0;
    }
}
