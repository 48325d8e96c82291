/*
 * Handles per-frame player actions: mining the targeted block, casting and landing a fishing line,
 * a dog sniffing for nearby ore, aiming and throwing spears or shooting bows, and settling felled
 * trees. Break adds to _breakProgress each frame and, at 1, clears the block with SetNet, then
 * spawns drops, XP and effects, and may start a FallingTree that TreesTick later lands in the
 * world. CastLine sets _bobber, _fishWater and _fishAt, which LandFish reads or resets.
 * DogSniffStart parks the dog in _sniffDog, and DogSniffed consumes it either from a network reply
 * or from the local ore scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using LateCraft.Core;
using Vector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;
using MouseButton = Silk.NET.Input.MouseButton;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Every early exit that loses the target clears both progress and _breakAt. The exception is
    /// the unbreakable case, which keeps _breakAt set but never advances.
    /// </summary>
    private void Break(float dt)
    {
        // During the pause after a break, holding the button mines nothing. Progress is dropped so
        // it does not carry over.
        if (_time < _breakPauseUntil) { _breakProgress = 0; _breakAt = null; return; }
        // Reach comes from the held item's definition, or 4.5 when the hand holds nothing known.
        var hit = Raycast.Cast(_world, CameraEye(), _me.Forward, Items.Get(_inv.Held.Id)?.Reach ?? 4.5f);
        if (hit == null) { _breakProgress = 0; _breakAt = null; return; }
        var h = hit.Value;
        var key = (h.X, h.Y, h.Z);
        if (LandBlocked(h.X, h.Z)) { _breakProgress = 0; _breakAt = null; return; }
        _breakAt = key;
        // Negative hardness marks a block that can be targeted but never broken.
        if (Blocks.Defs[h.Block].Hardness < 0) return;
        var def = Items.Get(_inv.Held.Id);
        // The tool bonus needs a matching tool kind on a block that actually prefers one.
        // Otherwise the base speed is 1.
        var toolRight = def != null && def.Tool == Blocks.Defs[h.Block].BestTool
                        && Blocks.Defs[h.Block].BestTool != ToolKind.None;
        var speed = toolRight ? def!.Speed : 1f;
        // Pickaxe blocks dug without a pickaxe run at 30% speed.
        if (Blocks.Defs[h.Block].BestTool == ToolKind.Pickaxe
            && (def == null || def.Tool != ToolKind.Pickaxe)) speed *= 0.3f;
        // Efficiency adds 45% per level whenever the held tool kind equals the block's best tool.
        // For example, level 2 multiplies speed by 1.9.
        if (def != null && def.Tool == Blocks.Defs[h.Block].BestTool)
            speed *= 1f + 0.45f * Enchants.Level(_inv.Held.Ench, Enchant.Efficiency);
        // Hardness is floored at 0.05 to avoid dividing by zero. Example: dt 0.016, speed 1,
        // ArmFactor 1, Strength 0 and hardness 0.5 give 0.032 per frame, about 31 frames to break.
        var step = dt * speed * _me.ArmFactor * (1 + _me.Strength * 0.3f) / Math.Max(0.05f, Blocks.Defs[h.Block].Hardness);
        _swing = Math.Max(_swing, 0.6f + 0.4f * MathF.Sin((float)_time * 14f));
        var point = CameraEye() + _me.Forward * h.Distance;
        // Hit point inside the block's unit cube, clamped to 0..1 per axis, for the damage
        // tracker.
        var local = Vector3.Clamp(point - new Vector3(h.X, h.Y, h.Z), Vector3.Zero, Vector3.One);
        // Creative mode breaks instantly. X/Cross shapes and blocks with hardness up to 0.05
        // accumulate directly. Other blocks go through _dmg.Work, which keeps per-block damage;
        // its last flag marks an axe on a log.
        if (_creative) _breakProgress = 1;
        else _breakProgress = Blocks.Defs[h.Block].Shape is BlockShape.X or BlockShape.Cross
                                     || Blocks.Defs[h.Block].Hardness <= 0.05f
                ? _breakProgress + step
                : _dmg.Work(_world, h.X, h.Y, h.Z, h.Block, local, h.Face, step,
                            IsLog(h.Block) && def?.Tool == ToolKind.Axe).Progress;

        // Støv der falder fra kanten
        _bitsAt -= dt;
        // Dust is emitted at most every 0.11 s and never for X-shaped blocks.
        if (_bitsAt <= 0 && Blocks.Defs[h.Block].Shape != BlockShape.X)
        {
            _bitsAt = 0.11f;
            // Face index maps to the outward normal: 0 +X, 1 -X, 2 +Y, 3 -Y, 4 +Z, anything else
            // -Z.
            var normal = h.Face switch { 0 => Vector3.UnitX, 1 => -Vector3.UnitX, 2 => Vector3.UnitY,
                                         3 => -Vector3.UnitY, 4 => Vector3.UnitZ, _ => -Vector3.UnitZ };
            // The random fraction below 1 is truncated away. DigBits 0.3 gives 0.6 plus up to
            // 0.999, so 1 bit about 60% of the time; DigBits 1 always gives 2.
            int bits = (int)(2f * _set.DigBits + _rng.NextDouble() * 0.999);
            // The spawn point is pulled back toward the camera and out along the face normal, so
            // bits start outside the block.
            if (bits > 0)
                _fx.Burst(h.Block, point - _me.Forward * 0.04f + normal * 0.05f, bits, 0.25f, 0.4f);
        }
        _hitSoundAt -= dt;
        if (_hitSoundAt <= 0)
        {
            // The hit sound repeats at most every 0.24 s while digging.
            _hitSoundAt = 0.24f;
            _audio.Hit(h.Block, Rel(new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f)));
        }
        if (_breakProgress < 1) return;

        _breakProgress = 0;
        _breakAt = null;
        // The post-break pause applies only after solid, non-plant blocks and is clamped to 0..3
        // seconds.
        if (_set.BreakPause && Blocks.Defs[h.Block].Shape != BlockShape.X
            && Blocks.Defs[h.Block].Hardness > 0.05f)
            _breakPauseUntil = _time + Math.Clamp(_set.BreakPauseTime, 0, 3);
        _me.DigCount++;
        var c = new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f);

        var fell = Vector3.Zero;
        // A log falls toward the normal of its most-hit side face (0, 1, 4 or 5). Ties go to the
        // earlier face in that list.
        if (IsLog(h.Block) && _dmg.All.TryGetValue(key, out var hurt))
        {
            int cut = new[] { 0, 1, 4, 5 }.OrderByDescending(f => hurt.FaceHits[f]).First();
            fell = cut switch { 0 => Vector3.UnitX, 1 => -Vector3.UnitX,
                                4 => Vector3.UnitZ, _ => -Vector3.UnitZ };
            // With no side hits, the log falls along the player's horizontal facing. The tiny X
            // nudge keeps Normalize off a zero vector when looking straight up or down.
            if (hurt.FaceHits[cut] == 0)
                fell = Vector3.Normalize(new Vector3(_me.Forward.X, 0, _me.Forward.Z) + new Vector3(0.001f, 0, 0));
        }
        // The damage record must be read above, before Forget discards it.
        _dmg.Forget(_world, h.X, h.Y, h.Z);
        _audio.Break(h.Block, Rel(c));
        bool bigDoor = false;
        if (Blocks.IsDoor(h.Block))
        {
            // Walks down, stopping at y 0, and then up through door parts 66/67 to find the whole
            // door column.
            int lo2 = h.Y; while (lo2 > 0 && Blocks.DoorPart(_world.GetBlock(h.X, lo2, h.Z)) is 66 or 67) lo2--;
            int hi2 = lo2; while (Blocks.DoorPart(_world.GetBlock(h.X, hi2 + 1, h.Z)) is 66 or 67) hi2++;
            // A door spanning three or more blocks with style 0 counts as big.
            bigDoor = hi2 - lo2 >= 2 && Blocks.DoorStyle(h.Block) == 0;
            for (int dy = lo2; dy <= hi2; dy++)
                if (dy != h.Y && Blocks.IsDoor(_world.GetBlock(h.X, dy, h.Z)))
                    SetNet(h.X, dy, h.Z, 0);
            // A small door drops its door item here. A big door instead swaps the regular drop
            // below for TallDoor.
            if (Blocks.DoorPart(h.Block) is 66 or 67 && !bigDoor)
                _drops.Add(c, Blocks.DoorOf(Blocks.DoorStyle(h.Block), 62), 1, 2.5f);
        }
        SetNet(h.X, h.Y, h.Z, 0);
        _fx.Burst(h.Block, c, Blocks.Defs[h.Block].Shape == BlockShape.X ? 10 : 30, 0.85f, 1.6f);
        _fx.CheckFall(_world, h.X, h.Y + 1, h.Z, SetNet);
        _me.LearnFromBlock(h.Block);
        (ushort id, int n) = Items.DropFor(h.Block);
        if (bigDoor) { id = Items.TallDoor; n = 1; }
        // Apples drop with only a 6 % chance.
        if (id == Items.Apple) n = _rng.NextDouble() < 0.06 ? 1 : 0;
        // Blocks that need a pickaxe drop nothing unless broken with one. A failed apple roll
        // passes a count of 0.
        if ((def?.Tool == ToolKind.Pickaxe) || Blocks.Defs[h.Block].BestTool != ToolKind.Pickaxe)
            _drops.Add(c, id, n, 2.5f);
        // Each farming harvest stack also grants 0.5 XP.
        foreach (var (cid, cn) in Farming.Harvest(h.Block, _rng))
        {
            _drops.Add(c, cid, cn, 2.5f); GainXp(0.5f);
        }
        // Only without a network connection are chest or furnace contents spilled and the
        // container record removed.
        if ((Blocks.IsChest(h.Block) || Blocks.IsFurnace(h.Block)) && _net == null)
        {
            var dump = _world.ChestContents(_chestsSP, h.X, h.Y, h.Z);
            _chestsSP.All.Remove((h.X, h.Y, h.Z));
            foreach (var stack in dump) _drops.Add(c, stack, 3f);
        }
        // Only these block ids give XP: 7 for DiamondOre, 2 for the rest.
        if (h.Block is 10 or 11 or 12 or 13 or 41 or 42)
        {
            GainXp(h.Block == Blocks.DiamondOre ? 7 : 2);
            int lv = Enchants.Level(_inv.Held.Ench, Enchant.Luck);
            if (lv > 0 && id != 0 && def?.Tool == ToolKind.Pickaxe)
            {
                // Luck rolls 0..level extra items. For example, at level 2 you get 0, 1 or 2
                // extra, each with a 1/3 chance.
                int extra = _rng.Next(lv + 1);
                if (extra > 0) { _drops.Add(c, id, extra, 2.5f); Say($"{T("Held", "Luck", "Glück")}! +{extra}"); }
            }
        }
        PopAbove(h.X, h.Y + 1, h.Z);
        // The fall is sent to the network only when a log stands above the cut. The local fall
        // starts regardless if Cut yields a tree.
        if (fell != Vector3.Zero && IsLog(_world.GetBlock(h.X, h.Y + 1, h.Z)))
            _net?.SendTreeFall(h.X, h.Y, h.Z, fell);
        if (fell != Vector3.Zero)
            if (FallingTree.Cut(_world, h.X, h.Y, h.Z, fell, SetNet) is { } tree)
            {
                _trees.Add(tree);
                _audio.Play("break.wood", Rel(c + new Vector3(0, 3f, 0)), 1f, 0.55f);
                Say(T("Tiiiimber!", "Timber!", "Baum fällt!"));
            }

        // Any known held item loses one durability per broken block.
        if (def != null) _inv.Wear(1);
    }

    /// <summary>
    /// q is the water point aimed at. The bobber floats at that cell's y plus 0.88, and the bite
    /// timer restarts.
    /// </summary>
    private void CastLine(Vector3 q)
    {
        int x = (int)MathF.Floor(q.X), y = (int)MathF.Floor(q.Y), z = (int)MathF.Floor(q.Z);
        _bobber = new Vector3(q.X, y + 0.88f, q.Z); _fishFrom = _me.Pos; _biteFor = 0;
        var biome = _world.Gen.Column(x, z).Item2;
        bool ice = _world.IsIce(x, y, z);
        // A cell with sky light below 1 just above the water counts as dark water (2). Otherwise
        // biome ordinals up to 2 give 0 and the rest give 1.
        _fishWater = SkyAt(new Vector3(q.X, y + 1.2f, q.Z)) < 1f ? 2 // hulen er mørk
                   : (int)biome <= 2 ? 0 : 1;
        // The wait is 3–12 s, times 1.3 on ice and 0.8 when daylight is below 0.3. For example, a
        // roll of 0.5 gives 7.5 s, or 9.75 s on ice.
        _fishAt = (3f + (float)_rng.NextDouble() * 9f) * (ice ? 1.3f : 1f) * (_skyState.Daylight < 0.3f ? 0.8f : 1f);
        _audio.Play("splash", Rel(_bobber), 0.5f, 1.4f);
        Say(ice ? T("Du hugger et hul i isen og sænker linen …", "You cut a hole in the ice and lower the line …", "Du hackst ein Loch ins Eis …")
            : _fishWater == 2 ? T("Linen er ude i det mørke vand … hvad bor mon her?", "The line is out in the dark water … what lives here?", "Die Angel ist im dunklen Wasser …")
            : _fishWater == 0 ? T("Linen er ude i havet … vent på et bid", "The line is out in the sea … wait for a bite", "Die Angel ist im Meer … warte")
            : T("Linen er ude … vent på et bid", "The line is out … wait for a bite", "Die Angel ist ausgeworfen … warte"));
    }

    /// <summary>
    /// Always two decimals from the invariant culture. Every language index except 1 swaps in a
    /// decimal comma, so 2.5 shows as "2,50 kg" there and "2.50 kg" with index 1.
    /// </summary>
    private static string KgText(float kg) => L.I == 1
        ? kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " kg"
        : kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " kg";

    private void LandFish()
    {
        // Clearing _fishAt and _biteFor ends the current cast.
        _biteFor = 0; _fishAt = 0;
        _audio.Play("splash", Rel(_bobber), 0.9f, 1.1f);
        _fx.Burst(Blocks.Water, _bobber, 8, 0.3f, 1.5f);
        _inv.Wear(1);
        // Af og til kommer der skrald op i stedet for en fisk
        if (_rng.NextDouble() < 0.05)
        {
            // The overall junk odds are bone 50%, string 30% and book 20%.
            var junk = _rng.NextDouble() < 0.5 ? Items.Bone : _rng.NextDouble() < 0.6 ? Items.String : Items.Book;
            GiveStack(new ItemStack(junk, 1));
            Say(T("Ingen fisk … men ", "No fish … but ", "Kein Fisch … aber ") + Items.Get(junk)?.NameIn(L.I));
            return;
        }
        var (fish, kg) = Items.CatchFish(_fishWater, _rng);
        _stFish++;
        GiveStack(new ItemStack(fish, 1));
        string name = Items.Get(fish)?.NameIn(L.I) ?? "";
        // Only a strictly heavier fish sets a record, which is saved to settings at once.
        bool record = kg > _set.FishBestKg;
        if (record)
        {
            _set.FishBestKg = kg;
            _set.FishBestItem = fish;
            _set.Save();
        }
        Say(name + " - " + KgText(kg)
            + (record ? T(" - din største fisk nogensinde!", " - your biggest fish ever!", " - dein größter Fisch!")
              : fish == Items.GoldenCarp ? T(" - sjælden!", " - rare!", " - selten!") : ""));
        _net?.SendFish(fish, kg);
        // The fish test logs each catch, counts it and sets _fishAt to 0.2.
        if (_fishTest) { Console.WriteLine($"FISH water {_fishWater} {Items.Get(fish)?.Name} {kg:0.00} kg"); _fishAt = 0.2f; _fishTestN++; }
    }

    /// <summary>
    /// Consumes the pending request from _mobs, with a 20 s cooldown. When online, the request is
    /// sent and _sniffDog waits for DogSniffed to be called with the reply.
    /// </summary>
    private void DogSniffStart()
    {
        var dog = _mobs.SniffDog; if (dog == null) return;
        _mobs.SniffDog = null;
        if (_time < _sniffReady) { Say(T("Hunden har lige snuset - giv den lidt tid", "Your dog just sniffed - give it a moment", "Dein Hund braucht eine Pause")); return; }
        _sniffReady = _time + 20;
        _sniffDog = dog;
        if (_net != null) { _net.SendSniff(dog.Pos); return; }
        int x = (int)MathF.Floor(dog.Pos.X), y = (int)MathF.Floor(dog.Pos.Y), z = (int)MathF.Floor(dog.Pos.Z);
        (int X, int Y, int Z, ushort B)? best = null;
        int bestD = int.MaxValue;
        // Scans a box 10 blocks out horizontally, 12 below and 4 above. Cells past distance 12 are
        // skipped before any block is read.
        for (int dy = -12; dy <= 4; dy++)
            for (int dz = -10; dz <= 10; dz++)
                for (int dx = -10; dx <= 10; dx++)
                {
                    int d = dx * dx + dy * dy + dz * dz;
                    // Strict < keeps the first ore found among equally near ones. For example, ore
                    // at dx 3, dy -5 has d 34 and replaces anything at 34 or more.
                    if (d >= bestD || d > 144) continue;
                    ushort b = _world.GetBlock(x + dx, y + dy, z + dz);
                    // Cells where IsDelta holds are excluded from the search.
                    if (!Blocks.IsOre(b) || _world.IsDelta(x + dx, y + dy, z + dz)) continue;
                    best = (x + dx, y + dy, z + dz, b); bestD = d;
                }
        // The offset goes from the dog to the ore cell's centre. No ore reports 0.
        if (best is (var bx, var by, var bz, var bb))
            DogSniffed(bb, new Vector3(bx + 0.5f, by + 0.5f, bz + 0.5f) - dog.Pos);
        else DogSniffed(0, Vector3.Zero);
    }

    /// <summary>
    /// Takes ownership of _sniffDog and ignores the result if that dog no longer exists among the
    /// mobs.
    /// </summary>
    private void DogSniffed(ushort ore, Vector3 d)
    {
        var dog = _sniffDog;
        _sniffDog = null;
        if (dog == null || !_mobs.Mobs.Contains(dog)) return;
        if (ore == 0)
        {
            Say(T("Hunden snuser rundt … ingen malm her. Prøv et andet sted.", "Your dog sniffs about … no ore here. Try somewhere else.", "Kein Erz hier."));
            dog.DogDoing = 0;
            return;
        }
        // The dog walks to the ore horizontally for 15 s.
        dog.SniffTo = dog.Pos + new Vector3(d.X, 0, d.Z);
        dog.SniffFor = 15f;
        dog.Dog = DogMode.Follow;
        // Depth rounds -d.Y half to even and never goes below 0, so -6.5 reads as 6.
        int depth = Math.Max(0, (int)MathF.Round(-d.Y));
        string name = Items.Get(ore)?.NameIn(L.I) ?? Blocks.Defs[ore].Name;
        Say(T($"Hunden har fået færten af {name.ToLowerInvariant()}! Den viser dig stedet - grav ca. {depth} blokke ned",
              $"Your dog smells {name.ToLowerInvariant()}! It shows you the spot - dig about {depth} blocks down",
              $"Der Hund riecht {name}! Etwa {depth} Blöcke tief"));
        if (_fishTest || _sniffTest)
            Console.WriteLine($"SNIFF {Blocks.Defs[ore].Name} at {d.X:0.0} {d.Y:0.0} {d.Z:0.0}");
    }

    private void AimTick(float dt, bool playing)
    {
        var def = Items.Get(_inv.Held.Id);
        bool spear = _inv.Held.Id is Items.Spear or Items.IronSpear;
        bool bow = def != null && def.Kind == ItemKind.Bow;
        bool right = playing && Md(MouseButton.Right);
        bool left = playing && Md(MouseButton.Left);
        // Arrows are taken in priority order iron, bone, stone, wood. The result is 0 when none
        // are carried.
        var ammo = new ushort[] { Items.IronArrow, Items.BoneArrow, Items.StoneArrow, Items.WoodArrow }.FirstOrDefault(a => _inv.CountOf(a) > 0);
        // && binds tighter than ||, so aiming means a spear with right held, or a bow with right
        // held and ammo, or the aim test flag.
        bool aiming = spear && right || bow && right && ammo != 0 || _testAim;
        // _aim eases toward 0 or 1 at rate 10 per second. At dt 0.016 it closes 16% of the gap.
        _aim += ((aiming ? 1 : 0) - _aim) * Math.Min(1f, dt * 10f);
        // A spear reaches full charge after 1.1 s of holding left while aiming.
        if (spear && aiming && left) _charge = Math.Min(1f, _charge + dt / 1.1f);
        // Bow charge builds at Speed × (1 + 0.6 × Archery) / 1.3 per second. With Speed 1.3 and
        // Archery 0, that is full charge in one second.
        if (bow && aiming) _charge = Math.Min(1f, _charge + dt * def!.Speed * (1f + _me.Archery * 0.6f) / 1.3f);
        var eye = CameraEye();
        var fwd = _me.Forward;

        // Spyd: sigt med højre, lad op med venstre og slip venstre for at kaste
        if (spear && _wasLeft && !left && _charge > 0.05f && right)
        {
            var stack = _inv.Items[_inv.Selected];
            stack.Count = 1;
            _inv.Items[_inv.Selected].Count--;
            if (_inv.Items[_inv.Selected].Count <= 0) _inv.Items[_inv.Selected] = default;
            // Spear speed is 10–40 plus half the player's velocity. Damage is 0.7–2.0 times the
            // item's damage.
            _shots.Fire(stack, eye + fwd * 0.6f, fwd * (10f + _charge * 30f) + _me.Vel * 0.5f,
                        def!.Damage * (0.7f + _charge * 1.3f), true, false);
            _audio.Play("splash", Vector3.Zero, 0.3f, 2.4f);
            _swing = 1;
            _charge = 0;
        }

        // Bue: slip højre for at skyde
        if (bow && _wasRight && !right && _charge > 0.12f && ammo != 0)
        {
            var arrow = Items.Get(ammo);
            _inv.Take(ammo, 1);
            // Spread shrinks with archery and charge. Archery 0 at full charge gives 0.004.
            float spread = (1f - _me.Archery) * 0.02f * (1.2f - _charge);
            var dir = Vector3.Normalize(fwd + new Vector3((float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f,
                                                          (float)_rng.NextDouble() - 0.5f) * spread);
            // The arrow comes back only when Next(10) is below its Durability, a Durability/10
            // chance. Otherwise the shot carries a zero-count stack.
            ItemStack back = _rng.Next(10) >= arrow!.Durability ? default : new ItemStack(ammo, 1);
            // Speed is 14 plus charge × 34 × Speed / 1.3. Damage is the bow's damage times the
            // arrow's, scaled by 0.3–1.2.
            _shots.Fire(back.Empty ? new ItemStack(ammo, 0) : back, eye + fwd * 0.5f,
                        dir * (14f + _charge * 34f * def!.Speed / 1.3f),
                        def.Damage * arrow.Damage * (0.3f + _charge * 0.9f), false, false);
            _audio.Play("click", Vector3.Zero, 0.8f, 0.45f);
            _audio.Play("splash", Vector3.Zero, 0.15f, 3f);
            _me.Shots++;
            _inv.Wear(1);
            _charge = 0;
        }
        // Charge resets when not aiming, but is kept while a spear's right button stays down.
        if (!aiming && !(spear && right)) _charge = 0;
        // The previous frame's buttons are stored, so releases can be detected next frame.
        _wasLeft = left;
        _wasRight = right;

        // The hit callback applies damage and drops; a mob missing from the list afterwards counts
        // as a kill. The second callback leaves trail particles half the time. Returned non-empty
        // stacks go to the inventory.
        foreach (var got in _shots.Update(_world, _mobs, _me.Pos, dt,
                     (shot, mob) =>
                     {
                         foreach (var (did, dn) in HitMob(mob, shot.Damage, shot.Pos - shot.Vel, true))
                             _drops.Add(mob.Pos + new Vector3(0, 0.5f, 0), did, dn, 2.5f);
                         if (!_mobs.Mobs.Contains(mob))
                         {
                             GainXp(mob.Kind == MobKind.Zombie ? 5 : 2);
                             _kills++;
                         }
                         _audio.Play("hit.wool", Rel(shot.Pos), 1f, 0.8f);
                     },
                     p =>
                     {
                         if (_rng.NextDouble() < 0.5) _fx.Burst(43, p, 1, 0.05f, 0.05f);
                     }))
        {
            if (!got.Empty)
            {
                GiveStack(got);
                _audio.Play("pop", Vector3.Zero, 0.35f, 1.2f);
            }
        }
    }

    private void TreesTick(float dt)
    {
        // Iterates backwards so RemoveAt(i) does not skip the next tree.
        for (int i = _trees.Count - 1; i >= 0; i--)
        {
            var tree = _trees[i];
            float before = tree.Angle;
            bool landed = tree.Update(dt);
            // Each time the angle crosses a multiple of 1/6, one random part snaps. A non-log part
            // makes particles and, on local trees only, a stick.
            if ((int)(before * 6f) != (int)(tree.Angle * 6f) && tree.Parts.Count > 0)
            {
                var (off, pb) = tree.Parts[_rng.Next(tree.Parts.Count)];
                var at = Vector3.Transform(off, tree.Turn) + tree.Pivot;
                if (!IsLog(pb))
                {
                    if (!tree.Remote) _drops.Add(at, Items.Stick, 1, 1f);
                    _fx.Burst(pb, at, 8, 1.2f, 1.5f);
                }
                _audio.Play("hit.wood", Rel(at), 0.7f, 0.7f + (float)_rng.NextDouble() * 0.3f);
            }
            if (!landed) continue;

            var land = tree.Landing().ToList();
            var cells = land.Select(l => (l.Item1, l.Item2, l.Item3)).ToHashSet();
            // Stammen synker ned, så længe der er frit under alle stammeblokke
            int sink = 0;
            // The tree sinks up to 12 blocks while every log's landing cell has air, a plant,
            // liquid or another landing cell below it. For example, logs hovering over two empty
            // cells give a sink of 2.
            for (int d = 1; d <= 12; d++)
            {
                if (!land.Where(l => IsLog(l.Item4)).All(l =>
                    {
                        ushort under = _world.GetBlock(l.Item1, l.Item2 - d, l.Item3);
                        return under == 0 || Blocks.Defs[under].Shape == BlockShape.X || Blocks.IsLiquid(under)
                               || cells.Contains((l.Item1, l.Item2 - d, l.Item3));
                    }))
                    break;
                sink = d;
            }
            // Remote trees only show particles; the world change comes from elsewhere.
            foreach (var (x, y, z, b) in land)
            {
                if (tree.Remote)
                {
                    _fx.Burst(b, new Vector3(x + 0.5f, y - sink + 0.5f, z + 0.5f), 3, 0.9f, 1.2f);
                    continue;
                }
                int ty = y - sink;
                ushort under = _world.GetBlock(x, ty, z);
                // Unlike the sink test, liquid does not count as free here.
                bool free = under == 0 || Blocks.Defs[under].Shape == BlockShape.X;
                var pos = new Vector3(x + 0.5f, ty + 0.5f, z + 0.5f);
                // A log is placed if its cell is free and dropped as an item if not. Leaves are
                // placed 45% of the time when free; otherwise they burst, with 12% stick and 3%
                // apple chances.
                if (IsLog(b))
                {
                    if (free) SetNet(x, ty, z, b);
                    else _drops.Add(pos, b, 1, 2.5f);
                }
                else if (free && _rng.NextDouble() < 0.45) SetNet(x, ty, z, b);
                else
                {
                    _fx.Burst(b, pos, 4, 0.9f, 1.2f);
                    if (_rng.NextDouble() < 0.12) _drops.Add(pos, Items.Stick, 1, 1f);
                    if (_rng.NextDouble() < 0.03) _drops.Add(pos, Items.Apple, 1, 1f);
                }
            }
            // The impact point is 4 blocks along the fall direction. The player flashes hurt if
            // within 8 of it.
            var thud = tree.Pivot + tree.Dir * 4f;
            _audio.Play("break.wood", Rel(thud), 1f, 0.45f);
            _audio.Play("break.dirt", Rel(thud), 1f, 0.6f);
            _hurtFlash = Math.Max(_hurtFlash, Vector3.Distance(thud, _me.Pos) < 8f ? 0.25f : 0f);
            _trees.RemoveAt(i);
        }
    }
}
