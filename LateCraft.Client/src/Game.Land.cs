/*
 * Keeps the client's side of land claims, staff regions and the creatures and drops shared over
 * the network. LandTick re-reads the server's land JSON whenever its stamp changes, asks for fresh
 * data when the player enters a new chunk, and announces owner changes; LandBlocked and LandPanel
 * then work from the parsed _claims list and _landDoc. RegionsUpdate parses the staff regions that
 * InRegion and MobBarred test against. WireShared connects _drops, _mobs and _net in both
 * directions, and SharedTick sends our own creatures as 25-byte records that OnMobStates decodes
 * on other clients, so the two byte layouts must stay identical.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LateCraft.Core;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using StbTrueTypeSharp;

namespace LateCraft.Client;

public sealed partial class Game
{
    // --- Land & jobs ---

    /// <summary>Takes in the server's land report and tells the player when they step onto other ground.</summary>
    private void LandTick()
    {
        // Until the client is connected, has a world and has been welcomed, nothing is parsed or
        // sent, and _claims keeps whatever it last held.
        if (_net == null || _world == null || !_net.Welcomed) return;
        // LandAt acts as a change stamp, so the JSON is parsed only once per new report, and an
        // empty report is ignored.
        if (_net.LandAt != _landSeen && _net.LandJson != "")
        {
            // The stamp is recorded before parsing, so a malformed report is not parsed again
            // every tick; it waits for the next stamp.
            _landSeen = _net.LandAt;
            try
            {
                // Clone gives an element that no longer depends on the parsed document, so
                // _landDoc can be read on later frames.
                _landDoc = JsonDocument.Parse(_net.LandJson).RootElement.Clone();
                // Each "near" entry becomes a claim with chunk x and z, owner and trust names,
                // with null strings turned into "". If any entry is malformed, the catch leaves
                // the old _claims in place even though _landDoc already holds the new report.
                _claims = _landDoc.GetProperty("near").EnumerateArray()
                    .Select(e => new LandClaim(e.GetProperty("x").GetInt32(), e.GetProperty("z").GetInt32(),
                        e.GetProperty("owner").GetString() ?? "",
                        e.GetProperty("trust").EnumerateArray().Select(t => t.GetString() ?? "").ToArray()))
                    .ToList();
            }
            catch { }
        }
        // Floor before the cast keeps negative positions in the right block: -0.5 floors to -1,
        // while a plain cast would give 0.
        var cp = ChunkPos.Of((int)MathF.Floor(_me.Pos.X), (int)MathF.Floor(_me.Pos.Z));
        // A new chunk triggers a request at most every 0.5 s. While throttled, _landCx and _landCz
        // stay old, so the first tick after the delay still sees the change and asks.
        if ((cp.X != _landCx || cp.Z != _landCz) && _time >= _landAskAt)
        {
            _landCx = cp.X; _landCz = cp.Z;
            _landAskAt = _time + 0.5;
            // The answer comes back later through LandAt and LandJson and is picked up at the top
            // of a later tick.
            _net.SendLand("info", "");
        }
        // An empty owner means the current chunk is not in the known claim list.
        string owner = _claims.FirstOrDefault(c => c.X == cp.X && c.Z == cp.Z)?.Owner ?? "";
        // A message is shown only when the owner changes. Own land is detected by an exact,
        // case-sensitive name match. "Wilderness" is said only when leaving claimed ground, not
        // when moving between two unclaimed chunks.
        if (owner != _landHere)
        {
            if (owner != "")
                Say(owner == _set.Name ? T("Din grund", "Your land", "Dein Grundstück") : owner + T("s grund", "'s land", "s Grundstück"));
            else if (_landHere != "")
                Say(T("Fri natur", "Wilderness", "Wildnis"));
            _landHere = owner;
        }
    }

    /// <summary>Whether this spot lies on someone else's ground that we are not let onto.</summary>
    private bool LandBlocked(int x, int z)
    {
        // Offline play and roles from Admin upward are never blocked.
        if (_net == null || MyRole >= Role.Admin) return false;
        var cp = ChunkPos.Of(x, z);
        // Only chunks in the server's "near" list can block. A chunk outside it counts as free.
        var claim = _claims.FirstOrDefault(c => c.X == cp.X && c.Z == cp.Z);
        // Owner and trust names are compared ignoring case, so "Bob" and "bob" count as the same
        // player.
        if (claim == null || string.Equals(claim.Owner, _set.Name, StringComparison.OrdinalIgnoreCase)
            || claim.Trust.Contains(_set.Name, StringComparer.OrdinalIgnoreCase))
            return false;
        // The warning is limited to once every 2 seconds, while the method keeps returning true on
        // every call.
        if (_time - _landToldAt > 2)
        {
            _landToldAt = _time;
            Say(claim.Owner + T("s grund – du skal have adgang af dem", "'s land — you need their permission", "s Grundstück – du brauchst Erlaubnis"));
        }
        return true;
    }

    /// <summary>
    /// Returns 0 when no report has been parsed yet (a default element is not an Object), when the
    /// key is missing, or when the value is not a number.
    /// </summary>
    private int LandInt(string k)
    {
        if (_landDoc.ValueKind != JsonValueKind.Object || !_landDoc.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number) return 0;
        return v.GetInt32();
    }

    /// <summary>
    /// Returns "" in the same cases as LandInt, and also when the value is not a string.
    /// </summary>
    private string LandStr(string k)
    {
        if (_landDoc.ValueKind != JsonValueKind.Object || !_landDoc.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    // ----------------------------------------------------------- the land chart
    //
    // Green is where you may build, blue is where you are let in, red is not yours.
    // The current chunk is marked; claim it, give it up, or let others onto it.
    // Work for your keep with a day job.
    private void LandPanel()
    {
        // Every size below is in unscaled pixels multiplied by the UI scale.
        float us = _ui.Scale;
        float sw2 = _ui.W, sh2 = _ui.H;
        // The panel is at most 900×600 and shrinks to leave margins. For example, with W=1280 and
        // scale 1, pw=min(1240,900)=900, so px=190.
        float pw = MathF.Min(sw2 - 40 * us, 900 * us), ph = MathF.Min(sh2 - 60 * us, 600 * us);
        float px = (sw2 - pw) / 2, py = (sh2 - ph) / 2;
        var white2 = new System.Numerics.Vector4(1, 1, 1, 1);
        var dim2 = new System.Numerics.Vector4(1, 1, 1, 0.65f);
        var gold2 = new System.Numerics.Vector4(1f, 0.85f, 0.4f, 1);
        // Dims the whole screen behind the panel.
        _ui.Rect(0, 0, sw2, sh2, new System.Numerics.Vector4(0, 0, 0, 0.45f));
        _ui.Rect(px, py, pw, ph, new System.Numerics.Vector4(0.07f, 0.09f, 0.14f, 0.96f));
        _ui.Frame(px, py, pw, ph, 2f * us, new System.Numerics.Vector4(1f, 0.8f, 0.35f, 0.6f));
        _ui.Text(T("Jobs og grunde", "Jobs and land", "Jobs und Grundstücke"), px + 20 * us, py + 16 * us, 26 * us, gold2);
        _ui.Text(T("Mønter: ", "Coins: ", "Münzen: ") + LandInt("coins"), px + pw - 170 * us, py + 22 * us, 18 * us, gold2);
        string[] tabs = { T("Grund", "Land", "Grundstück"), T("Job", "Job", "Job") };
        for (int t = 0; t < 2; t++)
            if (_ui.Button((_landTab == t ? "> " : "") + tabs[t], px + 20 * us + t * 150 * us, py + 56 * us, 140 * us, 32 * us)) _landTab = t;
        // Closing clears the overlay, captures the mouse again and returns at once, so nothing
        // else is drawn this frame.
        if (_ui.Button(T("Luk (F2)", "Close (F2)", "Schließen (F2)"), px + pw - 150 * us, py + ph - 46 * us, 130 * us, 32 * us))
        { _overlay = Overlay.None; Capture(true); return; }
        float y = py + 104 * us;

        if (_landTab == 0)
        {
            // The chart is centred on the chunk from the server's report, not on the live player
            // position, so it lags until the next report.
            int cx = LandInt("cx"), cz = LandInt("cz");
            int mine = LandInt("mine"), free = LandInt("free"), price = LandInt("price"), max = LandInt("max");
            var here = _claims.FirstOrDefault(c => c.X == cx && c.Z == cz);
            bool mineHere = here != null && string.Equals(here.Owner, _set.Name, StringComparison.OrdinalIgnoreCase);

            // The little chart: a 13×13 square of chunks around you, each cell one chunk.
            float cell = MathF.Min(22 * us, (ph - 150 * us) / 13);
            // The cell size is capped by the panel height: with ph=600 and scale 1,
            // (600-150)/13≈34.6, so cells stay at 22.
            float cx0 = px + 20 * us, cy0 = y;
            // dx and dz run from -6 to 6, and dx+6 maps them to columns 0..12. Each of the 169
            // cells does its own linear search of _claims.
            for (int dz = -6; dz <= 6; dz++)
                for (int dx = -6; dx <= 6; dx++)
                {
                    var c = _claims.FirstOrDefault(q => q.X == cx + dx && q.Z == cz + dz);
                    System.Numerics.Vector4 col = c == null ? new(0.2f, 0.24f, 0.3f, 1)
                        : string.Equals(c.Owner, _set.Name, StringComparison.OrdinalIgnoreCase) ? new(0.3f, 0.8f, 0.4f, 1)
                        : c.Trust.Contains(_set.Name, StringComparer.OrdinalIgnoreCase) ? new(0.3f, 0.6f, 0.95f, 1)
                        : new(0.85f, 0.3f, 0.3f, 1);
                    // Drawing each cell 2 px smaller than its pitch leaves a grid of gaps.
                    _ui.Rect(cx0 + (dx + 6) * cell, cy0 + (dz + 6) * cell, cell - 2, cell - 2, col);
                }
            // The white frame sits on cell index 6, the chunk in the centre.
            _ui.Frame(cx0 + 6 * cell - 2, cy0 + 6 * cell - 2, cell + 2, cell + 2, 2f, white2);
            // The legend goes 8 units below the last chart row.
            float lk = cy0 + 13 * cell + 8 * us;
            _ui.Rect(cx0, lk, 12 * us, 12 * us, new(0.3f, 0.8f, 0.4f, 1));
            _ui.Text(T("din", "yours", "deins"), cx0 + 16 * us, lk - 2 * us, 13 * us, dim2);
            _ui.Rect(cx0 + 70 * us, lk, 12 * us, 12 * us, new(0.3f, 0.6f, 0.95f, 1));
            _ui.Text(T("adgang", "allowed", "erlaubt"), cx0 + 86 * us, lk - 2 * us, 13 * us, dim2);
            _ui.Rect(cx0 + 160 * us, lk, 12 * us, 12 * us, new(0.85f, 0.3f, 0.3f, 1));
            _ui.Text(T("andres", "others'", "fremd"), cx0 + 176 * us, lk - 2 * us, 13 * us, dim2);

            // What this chunk is, and the buttons.
            float ox = cx0 + 13 * cell + 30 * us, oy = y;
            // ip is the width of the right-hand column up to the panel's inner edge. It caps
            // button widths and right-aligns the Remove and Let in buttons.
            float ip = px + pw - 20 * us - ox;
            _ui.Text(T("Du står på grund ", "You stand on chunk ", "Du stehst auf ") + $"{cx}, {cz}", ox, oy, 18 * us, white2);
            _ui.Text(here == null ? T("Ingen ejer den endnu.", "Nobody owns it yet.", "Niemandem.")
                : mineHere ? T("Den er din.", "It is yours.", "Es gehört dir.")
                : T("Ejes af ", "Owned by ", "Gehört ") + here.Owner, ox, oy + 28 * us, 16 * us, dim2);
            _ui.Text(T("Du ejer ", "You own ", "Du besitzt ") + $"{mine}/{max}" + T(" grunde · de første ", " · the first ", " · die ersten ") + free + T(" er gratis, derefter ", " are free, then ", " gratis, dann ") + price + T(" mønter", " coins", " Münzen"), ox, oy + 52 * us, 14 * us, dim2);

            // Only unclaimed chunks offer a claim. The label reads free while mine < free: with
            // free=3, owning 2 shows free and owning 3 shows the price. Limits and coins are left
            // to the server.
            if (here == null)
            {
                string buyLab = mine < free ? T("Tag denne grund (gratis)", "Claim this chunk (free)", "Nehmen (gratis)")
                    : T("Køb denne grund – ", "Buy this chunk — ", "Kaufen – ") + price + T(" mønter", " coins", " Münzen");
                if (_ui.Button(buyLab, ox, oy + 80 * us, MathF.Min(ip, 360 * us), 36 * us))
                    _net?.SendLand("claim");
            }
            else
            {
                // Give up appears only on the player's own chunk.
                if (mineHere && _ui.Button(T("Opgiv denne grund", "Give up this chunk", "Aufgeben"), ox, oy + 80 * us, MathF.Min(ip, 360 * us), 36 * us))
                    _net?.SendLand("unclaim");

                // Who is let onto my ground.
                if (mineHere)
                {
                    float ly = oy + 132 * us;
                    _ui.Text(T("Adgang til dine grunde:", "Allowed on your land:", "Erlaubt auf deinem Land:"), ox, ly, 16 * us, white2);
                    ly += 26 * us;
                    // At most five trusted names are shown, each with a Remove button that sends
                    // "untrust" with that name.
                    foreach (var t in here.Trust.Take(5))
                    {
                        _ui.Text(t, ox, ly + 6 * us, 15 * us, dim2);
                        if (_ui.Button(T("Fjern", "Remove", "Entfernen"), ox + ip - 110 * us, ly, 110 * us, 28 * us))
                            _net?.SendLand("untrust", t);
                        ly += 32 * us;
                    }
                    // Offers at most five known players who are not trusted yet, sorted by name.
                    // With no network the list is empty.
                    var online = (_net?.Players.Values.Select(p => p.Name) ?? Enumerable.Empty<string>())
                        .Where(n => !here.Trust.Contains(n, StringComparer.OrdinalIgnoreCase)).OrderBy(n => n).Take(5).ToList();
                    // The heading is drawn only when there is someone to offer.
                    if (online.Count > 0)
                    {
                        _ui.Text(T("Online – giv adgang:", "Online — let in:", "Online – erlauben:"), ox, ly + 6 * us, 14 * us, dim2);
                        ly += 28 * us;
                    }
                    foreach (var n in online)
                    {
                        _ui.Text(n, ox, ly + 6 * us, 15 * us, white2);
                        if (_ui.Button(T("Giv adgang", "Let in", "Erlauben"), ox + ip - 110 * us, ly, 110 * us, 28 * us))
                            _net?.SendLand("trust", n);
                        ly += 32 * us;
                    }
                }
            }
        }
        else
        {
            // Jobs.
            string job = LandStr("job");
            // All job figures come from the last land report and read 0 when it is missing.
            int total = LandInt("total"), hour = LandInt("hour"), cap = LandInt("cap"), changeIn = LandInt("changeIn");
            // Each K is the key sent with the "job" request and compared with the report's "job"
            // value.
            var picks = new[] {
                (K: "miner", Name: T("Minearbejder", "Miner", "Bergmann"), Sub: T("Sten og malm, som verden har lagt der. Malm giver mest (diamant 3).", "Stone and ore the world put there. Ore pays most (diamond 3).", "Stein und Erz.")),
                (K: "lumberjack", Name: T("Skovhugger", "Lumberjack", "Holzfäller"), Sub: T("Træstammer i skoven: fæld træer.", "Logs in the woods: fell trees.", "Baumstämme.")),
                (K: "farmer", Name: T("Landmand", "Farmer", "Bauer"), Sub: T("Høst modne afgrøder: hvede, gulerødder, kartofler, grøntsager.", "Harvest ripe crops.", "Reife Ernte.")),
                (K: "digger", Name: T("Graver", "Digger", "Gräber"), Sub: T("Jord, sand og grus, som verden har lagt der.", "Dirt, sand and gravel the world put there.", "Erde, Sand, Kies.")) };
            for (int i = 0; i < picks.Length; i++)
            {
                var p = picks[i];
                float ry = y + i * 70 * us;
                bool on = job == p.K;
                // The current job's row gets a green background instead of the faint one.
                _ui.Rect(px + 20 * us, ry, pw - 40 * us, 62 * us, on ? new(0.2f, 0.4f, 0.25f, 0.8f) : new System.Numerics.Vector4(1, 1, 1, 0.05f));
                _ui.Text(p.Name, px + 34 * us, ry + 8 * us, 20 * us, on ? new(0.6f, 1, 0.6f, 1) : white2);
                _ui.Text(p.Sub, px + 34 * us, ry + 36 * us, 14 * us, dim2);
                // No button is drawn for the current job. The last argument is true only once
                // changeIn has reached zero or below.
                if (!on && _ui.Button(T("Vælg", "Choose", "Wählen"), px + pw - 150 * us, ry + 14 * us, 110 * us, 34 * us, changeIn <= 0))
                    _net?.SendLand("job", p.K);
                if (on) _ui.Text(T("dit job", "your job", "dein Job"), px + pw - 140 * us, ry + 22 * us, 16 * us, new(0.6f, 1, 0.6f, 1));
            }
            float ly2 = y + picks.Length * 70 * us + 10 * us;
            _ui.Text(T("Tjent denne time: ", "Earned this hour: ", "Diese Stunde: ") + $"{hour}/{cap}" + T(" mønter · i alt: ", " coins · in all: ", " Münzen · gesamt: ") + total, px + 20 * us, ly2, 16 * us, gold2);
            // changeIn is shown in minutes, rounded up by integer division plus one: 90 gives
            // 90/60+1=2, and 60 also gives 2.
            if (changeIn > 0) _ui.Text(T("Du kan skifte job om ", "You can change job in ", "Jobwechsel in ") + (changeIn / 60 + 1) + " min.", px + 20 * us, ly2 + 26 * us, 14 * us, dim2);
            _ui.Text(T("Kun blokke som verden selv har lagt tæller – ikke dem, nogen har sat.", "Only blocks the world put there count — not ones someone placed.", "Nur Blöcke der Welt zählen."), px + 20 * us, ly2 + 50 * us, 13 * us, dim2);
        }
    }

    // --- Staff ---
    // Regions: the places staff mark on the map, with flags for which creatures are kept out.
    private Role MyRole => _net?.MyRole ?? Role.Owner;

    /// <summary>
    /// Each region array holds min x,y,z at 1–3, max x,y,z at 4–6 and flag bits at 7, so it needs
    /// at least eight entries. Bounds are inclusive, and y is widened by 2: a region spanning y
    /// 10..20 matches y 8..22.
    /// </summary>
    private bool InRegion(Vector3 p, int flag)
    {
        int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y), z = (int)MathF.Floor(p.Z);
        foreach (var r in _regions)
            if ((r[7] & flag) != 0 && x >= r[1] && x <= r[4] && y >= r[2] - 2 && y <= r[5] + 2 && z >= r[3] && z <= r[6]) return true;
        return false;
    }

    /// <summary>Whether a creature is kept out of a staff region at this spot.</summary>
    private bool MobBarred(MobKind k, Vector3 p)
    {
        // Traders are never kept out. Monsters are tested against flag bit 1 and all other kinds
        // against bit 2.
        if (k == MobKind.Trader || _regions.Count == 0) return false;
        return InRegion(p, MobManager.IsMonster(k) ? 1 : 2);
    }
    private void RegionsUpdate()
    {
        // RegionsAt is a change stamp. It is stored first, so unreadable JSON is not retried, and
        // null or bad JSON clears all regions instead of keeping the old ones.
        if (_net == null || _net.RegionsAt == _regionsAt) return;
        _regionsAt = _net.RegionsAt;
        try { _regions = JsonSerializer.Deserialize<List<int[]>>(_net.RegionsJson) ?? new(); }
        catch { _regions = new(); }
    }
    /// <summary>
    /// The hooks set on net are attached to the instance present at this call, while the closures
    /// re-read _net each time they run.
    /// </summary>
    private void WireShared()
    {
        var net = _net!;
        // A locally made drop is broadcast only once the server has given us an id above zero.
        _drops.OnMade = d => { if (_net != null && _net.MyId > 0) _net.SendDropAdd(d.Id, d.Pos, d.Vel, d.Stack); };
        _drops.OnTake = d => _net?.SendDropTake(d.Id);
        net.OnDropAdd = (id, p, v, st) => _drops.AddRemote(id, p, v, st);
        // Every client removes the taken drop, but only the taker (a non-zero id equal to ours)
        // gets the stack and a pop pitched at random between 1.3 and 1.6.
        net.OnDropTaken = (id, who, st) =>
        {
            _drops.Taken(id);
            if (_net != null && who == _net.MyId && who != 0)
            {
                GiveStack(st);
                _audio.Play("pop", Vector3.Zero, 0.35f, 1.3f + (float)_rng.NextDouble() * 0.3f);
            }
        };

        // The herd is one flock, not a flock per player: when a player with a lower id
        // is nearby, that one spawns for both. Off the network you spawn your own.
        _mobs.MaySpawn = () =>
        {
            if (_net == null || _net.MyId <= 0) return true;    // not connected: spawn your own
            // Squared distance against 96² = 9216 tests a 96-block radius without a square root.
            // Players with no state yet are not counted.
            foreach (var p in _net.Players.Values)
                if (p.HasState && p.Id < _net.MyId
                    && Vector3.DistanceSquared(p.Shown.Pos, _me.Pos) < 96f * 96f)
                    return false;   // a lower-id player is nearby: the host spawns for both
            return true;
        };

        // Where monsters want to go besides us: the nearest other living player.
        _mobs.OtherTarget = at =>
        {
            // Picks the nearest player who has state and is alive. It returns null with no network
            // or no candidate, and bd starts at 1e9, so anyone beyond about 31,623 blocks is
            // ignored.
            if (_net == null) return null;
            (Vector3 Pos, int Id)? best = null;
            float bd = 1e9f;
            foreach (var p in _net.Players.Values)
            {
                if (!p.HasState || p.Shown.Health <= 0) continue;
                float d = Vector3.DistanceSquared(p.Shown.Pos, at);
                if (d < bd) { bd = d; best = (p.Shown.Pos, p.Id); }
            }
            return best;
        };
        // A bite on another player is sent with the victim's id, the creature's NetId and its
        // ZType cut to a byte.
        _mobs.AttackRemote += (m, id) => _net?.SendMobBite(id, m.NetId, (byte)m.ZType);
        // Only creatures we own announce that they are gone, with the death flag and their last
        // position.
        _mobs.Gone += (m, died) => { if (_net != null && !m.Remote) _net.SendMobGone(m.NetId, died, m.Pos); };

        net.OnMobBite = (id, zt) =>
        {
            var attacker = _mobs.Mobs.FirstOrDefault(x => x.NetId == id);
            // The bite's damage follows the type: 3 gives 6, 2 gives 2 and anything else gives 3.
            string? hit = _me.ZombieHit(_rng, zt == 3 ? 6 : zt == 2 ? 2 : 3);
            if (hit != null) Say(hit);
            if (attacker != null)
            {
                _audio.Play("groan", Rel(attacker.Pos + new Vector3(0, 1.6f, 0)), 1, 1.1f);
                // Knockback is 4 horizontally away from the attacker plus 3 upward. The 0.001 x
                // offset keeps Normalize off a zero vector when standing exactly on top of it.
                var away = Vector3.Normalize(new Vector3(_me.Pos.X - attacker.Pos.X, 0, _me.Pos.Z - attacker.Pos.Z) + new Vector3(0.001f, 0, 0)) * 4;
                _me.Vel += away + new Vector3(0, 3, 0);
            }
        };
        net.OnMobHit = (id, dmg, from, cut) =>
        {
            // Only our own creature is hit. Its loot drops here, 0.5 above it, for each item whose
            // count is positive.
            var m = _mobs.Mobs.FirstOrDefault(x => x.NetId == id && !x.Remote);
            if (m == null) return;
            // only the host has the real creature: a remote hit is sent on to it
            foreach (var (item, cnt) in _mobs.Hit(m, dmg, from, cut))
                if (cnt > 0) _drops.Add(m.Pos + new Vector3(0, .5f, 0), item, cnt, 2.5f);
        };
        net.OnMobGone = (id, died, at) =>
        {
            // Only remote copies are removed. The position snaps to the final spot first, so a
            // death plays where it happened.
            var m = _mobs.Mobs.FirstOrDefault(x => x.NetId == id && x.Remote);
            if (m == null) return;
            m.Pos = at;
            if (died) _mobs.Die(m); else _mobs.Mobs.Remove(m);
        };
        net.OnMobStates = (raw, count) =>
        {
            // Adopt the host's herd: spawn the ones we do not have yet, and follow
            // them until it says they are gone.
            for (int i = 0; i < count; i++)
            {
                // Record layout: id as int32 at 0, kind at 4, x,y,z floats at 5/9/13, yaw as int16
                // at 17, then health, flags, zt, variant, age and hurt at 19–24. Both sides use
                // machine byte order, and raw must hold count×25 bytes.
                int o = i * 25;
                int id = BitConverter.ToInt32(raw, o);
                var kind = (MobKind)raw[o + 4];
                var at = new Vector3(BitConverter.ToSingle(raw, o + 5), BitConverter.ToSingle(raw, o + 9), BitConverter.ToSingle(raw, o + 13));
                // Yaw travels in thousandths of a radian: 3141 becomes 3.141.
                float yaw = BitConverter.ToInt16(raw, o + 17) / 1000f;
                byte health = raw[o + 19]; byte flags = raw[o + 20];
                byte zt = raw[o + 21]; byte variant = raw[o + 22]; byte age = raw[o + 23]; byte hurt = raw[o + 24];
                var m = _mobs.Mobs.FirstOrDefault(x => x.NetId == id);
                if (m == null)
                {
                    // A state for a creature we know nothing of: skip bad positions
                    // and kinds we cannot name.
                    if (!float.IsFinite(at.X + at.Y + at.Z) || !Enum.IsDefined(kind)) continue;
                    // Size comes from the kind. Zombie type 3 and spider type 5 override it with
                    // larger bodies.
                    var (w0, h0, _) = MobManager.SizeOf(kind);
                    m = new Mob { NetId = id, Remote = true, Kind = kind, Pos = at, TPos = at, Yaw = yaw, TYaw = yaw, W = w0, H = h0 };
                    if (kind == MobKind.Zombie && zt == 3) { m.W = 0.8f; m.H = 2.35f; }     // heavy monsters
                    if (kind == MobKind.Spider && zt == 5) { m.W = 2.2f; m.H = 1.7f; }
                    _mobs.Mobs.Add(m);
                }
                // An id matching one of our own creatures is ignored; NetBase gives each client
                // its own id range.
                if (!m.Remote) continue;   // our own world: we have our own
                // The new values become targets. Seen is reset, and SharedTick drops remote copies
                // whose Seen passes 3.
                m.TPos = at; m.TYaw = yaw; m.Seen = 0;
                // Flag bits: 1 burn, 2 sleep, 4 rise, 8 chasing, 16 tamed, 32 old. Burn and rise
                // become fixed values, and bit 64 (moving) is not read here.
                m.Health = health; m.Burn = (flags & 1) != 0 ? 1.2f : 0f;
                m.Sleep = (flags & 2) != 0 ? 1 : 0; m.Rise = (flags & 4) != 0 ? 0.6f : 0f;
                m.Chasing = (flags & 8) != 0; m.Tamed = (flags & 16) != 0; m.Old = (flags & 32) != 0;
                m.ZType = zt; m.Variant = variant; m.Age = age / 255f;
                // Hurt is only ever raised, so a flash already running locally is not cut short.
                if (hurt > 0) m.Hurt = MathF.Max(m.Hurt, hurt / 255f);
            }
        };
    }
    private void SharedTick()
    {
        if (_net == null || _net.MyId <= 0) return;
        // Shifting by 20 gives each client a block of 1,048,576 ids: MyId 3 starts at 3,145,728.
        _mobs.NetBase = _net.MyId << 20;
        _drops.NetBase = _net.MyId << 20;

        // Creatures we stopped hearing about are dropped.
        _mobs.Mobs.RemoveAll(m => m.Remote && m.Seen > 3f);

        // Creature states go out at most ten times a second.
        if (_time < _mobSendAt) return;
        _mobSendAt = _time + 0.1;

        // Report our own creatures, nearest first, at most sixty-four of them.
        int c = 0;
        // Only our own creatures with a NetId are sent, the 64 nearest, so _mobBuf needs at least
        // 64×25 = 1600 bytes.
        foreach (var m in _mobs.Mobs.Where(m => !m.Remote && m.NetId != 0)
                                    .OrderBy(m => Vector3.DistanceSquared(m.Pos, _me.Pos)).Take(64))
        {
            int o = c * 25;
            BitConverter.TryWriteBytes(_mobBuf.AsSpan(o), m.NetId);
            _mobBuf[o + 4] = (byte)m.Kind;
            BitConverter.TryWriteBytes(_mobBuf.AsSpan(o + 5), m.Pos.X);
            BitConverter.TryWriteBytes(_mobBuf.AsSpan(o + 9), m.Pos.Y);
            BitConverter.TryWriteBytes(_mobBuf.AsSpan(o + 13), m.Pos.Z);
            // Wrapping yaw into -π..π keeps the value times 1000 within a short (π gives about
            // 3142). The clamp is a further bound.
            float yaw = MathF.Atan2(MathF.Sin(m.Yaw), MathF.Cos(m.Yaw));
            BitConverter.TryWriteBytes(_mobBuf.AsSpan(o + 17), (short)Math.Clamp(yaw * 1000f, -32000, 32000));
            _mobBuf[o + 19] = (byte)Math.Clamp(m.Health, 0, 255);
            // These bits match those decoded in OnMobStates, plus bit 64 for moving.
            _mobBuf[o + 20] = (byte)((m.Burn > 0 ? 1 : 0) | (m.Sleep > 0 ? 2 : 0) | (m.Rise > 0 ? 4 : 0)
                | (m.Chasing ? 8 : 0) | (m.Tamed ? 16 : 0) | (m.Old ? 32 : 0) | (m.Moving ? 64 : 0));
            _mobBuf[o + 21] = (byte)m.ZType; _mobBuf[o + 22] = (byte)m.Variant;
            // Age and Hurt run 0..1 and are scaled to a byte: 0.5 becomes 127.
            _mobBuf[o + 23] = (byte)Math.Clamp(m.Age * 255f, 0, 255);
            _mobBuf[o + 24] = (byte)Math.Clamp(m.Hurt * 255f, 0, 255);
            c++;
        }
        // Nothing is sent when no creature was written.
        if (c > 0) _net.SendMobStates(_mobBuf, c);
    }
    /// <summary>
    /// For a remote creature the hit goes to its owner, the hurt flash shows at once, and an empty
    /// loot list is returned because the owner drops the loot. A local creature is hit directly and
    /// its loot list is returned.
    /// </summary>
    private List<(ushort, int)> HitMob(Mob m, float dmg, Vector3 from, bool cut)
    {
        if (m.Remote && _net != null)
        {
            _net.SendMobHit(m.NetId, dmg, from, cut);   // the owner decides
            m.Hurt = 1f;
            return new();
        }
        return _mobs.Hit(m, dmg, from, cut).ToList();
    }
    /// <summary>
    /// Tags must match exactly in upper case; any other tag gets grey.
    /// </summary>
    private static System.Numerics.Vector4 RoleColor(string tag) => tag switch
    {
        "OWNER" => new(1f, 0.12f, 0.12f, 1),
        "ADMIN" => new(1f, 0.55f, 0.15f, 1),
        "MOD" => new(0.35f, 0.65f, 1f, 1),
        "STAFF" => new(0.35f, 0.9f, 0.45f, 1),
        _ => new(0.7f, 0.72f, 0.78f, 1),
    };
}
