/*
 * Handles the client's per-frame work outside the main draw: using medical items, plants popping
 * off removed blocks, thunder strikes, chunk streaming, split-screen composition, animated block
 * placements and scripted test scenes. Stream is the centre of it. It queues chunk builds and
 * meshes on the thread pool, capped by the shared _jobs counter, with _building preventing
 * duplicate builds. Finished meshes come back through _ready and are uploaded on the calling
 * thread into _gpu. A flier (a block flying to its placement cell) lands, then stays drawn until
 * the GpuChunk version in _gpu shows the placed block, so there is no gap between the flying model
 * and the meshed block. The *TestStep methods key every action to _frameCount minus 20, so each
 * step runs on exactly one frame.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LateCraft.Core;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// Each branch first checks whether the item would do anything; a refusal returns early and
    /// skips the _swing at the end, while every other path, including the antidote's informational
    /// messages and unknown ids, falls through to it.
    /// </summary>
    private void UseMedical(ushort id)
    {
        switch (id)
        {
            case Items.Bandage:
                // Refused only when there is no bleeding and health is full; with bleeding at 0
                // but health at 9 of 10 the bandage is still used and heals to 10.
                if (_me.Bleeding <= 0f && _me.Health >= _me.MaxHealth)
                {
                    Say(T("Du bløder ikke.", "You are not bleeding.", "Du blutest nicht."));
                    return;
                }
                _me.Bleeding = 0f;
                _me.Health = Math.Min(_me.MaxHealth, _me.Health + 2f);
                _inv.Take(id, 1);
                Say(T("Forbundet – blødningen stoppet.", "Bandaged — the bleeding stopped.", "Verbunden — die Blutung hat aufgehört."));
                break;

            case Items.Antidote:
                // The antidote is consumed only when Cure reports success; both other outcomes
                // keep it.
                if (_me.Cure())
                {
                    _inv.Take(id, 1);
                    Say(T("Modgiften virker – infektionen er væk.", "The antidote works — the infection is gone.", "Das Gegengift wirkt — die Infektion ist weg."));
                    _audio.Play("chime", Vector3.Zero, 0.6f, 1f);
                }
                else if (_me.Infection.Any(f => f >= 1f))
                {
                    // Reached when Cure failed but some infection value has reached 1 or more,
                    // which the message treats as past the point for the antidote.
                    Say(T("For sent til modgift – lemmet skal amputeres.", "Too late for antidote — the limb must come off.", "Zu spät für Gegengift — das Glied muss ab."));
                }
                else
                {
                    Say(T("Du har ingen infektion.", "You have no infection.", "Du hast keine Infektion."));
                }
                break;

            default:
                if (id == Items.HealthPotion || id == Items.Medicine)
                {
                    // Pending healing in CureHeal counts toward the limit: health 14 with CureHeal
                    // 6 and MaxHealth 20 gives 20 >= 20, so the item is refused and kept.
                    if (_me.Health + _me.CureHeal >= _me.MaxHealth)
                    {
                        Say(T("Du har fuldt liv.", "You are at full health.", "Du hast volles Leben."));
                        return;
                    }
                    _inv.Take(id, 1);
                    // Medicine queues 6 points and the potion 12; the potion also hands back a
                    // glass bottle.
                    _me.CureHeal += id == Items.Medicine ? 6 : 12;
                    if (id == Items.HealthPotion)
                        _inv.Add(Items.GlassBottle, 1);
                    Say(id == Items.Medicine
                        ? T("Du tager medicinen – livet kommer langsomt tilbage.", "You take the medicine — health slowly returns.", "Du nimmst die Medizin — das Leben kehrt langsam zurück.")
                        : T("Livseliksiren virker…", "The health potion works…", "Der Heiltrank wirkt…"));
                    _audio.Play("eat", new Vector3(0f, -0.2f, -0.3f), 0.7f, 1.3f);
                }
                else if (id == Items.StaminaPotion)
                {
                    // Like the healing check, queued StaminaFill counts, so a second potion is
                    // refused while the first still covers the gap to MaxStamina.
                    if (_me.Stamina + _me.StaminaFill >= _me.MaxStamina)
                    {
                        Say(T("Du er fuld af energi.", "You are full of energy.", "Du bist voller Energie."));
                        return;
                    }
                    _inv.Take(id, 1);
                    _inv.Add(Items.GlassBottle, 1);
                    // Queues a full MaxStamina of refill and also gives 3 stamina at once, capped
                    // at the maximum.
                    _me.StaminaFill += _me.MaxStamina;
                    _me.Stamina = MathF.Min(_me.MaxStamina, _me.Stamina + 3f);
                    Say(T("Energieliksiren bruser i benene…", "The stamina potion fizzes in your legs…", "Der Ausdauertrank prickelt in den Beinen…"));
                    _audio.Play("eat", new Vector3(0f, -0.2f, -0.3f), 0.7f, 1.3f);
                }
                else if (id == Items.BoneSaw) // amputation
                {
                    // A negative result means no limb qualified; then the saw is neither worn nor
                    // flashed and the swing is skipped.
                    int limb = _me.Amputate();
                    if (limb < 0)
                    {
                        Say(T("Intet inficeret lem at amputere.", "No infected limb to amputate.", "Kein infiziertes Glied zum Amputieren."));
                        return;
                    }
                    _inv.Wear(1);
                    _hurtFlash = 1f;
                    string name = PlayerBody.LimbName(limb);
                    Say(T("Din " + name + " er amputeret. Forbind såret, og lav en protese.",
                          "Your " + name + " is off. Bandage the wound and make a prosthesis.",
                          "Dein " + name + " ist ab. Verbinde die Wunde und baue eine Prothese."));
                }
                else if (id == Items.ArmProsthesis || id == Items.LegProsthesis)
                {
                    // The arm prosthesis fits an arm and the leg one a leg. A negative result means no limb of that
                    // kind is missing, and the item is kept.
                    int limb = _me.FitProsthesis(id == Items.ArmProsthesis);
                    if (limb < 0)
                    {
                        Say(id == Items.ArmProsthesis
                            ? T("Du mangler ikke en arm.", "You are not missing an arm.", "Dir fehlt kein Arm.")
                            : T("Du mangler ikke et ben.", "You are not missing a leg.", "Dir fehlt kein Bein."));
                        return;
                    }
                    _inv.Take(id, 1);
                    string name = PlayerBody.LimbName(limb);
                    Say(T("Protese sat på din " + name + " (−5% fart).",
                          "Prosthesis fitted to your " + name + " (−5% speed).",
                          "Prothese an " + name + " (−5% Tempo)."));
                    _audio.Play("chime", Vector3.Zero, 0.5f, 0.8f);
                }
                break;
        }
        // Only paths that did not return early get here, so refused uses show no swing.
        _swing = 1f;
    }

    // A plant standing on a removed block pops off and drops its harvest.
    private void PopAbove(int x, int y, int z)
    {
        // Air is tested first, so Defs is indexed only for a real block; anything not cross-shaped
        // stays put.
        ushort block = _world.GetBlock(x, y, z);
        if (block == 0 || Blocks.Defs[block].Shape != BlockShape.Cross)
            return;
        // Cleared through SetNet before the drops are spawned.
        SetNet(x, y, z, 0);
        _fx.Burst(block, new Vector3(x + 0.5f, y + 0.3f, z + 0.5f), 8, 0.6f, 1f);
        var at = new Vector3(x + 0.5f, y + 0.3f, z + 0.5f);
        // Farming harvest drops come first, then the block's own drop, except when that drop is an
        // apple.
        foreach (var (item, count) in Farming.Harvest(block, _rng))
            _drops.Add(at, item, count, 2.5f);
        var (dropItem, dropCount) = Items.DropFor(block);
        if (dropItem != 0 && dropCount > 0 && dropItem != Items.Apple)
            _drops.Add(at, dropItem, dropCount, 2.5f);
    }

    private void WeatherTick(float dt)
    {
        // Strikes happen only in thunder weather and once _time has passed the scheduled
        // _nextLightning.
        if (_skyState.Weather != Weather.Thunder || _time < _nextLightning)
            return;
        // The next strike comes 4 to 18 seconds later, uniformly.
        _nextLightning = _time + 4d + _rng.NextDouble() * 14d;
        float angle = (float)(_rng.NextDouble() * Math.PI * 2d);
        // The strike lands 20 to 90 blocks from the player in a random direction, one block above
        // the surface there.
        float range = 20f + (float)_rng.NextDouble() * 70f;
        int x = (int)(_me.Pos.X + MathF.Cos(angle) * range);
        int z = (int)(_me.Pos.Z + MathF.Sin(angle) * range);
        _lightningAt = new Vector3(x, _world.SurfaceY(x, z) + 1, z);
        _lightningUntil = _time + 0.35;
        _flash = 1f;
        // thunder arrives later the farther away the strike is
        float dist = Vector3.Distance(_lightningAt, _me.Pos);
        // The direction is taken from the camera, scaled to 12 units and turned into view space
        // with _view, so the sound is placed relative to the camera.
        Vector3 dir = Vector3.Normalize(_lightningAt - _camWorld) * 12f;
        // The delay is dist/120 seconds and the volume is 1.3 - dist/120 clamped to 0.4–1.1: at 60
        // blocks the delay is 0.5 s and the volume 0.8, at 20 the volume clamps to 1.1, and at 90
        // it is 0.55. Pitch varies from 0.85 to 1.15.
        _audio.PlayLater(_time, dist / 120f, "thunder", Vector3.TransformNormal(dir, _view),
            Math.Clamp(1.3f - dist / 120f, 0.4f, 1.1f), 0.85f + (float)_rng.NextDouble() * 0.3f);
    }

    /// <summary>
    /// Streaming keeps three margins around the player's chunk: chunks are built out to dist+1, GPU
    /// meshes are freed beyond dist+2, and world chunks are unloaded beyond dist+3.
    /// </summary>
    private void Stream()
    {
        World w = _world;
        int dist = _set.RenderDistance;
        ChunkPos center = ChunkPos.Of((int)MathF.Floor(_me.Pos.X), (int)MathF.Floor(_me.Pos.Z));
        // Builds and meshes share this cap; with 8 processors it is 7, and never below 2. Every
        // loop stops once _jobs reaches it.
        int maxJobs = Math.Max(2, Environment.ProcessorCount - 1);

        // walk outward ring by ring: build missing chunks, mesh loaded ones whose neighbours are there
        for (int ring = 0; ring <= dist + 1 && _jobs < maxJobs; ring++)
        {
            for (int dz = -ring; dz <= ring && _jobs < maxJobs; dz++)
            {
                for (int dx = -ring; dx <= ring && _jobs < maxJobs; dx++)
                {
                    // Keeps only the cells on the square ring's edge, where the larger of |dx| and
                    // |dz| equals ring, so chunks are visited nearest-first.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                        continue;
                    var p = new ChunkPos(center.X + dx, center.Z + dz);
                    if (!w.TryGetChunk(p, out Chunk chunk))
                    {
                        // TryAdd fails while a build for p is still in flight, so the same chunk
                        // is never queued twice.
                        if (_building.TryAdd(p, 0))
                        {
                            Interlocked.Increment(ref _jobs);
                            ThreadPool.QueueUserWorkItem(_ =>
                            {
                                try
                                {
                                    w.GetOrBuild(p);
                                }
                                finally
                                {
                                    // Cleared in finally so a chunk whose build threw can be
                                    // queued again on a later frame.
                                    _building.TryRemove(p, out byte _);
                                    Interlocked.Decrement(ref _jobs);
                                }
                            });
                        }
                        continue;
                    }
                    // The extra ring dist+1 is only built, never meshed; it gives the chunks at
                    // ring dist their neighbours.
                    if (ring > dist)
                        continue;
                    if (!_gpu.TryGetValue(p, out GpuChunk gpu))
                        _gpu[p] = gpu = new GpuChunk();
                    // Skipped while a mesh job is running or when the uploaded mesh already
                    // matches the chunk's version.
                    if (gpu.Meshing || gpu.Version == chunk.Version)
                        continue;
                    // Meshing waits until the whole 3×3 block of chunks around p is loaded.
                    bool neighbours = true;
                    for (int nz = -1; nz <= 1 && neighbours; nz++)
                        for (int nx = -1; nx <= 1 && neighbours; nx++)
                            if (!w.TryGetChunk(new ChunkPos(p.X + nx, p.Z + nz), out _))
                                neighbours = false;
                    if (!neighbours)
                        continue;
                    // Set on this thread before queueing, so the same chunk cannot be queued again
                    // before the job finishes.
                    gpu.Meshing = true;
                    Interlocked.Increment(ref _jobs);
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // A null mesh is still reported, as a marker with Version -2, so the
                            // upload loop can clear Meshing.
                            ChunkMeshData data = Mesher.Build(w, p);
                            if (data != null)
                                _ready.Enqueue(data);
                            else
                                _ready.Enqueue(new ChunkMeshData { Pos = p, Version = -2 });
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _jobs);
                        }
                    });
                }
            }
        }

        // upload at most six finished meshes per frame
        for (int n = 0; n < 6 && _ready.TryDequeue(out ChunkMeshData mesh); n++)
        {
            // Results for chunks whose GpuChunk has since been removed are dropped.
            if (!_gpu.TryGetValue(mesh.Pos, out GpuChunk gpu))
                continue;
            // Cleared before the -2 check; a failed mesh leaves Version unchanged, so the chunk is
            // meshed again on a later frame.
            gpu.Meshing = false;
            if (mesh.Version == -2)
                continue;
            // The four mesh layers are created on first upload, all with the same layout array.
            gpu.Opaque ??= new Mesh(_gl, new[] { 3, 2, 1, 1, 1, 1, 1 });
            gpu.Cutout ??= new Mesh(_gl, new[] { 3, 2, 1, 1, 1, 1, 1 });
            gpu.Water ??= new Mesh(_gl, new[] { 3, 2, 1, 1, 1, 1, 1 });
            gpu.Glass ??= new Mesh(_gl, new[] { 3, 2, 1, 1, 1, 1, 1 });
            gpu.Opaque.Upload(mesh.Opaque, false);
            gpu.Cutout.Upload(mesh.Cutout, false);
            gpu.Water.Upload(mesh.Water, false);
            gpu.Glass.Upload(mesh.Glass, false);
            // Storing the version makes later frames skip this chunk until its Version changes.
            gpu.Version = mesh.Version;
            gpu.Lights = mesh.Lights;
        }

        // Keys are copied first because entries are removed inside the loop; chunks still meshing
        // are kept.
        foreach (ChunkPos p in _gpu.Keys.ToArray())
        {
            if (Math.Max(Math.Abs(p.X - center.X), Math.Abs(p.Z - center.Z)) > dist + 2 && !_gpu[p].Meshing)
            {
                GpuChunk gpu = _gpu[p];
                gpu.Opaque?.Dispose();
                gpu.Cutout?.Dispose();
                gpu.Water?.Dispose();
                gpu.Glass?.Dispose();
                _gpu.Remove(p);
            }
        }

        // World chunks go one ring farther out than GPU meshes, so a mesh is always dropped before
        // its chunk.
        foreach (ChunkPos p in w.Chunks.Keys)
        {
            if (Math.Max(Math.Abs(p.X - center.X), Math.Abs(p.Z - center.Z)) > dist + 3)
                w.Unload(p);
        }
    }

    private void Render(double dt)
    {
        // The finally block records the profile entry even on the single-view early return.
        double start = Prof.Now;
        try
        {
            // With no partner the frame is drawn straight into the default framebuffer at full
            // size.
            if (_partner == null)
            {
                _outFbo = 0;
                _viewSize = _win.FramebufferSize;
                RenderInner(dt);
                return;
            }

            Vector2D<int> size = _win.FramebufferSize;
            // CoopSplit 1 stacks the views top and bottom; any other value puts them side by side.
            bool stacked = _set.CoopSplit == 1;
            // For 1920×1080 side by side, the views are (0,0,960,1080) and (960,0,960,1080); with
            // an odd width of 1921 the second view gets 961 columns.
            int w = stacked ? size.X : size.X / 2;
            int h = stacked ? size.Y / 2 : size.Y;
            var first = (0, 0, w, h);
            var second = stacked ? (0, h, size.X, size.Y - h) : (w, 0, size.X - w, size.Y);
            // Each game draws into its own offscreen target before both are copied onto the
            // window.
            DrawView(this, first.Item3, first.Item4, dt);
            DrawView(_partner, second.Item3, second.Item4, dt);

            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            _gl.Viewport(size);
            _gl.ClearColor(0f, 0f, 0f, 1f);
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            foreach (var (game, rect) in new[] { (this, first), (_partner, second) })
            {
                _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, game._viewT.Fbo);
                _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
                // leave a one-pixel seam where the views meet
                int x0 = rect.Item1 + (rect.Item1 > 0 ? 1 : 0);
                int y0 = rect.Item2 + (rect.Item2 > 0 ? 1 : 0);
                int x1 = rect.Item1 + rect.Item3 - (rect.Item1 + rect.Item3 < size.X ? 1 : 0);
                int y1 = rect.Item2 + rect.Item4 - (rect.Item2 + rect.Item4 < size.Y ? 1 : 0);
                // Rects are measured from the top while GL counts rows from the bottom, so both
                // ranges are flipped. Stacked at 1080 high, the first view covers window rows
                // 541–1080 from source rows 1–540, and row 540 stays black.
                _gl.BlitFramebuffer(
                    x0 - rect.Item1, rect.Item4 - (y1 - rect.Item2), x1 - rect.Item1, rect.Item4 - (y0 - rect.Item2),
                    x0, size.Y - y1, x1, size.Y - y0,
                    ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            }
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            if (_shotPath != null && _frameCount == _shotFrames)
            {
                Screenshot(_shotPath, size.X, size.Y);
                _win.Close();
            }
        }
        finally
        {
            Prof.Add("render", start);
            Prof.Frame();
        }
    }

    private static void DrawView(Game g, int w, int h, double dt)
    {
        // The target is recreated only when missing or resized, so steady frames reuse it.
        if (g._viewT == null || g._viewT.W != w || g._viewT.H != h)
        {
            g._viewT?.Dispose();
            g._viewT = new Target(g._gl, w, h, true, false);
        }
        // _outFbo and _viewSize tell RenderInner where and at what size to draw.
        g._outFbo = g._viewT.Fbo;
        g._viewSize = new Vector2D<int>(w, h);
        g.RenderInner(dt);
    }

    private ushort PendingAt(int x, int y, int z)
    {
        // Reports the block a local flier still in flight will place at this cell; flights already
        // waiting on a mesh and remote ones are ignored, and 0 means none.
        foreach (Flier f in _fliers)
        {
            if (f.WaitVer < 0 && !f.Remote && f.X == x && f.Y == y && f.Z == z)
                return f.Place;
        }
        return 0;
    }

    private void Land(int x, int y, int z, ushort place, ushort block, bool flew = false)
    {
        SetNet(x, y, z, place);
        // Particles appear only for flown placements, and only when the LandEffect setting is on.
        if (flew && _set.LandEffect)
            _fx.Burst(block, new Vector3(x + 0.5f, y + 0.1f, z + 0.5f), 7, 0.6f, 0.9f);
        _audio.Hit(block, Rel(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)));
        // SetNet is passed in so that any blocks set off by the fall check are placed the same
        // way.
        _fx.CheckFall(_world, x, y, z, SetNet);
    }

    private void UpdateFliers()
    {
        // Walks backwards so RemoveAt does not skip entries; Insert at i puts a flier back at an
        // index already handled, so it is not processed twice in one frame.
        for (int i = _fliers.Count - 1; i >= 0; i--)
        {
            Flier f = _fliers[i];
            if (_time < f.T1)
                continue;
            ChunkPos cp = ChunkPos.Of(f.X, f.Z);
            // A non-negative WaitVer marks a landed flier that is only waiting for the mesh.
            if (f.WaitVer >= 0)
            {
                // keep drawing until the chunk mesh shows the placed block
                if (!_gpu.TryGetValue(cp, out GpuChunk gpu) || gpu.Version >= f.WaitVer || gpu.Version < 0
                    || _world.GetBlock(f.X, f.Y, f.Z) != f.Place || _time > f.T1 + 1.5)
                    _fliers.RemoveAt(i);
            }
            else if (f.Remote)
            {
                // For remote placements the flier waits for the block itself, then records that
                // chunk version; it gives up 1.5 s after arrival.
                if (_world.GetBlock(f.X, f.Y, f.Z) == f.Place && _world.TryGetChunk(cp, out Chunk chunk))
                    f.WaitVer = chunk.Version;
                else if (_time > f.T1 + 1.5)
                    _fliers.RemoveAt(i);
            }
            else
            {
                _fliers.RemoveAt(i);
                ushort there = _world.GetBlock(f.X, f.Y, f.Z);
                // The flier lands only into air, liquid or a cross-shaped plant.
                if (there == 0 || Blocks.IsLiquid(there) || Blocks.Defs[there].Shape == BlockShape.Cross)
                {
                    Land(f.X, f.Y, f.Z, f.Place, f.Block, true);
                    if (_world.GetBlock(f.X, f.Y, f.Z) == f.Place && _world.TryGetChunk(cp, out Chunk chunk))
                    {
                        // Reinserted with the post-placement version so it keeps drawing until the
                        // mesh catches up.
                        f.WaitVer = chunk.Version;
                        _fliers.Insert(i, f);
                    }
                }
                else if (f.Refund && _inv.Add(f.Item, 1) > 0)
                {
                    // A positive result from Add is treated as items left over and dropped at the
                    // target.
                    _drops.Add(f.To, f.Item, 1, 2.5f);
                }
            }
        }
    }

    private void DrawFliers(Vector3 camPos)
    {
        foreach (Flier f in _fliers)
        {
            // t runs from 0 at launch to 1 at arrival.
            float t = (float)Math.Clamp((_time - f.T0) / (f.T1 - f.T0), 0d, 1d);
            float eased;
            float lift = 0f;
            if (f.Style == 0)
            {
                // a short lift, then a smooth glide to the target
                float up = Math.Clamp(t / 0.18f, 0f, 1f);
                float glide = Math.Clamp((t - 0.18f) / 0.82f, 0f, 1f);
                lift = MathF.Sin(up * MathF.PI * 0.5f) * 0.12f * (1f - glide);
                eased = glide * glide * glide * (glide * (glide * 6f - 15f) + 10f);
            }
            else
            {
                // Other styles ease out quadratically: t = 0.5 gives 0.75.
                eased = 1f - (1f - t) * (1f - t);
            }
            // The arc is sin(eased·π)·FlyArc, peaking halfway; the position is made
            // camera-relative.
            Vector3 pos = Vector3.Lerp(f.From, f.To, eased)
                + new Vector3(0f, MathF.Sin(eased * MathF.PI) * _set.FlyArc + lift, 0f) - camPos;
            // Scale grows from 0.2 to full size by eased ≈ 0.87: at eased 0.5, (0.575)² ≈ 0.33
            // gives a scale of about 0.46.
            float scale = 0.2f + 0.8f * MathF.Min(1f, eased * 1.15f) * MathF.Min(1f, eased * 1.15f);
            // The spin angle is multiplied by (1 − eased), so it falls to zero and the block
            // arrives unrotated.
            Matrix4x4 model = Matrix4x4.CreateRotationY((f.Spin + (1f - eased) * 6f) * _set.FlySpin * (1f - eased))
                * Matrix4x4.CreateTranslation(pos);

            if (Blocks.IsStair(f.Place))
            {
                // Upside-down stairs are flipped about X and then turned by StairDir, so the model
                // matches the placed orientation.
                Matrix4x4 flip = Blocks.IsStairUp(f.Place) ? Matrix4x4.CreateRotationX(MathF.PI) : Matrix4x4.Identity;
                float yaw = Blocks.StairDir(f.Place) switch
                {
                    1 => MathF.PI,
                    2 => -MathF.PI / 2f,
                    3 => MathF.PI / 2f,
                    _ => 0f,
                };
                ItemModel.Draw(_modelV, flip * Matrix4x4.CreateRotationY(yaw) * model, f.Place, scale);
            }
            else if (ItemModel.Has(f.Place))
            {
                // The fallback order is a specific item model, then a block cube when a definition
                // exists, then the item's own model.
                ItemModel.Draw(_modelV, model, f.Place, scale);
            }
            else if (Blocks.Defs[f.Place] is not null)
            {
                BlockArt.Cube(_modelV, model, f.Place, scale, 16);
            }
            else
            {
                Models.ItemAt(_modelV, model, f.Item, scale);
            }
        }
    }

    private void ApplyFeel()
    {
        Models.HoverOn = _set.HoverBlocks;
        // Out-of-range settings are clamped, not rejected.
        Models.HoverHeight = Math.Clamp(_set.HoverHeight, 0.05f, 0.8f);
        Models.HoverBob = Math.Clamp(_set.HoverBob, 0f, 0.2f);
        Models.HoverSpin = Math.Clamp(_set.HoverSpin, 0f, 10f);
        Models.HandBob = Math.Clamp(_set.HandBob, 0f, 3f);
        Models.Breath = Math.Clamp(_set.Breath, 0f, 4f);
    }

    // Showing the same sign again while it is up hides it.
    private void ShowSign(byte g)
    {
        if (_sign == g && _time < _signUntil)
        {
            _sign = 0;
            return;
        }
        _sign = g;
        // The display time comes from SignTime, clamped to 0.5–30 seconds.
        _signUntil = _time + Math.Clamp(_set.SignTime, 0.5f, 30f);
    }

    private byte SignNow
    {
        get
        {
            if (_time < _signUntil)
                return _sign;
            // After the timed sign ends, 6 is shown while drops are being pulled in, otherwise 0.
            return _drops.PullRadius > 0f ? (byte)6 : (byte)0;
        }
    }

    private void Power2TestStep()
    {
        // Steps count frames after the 20th; x, y and z are recomputed each frame from _chainBase,
        // which step 0 sets.
        int step = _frameCount - 20;
        int x = (int)MathF.Floor(_chainBase.X);
        int y = (int)_chainBase.Y;
        int z = (int)_chainBase.Z;
        if (step == 0)
        {
            // The scene centre is 5 blocks toward −z from the player, on the surface.
            x = (int)MathF.Floor(_me.Pos.X);
            z = (int)MathF.Floor(_me.Pos.Z) - 5;
            y = _world.SurfaceY(x, z) + 1;
            // Lays an 11×12 floor of block 1 and clears 7 layers above it.
            for (int dx = -5; dx <= 5; dx++)
            {
                for (int dz = -3; dz <= 8; dz++)
                {
                    _world.SetBlock(x + dx, y - 1, z + dz, 1, true);
                    for (int dy = 0; dy < 7; dy++)
                        _world.SetBlock(x + dx, y + dy, z + dz, 0, true);
                }
            }
            _chainBase = new Vector3(x, y, z);
            for (int dz = -2; dz <= 2; dz++)
                _world.SetBlock(x - 4, y - 1, z + dz, 5, true);
            _world.SetBlock(x - 3, y - 1, z, 5, true);
            // A turbine sits on a block-5 base. Cable runs along y, up at x+3, then back along
            // y+4, and lamps hang at y+3 on both sides of x.
            _world.SetBlock(x - 3, y, z, Blocks.WaterTurbine, true);
            for (int dx = -2; dx <= 3; dx++)
                _world.SetBlock(x + dx, y, z, Blocks.CableWall, true);
            for (int dy = 1; dy <= 3; dy++)
                _world.SetBlock(x + 3, y + dy, z, Blocks.CableWall, true);
            for (int dx = -2; dx <= 3; dx++)
                _world.SetBlock(x + dx, y + 4, z, Blocks.CableWall, true);
            foreach (int dx in new[] { -1, 1 })
                _world.SetBlock(x + dx, y + 3, z, Blocks.HangingLamp, true);
            for (int dx = -2; dx <= 2; dx++)
            {
                _world.SetBlock(x + dx, y, z + 4, 43, true);
                _world.SetBlock(x + dx, y + 1, z + 4, 30, true);
            }
            for (int dx = -2; dx <= 2; dx++)
            {
                // The row at z+4 is first set to plain ids 43 and 30, then overwritten with their
                // Painted variants.
                _world.SetBlock(x + dx, y, z + 4, Painted(43, dx + 4), true);
                _world.SetBlock(x + dx, y + 1, z + 4, Painted(30, dx + 4), true);
            }
            _me.Pos = new Vector3(x + 0.5f, y, z + 8.5f);
            _me.Vel = Vector3.Zero;
            _me.Yaw = 0f;
            _me.Pitch = 0.15f;
            _me.Flying = true;
            return;
        }
        if (step == 14)
        {
            _me.Pos = new Vector3(x - 0.5f, y + 1.2f, z + 3f);
            _me.Yaw = -0.75f;
            _me.Pitch = 0.35f;
        }
        // The report on step 12 comes before the camera move on step 14; the checks are not in
        // frame order, but each step matches one frame only.
        if (step == 12)
        {
            Console.WriteLine($"POWER2 turbine wet {Blocks.WaterBy(_world, x - 3, y, z)} powered {_tech.Powered.Contains((x - 3, y, z))}, lamps {Blocks.Defs[_world.GetBlock(x - 1, y + 3, z)].Name} {Blocks.Defs[_world.GetBlock(x + 1, y + 3, z)].Name}, painted wool {Items.Get(_world.GetBlock(x, y, z + 4))?.Name}, glass {Items.Get(_world.GetBlock(x, y + 1, z + 4))?.Name}, concrete white→blue {Items.Get(Painted(Blocks.ConcreteFirst, 6))?.Name}");
        }
    }

    private void KingTestStep()
    {
        if (_world is null)
            return;
        int step = _frameCount - 20;
        // The trailer start depends only on _trailerAt and runs even when _kingTest is 0.
        if (_trailerAt >= 0f && step == 0)
        {
            StartTrailer();
            _cineT = _trailerAt;
        }
        // Levels build on each other: 1 spawns and reports, 2 also kills the king, 3 also walks
        // into the portal and follows the escape.
        if (_kingTest <= 0)
            return;
        if (step == 0)
        {
            _me.Yaw = 0f;
            _me.Pitch = 0.05f;
            LocalCommand("/king");
            Mob king = _mobs.King;
            king.Pos = _me.Pos + new Vector3(0f, 0f, -7f);
            // The king is set 7 blocks toward −z from the player, just above the surface there,
            // and turned by π; God mode keeps the player alive during the test.
            king.Pos.Y = _world.SurfaceY((int)MathF.Floor(king.Pos.X), (int)MathF.Floor(king.Pos.Z)) + 1.05f;
            king.Yaw = MathF.PI;
            _me.God = true;
        }
        if (step == 3)
            Console.WriteLine($"KING alive {_mobs.King != null}, health {_mobs.King?.Health}, size {_mobs.King?.H}");
        if (_kingTest >= 2 && step == 6)
        {
            Mob king = _mobs.King;
            if (king != null)
            {
                king.Health = 0f;
                _mobs.Die(king);
            }
        }
        if (_kingTest >= 2 && step == 8)
            Console.WriteLine($"KING dead {_mobs.King == null}, portal at {_portalAt}: {Blocks.Defs[_world.GetBlock((int)MathF.Floor(_portalAt.X), (int)_portalAt.Y, (int)MathF.Floor(_portalAt.Z))].Name}");
        if (_kingTest >= 3 && step == 12)
            _me.Pos = _portalAt + new Vector3(0f, 0.05f, 0f);
        if (_kingTest >= 3 && step == 14)
            Console.WriteLine($"KING escape started {_cineOn} ({_cineKind})");
        if (_kingTest >= 3 && step == 40)
            Console.WriteLine($"KING after escape: cine {_cineOn}, at {_me.Pos}, xp bottles {_inv.CountOf(Items.XpBottle)}");
    }

    private void WindTestStep()
    {
        if (_world is null || _windTest < 0)
            return;
        // Values of 100 or more run the power scene instead.
        if (_windTest >= 100)
        {
            Power2TestStep();
            return;
        }
        int step = _frameCount - 20;
        int x = (int)MathF.Floor(_chainBase.X);
        int y = (int)_chainBase.Y;
        int z = (int)_chainBase.Z;
        if (step == 0)
        {
            x = (int)MathF.Floor(_me.Pos.X);
            z = (int)MathF.Floor(_me.Pos.Z);
            y = _world.SurfaceY(x, z) + 1;
            // Lays a 9×17 floor and clears 6 layers above it.
            for (int dx = -4; dx <= 4; dx++)
            {
                for (int dz = -8; dz <= 8; dz++)
                {
                    _world.SetBlock(x + dx, y - 1, z + dz, 1, true);
                    for (int dy = 0; dy < 6; dy++)
                        _world.SetBlock(x + dx, y + dy, z + dz, 0, true);
                }
            }
            _chainBase = new Vector3(x, y, z);
            _world.SetBlock(x, y, z - 3, (ushort)(Blocks.WindFanFirst + 2), true);
            _world.SetBlock(x + 1, y, z - 3, 71, true);
            // The fuel slot of the block-71 neighbour at z−3 is filled with 3 of item 272.
            FuelSlot(x + 1, y, z - 3)[0] = new ItemStack(272, 3);
            _me.Pos = new Vector3(x + 0.5f, y, z + 0.5f);
            _me.Vel = Vector3.Zero;
            _me.Yaw = 0f;
            _me.Pitch = 0.25f;
            // _windZ holds the starting Z, so the later reports give how far the player was pushed
            // along +z.
            _windZ = _me.Pos.Z;
            return;
        }
        if (step == 8)
        {
            // Moved on step 8, after the step 6 and 7 reports.
            _me.Pos = new Vector3(x + 1.6f, y, z + 2.5f);
            _me.Yaw = -0.5f;
            _windZ = _me.Pos.Z;
        }
        if (step == 6)
            Console.WriteLine($"WIND generator {Blocks.Defs[_world.GetBlock(x + 1, y, z - 3)].Name}, fuel {_tech.Fuel(x + 1, y, z - 3):0} s, slot {FuelSlot(x + 1, y, z - 3)[0].Count} coal, fan powered {_tech.Powered.Contains((x, y, z - 3))}");
        if (step == 7)
            Console.WriteLine($"WIND pushed you {_me.Pos.Z - _windZ:0.00} blocks (+z), wind {_me.Wind.Z:0.00}");
        if (step == 40)
            Console.WriteLine($"WIND after: pushed {_me.Pos.Z - _windZ:0.00}, wind {_me.Wind.Z:0.00}");
        if (step == 42)
        {
            // Step 42 opens the inventory overlay with the generator as the station.
            _furnaceAt = (x + 1, y, z - 3);
            _station = "generator";
            _overlay = Overlay.Inventory;
        }
    }
}
