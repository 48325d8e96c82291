using System.Numerics;

namespace LateCraft.Core;

/// <summary>Player footprint + physics (Minecraft-ish: 0.6 x 1.8 x 0.6, eye 1.62). Shared client/server.</summary>
public sealed class PlayerBody
{
    public const float Width = 0.6f, HeightStand = 1.8f, HeightSneak = 1.5f, Eye = 1.62f;
    public Vector3 Pos, Vel, Wind;
    public float Yaw, Pitch;
    public float Health = 20, MaxHealth = 20, Scale = 1f, Stamina = 20, MaxStamina = 20, Air = 10, MaxAir = 10, Nourish = 0.6f; // nourish: 0 = starving, 1 = well fed
    /// <summary>Fresh meat (game time) — eaten together with a starchy food it's the "meal" that speeds healing.</summary>
    private double _lastMeat = -999, _lastStarch = -999;
    public void Eat(float nourish, bool meat, bool starch)
    {
        Nourish = MathF.Min(1, Nourish + nourish);
        if (meat) _lastMeat = _clock;
        if (starch) _lastStarch = _clock;
        // Both foods must fall within 300 s of game time. MealBoost counts down 600 s in Step.
        if (_clock - _lastMeat < 300 && _clock - _lastStarch < 300) MealBoost = 600;   // a "meal": noticeably faster mending for a while
    }
    public bool OnGround, InWater, Sneaking, Sprinting, Flying;
    private float _runUp;       // sneak↔sprint is a smooth ramp, not a ±0.4 m/s snap
    private float _drownTick, _fallStart = float.NaN;
    /// <summary>Skill counters — grinding brings a (very modest) max-stamina bonus through Endurance.</summary>
    public float RunDistance, DigCount, Shots;
    public float Endurance => MathF.Min(1, RunDistance / 4000f);
    public float Strength => MathF.Min(1, DigCount / 1500f);
    public float Archery => MathF.Min(1, Shots / 300f);
    /// <summary>Food only heals while stamina is up.</summary>
    public bool CanHealFromFood => Stamina >= MaxStamina * .7f;
    public float MealBoost, StaminaFill, FoodHeal, CureHeal;   // food/water/cure can't exceed the tank — excess is dumped
    private double _clock;
    public bool HeadUnderwater;
    public Knowledge Known;   // what this character has figured out (persisted) — gates recipes and blueprints
    public int ToolsMade;     // the way to smithing runs through actually making the tools
    public bool God;          // persisted dev switch (/god): invulnerable + fly
    public float ArmorProtect; // 0..1 damage reduction from worn armour (set each tick by the server)
    /// <summary>State of each limb: 0 left arm, 1 right arm, 2 left leg, 3 right leg (packed 2 bits each in <see cref="LimbBits"/>).
    /// <see cref="Infection"/> holds how far an infected limb has gone, 0..1.</summary>
    public readonly LimbState[] Limbs = new LimbState[4];
    public readonly float[] Infection = new float[4];
    public float Bleeding, Poison;
    private float _poisonTick, _sickTick, _bleedTick;
    public static readonly string[] LimbDa = { "venstre arm", "højre arm", "venstre ben", "højre ben" };
    public static string LimbName(int i) => L.T(LimbDa[i],
        new[] { "left arm", "right arm", "left leg", "right leg" }[i],
        new[] { "linker Arm", "rechter Arm", "linkes Bein", "rechtes Bein" }[i]);
    /// <summary>
    /// Limb i occupies bits 2i..2i+1, so every LimbState value must fit in 2 bits.
    /// </summary>
    public byte LimbBits { get { int b = 0; for (int i = 0; i < 4; i++) b |= (byte)Limbs[i] << (i * 2); return (byte)b; } }
    public static LimbState LimbOf(byte bits, Limb l) => (LimbState)((bits >> ((byte)l * 2)) & 3);
    /// <summary>
    /// Both legs multiply: two missing legs give 0.16 speed, and one missing leg with one
    /// prosthesis gives 0.38.
    /// </summary>
    public float LegFactor { get { float f = 1; for (int i = 2; i < 4; i++) f *= Limbs[i] switch { LimbState.Missing => .4f, LimbState.Prosthesis => .95f, LimbState.Infected => Infection[i] > .6f ? .85f : 1f, _ => 1f }; return f; } }   // a far-gone infection makes you limp
    /// <summary>Working with missing arms: the right arm counts for more than the left.</summary>
    public float ArmFactor => (Limbs[1] switch { LimbState.Missing => .4f, LimbState.Prosthesis => .95f, _ => 1f })
                            * (Limbs[0] switch { LimbState.Missing => .75f, LimbState.Prosthesis => .95f, _ => 1f });
    /// <summary>Jumping needs both legs.</summary>
    public bool CanJump => Limbs[2] != LimbState.Missing && Limbs[3] != LimbState.Missing;

