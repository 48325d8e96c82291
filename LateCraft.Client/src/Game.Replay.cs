/*
 * Handles three things for the game: gamepad menu navigation, the 45-second replay, and the keys
 * for the share menu. D-pad presses are debounced into repeated steps that move the UI pointer
 * between the clickable targets drawn last frame. While playing, ReplayRecord appends a timed
 * snapshot to _rec and trims old ones. ReplayKey, ReplayTick and the overlay buttons move the
 * playhead _rpAt. RpFrames blends the two frames around _rpAt, and the camera and model drawing
 * read that blend. SocialKey routes keys to the share overlay, screenshots, clips and live
 * streaming before other handlers see them.
 */
using System.Numerics;
using Silk.NET.Core.Native;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;
using StbTrueTypeSharp;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Turns held D-pad buttons into steps, like keyboard auto-repeat. A new press fires at once,
    /// again after 0.42 s, then every 0.11 s. For example, holding down for one second gives steps
    /// at 0, 0.42, 0.53, 0.64 s and so on.
    /// </summary>
    void PadMenuNav(IGamepad g, float fdt)
    {
        // The order is the priority: if up and left are both held, only up counts.
        var dirs = new[] { ButtonName.DPadUp, ButtonName.DPadDown, ButtonName.DPadLeft, ButtonName.DPadRight };
        ButtonName? now = null;
        foreach (var d in dirs) if (Btn(g, d)) { now = d; break; }
        // Releasing clears the held button, so the next press fires immediately.
        if (now == null) { _padHeld = null; return; }
        bool fire = false;
        if (now != _padHeld) { _padHeld = now; _padRepeatAt = 0.42f; fire = true; }
        else if ((_padRepeatAt -= fdt) <= 0f) { _padRepeatAt = 0.11f; fire = true; }
        if (fire) PadStep(now.Value);
    }
    // The pointer jumps to the nearest button in the pressed direction; on a
    // slider row, left/right adjusts it instead.
    void PadStep(ButtonName dir)
    {
        _padCursor = true;
        var ts = _ui.LastTargets;
        if (ts.Count == 0) return;
        var cur = _ui.Mouse;
        // Where targets overlap under the pointer, the last one in the list is taken as the
        // current one.
        int ci = ts.FindLastIndex(x => InRect(x.Rect, cur));
        if (ci >= 0 && ts[ci].Slider && (dir == ButtonName.DPadLeft || dir == ButtonName.DPadRight))
        { _ui.Nudge = dir == ButtonName.DPadLeft ? -1 : 1; return; } // the slider picks it up
        int best = -1; float bestScore = float.MaxValue;
        // With no current target, the pointer goes to the target whose centre is nearest, whatever
        // the direction.
        if (ci < 0) for (int i = 0; i < ts.Count; i++)
        { float dist = Vector2.Distance(Centre(ts[i].Rect), cur); if (dist < bestScore) { bestScore = dist; best = i; } }
        else
        {
            var from = ts[ci].Rect; var c0 = Centre(from);
            var d = dir == ButtonName.DPadUp ? new Vector2(0, -1) : dir == ButtonName.DPadDown ? new Vector2(0, 1) : dir == ButtonName.DPadLeft ? new Vector2(-1, 0) : new Vector2(1, 0);
            for (int i = 0; i < ts.Count; i++)
            {
                // Targets sharing the current rectangle are skipped so the pointer cannot stay in
                // place.
                if (i == ci || ts[i].Rect == from) continue;
                var r = ts[i].Rect; var dv = Centre(r) - c0;
                float along = Vector2.Dot(dv, d);
                // A candidate's centre must lie at least 3 units ahead along the pressed
                // direction.
                if (along < 3f) continue;
                // off is the gap between the two rectangles across the direction of travel; it is
                // zero when they overlap on that axis. Rect packs x, y, width and height as X, Y,
                // Z and W.
                float off = d.X != 0 ? MathF.Max(0f, MathF.Max(r.Y - (from.Y + from.W), from.Y - (r.Y + r.W)))
                                     : MathF.Max(0f, MathF.Max(r.X - (from.X + from.Z), from.X - (r.X + r.Z)));
                // Candidates further off to the side than they are ahead are dropped, which leaves
                // roughly a 90° cone.
                if (off > along) continue;
                // Side gaps cost three times as much as distance ahead. For example, along 100
                // with off 0 and a centre offset of 20 scores 105, while along 60 with off 10 and
                // offset 30 scores 97.5 and wins.
                float score = along + off * 3f + MathF.Abs(d.X != 0f ? dv.Y : dv.X) * 0.25f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
        }
        // If nothing lies in that direction, the pointer stays put and no click plays.
        if (best < 0) return;
        _ui.Mouse = Centre(ts[best].Rect);
        Audio.I?.Play("click", Vector3.Zero, 0.25f, 1f);
    }
    // Arc camera: both sticks move it while a clip plays.
    void ReplayPadTurn(Vector2 rs, float fdt, bool zoomIn, bool zoomOut)
    {
        // At full stick, yaw turns 2.2 rad/s and pitch 1.6 rad/s. Pitch is held to the same
        // -0.4..1.4 range as mouse dragging.
        _rpOrbitYaw -= rs.X * fdt * 2.2f;
        _rpOrbitPitch = Math.Clamp(_rpOrbitPitch + rs.Y * fdt * 1.6f, -0.4f, 1.4f);
        // Zoom changes by 8 units per second, within the same 2..30 range the keyboard uses.
        if (zoomIn) _rpDist = Math.Max(2f, _rpDist - fdt * 8f);
        if (zoomOut) _rpDist = Math.Min(30f, _rpDist + fdt * 8f);
    }
    // Controller controls in words, in menus and overlays, while the
    // controller has been used in the last 30 seconds.
    void PadHints()
    {
        // && binds tighter than ||. So this returns when there is neither a real pad nor a test
        // pad, or when the pad has been idle for more than 30 s.
        if (Pad == null && _padTest == null || _time - _padUsedAt > 30) return;
        if (_screen == Screen.Playing && _overlay == Overlay.None) return;
        var c = _ui.Mouse;
        // Checks whether any slider lies under the pointer, not just the last target there.
        bool onSlider = _ui.LastTargets.Exists(x => x.Slider && InRect(x.Rect, c));
        // Replay hints take priority, then slider, then inventory, then the general menu line.
        string line = Replaying
            ? T("LB/RB: 5 s · Back: pause · Y: kamera · højre stik: drej · LT/RT: zoom · B: tilbage", "LB/RB: 5 s · Back: pause · Y: camera · right stick: turn · LT/RT: zoom · B: back", "LB/RB: 5 s · Back: Pause · Y: Kamera · rechter Stick: drehen · LT/RT: Zoom · B: zurück")
            : onSlider
            ? T("D-pad venstre/højre: justér · op/ned: flyt · B: tilbage", "D-pad left/right: adjust · up/down: move · B: back", "Steuerkreuz links/rechts: einstellen · hoch/runter: bewegen · B: zurück")
            : _overlay == Overlay.Inventory
            ? T("A: tag/læg · X: én ad gangen · Y: luk · venstre stik: markør", "A: take/put · X: one at a time · Y: close · left stick: cursor", "A: nehmen/legen · X: einzeln · Y: schließen · linker Stick: Zeiger")
            : T("D-pad: flyt · A: vælg · B: tilbage · venstre stik: markør", "D-pad: move · A: select · B: back · left stick: cursor", "Steuerkreuz: bewegen · A: wählen · B: zurück · linker Stick: Zeiger");
        // The backing box is the text width plus 8 units of padding on each side, anchored to the
        // bottom-right corner.
        float sc = _ui.Scale, th = 13f * sc, w = _ui.TextWidth(line, th) + 16 * sc;
        float px = _ui.W - w - 8 * sc, py = _ui.H - th - 14 * sc;
        _ui.Rect(px, py, w, th + 10 * sc, new Vector4(0, 0, 0, 0.55f));
        _ui.Text(line, px + 8 * sc, py + 4 * sc, th, new Vector4(1f, 0.9f, 0.6f, 1f), true);
    }

    // ---- Remembering the last 45 seconds. One small note fifteen times a
    //      second; the clip is drawn again from these notes afterwards.
    bool Replaying => _overlay == Overlay.Replay;
    /// <summary>
    /// Takes one snapshot per ReplayStep of game time while in play and not replaying.
    /// </summary>
    void ReplayRecord()
    {
        if (_world == null || _screen != Screen.Playing || Replaying || _time < _recAt) return;
        // The next time is counted from now, not from the previous due time, so a long frame does
        // not cause catch-up snapshots.
        _recAt = _time + ReplayStep;
        var f = new RFrame { T = _time };
        // Amt is horizontal speed over 4.3, capped at 1; moving at 2.15 gives 0.5.
        f.Me = new PSnap { Pos = _me.Pos, Yaw = _me.Yaw, Pitch = _me.Pitch, Walk = _walk,
            Amt = Math.Min(1f, new Vector2(_me.Vel.X, _me.Vel.Z).Length() / 4.3f),
            Swing = _swing, Held = _inv.Held.Id, Off = _inv.Offhand.Id, Sneak = _me.Sneaking, Limbs = _me.LimbBits, Gesture = SignNow, Skin = _set.Skin, Armor = _inv.Armor.Select(a => a.Id).ToArray() };
        // The ride is kept as a (kind, position, yaw) tuple.
        if (_veh.Riding is { } rv) f.Ride = (rv.Kind, rv.Pos, rv.Yaw);
        // Only players within 80 units are kept. Their Amt comes from how far the shown position
        // lags the target: 0.1 apart gives 0.6. Flag bit 4 maps to swing and bit 1 to sneak.
        if (_net != null) foreach (var p in _net.Players.Values)
                if (p.HasState && Vector3.DistanceSquared(p.Shown.Pos, _me.Pos) < 80 * 80)
                    f.Others.Add(new PSnap { Id = p.Id, Pos = p.Shown.Pos, Yaw = p.Shown.Yaw, Pitch = p.Shown.Pitch, Walk = p.Walk,
                        Amt = Math.Min(1f, Vector3.Distance(p.Shown.Pos, p.Target.Pos) * 6f),
                        Swing = (p.Shown.Flags & 4) != 0 ? 0.8f : 0f, Held = p.Shown.Held, Sneak = (p.Shown.Flags & 1) != 0, Limbs = p.Shown.Limbs, Gesture = p.Shown.Gesture, Flags = p.Shown.Flags, Skin = p.Skin });
        // Mobs within 48 units are stored via Copy(), at most 48 per snapshot.
        foreach (var m in _mobs.Mobs)
            if (Vector3.DistanceSquared(m.Pos, _me.Pos) < 48 * 48 && f.Mobs.Count < 48) f.Mobs.Add(m.Copy());
        _rec.Add(f);
        // Snapshots are appended in time order, so old ones sit at the front. Everything older
        // than ReplaySeconds before now is removed in one range.
        int cut = 0; while (cut < _rec.Count && _rec[cut].T < _time - ReplaySeconds) cut++;
        if (cut > 0) _rec.RemoveRange(0, cut);
    }
    void ReplayOpen()
    {
        // Fewer than 8 snapshots is treated as nothing to play.
        if (_rec.Count < 8) { Say(T("Der er ikke noget at afspille endnu", "Nothing to replay yet", "Noch nichts zum Abspielen")); return; }
        _overlay = Overlay.Replay; Capture(false);
        _rpAt = _rec[0].T; _rpPlay = true; _rpSpeed = 1f;
        // The orbit camera starts 3π/4 rad around from the player's facing.
        _rpOrbitYaw = _me.Yaw + 2.3561945f;
    }
    void ReplayClose() { _overlay = Overlay.None; Capture(true); }
    /// <summary>
    /// RpStart and RpEnd are 0 on an empty recording.
    /// </summary>
    double RpStart => _rec.Count > 0 ? _rec[0].T : 0;
    double RpEnd => _rec.Count > 0 ? _rec[^1].T : 0;
    bool ReplayKey(Key key)
    {
        // F9 opens the replay only in play with no overlay. Returning true means the key is
        // consumed.
        if (key == Key.F9 && !Replaying && _overlay == Overlay.None && _screen == Screen.Playing) { ReplayOpen(); return true; }
        // Outside the replay, keys other than F9 are passed on.
        if (!Replaying) return false;
        switch (key)
        {
            case Key.Escape: case Key.F9: ReplayClose(); break;
            // At the end of the clip, Space rewinds to the start first. Since ReplayTick stops
            // play at the end, the toggle then starts playback from the beginning.
            case Key.Space: if (_rpAt >= RpEnd - 0.01) _rpAt = RpStart; _rpPlay = !_rpPlay; break;
            case Key.Left: _rpAt = Math.Max(RpStart, _rpAt - 5); break;
            case Key.Right: _rpAt = Math.Min(RpEnd, _rpAt + 5); break;
            // Speed halves or doubles through 0.25, 0.5, 1, 2 and 4, and stops at each end.
            case Key.Up: _rpSpeed = Math.Min(4f, _rpSpeed * 2f); break;
            case Key.Down: _rpSpeed = Math.Max(0.25f, _rpSpeed / 2f); break;
            case Key.C: _rpCam = (_rpCam + 1) % 2; break;
            case Key.Equal: case Key.KeypadAdd: _rpDist = Math.Max(2f, _rpDist / 1.25f); break;
            case Key.Minus: case Key.KeypadSubtract: _rpDist = Math.Min(30f, _rpDist * 1.25f); break;
        }
        // Every key is swallowed while the replay is open.
        return true;
    }
    void ReplayTick(float dt)
    {
        if (!Replaying) return;
        if (_rec.Count == 0) { ReplayClose(); return; }
        // Playback stops at the last snapshot instead of looping.
        if (_rpPlay) { _rpAt += dt * _rpSpeed; if (_rpAt >= RpEnd) { _rpAt = RpEnd; _rpPlay = false; } }
        // The orbit slowly drifts at 0.12 rad/s unless the user is dragging it.
        if (!_rpDragging) _rpOrbitYaw += dt * 0.12f;
    }
    // Binary search plus interpolation between the two nearest frames.
    (RFrame A, RFrame B, float K) RpFrames(double t)
    {
        int lo = 0, hi = _rec.Count - 1;
        // Narrows to adjacent indices lo and hi. This needs at least one snapshot: a time before
        // the first gives lo 0 and k 0, and a single snapshot gives lo = hi = 0.
        while (hi - lo > 1) { int m = (lo + hi) / 2; if (_rec[m].T <= t) lo = m; else hi = m; }
        var a = _rec[lo]; var b = _rec[Math.Min(hi, _rec.Count - 1)];
        // For example, with a.T 10.0, b.T 10.0667 and t 10.033, k is about 0.5. Equal times give k
        // 0.
        float k = b.T > a.T ? (float)Math.Clamp((t - a.T) / (b.T - a.T), 0, 1) : 0f;
        return (a, b, k);
    }
    /// <summary>
    /// IEEERemainder takes the short way round. From 3.0 to -3.0 the difference -6 becomes about
    /// 0.283, so the angle passes through π instead of sweeping back 6 rad.
    /// </summary>
    static float LerpAngle(float a, float b, float k) => a + MathF.IEEERemainder(b - a, MathF.PI * 2) * k;
    PSnap RpMe()
    {
        var (a, b, k) = RpFrames(_rpAt);
        // Only position, yaw, pitch and walk are blended; every other field comes from the earlier
        // snapshot a.
        return new PSnap { Pos = Vector3.Lerp(a.Me.Pos, b.Me.Pos, k), Yaw = LerpAngle(a.Me.Yaw, b.Me.Yaw, k),
            Pitch = a.Me.Pitch + (b.Me.Pitch - a.Me.Pitch) * k, Walk = a.Me.Walk + (b.Me.Walk - a.Me.Walk) * k,
            Amt = a.Me.Amt, Swing = a.Me.Swing, Held = a.Me.Held, Off = a.Me.Off, Sneak = a.Me.Sneak, Limbs = a.Me.Limbs, Gesture = a.Me.Gesture, Skin = a.Me.Skin, Armor = a.Me.Armor };
    }
    // The camera for the clip: your own eyes, or an orbit around yourself
    // that pulls in when a wall is in the way.
    (Vector3 Pos, Vector3 Look) ReplayCamera()
    {
        var me = RpMe();
        // Eye height is 1.62, or 1.27 while sneaking.
        var head = me.Pos + new Vector3(0, me.Sneak ? 1.27f : 1.62f, 0);
        if (_rpCam == 1)
            return (head, new Vector3(MathF.Sin(me.Yaw) * MathF.Cos(me.Pitch), -MathF.Sin(me.Pitch), -MathF.Cos(me.Yaw) * MathF.Cos(me.Pitch)));
        // dir points from the target to the camera, so a higher orbit pitch lifts the camera.
        var dir = new Vector3(MathF.Sin(_rpOrbitYaw) * MathF.Cos(_rpOrbitPitch), MathF.Sin(_rpOrbitPitch), -MathF.Cos(_rpOrbitYaw) * MathF.Cos(_rpOrbitPitch));
        var tgt = me.Pos + new Vector3(0, 1.1f, 0);
        float dist = _rpDist;
        // A ray from chest height toward the camera shortens the distance to 0.3 before any hit,
        // but no closer than 1.2. A hit at 3 gives 2.7.
        if (_world != null && Raycast.Cast(_world, tgt, dir, dist) is { } hit) dist = Math.Max(1.2f, hit.Distance - 0.3f);
        var pos = tgt + dir * dist;
        return (pos, Vector3.Normalize(tgt - pos));
    }
    // Everyone in the clip: the ride, yourself, the other players and the mobs.
    void ReplayModels(Vector3 camPos, Vector3 look)
    {
        var (a, b, k) = RpFrames(_rpAt);
        float idle = (float)(_rpAt % 10000) + 0.01f;
        var me = RpMe();
        var frame = new ModelFrame { CamPos = camPos, Idle = idle };
        if (a.Ride is { } ra)
            Vehicles.DrawOne(_modelV, ra.Item1, (b.Ride is { } rb ? Vector3.Lerp(ra.Item2, rb.Item2, k) : ra.Item2) - camPos,
                ra.Item3, (float)_rpAt * 3f, 0, false);
        DrawPlayerModel(me, _rpCam == 0, ref frame);
        foreach (var o in a.Others)
        {
            // A player missing from the next snapshot pairs with itself and so stays where it was.
            var next = b.Others.FirstOrDefault(x => x.Id == o.Id) ?? o;
            var p = new PSnap { Pos = Vector3.Lerp(o.Pos, next.Pos, k), Yaw = LerpAngle(o.Yaw, next.Yaw, k),
                Pitch = o.Pitch, Walk = o.Walk + (next.Walk - o.Walk) * k, Amt = o.Amt, Swing = o.Swing,
                Held = o.Held, Sneak = o.Sneak, Limbs = o.Limbs, Gesture = o.Gesture, Skin = o.Skin };
            DrawPlayerModel(p, true, ref frame);
        }
        // Mobs go through the live renderer: the live list is swapped for the
        // clip's and put back afterwards.
        var saved = _mobs.Mobs.ToList();
        _mobs.Mobs.Clear();
        foreach (var m in a.Mobs)
        {
            // Blending needs the same NetId and Kind within 3 units (9 squared). Otherwise the mob
            // is drawn unblended at its earlier position.
            var next = b.Mobs.FirstOrDefault(x => x.NetId == m.NetId && x.Kind == m.Kind && Vector3.DistanceSquared(x.Pos, m.Pos) < 9);
            var mm = m.Copy();
            if (next != null) { mm.Pos = Vector3.Lerp(m.Pos, next.Pos, k); mm.Yaw = LerpAngle(m.Yaw, next.Yaw, k); mm.Walk = m.Walk + (next.Walk - m.Walk) * k; }
            _mobs.Mobs.Add(mm);
        }
        // finally restores the live mobs even if drawing throws.
        try { _mobs.Draw(_modelV, camPos, look); }
        finally { _mobs.Mobs.Clear(); _mobs.Mobs.AddRange(saved); }
    }
    /// <summary>
    /// Draws the replay HUD and also applies its input: scrubbing, buttons and drag-to-orbit.
    /// </summary>
    void ReplayOverlay()
    {
        float s = _ui.Scale, w = _ui.W, h = _ui.H;
        _ui.Rect(0, 0, w, 34 * s, new Vector4(0, 0, 0, 0.45f));
        _ui.Text(T("REPLAY · de sidste 45 sekunder", "REPLAY · the last 45 seconds", "REPLAY · die letzten 45 Sekunden"), 14 * s, 8 * s, 18 * s, new Vector4(1, 0.35f, 0.3f, 1), true);
        string help = T("Mellemrum: pause · venstre/højre: 5 s · op/ned: fart · C: kamera · træk: drej · + og -: zoom · F9: tilbage",
            "Space: pause · left/right: 5 s · up/down: speed · C: camera · drag: turn · + and -: zoom · F9: back",
            "Leertaste: Pause · links/rechts: 5 s · hoch/runter: Tempo · C: Kamera · ziehen: drehen · + und -: Zoom · F9: zurück");
        _ui.Text(help, w - _ui.TextWidth(help, 14 * s) - 14 * s, 10 * s, 14 * s, new Vector4(1, 1, 1, 0.75f), true);
        // Transport at the bottom.
        float by = h - 96 * s, bh = 36 * s;
        _ui.Rect(0, by - 12 * s, w, h - by + 12 * s, new Vector4(0, 0, 0, 0.5f));
        float bar = 20 * s, barW = w - 40 * s, barY = by - 2 * s;
        // The span is at least 0.1, so the fill and scrub maths never divide by zero on a
        // one-snapshot clip.
        double span = Math.Max(0.1, RpEnd - RpStart);
        _ui.Rect(bar, barY, barW, 8 * s, new Vector4(1, 1, 1, 0.2f));
        _ui.Rect(bar, barY, (float)((_rpAt - RpStart) / span) * barW, 8 * s, new Vector4(1, 0.35f, 0.3f, 0.9f));
        var cur = _ui.Mouse;
        // While the button is held anywhere in the band from 8 above to 16 below the bar, the
        // playhead follows the pointer.
        if (cur.Y >= barY - 8 * s && cur.Y <= barY + 16 * s && cur.X >= bar && cur.X <= bar + barW && _ui.MouseDown)
            _rpAt = RpStart + span * Math.Clamp((cur.X - bar) / barW, 0, 1);
        // Six equal buttons are centred as one row.
        float bw = 130 * s, gap = 8 * s, x0 = w / 2 - (bw * 6 + gap * 5) / 2;
        float y0 = by + 18 * s;
        if (_ui.Button(T("-5 s", "-5 s", "-5 s"), x0, y0, bw, bh)) ReplayKey(Key.Left);
        if (_ui.Button(_rpPlay ? T("Pause", "Pause", "Pause") : T("Afspil", "Play", "Abspielen"), x0 + (bw + gap), y0, bw, bh)) ReplayKey(Key.Space);
        if (_ui.Button(T("+5 s", "+5 s", "+5 s"), x0 + (bw + gap) * 2, y0, bw, bh)) ReplayKey(Key.Right);
        // Unlike the Up key, this button wraps from 4 back to 0.25. Below 1 it shows decimals such
        // as 0.5x; otherwise it shows an integer such as 2x.
        if (_ui.Button(T("Fart ", "Speed ", "Tempo ") + (_rpSpeed < 1f ? _rpSpeed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : ((int)_rpSpeed).ToString()) + "x", x0 + (bw + gap) * 3, y0, bw, bh)) _rpSpeed = _rpSpeed >= 4f ? 0.25f : _rpSpeed * 2f;
        if (_ui.Button(_rpCam == 0 ? T("Kamera: rundt", "Camera: around", "Kamera: herum") : T("Kamera: øjne", "Camera: eyes", "Kamera: Augen"), x0 + (bw + gap) * 4, y0, bw, bh)) ReplayKey(Key.C);
        // Returns straight after closing so the rest of the overlay is not drawn or handled.
        if (_ui.Button(T("Tilbage", "Back", "Zurück"), x0 + (bw + gap) * 5, y0, bw, bh)) { ReplayClose(); return; }
        // The time counted back from the end of the clip.
        double passed = _rpAt - RpEnd;
        _ui.Text($"{passed:0.0} s", bar, barY - 22 * s, 15 * s, new Vector4(1, 1, 1, 0.85f), true);
        // Drag with the mouse to turn the view; a drag once started goes on
        // until the button is let go.
        if (_ui.MouseDown && (cur.Y > 34 * s && cur.Y < by - 14 * s || _rpDragging))
        {
            // Turns 0.006 rad per pixel across and 0.005 rad per pixel down.
            if (_rpDragging) { var d = cur - _rpDrag; _rpOrbitYaw -= d.X * 0.006f; _rpOrbitPitch = Math.Clamp(_rpOrbitPitch + d.Y * 0.005f, -0.4f, 1.4f); }
            _rpDrag = cur; _rpDragging = true;
        }
        else _rpDragging = false;
    }
    // Streaming and sharing: only with a signed-in account, not as a guest,
    // and in a screenshot run only when the share menu is being tested.
    bool SocialOpen => _screen == Screen.Playing ? _overlay == Overlay.Social : _socialMenu;
    bool SocialOn => _set.LcToken != "" && !_guest && (_shotPath == null || _socialTest);
    void OpenSocial()
    {
        if (_screen == Screen.Playing) { _overlay = Overlay.Social; Capture(false); }
        else _socialMenu = true;
        _socialPollAt = 0;
    }
    /// <summary>
    /// In play, this only closes when the share overlay is the one showing, so other overlays are
    /// left alone.
    /// </summary>
    void CloseSocial() { if (_screen == Screen.Playing) { if (_overlay == Overlay.Social) { _overlay = Overlay.None; Capture(true); } } else _socialMenu = false; }
    // F12 for a screenshot. Hold Ctrl to go live or stop; hold Shift for a
    // clip, or a highlight while live. F4 opens the share menu, Esc or F4
    // closes it.
    bool SocialKey(Key key)
    {
        // While the share menu is open it takes every key, editing _socialText or sharing on
        // Enter.
        if (SocialOpen)
        {
            if ((key == Key.Escape) || key == Key.F4) CloseSocial();
            else if (key == Key.Backspace && _socialText.Length > 0) _socialText = _socialText[..^1];
            else if (key == Key.Enter) ShareShot();
            return true;
        }
        // Ctrl is checked before Shift, so Ctrl+Shift+F12 toggles live. A plain F12 only sets
        // _wantShot.
        if (key == Key.F12 && _screen == Screen.Playing && _overlay == Overlay.None)
        {
            if (Kd(Key.ControlLeft) || Kd(Key.ControlRight)) ToggleLive();
            else if (Kd(Key.ShiftLeft) || Kd(Key.ShiftRight)) { if (_live) SaveHighlight(); else StartClip(); }
            else _wantShot = true;
            return true;
        }
        // In play, this relies on the Overlay enum order: F4 opens the menu for any overlay that
        // compares at or below Social.
        if (key == Key.F4 && (_screen == Screen.Playing && _overlay <= Overlay.Social || _screen is Screen.Menu or Screen.Connecting))
        {
            OpenSocial();
            return true;
        }
        return false;
    }
}
