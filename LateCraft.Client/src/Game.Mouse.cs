/*
 * Turns one mouse click in the world into at most one game action, chosen from the held item and
 * whatever the camera ray meets. MouseAction tries its branches in a fixed priority order and
 * returns at the first one that acts, so a branch placed earlier hides every later one for the
 * same click. The middle button picks a block, the left button attacks or harvests, and the right
 * button uses, opens, feeds, repairs or builds, with block placement tried last. Most branches
 * share the ray from CameraEye along _me.Forward, the inventory _inv, and fields such as _swing,
 * _station and _overlay that the rest of Game reads. World edits go through SetNet, or through
 * SetBlock paired with a _net send, so the change also reaches the server.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    void MouseAction(MouseButton b)
    {
        // Without a loaded world no branch runs. held is looked up from the selected slot's id and
        // can be null, and every branch below treats a null held as an empty hand.
        if (_world == null) return;
        var held = Items.Get(_inv.Held.Id);
        if (b == MouseButton.Middle)
        {
            // The middle button only picks a block and skips all attack and use logic.
            PickBlock();
            return;
        }

        if (b == MouseButton.Left)
        {
            _swing = 1f;
            _breakPauseUntil = 0;

            // Skydevåben: hver patron bruges op, også når man rammer ved siden af
            if (held != null && held.Kind == ItemKind.Gun)
            {
                // Each shot first takes one bullet, even on a miss. With none, nothing fires and
                // the gun takes no wear.
                if (!_inv.Take(Items.Bullet, 1))
                {
                    Say(T("Ingen patroner", "No bullets", "Keine Patronen"));
                    return;
                }
                // Math.Max keeps a longer flash that is already running, so rapid shots never
                // shorten it. The pitch is randomised between 0.95 and 1.05.
                _flash = Math.Max(_flash, 0.15f);
                _audio.Play("gun", new Vector3(0.3f, -0.2f, -0.5f), 1f, 0.95f + (float)_rng.NextDouble() * 0.1f);
                // Only a remote player in sight within the gun's reach is hit. The last argument
                // of SendHit is true here and false for the bare melee hit on remote players
                // further down.
                var shot = PlayerInSight(held.Reach);
                if (shot != null) _net?.SendHit(shot.Id, held.Damage, true);
                // Wear is applied for every fired round, hit or miss.
                _inv.Wear(1);
                return;
            }

            // Køretøj
            Vehicle? ridden = _veh.Riding;
            // Vehicles can only be struck while not riding, within 4 units of the eye.
            Vehicle? vh = ridden == null ? _veh.Pick(CameraEye(), _me.Forward, 4f) : null;
            if (vh != null)
            {
                // Hits is kept on the vehicle itself, so the count goes on from earlier clicks.
                // The third hit removes the vehicle and returns its item.
                vh.Hits++;
                vh.Hurt = 1f;
                _audio.Hit(8, Rel(vh.Pos));
                if (vh.Hits >= 3)
                {
                    _veh.All.Remove(vh);
                    _inv.Add(vh.Item, 1);
                    var vehChest = vh.Chest;
                    // A vehicle carrying a chest also returns one item of id 36 and then every
                    // non-empty stack that was stored in it, each through GiveStack.
                    if (vehChest != null)
                    {
                        GiveStack(new ItemStack(36, 1));
                        foreach (var s in vehChest) if (!s.Empty) GiveStack(s);
                    }
                }
                return;
            }

            // Lig: med sværd eller økse kan man skære dele af kroppen
            var corpse = _mobs.PickCorpse(CameraEye(), _me.Forward, held?.Reach ?? 3.5f, out Vector3 wound);
            var mob = _mobs.Pick(CameraEye(), _me.Forward, held?.Reach ?? 3.5f);
            // A live mob wins over a corpse when the mob's centre is closer than the wound plus
            // 0.6. Example: wound at 3.0 and mob centre at 3.4 gives 3.4 < 3.6, so the corpse is
            // dropped and the mob is attacked instead.
            if (corpse != null && mob != null && Vector3.Distance(CameraEye(), mob.Pos + new Vector3(0, mob.H / 2, 0)) < Vector3.Distance(CameraEye(), wound) + 0.6f)
                corpse = null;
            // Cutting needs a sword or axe. With an empty hand held?.Tool is null and the pattern
            // fails, so the click goes on to a normal attack.
            if (corpse != null && held?.Tool is ToolKind.Sword or ToolKind.Axe)
            {
                // En væg/blok i vejen skærer tjek uden om – for ellers kunne man gøre et lig til uskade hvis man slog gennem en væg.
                var hit = Raycast.Cast(_world, CameraEye(), _me.Forward, held!.Reach);
                // Cutting goes ahead only when the wound is nearer than the first solid block plus
                // 0.3. Example: wall at 2.0 and wound at 2.2 cuts, while a wound at 2.4 does not.
                if (hit == null || Vector3.Distance(CameraEye(), wound) < hit.Value.Distance + 0.3f)
                {
                    var cut = _mobs.CutPart(corpse, wound);
                    // CutPart returns (id, count) pairs, each spawned 0.3 above the wound. Wear
                    // and the dirt sound come only when something was actually cut.
                    foreach (var (id, n) in cut) _drops.Add(wound + new Vector3(0, 0.3f, 0), id, n, 3f);
                    _audio.Play(cut.Count > 0 ? "break.dirt" : "hit.wool", Rel(wound), 0.9f, 0.7f);
                    if (cut.Count > 0) _inv.Wear(1);
                    return;
                }
            }

            var target = _mobs.Pick(CameraEye(), _me.Forward, held?.Reach ?? 3.5f);
            var blockHit = Raycast.Cast(_world, CameraEye(), _me.Forward, held?.Reach ?? 3.5f);
            // The mob is hit unless a block lies in front of it: the attack is refused when the
            // mob's position is at least 0.5 beyond the block hit. Example: block at 2.0 with the
            // mob at 2.6 is refused (2.6 >= 2.5), while a mob at 2.4 is hit.
            if (target != null && !(blockHit != null && Vector3.Distance(CameraEye(), target.Pos) >= blockHit.Value.Distance + 0.5f))
            {
                // Damage is the item's damage (1 for a bare hand) plus 1.5 per Sharpness level,
                // scaled by ArmFactor. Example: damage 4, Sharpness 2 and ArmFactor 0.5 give (4 +
                // 3) × 0.5 = 3.5.
                var dmg = (held?.Damage ?? 1f) + 1.5f * Enchants.Level(_inv.Held.Ench, Enchant.Sharpness);
                dmg *= _me.ArmFactor;
                // The last HitMob argument is true only for the knife or machete. Returned drops
                // with a zero count are skipped.
                foreach (var (drop, n) in HitMob(target, dmg, _me.Pos, _inv.Held.Id is Items.Knife or Items.Machete))
                    if (n > 0) _drops.Add(target.Pos + new Vector3(0, 0.5f, 0), drop, n, 2.5f);
                // A kill is detected by the mob having left _mobs.Mobs after HitMob. A zombie
                // gives 5 XP and any other mob 1.
                if (!_mobs.Mobs.Contains(target))
                {
                    GainXp(target.Kind == MobKind.Zombie ? 5 : 1);
                    _kills++;
                }
                // Bare hands take no wear here.
                if (held != null) _inv.Wear(1);
                return;
            }
            // Remote players are tried only when no mob qualified, using the same reach fallback
            // of 3.5.
            var remote = PlayerInSight(held?.Reach ?? 3.5f);
            if (remote != null)
            {
                _net?.SendHit(remote.Id, held?.Damage ?? 1f, false);
                _inv.Wear(1);
                return;
            }
        }
        else if (b == MouseButton.Right)
        {
            // hit (reach 5) and near (reach 4) are computed once and shared by most right-click
            // branches below.
            var hit = Raycast.Cast(_world, CameraEye(), _me.Forward, 5f);
            var near = _mobs.Pick(CameraEye(), _me.Forward, 4f);

            // Lig kan trækkes med tom hånd eller almindelige ting
            bool canDrag = held == null
                || ((held.Kind is ItemKind.Block or ItemKind.Tool or ItemKind.Weapon or ItemKind.Material or ItemKind.Medical)
                    && held.Id != Items.Spear && held.Id != Items.IronSpear && held.Id != Items.FishingRod && held.Id != Items.GlassBottle);
            // A corpse is only grabbed when no live mob is within 4, and only when the corpse is
            // not behind a block: the block must be farther than the grab point minus 0.4.
            var grabAt = Vector3.Zero;
            var grab = canDrag && near == null ? _mobs.PickCorpse(CameraEye(), _me.Forward, 3.2f, out grabAt) : null;
            if (grab != null && (hit == null || hit.Value.Distance > Vector3.Distance(CameraEye(), grabAt) - 0.4f))
            {
                // The grab snaps to the nearest part that is still attached and lies within 0.3 of
                // the grab point in world space. Bit i of Cut marks part i as cut, so cut parts
                // are skipped.
                var parts = MobManager.Parts(grab.M.Kind);
                var root = MobManager.CorpseRoot(grab, grab.M.Pos);
                int part = -1;
                float best = 0.3f;
                for (int i = 0; i < parts.Length; i++)
                {
                    if ((grab.Cut & 1 << i) != 0) continue;
                    float d = Vector3.Distance(Vector3.Transform(parts[i], root), grabAt);
                    if (d < best)
                    {
                        best = d;
                        part = i;
                    }
                }
                // Without a close part, _dragPart stays -1 and the grab point is stored in
                // corpse-local space through the inverse root, so the hold point moves with the
                // body.
                Matrix4x4.Invert(root, out var invRoot);
                _dragLocal = part >= 0 ? parts[part] : Vector3.Transform(grabAt, invRoot);
                _drag = grab;
                _dragPart = part;
                // The drag distance is clamped to 1.4–2.6. Example: a grab at 3.0 is held at 2.6.
                _dragDist = Math.Clamp(Vector3.Distance(CameraEye(), grabAt), 1.4f, 2.6f);
                _audio.Play("hit.wool", Rel(grabAt), 0.4f, 0.7f);
                return;
            }

            // Handelsmand
            if (near != null && near.Kind == MobKind.Trader)
            {
                // The station key is "shop" followed by the trader's Shop value, e.g. Shop 2 gives
                // "shop2". Setting _station, switching to the inventory overlay, Capture(false)
                // and ReturnCursor is the same screen-opening sequence used for carts, generators,
                // chests and crafting stations below.
                _station = "shop" + near.Shop;
                _overlay = Overlay.Inventory;
                Capture(false);
                ReturnCursor();
                _audio.Play("pop", Vector3.Zero, 0.5f, 1f);
                return;
            }

            // Malk en voksen ko med en tom flaske
            if (near != null && near.Kind == MobKind.Cow && _inv.Held.Id == Items.GlassBottle && near.Age >= 1f)
            {
                // Only a cow with Age of at least 1 is milked; one bottle is traded for one milk.
                _inv.Take(Items.GlassBottle, 1);
                GiveStack(new ItemStack(Items.Milk, 1));
                _audio.Play("cow", Rel(near.Pos + new Vector3(0, 1, 0)), 0.6f, 1.05f);
                Say(T("Frisk mælk", "Fresh milk", "Frische Milch"));
                return;
            }

            // Fiskestang
            if (held?.Id == Items.FishingRod)
            {
                // Each right click with the rod takes the next step in turn: land a fish during a
                // bite, else reel in a line that is out, else try to cast.
                if (_biteFor > 0f)
                {
                    LandFish();
                    return;
                }
                if (_fishAt > 0f)
                {
                    _fishAt = 0f;
                    Say(T("Du trak linen ind", "You reeled in", "Eingeholt"));
                    return;
                }
                var eye = CameraEye();
                // The ray is sampled every 0.25 from 1 to 14 units. The first water cell casts the
                // line there, and a solid block ends the search, so water behind a wall cannot be
                // fished.
                for (float t = 1f; t < 14f; t += 0.25f)
                {
                    var p = eye + _me.Forward * t;
                    var bl = _world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z));
                    if (bl == Blocks.Water)
                    {
                        CastLine(p);
                        return;
                    }
                    if (Blocks.IsSolid(bl)) break;
                }
                // With the rod held, the right click always ends here, so no later branch runs.
                Say(T("Kig på vand for at fiske", "Look at water to fish", "Schau aufs Wasser zum Angeln"));
                return;
            }

            // Køretøj: kiste i minevognen, åbn kisten eller sæt dig i
            var vehicle = _veh.Riding == null ? _veh.Pick(CameraEye(), _me.Forward, 4f) : null;
            // A minecart without a chest takes one chest item from the hand and gets an empty
            // store of ContainerStore.ChestSlots slots.
            if (vehicle != null && vehicle.Kind == VehicleKind.Minecart && vehicle.Chest == null && held != null && Blocks.IsChest(held.Id))
            {
                vehicle.Chest = new ItemStack[ContainerStore.ChestSlots];
                _inv.Take(held.Id, 1);
                _swing = 1f;
                _audio.Hit(36, Rel(vehicle.Pos));
                Say(T("Kisten står i vognen. Højreklik: åbn kisten · Shift + højreklik: sæt dig i", "The chest is in the cart. Right-click: open it · Shift + right-click: get in", "Die Truhe steht in der Lore. Rechtsklick: öffnen · Shift + Rechtsklick: einsteigen"));
                return;
            }
            // Sneaking skips opening the cart's chest and falls through to boarding.
            if (vehicle != null && vehicle.Chest != null && !_me.Sneaking)
            {
                _cartOpen = vehicle;
                _station = "cartchest";
                _overlay = Overlay.Inventory;
                Capture(false);
                ReturnCursor();
                _audio.Hit(36, Rel(vehicle.Pos));
                return;
            }
            if (vehicle != null)
            {
                _veh.Riding = vehicle;
                // Shift held from a Shift + right-click gets you off only when pressed anew.
                _boardShift = Kd(Key.ShiftLeft);
                return;
            }

            // Minevogn sættes kun på skinner
            if (held?.Id == Items.Minecart)
            {
                // Placing a cart needs a rail under the ray. The cart is set at the rail cell's
                // centre, 0.05 above its base, facing the player's yaw.
                var railHit = Raycast.Cast(_world, CameraEye(), _me.Forward, 5f);
                if (railHit is { } rail && Blocks.IsRail(rail.Block))
                {
                    _veh.Place(VehicleKind.Minecart, new Vector3(rail.X + 0.5f, rail.Y + 0.05f, rail.Z + 0.5f), _me.Yaw);
                    _inv.Take(held!.Id, 1);
                    _swing = 1f;
                    Say(T("Højreklik for at sætte dig i vognen. W: skub, S: brems, Shift: stå af. Strømskinner med strøm sætter fart på.", "Right-click to get in. W: push, S: brake, Shift: get out. Powered power rails speed it up.", "Rechtsklick zum Einsteigen. W: schieben, S: bremsen, Shift: aussteigen. Antriebsschienen mit Strom geben Schwung."));
                    return;
                }
                Say(T("Sæt minevognen på en skinne", "Put the minecart on a rail", "Setz die Lore auf eine Schiene"));
                return;
            }

            // Båd eller bil
            if (held != null && held.Kind == ItemKind.Vehicle)
            {
                // Boats and cars are placed 2.5 units ahead on the horizontal view direction, at
                // the player's feet height plus 0.6. Any vehicle item other than the boat becomes
                // a car.
                var spot = CameraEye() + new Vector3(_me.Forward.X, 0, _me.Forward.Z) * 2.5f;
                _veh.Place(held.Id == Items.Boat ? VehicleKind.Boat : VehicleKind.Car, new Vector3(spot.X, _me.Pos.Y + 0.6f, spot.Z), _me.Yaw);
                _inv.Take(held.Id, 1);
                _swing = 1f;
                Say(held.Id == Items.Boat
                    ? T("Højreklik for at sætte dig i båden. W/S: ro, A/D: drej, Shift: stå af.", "Right-click to get in the boat. W/S: row, A/D: turn, Shift: get out.", "Rechtsklick zum Einsteigen. W/S: rudern, A/D: drehen, Shift: aussteigen.")
                    : T("Højreklik for at køre. W/S: speeder, A/D: styr, Shift: stå ud.", "Right-click to drive. W/S: throttle, A/D: steer, Shift: get out.", "Rechtsklick zum Fahren. W/S: Gas, A/D: lenken, Shift: aussteigen."));
                return;
            }

            // Fodr et dyr
            var pet = held != null ? _mobs.Pick(CameraEye(), _me.Forward, 4f) : null;
            if (pet != null && (hit == null || Vector3.Distance(CameraEye(), pet.Pos) < hit.Value.Distance + 0.5f))
            {
                var fed = _mobs.Feed(pet, held!.Id);
                if (fed != null)
                {
                    _inv.Take(held.Id, 1);
                    Say(fed);
                    _swing = 1f;
                    _audio.Play("eat", Rel(pet.Pos), 0.6f, 1.3f);
                    return;
                }
            }

            // En blok der lige er blevet skadet kan gøres hel igen
            if (hit != null && _dmg.Fresh(hit.Value.X, hit.Value.Y, hit.Value.Z) && (held == null || held.Kind != ItemKind.Food))
            {
                var h = hit.Value;
                var was = _dmg.All[(h.X, h.Y, h.Z)].Block;
                _dmg.Forget(_world, h.X, h.Y, h.Z);
                _audio.Hit(was, Rel(new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f)));
                _swing = 1f;
                Say(T("Blokken er hel igen", "The block is whole again", "Der Block ist wieder ganz"));
                return;
            }
            // A block that is no longer fresh needs an item that Repairs accepts for its block.
            // Each click uses one item and passes 0.34 to Mend, and only a true result from Mend
            // gives the message.
            if (hit != null && held != null && _dmg.All.TryGetValue((hit.Value.X, hit.Value.Y, hit.Value.Z), out var hurt) && _dmg.Repairs(hurt.Block, held.Id))
            {
                var h = hit.Value;
                _inv.Take(held.Id, 1);
                if (_dmg.Mend(_world, h.X, h.Y, h.Z, 0.34f))
                    Say(T("Blokken er hel igen", "The block is whole again", "Der Block ist wieder ganz"));
                _audio.Hit(hurt.Block, Rel(new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f)));
                _swing = 1f;
                return;
            }

            // En dør lukkes ikke, hvis nogen står i døråbningen
            if (hit != null && !_me.Sneaking && Blocks.DoorPart(hit.Value.Block) is 64 or 65 or 67)
            {
                var h = hit.Value;
                int dy = h.Y;
                while (dy > 0 && Blocks.DoorPart(_world.GetBlock(h.X, dy, h.Z)) == 67) dy--;
                // The player is treated as a box 0.3 on each side. Example: standing at h.X + 1.2
                // gives 1.2 − 0.3 = 0.9 < 1, so the player is inside. Mobs use half their width W.
                bool meInside = _me.Pos.X + 0.3f > h.X && _me.Pos.X - 0.3f < h.X + 1
                    && _me.Pos.Z + 0.3f > h.Z && _me.Pos.Z - 0.3f < h.Z + 1
                    && _me.Pos.Y < dy + 2 && _me.Pos.Y + _me.Height > dy;
                if (meInside || _mobs.Mobs.Any(m =>
                        MathF.Abs(m.Pos.X - (h.X + 0.5f)) < 0.5f + m.W / 2f
                        && MathF.Abs(m.Pos.Z - (h.Z + 0.5f)) < 0.5f + m.W / 2f
                        && m.Pos.Y < dy + 2 && m.Pos.Y + m.H > dy))
                {
                    Say(T("Der står nogen i døråbningen", "Someone is standing in the doorway", "Jemand steht in der Tür"));
                    return;
                }
            }

            // Døre, kontakter og anden teknik
            if (hit != null && !_me.Sneaking && Tech.Use(_world, hit.Value.X, hit.Value.Y, hit.Value.Z, SetNet))
            {
                var h = hit.Value;
                _audio.Play(Blocks.IsDoor(h.Block) ? "hit.wood" : "click", Rel(new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f)), 0.8f, 0.8f);
                _swing = 0.5f;
                return;
            }

            // Farve: én farveklat rækker til fire blokke
            if (hit != null && held != null && held.Id >= Items.DyeFirst && held.Id < Items.DyeFirst + Blocks.Colors.Length)
            {
                var h = hit.Value;
                var painted = Painted(h.Block, held.Id - Items.DyeFirst);
                if (painted != 0 && painted != h.Block)
                {
                    if (LandBlocked(h.X, h.Z)) return;
                    int color = held.Id - Items.DyeFirst;
                    // Each colour keeps its own count. Trace: count 0 takes one dye and sets 4,
                    // then drops to 3; the next three clicks reach 2, 1 and 0, and the fifth click
                    // takes a new dye.
                    if (_paintLeft.GetValueOrDefault(color) <= 0)
                    {
                        _inv.Take(held.Id, 1);
                        _paintLeft[color] = 4;
                    }
                    _paintLeft[color]--;
                    SetNet(h.X, h.Y, h.Z, painted);
                    var at = new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f);
                    _audio.Play("hit.wool", Rel(at), 0.6f, 1.3f);
                    _swing = 0.6f;
                    _fx.Burst(painted, at, 10, 0.5f, 1.5f);
                    return;
                }
            }

            // Generator: fyld brændsel på eller åbn den
            if (hit != null && !_me.Sneaking && hit.Value.Block is 71 or 72)
            {
                var (gx, gy, gz) = (hit.Value.X, hit.Value.Y, hit.Value.Z);
                var fuel = FuelSlot(gx, gy, gz);
                // Fuel is added only when the held item burns and the slot is empty or holds the
                // same item below 64.
                if (held != null && FuelTime(held.Id) > 0f && (fuel[0].Empty || fuel[0].Id == held.Id && fuel[0].Count < 64))
                {
                    _inv.Take(held.Id, 1);
                    fuel[0] = fuel[0].Empty ? new ItemStack(held.Id, 1) : new ItemStack(fuel[0].Id, fuel[0].Count + 1);
                    SendFuel(gx, gy, gz);
                    // Remaining time is the current burn plus count × burn time, shown as whole
                    // minutes plus one. Example: 30 s burning plus 2 items of 80 s gives 190 s,
                    // shown as 4 min.
                    float left = GenBurning(gx, gy, gz) + fuel[0].Count * FuelTime(fuel[0].Id);
                    Say(T("Brændsel i generatoren: ", "Fuel in the generator: ", "Brennstoff im Generator: ") + $"{(int)(left / 60f) + 1} min " + T("strøm", "of power", "Strom"));
                    _audio.Play("hit.stone", Rel(new Vector3(gx + 0.5f, gy + 0.5f, gz + 0.5f)), 0.8f, 0.7f);
                    _swing = 1f;
                    return;
                }
                // Without fuel to add, or with a full slot, the generator screen opens at its
                // position and the server is asked for its contents.
                _furnaceAt = (gx, gy, gz);
                _station = "generator";
                _net?.SendChestOpen(gx, gy, gz);
                _overlay = Overlay.Inventory;
                Capture(false);
                ReturnCursor();
                return;
            }

            // Kiste
            if (hit != null && Blocks.IsChest(hit.Value.Block) && LandBlocked(hit.Value.X, hit.Value.Z)) return;
            if (hit != null && !_me.Sneaking && Blocks.IsChest(hit.Value.Block))
            {
                var h = hit.Value;
                _chestAt = (h.X, h.Y, h.Z);
                _station = "chest";
                _net?.SendChestOpen(h.X, h.Y, h.Z);
                // ChestPartner returns the offset to a joined chest; (0, 0) means a single chest.
                // A joined chest is also requested from the server.
                var (dx, dz) = Blocks.ChestPartner(_world.GetBlock, h.X, h.Y, h.Z);
                _chest2 = dx == 0 && dz == 0 ? null : (h.X + dx, h.Y, h.Z + dz);
                if (_chest2 is { } other) _net?.SendChestOpen(other.Item1, other.Item2, other.Item3);
                _overlay = Overlay.Inventory;
                Capture(false);
                ReturnCursor();
                _audio.Hit(36, Rel(new Vector3(h.X + 0.5f, h.Y + 0.5f, h.Z + 0.5f)));
                return;
            }

            // Brændsel direkte i ovnen
            if (hit != null && !_me.Sneaking && Blocks.IsFurnace(hit.Value.Block) && FuelTime(_inv.Held.Id) > 0f)
            {
                var (fx, fy, fz) = (hit.Value.X, hit.Value.Y, hit.Value.Z);
                // slot is a ref to the stored array element, so assigning it or incrementing Count
                // changes the furnace's fuel stack itself. The full check uses the item's
                // MaxStack, or 64 without a definition.
                ref var slot = ref FuelSlot(fx, fy, fz)[0];
                if (!slot.Empty && (slot.Id != _inv.Held.Id || slot.Count >= (Items.Get(slot.Id)?.MaxStack ?? 64)))
                {
                    Say(T("Ovnens brændselsfelt er fuldt.", "The furnace's fuel slot is full.", "Das Brennstofffach ist voll."));
                    return;
                }
                var fuelId = _inv.Held.Id;
                _inv.Take(fuelId, 1);
                if (slot.Empty) slot = new ItemStack(fuelId, 1);
                else slot.Count++;
                SendFuel(fx, fy, fz);
                BurnFurnace((fx, fy, fz), 0f);
                _audio.Play("hit.gravel", Rel(new Vector3(fx + 0.5f, fy + 0.5f, fz + 0.5f)), 0.7f, 0.8f);
                // The shown seconds are read from _furnaceFuel after BurnFurnace has run for the
                // added fuel.
                int secs = (int)_furnaceFuel.GetValueOrDefault((fx, fy, fz));
                Say(T($"Ovnen brænder ({secs} s)", $"The furnace burns ({secs} s)", $"Der Ofen brennt ({secs} s)"));
                _swing = 1f;
                return;
            }

            // Arbejdsbord, fortryllelsesbord og ovn
            if (hit != null && !_me.Sneaking && (hit.Value.Block is 28 or 52 || Blocks.IsFurnace(hit.Value.Block)))
            {
                var h = hit.Value;
                _station = h.Block switch
                {
                    28 => "table",
                    52 => "enchant",
                    _ => "furnace",
                };
                if (_station == "furnace")
                {
                    _furnaceAt = (h.X, h.Y, h.Z);
                    _net?.SendChestOpen(h.X, h.Y, h.Z);
                }
                _overlay = Overlay.Inventory;
                Capture(false);
                ReturnCursor();
                return;
            }

            // Så frø i pløjet jord
            ushort plant = held != null ? Farming.PlantFor(held.Id) : (ushort)0;
            if (plant != 0 && hit != null && hit.Value.Block == 44 && hit.Value.Face == 2 && _world.GetBlock(hit.Value.X, hit.Value.Y + 1, hit.Value.Z) == 0)
            {
                var h = hit.Value;
                SetNet(h.X, h.Y + 1, h.Z, plant);
                _inv.Take(held!.Id, 1);
                _swing = 1f;
                _audio.Hit(3, Rel(new Vector3(h.X + 0.5f, h.Y + 1, h.Z + 0.5f)));
                return;
            }

            // Hakke: pløj jorden
            if (held != null && held.Tool == ToolKind.Hoe && hit != null && hit.Value.Block is Blocks.Dirt or Blocks.Grass or Blocks.SnowGrass)
            {
                var (tx, ty, tz) = (hit.Value.X, hit.Value.Y, hit.Value.Z);
                // Plants of cross shape above the tilled block are cleared first; any other block
                // above stops the hoe. Cells at 256 or above count as empty.
                ushort above = ty + 1 < 256 ? _world.GetBlock(tx, ty + 1, tz) : (ushort)0;
                if (above != 0 && Blocks.Defs[above].Shape != BlockShape.Cross) return;
                if (above != 0)
                {
                    _world.SetBlock(tx, ty + 1, tz, 0, true);
                    _net?.SendBlock(tx, ty + 1, tz, 0);
                }
                _world.SetBlock(tx, ty, tz, 44, true);
                _net?.SendBlock(tx, ty, tz, 44);
                _inv.Wear(1);
                _swing = 1f;
                return;
            }

            if (held != null && held.Kind == ItemKind.Medical)
            {
                UseMedical(held.Id);
                return;
            }

            if (held != null && held.Kind == ItemKind.Xp)
            {
                _inv.Take(held.Id, 1);
                // Each XP item gives 3 XP.
                GainXp(3f);
                _audio.Play("chime", Vector3.Zero, 0.4f, 1.5f);
                return;
            }

            // Rustning byttes med det, man har på
            if (held != null && held.Kind == ItemKind.Armor)
            {
                int armorSlot = held.ArmorSlot;
                (_inv.Items[_inv.Selected], _inv.Armor[armorSlot]) = (_inv.Armor[armorSlot], _inv.Items[_inv.Selected]);
                _audio.Play("click", Vector3.Zero, 0.6f, 0.6f);
                Say(T("Taget på: ", "Put on: ", "Angezogen: ") + held.NameIn(L.I));
                return;
            }

            // Planter
            if (held != null && held.Kind == ItemKind.Plant && hit != null && hit.Value.Face == 2 && _world.GetBlock(hit.Value.X, hit.Value.Y + 1, hit.Value.Z) == 0)
            {
                var (sx, sy, sz) = (hit.Value.X, hit.Value.Y, hit.Value.Z);
                var under = hit.Value.Block;
                // Grass seeds turn dirt or block 44 into grass, or add Grass2 above grass. Flower
                // seeds on grass give a rose or block 40 with even odds. Any other pair ends the
                // click without using the item.
                if (held.Id == Items.GrassSeeds && under is Blocks.Dirt or 44) SetNet(sx, sy, sz, Blocks.Grass);
                else if (held.Id == Items.GrassSeeds && under == Blocks.Grass) SetNet(sx, sy + 1, sz, Blocks.Grass2);
                else if (held.Id == Items.FlowerSeeds && under == Blocks.Grass) SetNet(sx, sy + 1, sz, _rng.Next(2) == 0 ? Blocks.Rose : (ushort)40);
                else return;
                _inv.Take(held.Id, 1);
                _swing = 1f;
                _audio.Hit(3, Rel(new Vector3(sx + 0.5f, sy + 1, sz + 0.5f)));
                return;
            }

            // Radio: slukket → station → walkie-talkie
            if (held != null && held.Kind == ItemKind.Radio)
            {
                // The mode cycles 0 → 1 → 2 → 0.
                _radioMode = (_radioMode + 1) % 3;
                Say(_radioMode switch
                {
                    1 => "Radio: JalteTro FM",
                    2 => T("Radio: walkie-talkie – hold V for at tale med alle med radio", "Radio: walkie-talkie — hold V to talk to everyone with a radio", "Funk: Walkie-Talkie — V halten zum Sprechen"),
                    _ => "Radio slukket",
                });
                _audio.Play("click", Vector3.Zero, 0.8f, 0.7f);
                return;
            }

            // Mad
            if (held != null && held.Kind == ItemKind.Food)
            {
                // Eating is allowed while queued healing still leaves health below max, queued
                // stamina leaves stamina below max, or Nourish is under 0.9. Example: health 18,
                // FoodHeal 0 and max 20 allows a bite.
                if (_me.Health + _me.FoodHeal < _me.MaxHealth || _me.Stamina + _me.StaminaFill < _me.MaxStamina || _me.Nourish < 0.9f)
                {
                    _inv.Take(held.Id, 1);
                    int value = Items.FoodValue(held.Id);
                    // Milk and juice give the bottle back.
                    if (held.Id == Items.Milk || held.Id == Items.Juice) _inv.Add(Items.GlassBottle, 1);
                    float nourish;
                    bool protein, fiber;
                    // MoreFood takes precedence; the switch below is only the fallback table of
                    // nourish, protein and fiber.
                    if (Items.MoreFood(held.Id) is { } more)
                        (_, nourish, protein, fiber) = more;
                    else
                        (nourish, protein, fiber) = held.Id switch
                        {
                            Items.CookedMeat => (0.45f, true, false),
                            Items.RawMeat => (0.08f, true, false),
                            Items.Bread => (0.3f, false, true),
                            Items.BakedPotato => (0.32f, false, true),
                            Items.Potato => (0.1f, false, true),
                            Items.Carrot => (0.12f, false, false),
                            _ => (0.08f, false, false),
                        };
                    // Cooked zombie infects at 12%, and other zombie food at 50%. Only healthy limbs
                    // among the first four can be chosen, and with none nothing happens.
                    if (Items.IsZombie(held.Id) && _rng.NextDouble() < (held.Id == Items.CookedZombie ? 0.12 : 0.5))
                    {
                        var healthy = Enumerable.Range(0, 4).Where(i => _me.Limbs[i] == LimbState.Healthy).ToList();
                        if (healthy.Count > 0)
                        {
                            int limb = healthy[_rng.Next(healthy.Count)];
                            _me.Limbs[limb] = LimbState.Infected;
                            _me.Infection[limb] = 0.05f;
                            Say(T("Det smagte råddent … din " + PlayerBody.LimbName(limb) + " er inficeret!", "That tasted rotten … your " + PlayerBody.LimbName(limb) + " is infected!", "Das schmeckte faulig … infiziert!"));
                        }
                    }
                    // The well-fed message appears only when MealBoost goes from zero to positive
                    // during this meal.
                    bool wasFed = _me.MealBoost > 0f;
                    _me.Eat(nourish, protein, fiber);
                    if (!wasFed && _me.MealBoost > 0f)
                        Say(T("Et rigtigt måltid – du er mæt og stærk (stamina holder længe)", "A proper meal — well fed (stamina lasts long)", "Eine richtige Mahlzeit — satt und stark"));
                    // Stamina gets 1.5 × food value plus 4 more for milk. Example: value 4 gives
                    // 6, or 10 for milk. Health is queued as FoodHeal rather than added at once.
                    _me.StaminaFill += value * 1.5f + (held.Id == Items.Milk ? 4 : 0);
                    _me.FoodHeal += value;
                    // The longer message appears when food cannot heal yet and stamina with the
                    // queued fill stays below 70%.
                    Say(_me.CanHealFromFood || _me.Stamina + _me.StaminaFill >= _me.MaxStamina * 0.7f
                        ? $"Mmm… +{value}"
                        : T($"Mmm… +{value} (liv kommer først tilbage når du har 7 af 10 ben)", $"Mmm… +{value} (health only returns with 7 of 10 legs)", $"Mmm… +{value} (Leben erst ab 7 von 10 Beinen)"));
                    _audio.Play("eat", new Vector3(0, -0.2f, -0.3f), 0.9f, 0.9f + (float)_rng.NextDouble() * 0.2f);
                }
                // Food that cannot be eaten still ends the click, so it is never placed.
                return;
            }

            // Blokke der stadig er i luften kan man også bygge videre på
            if (_fliers.Count > 0 && Raycast.Cast(_world, CameraEye(), _me.Forward, 5f, PendingAt) is { } pending
                && (hit == null || pending.Distance < hit.Value.Distance - 0.0001f))
                hit = pending;
            if (hit == null) return;

            // Høj dør: tre blokke høj
            if (held?.Id == Items.TallDoor)
            {
                var (ax, ay, az) = hit.Value.Adjacent;
                if (LandBlocked(ax, az)) return;
                // A tall door needs three free cells at the adjacent spot, and the player's column
                // must not overlap it. The bottom part is 63 when the view is mainly along X and
                // 62 otherwise, with two parts 66 above it.
                for (int k = 0; k < 3; k++)
                {
                    if (_world.GetBlock(ax, ay + k, az) != 0)
                    {
                        Say(T("Der skal være 3 blokke fri til en høj dør", "A tall door needs 3 free blocks", "Braucht 3 freie Blöcke"));
                        return;
                    }
                }
                if (_me.Pos.X + 0.3f > ax && _me.Pos.X - 0.3f < ax + 1 && _me.Pos.Z + 0.3f > az && _me.Pos.Z - 0.3f < az + 1) return;
                SetNet(ax, ay, az, MathF.Abs(_me.Forward.X) > MathF.Abs(_me.Forward.Z) ? (ushort)63 : (ushort)62);
                SetNet(ax, ay + 1, az, 66);
                SetNet(ax, ay + 2, az, 66);
                if (!_creative) _inv.Take(held!.Id, 1);
                _audio.Hit(8, Rel(new Vector3(ax + 0.5f, ay + 1, az + 0.5f)));
                _swing = 1f;
                return;
            }

            // Byg en blok – uden blok i hånden bruges faklen i den anden hånd
            bool fromOffhand = false;
            // With no block in hand, only the offhand item with id 35 can be placed; any other
            // offhand item ends the click.
            if (held == null || held.Kind != ItemKind.Block)
            {
                if (_inv.Offhand.Id != 35 || _inv.Offhand.Count <= 0) return;
                held = Items.Get(35);
                fromOffhand = true;
            }
            var (px, py, pz) = hit.Value.Adjacent;
            if (LandBlocked(px, pz)) return;
            // A cell is taken when a local flier (WaitVer < 0, not Remote) is already heading to
            // it, so two blocks never aim at one cell.
            foreach (var f in _fliers)
                if (f.WaitVer < 0 && !f.Remote && f.X == px && f.Y == py && f.Z == pz) return;
            // The uint cast also rejects negative heights, so py must lie in 0–255.
            if (!_world.InBounds(px, pz) || (uint)py >= 256) return;
            var there = _world.GetBlock(px, py, pz);
            // Only air, liquids and cross-shaped blocks may be replaced.
            if (there != 0 && !Blocks.IsLiquid(there) && Blocks.Defs[there].Shape != BlockShape.Cross) return;
            var cell = new Vector3(px, py, pz);
            // Solid blocks may not overlap the player's box, using the same 0.3 half-width as the
            // door checks.
            if (Blocks.IsSolid(held!.Block)
                && _me.Pos.X + 0.3f > cell.X && _me.Pos.X - 0.3f < cell.X + 1f
                && _me.Pos.Z + 0.3f > cell.Z && _me.Pos.Z - 0.3f < cell.Z + 1f
                && _me.Pos.Y < cell.Y + 1f && _me.Pos.Y + _me.Height > cell.Y)
                return;

            ushort place = held.Block;
            // Fakkel på en væg
            if (place == 35 && hit.Value.Face is 0 or 1 or 4 or 5)
            {
                place = (ushort)(hit.Value.Face switch
                {
                    0 => 79,
                    1 => 80,
                    4 => 81,
                    _ => 82,
                });
            }
            if (Blocks.IsStair(place))
            {
                var fwd = _me.Forward;
                // yAt is the height of the hit point within the hit block. Example: eye at 65.6,
                // Forward.Y −0.2 and distance 2 give 65.2 − 65 = 0.2, so the stair is upright.
                // Face 3 always flips the stair and face 2 never does.
                float yAt = CameraEye().Y + fwd.Y * hit.Value.Distance - hit.Value.Y;
                bool upsideDown = hit.Value.Face == 3 || hit.Value.Face != 2 && yAt > 0.5f;
                // Direction index comes from the dominant horizontal axis of the view: +X 0, −X 1,
                // +Z 2, −Z 3. Faced chests and furnaces use a different mapping.
                place = Blocks.StairOf(Blocks.StairKind(place), MathF.Abs(fwd.X) > MathF.Abs(fwd.Z) ? (fwd.X > 0f ? 0 : 1) : (fwd.Z > 0f ? 2 : 3), upsideDown);
            }
            // Wind fans use the same direction indices as stairs, added to WindFanFirst.
            if (place == Blocks.WindFanFirst)
            {
                var fwd = _me.Forward;
                place = (ushort)(Blocks.WindFanFirst + (MathF.Abs(fwd.X) > MathF.Abs(fwd.Z) ? (fwd.X > 0f ? 0 : 1) : (fwd.Z > 0f ? 2 : 3)));
            }
            // A lower door part needs a free cell above. Its upper part (66 in the same style) is
            // set at once through SetNet, while the lower part goes through the normal placement
            // below.
            if (Blocks.IsDoor(place) && Blocks.DoorPart(place) == 62)
            {
                if (_world.GetBlock(px, py + 1, pz) != 0) return;
                int style = Blocks.DoorStyle(place);
                place = Blocks.DoorOf(style, MathF.Abs(_me.Forward.X) > MathF.Abs(_me.Forward.Z) ? (ushort)63 : (ushort)62);
                SetNet(px, py + 1, pz, Blocks.DoorOf(style, 66));
            }
            // Blocks 29 and 36 face +X as 1, −X as 0, +Z as 5 and −Z as 4.
            if (place is 29 or 36)
            {
                var fwd = _me.Forward;
                place = Blocks.Faced(place, MathF.Abs(fwd.X) > MathF.Abs(fwd.Z) ? (fwd.X > 0f ? 1 : 0) : (fwd.Z > 0f ? 5 : 4));
            }

            // Doors, offhand items, camera modes other than 0, or a fly time of about zero place
            // the block at once; all other blocks fly in.
            if (Blocks.IsDoor(place) || fromOffhand || _camMode != 0 || _set.FlyTime * _slowFly <= 0.01f)
            {
                Land(px, py, pz, place, held.Block, false);
            }
            else
            {
                // Blokken flyver fra hånden hen på sin plads
                var hover = Models.HoverPoint((float)(_time % 10000));
                var fwd = _me.Forward;
                // The hover point is built from the player's right vector, taken from yaw, and up
                // = right × forward, so the start stays tied to the view.
                var right = Vector3.Normalize(new Vector3(MathF.Cos(_me.Yaw), 0, MathF.Sin(_me.Yaw)));
                var up = Vector3.Cross(right, fwd);
                var start = CameraEye() + right * hover.X + up * hover.Y - fwd * hover.Z;
                var end = new Vector3(px + 0.5f, py + 0.5f, pz + 0.5f);
                // Flight time scales with distance by clamp(0.75 + d/16, 0.75, 1.4). Example: d =
                // 8 gives 1.25, and with FlyTime 0.3 and _slowFly 1 the flight lasts 0.375 s.
                float flyTime = _set.FlyTime * Math.Clamp(0.75f + Vector3.Distance(start, end) / 16f, 0.75f, 1.4f) * _slowFly;
                _fliers.Add(new Flier
                {
                    X = px,
                    Y = py,
                    Z = pz,
                    Place = place,
                    Block = held.Block,
                    Item = held.Id,
                    From = start,
                    To = end,
                    T0 = _time,
                    T1 = _time + flyTime,
                    Spin = (float)(_time * 1.4 % (MathF.PI * 2)),
                    Refund = !_creative,
                    Style = (byte)_set.FlyStyle,
                });
                // Other players get the start point and flight time, so they can replay the same
                // flight.
                _net?.SendFly(start, px, py, pz, place, flyTime, (byte)_set.FlyStyle);
                if (_set.FlyStyle == 1)
                    _audio.Play("throw", Vector3.Zero, 0.25f, 1.6f);
                else if (_set.WhooshVolume > 0.01f)
                    _audio.Play("whoosh", Vector3.Zero, 0.45f * _set.WhooshVolume, Math.Clamp(0.75f / flyTime, 0.6f, 1.8f));
            }
            _me.LearnFromPlace(held.Block);
            // The item is used up at the click even though a flier lands later; the flier's Refund
            // flag, false in creative, is kept on it. An offhand stack that reaches zero is reset
            // to default.
            if (!_creative)
            {
                if (fromOffhand)
                {
                    _inv.Offhand.Count--;
                    if (_inv.Offhand.Count <= 0) _inv.Offhand = default;
                }
                else
                {
                    _inv.Take(held.Id, 1);
                }
            }
            _swing = 1f;
        }
    }
}
