/*
 * Handles game events by reacting with sounds, particle effects, localized chat messages, damage,
 * poison, knockback and XP, nearly all on the shared player `_me`, inventory `_inv`, `_audio`,
 * `_fx`, `_set` and the shared `_rng`. Messages pass Danish, English and German variants to `T`
 * and then to `Say`, and positional sounds go through `Rel` before `_audio.Play`. Small helpers
 * sample ground under the view, test whole-stack inventory fit, parse saved stacks, pick item sort
 * groups and place chain blocks through `SetNet`. Static tables hold a skin palette, texture and
 * shadow size choices, pixel-art icon rows, splash texts and search synonyms.
 */
using System.Linq;
using System.Numerics;
using LateCraft.Core;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.Input;
using StbTrueTypeSharp;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LiteNetLib;
using LiteNetLib.Utils;
using System.Text.Json;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Settings are written only when the name differs, so repeating the same name causes no save.
    /// </summary>
    void RememberName(string n) { if (n != _set.Name) { _set.Name = n; _set.Save(); } }
    /// <summary>
    /// Only about 60% of calls scream, at a random pitch between 0.85 and 1.15, placed 1.6 units
    /// above the mob's position.
    /// </summary>
    void OnZombieScream(Mob z) { if (_rng.NextDouble() < 0.6) _audio.Play("scream", Rel(z.Pos + new Vector3(0, 1.6f, 0)), 0.9f, .85f + (float)_rng.NextDouble() * 0.3f); }
    void OnItemBroke(ushort id) {
        // The first recipe producing the item decides the refund; with no recipe the player only
        // gets the generic message and nothing back.
        var r = Recipes.All.FirstOrDefault(rr => rr.Output == id);
        _audio.Play("break.stone", Vector3.Zero, 0.7f, 1.4f);
        if (r == null) { Say(T("Gik i stykker!", "It broke!", "Kaputt!")); return; }
        // Integer halving rounds down and zero counts are dropped, so a recipe of 3 of one input
        // and 1 of another returns 1 of the first and nothing of the second.
        var back = r.Inputs.Select(i => (i.Item1, i.Item2 / 2)).Where(b => b.Item2 > 0).ToList();
        foreach (var (bi, bc) in back) _inv.Add(bi, bc);
        Say((Items.Get(id)?.NameIn(L.I) ?? "") + T(" gik i stykker", " broke", " ist kaputt")
            + (back.Count > 0 ? " → " + string.Join(", ", back.Select(b => $"{b.Item2} {Items.Get(b.Item1)?.NameIn(L.I)}")) : ""));
    }
    void WearArmor(float amount) {
        // Each occupied armor slot gets exactly one wear point per call, whatever `amount` is.
        for (int i = 0; i < 4; i++) if (!_inv.Armor[i].Empty) {
            // The ref writes the wear into the stored slot itself rather than into a copy.
            ref int w = ref _inv.Armor[i].Wear; w++;
            // A missing item definition counts as durability 1, so such armor breaks on its first
            // wear; a broken slot is reset to `default`.
            if (w >= (Items.Get(_inv.Armor[i].Id)?.Durability ?? 1)) { Say(T("Din rustning gik i stykker", "Your armour broke", "Deine Rüstung ist kaputt")); _inv.Armor[i] = default; }
        }
    }
    void OnBlood(Vector3 p, float amount) { _fx.Blood(p, amount); }
    /// <summary>
    /// The dig sound is played only when the zombie is within 30 units of the player.
    /// </summary>
    void OnZombieDig(Mob z) { if (Vector3.Distance(z.Pos, _me.Pos) < 30) _audio.Play("break.dirt", Rel(z.Pos + Vector3.UnitY * .5f), 0.8f, .55f); }
    void OnStoneLanded(Vector3 at) {
        _audio.Play("hit.stone", Rel(at), 1f, 0.8f + (float)_rng.NextDouble() * 0.3f);
        // The message appears only if `Distract` reports at least one mob and the stone landed
        // more than 6 units away from the player.
        if (_mobs.Distract(at, 22f) > 0 && Vector3.Distance(at, _me.Pos) > 6) Say(T("Noget hørte stenen …", "Something heard the stone …", "Etwas hat den Stein gehört …"));
    }
    void OnVenomBite(Mob m) {
        // Only a spider with `ZType` 5 counts as the venomous queen; other spiders take the
        // weakest branch.
        bool venom = m.Kind == MobKind.Spider && m.ZType == 5;
        // Damage and poison pairs are snake 4 and 30, queen 6 and 25, and any other biter 3 and
        // 15.
        _me.Damage(m.Kind == MobKind.Snake ? 4 : venom ? 6 : 3);
        // `Max` means a bite never shortens poison that is already longer.
        _me.Poison = MathF.Max(_me.Poison, m.Kind == MobKind.Snake ? 30 : venom ? 25 : 15);
        Say(m.Kind == MobKind.Snake ? T("En giftslange bed dig! Find modgift.", "A venomous snake bit you! Find antidote.", "Eine Giftschlange hat dich gebissen!")
            : venom ? T("Grottedronningen bed dig - stærk gift!", "The Cave Queen bit you - strong poison!", "Die Höhlenkönigin hat dich gebissen!")
            : T("En kæmpeedderkop bed dig – gift!", "A giant spider bit you — poison!", "Eine Riesenspinne hat dich gebissen!"));
        _audio.Play(m.Kind == MobKind.Snake ? "hiss" : "skitter", Rel(m.Pos), 1f, 1f);
        // The tiny X offset keeps `Normalize` from getting a zero vector when player and mob share
        // X and Z; the push is then along +X.
        var away = Vector3.Normalize(new Vector3(_me.Pos.X - m.Pos.X, 0, _me.Pos.Z - m.Pos.Z) + new Vector3(0.001f, 0, 0)) * 3f;
        _me.Vel += away + new Vector3(0, 2f, 0);
    }
    /// <summary>
    /// Kind 1 gets a yellowish colour at 0.35 and every other kind a brown one at 0.18.
    /// </summary>
    void OnStain(Vector3 p, int kind) { _fx.Stain(p, kind == 1 ? new Vector3(0.55f, 0.48f, 0.08f) : new Vector3(0.22f, 0.13f, 0.05f), kind == 1 ? 0.35f : 0.18f); }
    void OnMobBorn(Mob m) { Say(T("Der er kommet en unge!", "A young one is born!", "Ein Junges ist geboren!")); GainXp(2f); }
    void OnKingRisen(Mob k) {
        Say(T("Zombiekongen er stået op af jorden! Fæld ham, og en portal åbner sig...",
              "The zombie king has risen! Bring him down and a portal will open...", "Der Zombiekönig ist auferstanden!"));
        _audio.Play("thunder", Vector3.Zero, 1f, .6f); _audio.Play("groan", Rel(k.Pos + new Vector3(0, 2.5f, 0)), 1f, .55f);
    }
    void OnKingGroan(Mob k) { _audio.Play("groan", Rel(k.Pos + new Vector3(0, 2.5f, 0)), 1f, .5f); }
    /// <summary>
    /// The portal opens at the spot where the king died.
    /// </summary>
    void OnKingDied(Mob k) { OpenPortal(k.Pos); }
    void OnBossAwake(Mob b) {
        Say(b.Kind == MobKind.Golem ? T("Klippen rejser sig - Stenkolossen er vågnet!", "The rock rises - the Stone Colossus is awake!", "Der Fels erhebt sich - der Steinkoloss ist erwacht!")
            : T("Grottedronningen har set dig! Hendes unger kommer...", "The Cave Queen has seen you! Her young are coming...", "Die Höhlenkönigin hat dich gesehen!"));
        _audio.Play(b.Kind == MobKind.Golem ? "thunder" : "skitter", Rel(b.Pos), 1f, b.Kind == MobKind.Golem ? .45f : .6f);
    }
    void OnBossSkitter(Mob b) { _audio.Play("skitter", Rel(b.Pos), 1f, .5f); }
    void OnColossusSlam(Mob b) {
        // The impact point lies 1.6 units ahead of the boss along its yaw, using sin for X and
        // negative cos for Z.
        var gp = b.Pos + new Vector3(MathF.Sin(b.Yaw), 0, -MathF.Cos(b.Yaw)) * 1.6f;
        // The block half a unit under the impact point tints the debris; air (0) is replaced by
        // block 9 so a burst is still shown.
        var stand = _world.GetBlock((int)MathF.Floor(gp.X), (int)MathF.Floor(gp.Y - .5f), (int)MathF.Floor(gp.Z));
        _fx.Burst(stand == 0 ? (ushort)9 : stand, gp + new Vector3(0, .2f, 0), 26, 1.6f, 2.2f);
        _audio.Play("thunder", Rel(gp), .9f, 1.6f); _audio.Hit(1, Rel(gp));
        float gd = Vector3.Distance(_me.Pos, gp);
        // Shake fades linearly to zero at 9 units, e.g. 4.5 units gives 0.5, and `Max` keeps any
        // stronger shake already running.
        if (gd < 9) _slamShake = MathF.Max(_slamShake, 1f - gd / 9f);
        if (gd < 4.2f && MathF.Abs(_me.Pos.Y - b.Pos.Y) < 2.5f && !_me.God)   // boulder radius + real reach
        {
            // Within 2.2 units the slam deals 6, otherwise 4, and the player is thrown 7 units
            // away and 5 up.
            _me.Damage(gd < 2.2f ? 6 : 4);
            var away = Vector3.Normalize(new Vector3(_me.Pos.X - b.Pos.X, 0, _me.Pos.Z - b.Pos.Z) + new Vector3(0.001f, 0, 0)) * 7f;
            _me.Vel += away + new Vector3(0, 5f, 0); Say(T("Kolossen ramte dig!", "The colossus hit you!", "Der Koloss hat dich getroffen!"));
        }
    }
    void OnBossDied(Mob b) {
        Say(b.Kind == MobKind.Golem ? T("Stenkolossen er faldet! Dens kerne gløder stadig...", "The Stone Colossus has fallen! Its core still glows...", "Der Steinkoloss ist gefallen!")
            : T("Grottedronningen er død! Hendes hugtand er din.", "The Cave Queen is dead! Her fang is yours.", "Die Höhlenkönigin ist tot!"));
        // Both bosses give the same 40 XP.
        GainXp(40);
    }
    void OnZombieHit(Mob z) {
        // Damage by `ZType` is 8 for 4, 6 for 3, 2 for 2 and 3 for any other type.
        var m = _me.ZombieHit(_rng, z.ZType == 4 ? 8 : z.ZType == 3 ? 6 : z.ZType == 2 ? 2 : 3);
        // `ZombieHit` can return a message, which is shown only when it is not null.
        if (m != null) Say(m);
        _audio.Play("groan", Rel(z.Pos + new Vector3(0, 1.6f, 0)), 1f, 1.1f);
        var away = Vector3.Normalize(new Vector3(_me.Pos.X - z.Pos.X, 0, _me.Pos.Z - z.Pos.Z) + new Vector3(0.001f, 0, 0)) * 4f;
        _me.Vel += away + new Vector3(0, 3f, 0);
    }
    /// <summary>
    /// Only the token's length is printed, never the token itself.
    /// </summary>
    void OnLoggedIn(string tok, string name) { _set.LcToken = tok; _set.Name = name; _set.Save(); Console.WriteLine($"LOGGED IN as {name}, token {tok.Length} chars"); }
    /// <summary>
    /// Distance in the X-Z plane only, so height differences are ignored.
    /// </summary>
    float FlatDistance(Mob m) => new Vector2(m.Pos.X - _me.Pos.X, m.Pos.Z - _me.Pos.Z).Length();

    /// <summary>
    /// Read once when the type is initialized; only the exact value "1" enables it.
    /// </summary>
    static readonly bool FlyTestLog = Environment.GetEnvironmentVariable("LC_TEST_FLYLOG") == "1";
    struct FlatAxes { public Vector3 Forward, Right; }
    /// <summary>
    /// Offsets the player position along the flat view axes, then puts Y 1.02 above the surface
    /// height of that block column.
    /// </summary>
    Vector3 GroundAhead(float ahead, float side, ref FlatAxes view)
    {
        var p = _me.Pos + view.Forward * ahead + view.Right * side;
        p.Y = _world.SurfaceY((int)MathF.Floor(p.X), (int)MathF.Floor(p.Z)) + 1.02f;
        return p;
    }
    bool LampPowered(int x, int y, int z) => _tech.Powered.Contains((x, y, z)); // a lamp is lit only while it has power
    bool IsMobBarred(Mob m) => m.Kind != MobKind.Trader && MobBarred(m.Kind, m.Pos);
    // Whole-stack fit only.
    bool FitsWhole(ItemStack st) => _inv.Items.Any(i => i.Empty || (i.Id == st.Id && i.Count + st.Count <= (Items.Get(i.Id)?.MaxStack ?? 64)));
    bool UnderGlass(int gx, int gy, int gz) => Farming.UnderGlass(_world, gx, gy, gz);
    bool HasItem(ushort a) => _inv.CountOf(a) > 0;
    void OnShotHitMob(Projectiles.Shot shot, Mob mob)
    {
        // `HitMob` gets the shot position one velocity step back, and every drop it returns spawns
        // half a unit above the mob.
        foreach (var (id, cnt) in HitMob(mob, shot.Damage, shot.Pos - shot.Vel, true))
            _drops.Add(mob.Pos + new Vector3(0, .5f, 0), id, cnt, 2.5f);
        // A kill is detected by the mob no longer being in the mob list after the hit; zombies
        // give 5 XP and other mobs 2.
        if (!_mobs.Mobs.Contains(mob)) { GainXp(mob.Kind == MobKind.Zombie ? 5 : 2); _kills++; }
        _audio.Play("hit.wool", Rel(shot.Pos), 1, .8f);
    }
    /// <summary>
    /// About half of the calls emit one particle of block 43.
    /// </summary>
    void SoulFlameSpark(Vector3 p) { if (_rng.NextDouble() < 0.5) _fx.Burst(43, p, 1, .05f, .05f); }
    /// <summary>
    /// Reads the block at height `h` above `_chainBase`, three units toward -Z, and looks up its
    /// name by block id.
    /// </summary>
    string ChainBlockName(int h) => Blocks.Defs[_world.GetBlock((int)_chainBase.X, (int)_chainBase.Y + h, (int)_chainBase.Z - 3)].Name;
    /// <summary>
    /// Places block 1 below the target, puts the block itself, then clears the two cells above it.
    /// </summary>
    void PlaceChainBlock(int x, int yy, int z, ushort b) { SetNet(x, yy - 1, z, 1); SetNet(x, yy, z, b); SetNet(x, yy + 1, z, 0); SetNet(x, yy + 2, z, 0); }
    /// <summary>
    /// A null value is shown as a dash.
    /// </summary>
    internal static string FormatCoords((int, int, int)? coords) { if (coords is not { } p) return "–"; return p.Item1 + ", " + p.Item2 + ", " + p.Item3; }
    /// <summary>
    /// Expects id, count, wear and enchantment in that order; fewer than four values, an unknown id
    /// or a count of zero or less all give an empty stack.
    /// </summary>
    internal static ItemStack StackFromArray(int[] data) { if (data.Length < 4 || Items.Get((ushort)data[0]) == null || data[1] <= 0) return default; return new ItemStack { Id = (ushort)data[0], Count = data[1], Wear = data[2], Ench = (byte)data[3] }; }
    /// <summary>
    /// Items with ids from `Gunpowder` to `Bullet` that match no listed kind sort with weapons (2);
    /// everything else left over goes last (7).
    /// </summary>
    internal static int ItemSortGroup(ItemDef d) => d.Kind switch { ItemKind.Tool => 1, ItemKind.Weapon or ItemKind.Bow => 2, ItemKind.Food => 3, ItemKind.Armor => 4, ItemKind.Block => 5, ItemKind.Seed => 6, _ => d.Id is >= Items.Gunpowder and <= Items.Bullet ? 2 : 7 };
    struct ModelFrame { public Vector3 CamPos; public float Idle; }
    void DrawPlayerModel(PSnap p, bool head, ref ModelFrame frame) {
        Models.Player(_modelV, p.Pos - frame.CamPos, p.Yaw, p.Pitch, p.Walk, p.Amt, p.Swing, p.Skin, p.Held, p.Sneak, false, p.Limbs, false, p.Off, _set.LeftHanded, !head, p.Armor, null, 0, null, 0, p.Gesture, frame.Idle); }
    /// <summary>
    /// Thirty-two fixed colours, each with 0xFF in its top byte.
    /// </summary>
    private static readonly uint[] SkinPalette = { 0xFF000000,0xFF3A3A3A,0xFF7A7A7A,0xFFBDBDBD,0xFFFFFFFF,0xFF5C3A21,0xFF8D5524,0xFFC68642,0xFFE0AC86,0xFFF1C27D,0xFFFFDBAC,0xFFB03A2E,0xFFE53935,0xFFFF7043,0xFFFFB300,0xFFFFEB3B,0xFF7CB342,0xFF2E7D32,0xFF00897B,0xFF26C6DA,0xFF1E88E5,0xFF2F7FD0,0xFF283593,0xFF2C3550,0xFF5E35B1,0xFF8E44AD,0xFFD81B60,0xFFF48FB1,0xFF4A3020,0xFFD9B44A,0xFF6D4C41,0xFF455A64 };
    /// <summary>
    /// Texture resolutions double from 8 to 512; shadow sizes double from 1024 to 16384.
    /// </summary>
    static readonly int[] TexRes = { 8, 16, 32, 64, 128, 256, 512 };
    static readonly int[] ShadowSizes = { 1024, 2048, 4096, 8192, 16384 };
    private sealed class Flier
    {
        public int X, Y, Z;
        public ushort Place, Block, Item;
        public Vector3 From, To;
        public double T0, T1;
        public float Spin;
        public bool Refund, Remote;
        public byte Style;
        /// <summary>
        /// Starts at -1; every other field keeps its C# default until set.
        /// </summary>
        public int WaitVer = -1;
    }
    /// <summary>
    /// Record equality compares the `Trust` array by reference, not by its contents.
    /// </summary>
    private sealed record LandClaim(int X, int Z, string Owner, string[] Trust);
    private sealed class PSnap
    {
        public int Id; public Vector3 Pos; public float Yaw, Pitch, Walk, Amt, Swing;
        public ushort Held, Off;   // weapon in the right / left hand
        public bool Sneak;
        public byte Limbs;
        public byte Gesture;
        public byte Flags;
        public Skin Skin; public ushort[] Armor;
    }
    // One recorded instant: the player, the other players and the mobs.
    private sealed class RFrame
    {
        /// <summary>
        /// The lists start out empty, so a new frame never holds null collections.
        /// </summary>
        public double T; public PSnap Me; public List<PSnap> Others = new();
        public (VehicleKind, Vector3, float)? Ride; // where you are (and what of), when riding
        public List<Mob> Mobs = new();
    }
    /// <summary>
    /// Each 7-character row gets an extra leading space, so every heart row is 8 characters wide.
    /// </summary>
    private static readonly string[] Heart = new[] { " XX XX ", "XwXXXXX", "XXXXXXX", " XXXXX ", "  XXX  ", "   X   " }.Select(r =>  " " + r).ToArray();
    /// <summary>
    /// Seven rows, each 7 characters wide, the same as the drumstick and bubble icons.
    /// </summary>
    private static readonly string[] Leg =  {
        " PPP   "," PPP   "," PPP   "," PPP   "," PPP   "," SSSS  "," SSSSS " };
    private static readonly string[] Drumstick = { "   MMM ", "  MhMMM", "  MMMMM", "   MMM ", "  BM   ", " B     ", "B B    " };
    private static readonly string[] Bubble = { "  ooo  ", " o..wo ", "o...w.o", "o.....o", "o.....o", " o...o ", "  ooo  " };
    /// <summary>
    /// Six rows of 7 characters.
    /// </summary>
    private static readonly string[] IconPick = {
"XXXXXX ",
" X  XX ",
"   W  X",
"  W   X",
" W     ",
"W      "
    };
    /// <summary>
    /// Eight Danish lines with no English or German variants.
    /// </summary>
    private static readonly string[] SplashSteps =
        { "Indlæser verdener …", "Pakker 4.096 shaders ud …", "Planter træer …", "Gemmer diamanter dybt nede …",
          "Fodrer zombierne …", "Fylder havet op …", "Tænder faklerne …", "Næsten klar …" };
    /// <summary>
    /// Each entry pairs the words a user may type, in Danish, English or German, with English name
    /// fragments; "chest" appears both among the armour fragments and as its own entry, so one word
    /// can reach several groups.
    /// </summary>
    private static readonly (string[], string[])[] SearchWords =
    {
        (new[] { "træ", "tre", "wood", "holz", "tree", "baum" }, new[] { "wood", "log", "plank", "oak", "birch", "spruce", "palm", "ash", "stick", "tree" }),
        (new[] { "sten", "stone", "stein", "rock" }, new[] { "stone", "cobble", "granite", "andesite", "diorite", "slate", "brick" }),
        (new[] { "jern", "iron", "eisen" }, new[] { "iron" }),
        (new[] { "guld", "gold" }, new[] { "gold" }),
        (new[] { "kobber", "copper", "kupfer" }, new[] { "copper" }),
        (new[] { "diamant", "diamond" }, new[] { "diamond" }),
        (new[] { "kul", "coal", "kohle" }, new[] { "coal", "charcoal" }),
        (new[] { "glas", "glass" }, new[] { "glass", "window" }),
        (new[] { "dør", "door", "tür" }, new[] { "door" }),
        (new[] { "trappe", "stair", "treppe" }, new[] { "stair" }),
        (new[] { "stige", "ladder", "leiter" }, new[] { "ladder" }),
        (new[] { "mad", "food", "essen" }, new[] { "bread", "meat", "apple", "carrot", "potato", "stew", "salad", "banana", "strawberry", "leg", "cake" }),
        (new[] { "kød", "meat", "fleisch" }, new[] { "meat", "beef", "pork", "chicken", "mutton", "leg" }),
        (new[] { "frø", "seed", "samen" }, new[] { "seed" }),
        (new[] { "strøm", "power", "strom", "el" }, new[] { "wire", "generator", "lamp", "switch", "fan", "battery", "solar" }),
        (new[] { "ledning", "kabel", "cable", "wire" }, new[] { "wire" }),
        (new[] { "lampe", "lamp", "lys", "light", "licht" }, new[] { "lamp", "torch", "lantern", "glow" }),
        (new[] { "fakkel", "torch", "fackel" }, new[] { "torch" }),
        (new[] { "sværd", "sword", "schwert" }, new[] { "sword" }),
        (new[] { "økse", "axe", "axt" }, new[] { "axe" }),
        (new[] { "hakke", "pickaxe", "spitzhacke" }, new[] { "pickaxe" }),
        (new[] { "skovl", "shovel", "schaufel" }, new[] { "shovel" }),
        (new[] { "rustning", "armor", "armour", "rüstung" }, new[] { "helmet", "chest", "legs", "boots" }),
        (new[] { "beton", "concrete" }, new[] { "concrete" }),
        (new[] { "uld", "wool", "wolle" }, new[] { "wool" }),
        (new[] { "sand" }, new[] { "sand" }),
        (new[] { "jord", "dirt", "erde" }, new[] { "dirt", "grass", "soil" }),
        (new[] { "blad", "blade", "leaves", "blätter" }, new[] { "leaves" }),
        (new[] { "blomst", "flower", "blume" }, new[] { "tulip", "daisy", "lavender", "bluebell", "flower", "rose" }),
        (new[] { "kiste", "chest", "truhe" }, new[] { "chest" }),
        (new[] { "ovn", "furnace", "ofen" }, new[] { "furnace" }),
        (new[] { "dykker", "dive", "tauch" }, new[] { "dive", "tank", "mask", "flashlight" }),
    };
}