    /// <summary>A zombie's hit: damage, maybe bleeding, maybe an infected limb. Returns a message to show, or null.</summary>
    public string? ZombieHit(Random r, float dmg)
    {
        Damage(dmg);
        string? msg = null;
        if (r.NextDouble() < .35) { Bleeding = Math.Max(Bleeding, 40); msg = L.T("Du bløder! Brug en bandage.", "You are bleeding! Use a bandage.", "Du blutest! Benutze einen Verband."); }
        if (r.NextDouble() < .22)
        {
            // Only Ok limbs can be bitten into infection. If none are Ok, only the bleeding
            // message can remain, and an infection message overwrites it.
            var healthy = Enumerable.Range(0, 4).Where(i => Limbs[i] == LimbState.Ok).ToList();
            if (healthy.Count > 0) { int i = healthy[r.Next(healthy.Count)]; Limbs[i] = LimbState.Infected; Infection[i] = .02f;
                msg = L.T($"Bidt! Din {LimbName(i)} er inficeret – find modgift.", $"Bitten! Your {LimbName(i)} is infected — find antidote.", $"Gebissen! {LimbName(i)} infiziert — finde Gegengift."); }
        }
        return msg;
    }

    /// <summary>Infection, poison and bleeding — advance in seconds. Infection climbs, the poison hurts, the bleeding takes blood; at full infection the sickness eats you from the inside.</summary>
    public string? BodyTick(float dt)
    {
        string? msg = null;
        for (int i = 0; i < 4; i++) if (Limbs[i] == LimbState.Infected)
        {
            float before = Infection[i];
            // Starting from 0.02, a bite reaches 0.5 after about 115 s and 1 after about 235 s.
            Infection[i] = MathF.Min(1, Infection[i] + dt / 240f);   // full-blown infection: a couple of minutes left to have the limb off
            // Comparing against before makes each threshold message fire once. A later limb's
            // message replaces an earlier one in the same tick.
            if (before < .5f && Infection[i] >= .5f) msg = L.T($"Infektionen i din {LimbName(i)} breder sig…", $"The infection in your {LimbName(i)} is spreading…", $"Die Infektion breitet sich aus…");
            if (before < 1 && Infection[i] >= 1) msg = L.T($"Blodforgiftning! Din {LimbName(i)} skal amputeres (knoglesav).", $"Blood poisoning! Your {LimbName(i)} must come off (bone saw).", $"Blutvergiftung! {LimbName(i)} muss ab (Knochensäge).");
            // The sick timer is shared, and each fully infected limb counts it down. Two such
            // limbs cost about 1 health every 2.5 s.
            if (Infection[i] >= 1 && (_sickTick -= dt) <= 0) { _sickTick = 5; Damage(1); }
        }
        // Poison and Bleeding are seconds left. The tick timer starts at 0, so the first hit lands
        // at once. Bleeding 40 gives 14 hits of 0.5, about 7 health before armour.
        if (Poison > 0) { Poison -= dt; if ((_poisonTick -= dt) <= 0) { _poisonTick = 2; Damage(0.5f); } }
        if (Bleeding > 0) { Bleeding -= dt; if ((_bleedTick -= dt) <= 0) { _bleedTick = 3; Damage(0.5f); } }
        return msg;
    }
    /// <summary>An antidote (early infection / poison). Returns true if it did something.</summary>
    public bool Cure()
    {
        bool any = Poison > 0; Poison = 0;
        // An infection at 1 isn't cured; only amputation removes it. Clearing poison alone still
        // returns true.
        for (int i = 0; i < 4; i++) if (Limbs[i] == LimbState.Infected && Infection[i] < 1) { Limbs[i] = LimbState.Ok; Infection[i] = 0; any = true; }
        return any;
    }
    /// <summary>Amputate the limb with the worst infection — stops the rest of it, hurts, leaves a Missing limb.</summary>
    public int Amputate()
    {
        int worst = -1;
        // On ties the lowest index wins. A limb at 1 qualifies.
        for (int i = 0; i < 4; i++) if (Limbs[i] == LimbState.Infected && (worst < 0 || Infection[i] > Infection[worst])) worst = i;
        if (worst < 0) return -1;
        Limbs[worst] = LimbState.Missing; Infection[worst] = 0; Damage(5); Bleeding = Math.Max(Bleeding, 30);
        return worst;
    }
    /// <summary>Fit a prosthetic to the first missing leg (or arm); returns the limb, or -1.</summary>
    public int FitProsthesis(bool arm) { foreach (int i in arm ? new[] { 1, 0 } : new[] { 3, 2 }) if (Limbs[i] == LimbState.Missing) { Limbs[i] = LimbState.Prosthesis; return i; } return -1; }
    /// <summary>Whole again — a respawn.</summary>
    public void ResetBody() { Array.Clear(Limbs); Array.Clear(Infection); Bleeding = 0; Poison = 0; Burning = 0; InLava = false; Air = MaxAir; }
    /// <summary>Lava sets you alight and stays in the blood for a while (plus a few per second down in it).</summary>
    public float Burning;
    /// <summary>The server sets this — true while the player's body is actually in lava.</summary>
    public bool InLava;

    public float Height => (Sneaking ? HeightSneak : HeightStand) * Scale;
    public Vector3 EyePos => Pos + new Vector3(0, (Sneaking ? HeightSneak - .18f : Eye) * Scale, 0);
    public Vector3 Forward => new(
        MathF.Sin(Yaw) * MathF.Cos(Pitch),
        -MathF.Sin(Pitch),
        -MathF.Cos(Yaw) * MathF.Cos(Pitch));

    public void Step(World w, float dt, Vector2 wish, bool swim, bool descend)
    {
        bool jump = swim;   // one key: swims up in water, jumps on land
        InWater = Blocks.IsLiquid(w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(Pos.Y + .4f), (int)MathF.Floor(Pos.Z)));
        _clock += dt;
        // Stamina is physical: exertion and hunger drain it, being fed refills it.
        MaxStamina = 20 + Endurance * 20;   // grinding (distance) raises the cap — a modest bonus
        bool moving = Sprinting && wish.LengthSquared() > .01f && !Flying;
        // Full to empty takes 1500 s, or 750 s sprinting.
        Nourish = MathF.Max(0, Nourish - dt / 1500 * (moving ? 2 : 1));   // ~25 min unfed, ~12 min sprinting
        if (MealBoost > 0) MealBoost -= dt;
        // Recovery needs Nourish above 0.5.
        float well = Nourish * 10;   // 0..10: how well fed right now
        if (Sprinting && Stamina <= 0) Sprinting = false;
        if (moving) RunDistance += new Vector2(Vel.X, Vel.Z).Length() * dt;
        // Well fed: stamina recovers. Otherwise it drains — faster when hungry or sprinting, slower after a meal or with endurance.
        if (well > 5) Stamina = MathF.Min(MaxStamina, Stamina + 0.3f * dt);
        else
        {
            // With well 0, no meal and no Endurance, f = 2.25. Sprinting then drains (0.04 + 0.75)
            // × 2.25 ≈ 1.78/s, emptying 20 stamina in about 11 s.
            float f = (1 + (5 - well) * .25f) * (MealBoost > 0 ? .5f : 1) * (1 - Endurance * .3f);
            Stamina = MathF.Max(0, Stamina - (0.04f + (moving ? 0.75f : 0)) * f * dt);
        }
        // drink / faucet: stamina fills slowly over time regardless of whether you're "resting"
        if (StaminaFill > 0 && Stamina < MaxStamina) { float s = MathF.Min(StaminaFill, MathF.Min(MaxStamina - Stamina, 1.6f * dt)); Stamina += s; StaminaFill -= s; }
        StaminaFill = MathF.Min(StaminaFill, MaxStamina);   // stamina can't be stored past the cap either
        // Healing is a tank too: medicine heals steadily, food only while stamina is up.
        if (Health > 0 && Health < MaxHealth)
        {
            if (CureHeal > 0) { float c = MathF.Min(CureHeal, 2.5f * dt); Health = MathF.Min(MaxHealth, Health + c); CureHeal -= c; }
            if (CanHealFromFood) { float h = MathF.Min(FoodHeal, 0.6f * dt); FoodHeal -= h; Health = MathF.Min(MaxHealth, Health + h + 0.03f * dt); }
        }
        FoodHeal = MathF.Min(FoodHeal, MaxHealth);   // can't hoard bites
        HeadUnderwater = w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(EyePos.Y), (int)MathF.Floor(Pos.Z)) == Blocks.Water;
        InLava = w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(Pos.Y + .2f), (int)MathF.Floor(Pos.Z)) == Blocks.Lava
              || w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(Pos.Y + 1.1f), (int)MathF.Floor(Pos.Z)) == Blocks.Lava;   // lava at your feet, or your head poking out of it
        // Each tick in lava resets Burning to 7 s at 5/s damage. Afterwards up to about 9.8 more
        // damage follows at 1.4/s unless water puts it out.
        if (InLava) { Burning = 7f; Damage(5 * dt); }
        else if (Burning > 0) { Burning -= dt; if (Blocks.GetIsWater(w, Pos)) Burning = 0; else Damage(1.4f * dt); }
        if (HeadUnderwater && !Flying)
        {
            // Air 10 lasts about 14 s, then 2 damage per second. Surfacing refills it in 2.5 s.
            // Flying skips drowning.
            Air = MathF.Max(0, Air - dt * 0.7f);
            if (Air <= 0 && (_drownTick -= dt) <= 0) { _drownTick = 1; Damage(2); }
        }
        else Air = MathF.Min(MaxAir, Air + dt * 4f);

        bool moveIntended = wish.LengthSquared() > .01f;
        // Rising at 0.9/s, the run ramp is full after about 1.1 s, and it falls back in 0.4 s.
        _runUp = Sprinting && moveIntended && !Sneaking ? MathF.Min(1, _runUp + dt * 0.9f) : MathF.Max(0, _runUp - dt * 2.5f);
        // Halfway up the ramp, blend is 0.5, so speed is 5.05 between 4.3 and 5.8.
        float blend = _runUp * _runUp * (3 - 2 * _runUp);            // smoothstep: walk → run over ~1 s
        float targetSpeed = (Flying ? 11f : InWater ? 2.6f : Sneaking ? 1.6f : 4.3f + 1.5f * blend) * (Flying ? 1 : LegFactor);
        float sy = MathF.Sin(Yaw), cy = MathF.Cos(Yaw);
        // wish.X strafes and wish.Y goes forward. At yaw 0, (0,1) gives (0,0,-1), matching
        // Forward. Only inputs longer than 1 are normalized, so partial input keeps lower speed.
        Vector3 wishDir = new(wish.X * cy + wish.Y * sy, 0, wish.X * sy - wish.Y * cy);
        if (wishDir.LengthSquared() > 1) wishDir = Vector3.Normalize(wishDir);

        // Horizontal accel (wind pushes everyone around, even on the ground)
        float accel = Flying ? (moveIntended ? 2.2f : 4f) : (OnGround || InWater ? (moveIntended ? 9f : 14f) : 3f);
        // This approaches the target exponentially. The Min(1, …) stops a large dt from
        // overshooting. With no input, velocity settles at Wind.
        Vel.X += (wishDir.X * targetSpeed + Wind.X - Vel.X) * MathF.Min(1, accel * dt);
        Vel.Z += (wishDir.Z * targetSpeed + Wind.Z - Vel.Z) * MathF.Min(1, accel * dt);

        if (Flying)
        {
            float targetY = (jump ? 8f : 0) - (descend ? 8f : 0);
            Vel.Y += (targetY - Vel.Y) * MathF.Min(1, (targetY != 0 ? 3f : 5f) * dt);   // hovers when neither, ramps when climbing/diving
        }
        else if (InWater)
        {
            // Swimming rises at 3.2 and sinks at most 2.5. Clearing the fall start means water
            // cancels fall damage.
            Vel.Y = jump ? 3.2f : MathF.Max(Vel.Y - 6f * dt, -2.5f);
            _fallStart = float.NaN;
            // On the near side of a blocking face, jumping climbs out — otherwise the jump fights the wall and you just wallow.
            Vector2 hv = new(Vel.X, Vel.Z);
            if (jump && hv.LengthSquared() > .01f)
            {
                Vector2 d = Vector2.Normalize(hv) * 0.35f;
                // Blocked 0.35 ahead at knee height but clear at 1.15 means a ledge to climb onto.
                if (Collides(w, Pos.X + d.X, Pos.Y + .3f, Pos.Z + d.Y, 0.3f) && !Collides(w, Pos.X + d.X, Pos.Y + 1.15f, Pos.Z + d.Y, 0.3f))
                    Vel.Y = 6.8f;
            }
        }
        else
        {
            // A Ladder id of 0 turns ladders off. Both feet and upper body are sampled.
            bool onLadder = Blocks.Ladder != 0 && (w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(Pos.Y + .1f), (int)MathF.Floor(Pos.Z)) == Blocks.Ladder
                                                || w.GetBlock((int)MathF.Floor(Pos.X), (int)MathF.Floor(Pos.Y + 1.2f), (int)MathF.Floor(Pos.Z)) == Blocks.Ladder);
            if (onLadder)
            {
                Vel.Y = jump || wish.Y > .1f ? 3.4f : descend ? 0 : MathF.Max(Vel.Y - 20f * dt, -2.2f);   // jump / forward to climb, sneak to stop
                _fallStart = float.NaN;
            }
            else
            {
                // 8.6 against 28 gravity peaks at about 8.6²/56 ≈ 1.32 blocks.
                if (jump && OnGround && CanJump) { Vel.Y = 8.6f; OnGround = false; Stamina = MathF.Max(0, Stamina - 0.12f); }
                Vel.Y = MathF.Max(Vel.Y - 28f * dt, -55f);
            }
        }

        // Integrate with per-axis block collision on the player's footprint
        float half = Width / 2;
        // The position works on a copy, written back at the end. Axes resolve X, Z, then Y, so a
        // wall on one axis doesn't cancel motion on the others.
        Vector3 p = Pos;
        bool wasGround = OnGround;
        // wasGround was captured before this tick's Y pass, so step-up uses the previous tick's
        // ground state.
        bool StepUp(float tx, float tz)   // a low lip while walking: after a horizontal move is blocked, try the same move lifted onto it
        {
            if (!wasGround || Flying) return false;
            // try a quarter block, then half a block
            for (float lift = .25f; lift <= .51f; lift += .25f)
                if (!Collides(w, tx, p.Y + lift + .01f, tz, half)) { p.Y += lift + .01f; return true; }
            return false;
        }
        // X
        float nx = p.X + Vel.X * dt;
        if (!Collides(w, nx, p.Y, p.Z, half))
        {
            // Sneaking on the ground only moves if the box 0.1 lower still collides, meaning there
            // is support under the new spot.
            if (!(Sneaking && wasGround) || Collides(w, nx, p.Y - .1f, p.Z, half)) p.X = nx;   // sneak-on-edge: never step where nothing's below
            else Vel.X = 0;
        }
        else if (!Sneaking && Collides(w, nx, p.Y, p.Z, half) && !Collides(w, nx, p.Y + 0.52f, p.Z, half) && Collides(w, nx, p.Y + 0.02f, p.Z, half) && PieceLedge(w, nx, p.Y, p.Z, half) && StepUp(nx, p.Z)) p.X = nx;
        else Vel.X = 0;
        // Z
        float nz = p.Z + Vel.Z * dt;
        if (!Collides(w, p.X, p.Y, nz, half))
        {
            if (!(Sneaking && wasGround) || Collides(w, p.X, p.Y - .1f, nz, half)) p.Z = nz;
            else Vel.Z = 0;
        }
        else if (!Sneaking && Collides(w, p.X, p.Y, nz, half) && !Collides(w, p.X, p.Y + 0.52f, nz, half) && PieceLedge(w, p.X, p.Y, nz, half) && StepUp(p.X, nz)) p.Z = nz;
        else Vel.Z = 0;
        // Y
        float ny = p.Y + Vel.Y * dt;
        // Any free vertical move, upward included, clears OnGround.
        if (!Collides(w, p.X, ny, p.Z, half)) { p.Y = ny; OnGround = false; }
        else
        {
            if (Vel.Y < 0) { OnGround = true;
                // sub-block precision: stop at the top of whatever's under the feet
                float top = p.Y;
                // This scans down in 0.02 steps, so the feet land within 0.02 of the surface top.
                for (float y2 = p.Y; y2 >= ny; y2 -= 0.02f) { if (Collides(w, p.X, y2, p.Z, half)) break; top = y2; }
                p.Y = top;
                // if still intersecting terrain, push up out of it
                while (Collides(w, p.X, p.Y, p.Z, half) && p.Y < Chunk.Height) {
                    p.Y += .05f;
                }
            }
            // A ceiling hit also zeroes Vel.Y. Only a downward hit sets OnGround.
            Vel.Y = 0;
        }
        Pos = p;

        // Fall damage
        if (!OnGround && !Flying && !InWater) { if (float.IsNaN(_fallStart) || Pos.Y > _fallStart) _fallStart = Pos.Y; }
        else if (!float.IsNaN(_fallStart)) { float dist = _fallStart - Pos.Y; _fallStart = float.NaN; if (OnGround && dist > 3.4f) Damage(MathF.Floor(dist - 3f)); }
        // That is 40 damage per second below y -40.
        if (Pos.Y < -40) Damage(4f * dt * 10);   // out of the world: fast death
    }

    /// <summary>Raised with the damage actually taken (after armour).</summary>
    public event Action<float>? Hurt;

    public void Damage(float hp)
    {
        if (hp <= 0 || God) return;
        // ArmorProtect 0.5 halves the damage, and values above 0.8 act as 0.8. Hurt receives the
        // reduced amount.
        hp *= 1 - Math.Clamp(ArmorProtect, 0f, .8f);   // armour blocks at most 80%
        Health = MathF.Max(0, Health - hp); Hurt?.Invoke(hp);
    }

    public bool Collides(World w, float x, float y, float z, float half)
    {
        // The 1e-4 keeps a box edge lying exactly on a cell boundary out of the next cell. For
        // example, x 1.3 with half 0.3 gives x0 = 1 and x1 = floor(1.5999) = 1.
        int x0 = (int)MathF.Floor(x - half), x1 = (int)MathF.Floor(x + half - 1e-4f);
        // Height follows Sneaking and Scale, so the same call tests a shorter box while sneaking.
        int y0 = (int)MathF.Floor(y), y1 = (int)MathF.Floor(y + Height - 1e-4f);
        int z0 = (int)MathF.Floor(z - half), z1 = (int)MathF.Floor(z + half - 1e-4f);
        for (int by = y0; by <= y1; by++)
        for (int bz = z0; bz <= z1; bz++)
        for (int bx = x0; bx <= x1; bx++)
        {
            // Cells outside the world horizontally count as solid. Height is not bounds-checked
            // here.
            if (!w.InBounds(bx, bz)) return true;          // outside the world
            ushort b = w.GetBlock(bx, by, bz);
            if (!Blocks.IsSolid(b))
            {
                if (b == Blocks.Water && w.IsIce(bx, by, bz)) return true;   // frozen water is solid
                continue;
            }
            if (Blocks.IsDoor(b))
            {
                // A door's shape box is tested horizontally only and spans the cell's full height.
                // With no box, the door falls through to the stair and piece checks.
                var sb = Blocks.ShapeBox(w.GetBlock, bx, by, bz, b);
                if (sb != null)
                {
                    var (mn, mx) = sb.Value;
                    bool overlap = x + half > bx + mn.X && x - half < bx + mx.X && z + half > bz + mn.Z && z - half < bz + mx.Z;
                    if (overlap) return true;
                    continue;
                }
            }
            if (Blocks.IsStair(b))   // diagonal — AABB overlap over-blocks; sample the cell
            {
                // Stair shape and construction mask are OR-ed, so a voxel missing from either
                // counts as gone. Coordinates are cell-local, 0..1.
                if (PiecesHit(Blocks.StairGone(b, Blocks.StairTop(w.GetBlock, bx, by, bz)) | (w.Pieces.TryGetValue((bx, by, bz), out var pieces) ? pieces : 0), x - half - bx, x + half - bx, y - by, y + Height - by, z - half - bz, z + half - bz)) return true;
            }
            else if (w.Pieces.TryGetValue((bx, by, bz), out ulong gone) && gone != 0)   // halfway under construction: pieces still stand in the way
            {
                // A zero mask falls through to the whole-block case below.
                if (PiecesHit(gone, x - half - bx, x + half - bx, y - by, y + Height - by, z - half - bz, z + half - bz)) return true;
            }
            else return true;
        }
        return false;
    }
    /// <summary>Does the box touch any voxel of this cell that hasn't been taken out?</summary>
    private static bool PiecesHit(ulong gone, float x0, float x1, float y0, float y1, float z0, float z1)
    {
        // A cell is 4×4×4 voxels of 0.25, and bit vy*16 + vz*4 + vx set means that voxel is gone.
        // For example, x0 -0.1 and x1 0.5 give ax 0 and bx ceil(2) - 1 = 1.
        int ax = Math.Clamp((int)MathF.Floor(x0 * 4), 0, 3), bx = Math.Clamp((int)MathF.Ceiling(x1 * 4) - 1, 0, 3);
        int ay = Math.Clamp((int)MathF.Floor(y0 * 4), 0, 3), by2 = Math.Clamp((int)MathF.Ceiling(y1 * 4) - 1, 0, 3);
        int az = Math.Clamp((int)MathF.Floor(z0 * 4), 0, 3), bz = Math.Clamp((int)MathF.Ceiling(z1 * 4) - 1, 0, 3);
        // Boxes wholly outside the cell are rejected here, because the clamps above would
        // otherwise pull them onto edge voxels.
        if (x1 <= 0 || y1 <= 0 || z1 <= 0 || x0 >= 1 || y0 >= 1 || z0 >= 1) return false;   // does not cover the cell
        for (int vy = ay; vy <= by2; vy++)
            for (int vz = az; vz <= bz; vz++)
                for (int vx = ax; vx <= bx; vx++)
                    if ((gone >> (vy * 16 + vz * 4 + vx) & 1) == 0) return true;
        return false;
    }
    /// <summary>Is there something here you could stand on — a piece of a half-finished block, or a step?</summary>
    private bool PieceLedge(World w, float x, float y, float z, float half)
    {
        int cy = (int)MathF.Floor(y), cx0 = (int)MathF.Floor(x - half), cx1 = (int)MathF.Floor(x + half - 1e-4f);
        int cz0 = (int)MathF.Floor(z - half), cz1 = (int)MathF.Floor(z + half - 1e-4f);
        for (int bz = cz0; bz <= cz1; bz++) for (int bx = cx0; bx <= cx1; bx++)
            if (w.Pieces.ContainsKey((bx, cy, bz)) || Blocks.IsStairDown(w.GetBlock(bx, cy, bz)))
                return true;
        return false;
    }

    /// <summary>Figuring things out (see <see cref="Knowledge"/>).</summary>
    public void LearnFromBlock(ushort b)
    {
        if (Blocks.IsLog(b)) Known |= Knowledge.Woodwork;
        // Each Stones and Stones2 entry spans three consecutive ids.
        if (b == Blocks.Stone || b == 9 || (b >= Blocks.StoneFirst && b < Blocks.StoneFirst + Blocks.Stones.Length * 3) || (b >= Blocks.Stone2First && b < Blocks.Stone2First + Blocks.Stones2.Length * 3)) Known |= Knowledge.Stonework;
        if (b == 11 || b == 41 || (b >= Blocks.OreFirst && b < Blocks.OreFirst + Blocks.OreList.Length) || Blocks.IsOre2(b)) Known |= Knowledge.Metallurgy;
        // Chemistry requires Stonework already known.
        if (b == 42 && (Known & Knowledge.Stonework) != 0) Known |= Knowledge.Chemistry;
        Promote();
    }
    public void LearnFromCraft(ItemDef made)
    {
        // ToolsMade counts only tools and weapons, and the fifth one grants Smithing.
        if (made.Kind is ItemKind.Tool or ItemKind.Weapon && ++ToolsMade >= 5) Known |= Knowledge.Smithing;   // the way to smithing runs through actually making tools
        Promote();
    }
    private bool _furnacePlaced;
    public void LearnFromPlace(ushort b)
    {
        if (b == 29) Known |= Knowledge.Stonework;   // furnace
        Promote();
        // The flag is set after the first Promote, so the second Promote is the one that can grant
        // Firearms for this placement.
        _furnacePlaced |= b == 29;
        Promote();
    }
    private void Promote()
    {   // smithing + chemistry + a placed furnace opens up firearms
        if ((Known & (Knowledge.Smithing | Knowledge.Chemistry)) == (Knowledge.Smithing | Knowledge.Chemistry) && _furnacePlaced) Known |= Knowledge.Firearms;
    }
}
