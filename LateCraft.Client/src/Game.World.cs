/*
 * Renders the 3-D world for one frame, together with the model, line and geometry helpers it uses.
 * DrawWorld picks the camera, derives the sky, sun, fog and light values, and asks DrawPlayers,
 * DrawThings, DrawLines and the other Draw calls to append camera-relative vertices to _modelV and
 * _lineV. It then renders the sun's shadow map, draws the scene into the off-screen _scene target,
 * and runs a full-screen post pass into _outFbo. All geometry is drawn relative to the camera, so
 * _view holds no translation. _prevVP keeps last frame's world-space view-projection for motion
 * blur. Planes and Visible cull chunk boxes against the camera and light frusta, and SkyAt
 * estimates how much open sky a point has.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using LateCraft.Core;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

public sealed partial class Game
{
    /// <summary>
    /// The same value is passed to the post pass as uNear, so its depth linearisation matches this
    /// projection.
    /// </summary>
    private const float NearPlane = 0.05f;

    /// <summary>
    /// The 3-D view into _outFbo at (w, h): the camera and the sky's colours, the shadow map, then
    /// sky, chunks, models, water, glass and lines into _scene, then the post pass into _outFbo.
    /// _outFbo stays bound with the full viewport for the UI that follows.
    /// </summary>
    private void DrawWorld(int w, int h)
    {
        ApplyFeel();
        float t = (float)_time;

        // ---- camera: a replay's, a cutscene's, or the player's eye (pulled back in third person) ----
        Vector3 eye; float yaw, pitch;
        if (Replaying)
        {
            var (p, look) = ReplayCamera();
            // Inverts LookDir: LookDir's y is -sin(pitch), so pitch = -asin(y). The clamp keeps
            // asin within its domain when rounding pushes |y| just past 1.
            eye = p; yaw = MathF.Atan2(look.X, -look.Z); pitch = -MathF.Asin(Math.Clamp(look.Y, -1f, 1f));
        }
        else if (_cineOn) { eye = _cineCam; yaw = _cineYaw; pitch = _cinePitch; }
        else
        {
            eye = CameraEye(); yaw = _me.Yaw; pitch = _me.Pitch;
            // Third-person modes apply only when the player is not spectating.
            if (_camMode != 0 && _spectate < 0)
            {
                // 1: behind the head; 2: in front, looking back. The camera stops short of a wall.
                var away = LookDir(yaw, pitch) * (_camMode == 1 ? -1f : 1f);
                float d = 4f;
                // The camera stops 0.3 short of a wall it would hit, but never nearer than 0.3 to
                // the eye.
                if (Raycast.Cast(_world, eye, away, d) is { } hit) d = MathF.Max(0.3f, hit.Distance - 0.3f);
                eye += away * d;
                // Mode 2 sits in front of the player, so the view turns round and its pitch flips
                // to look back at the face.
                if (_camMode == 2) { yaw += MathF.PI; pitch = -pitch; }
            }
        }
        // Three unrelated sine frequencies give a shake that does not repeat in an obvious way,
        // scaled by _slamShake.
        if (_slamShake > 0) eye += new Vector3(MathF.Sin(t * 53f), MathF.Sin(t * 47f + 1f), MathF.Sin(t * 59f + 2f)) * 0.12f * _slamShake;
        var fwd = LookDir(yaw, pitch);
        int dist = _set.RenderDistance;
        // The far plane reaches past the render distance: a distance of 8 gives 8·16·1.5 + 32 =
        // 224.
        float far = dist * 16f * 1.5f + 32f;
        _camWorld = eye;
        // Rotation only; chunks and models are placed at positions relative to the camera.
        _view = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateRotationX(pitch);
        // Math.Max guards against a zero height when the window is minimised.
        _proj = Perspective(_set.Fov * MathF.PI / 180f, w / (float)Math.Max(1, h), NearPlane, far);
        _vp = _view * _proj;
        // The inverse of the view rotation, used to place the first-person hands in
        // camera-relative space.
        var camToRel = Matrix4x4.CreateRotationX(-pitch) * Matrix4x4.CreateRotationY(-yaw);

        // ---- sun, sky, fog ----
        var sunDir = _skyState.SunDir;
        // Day ramps up as the sun rises from -0.08 to 0.25 in height, and night is full once the
        // sun is below -0.2.
        float day = Smooth(-0.08f, 0.25f, sunDir.Y), night = 1f - Smooth(-0.2f, 0.05f, sunDir.Y);
        // Dusk peaks when the sun is at the horizon: a height of 0 gives 1, and a height of 0.3
        // gives exp(-2.7), about 0.07.
        float dusk = MathF.Exp(-sunDir.Y * sunDir.Y * 30f) * (1f - night);
        // Cover is rain times 1.4, or at least 0.6 when the weather is Cloudy, clamped to the
        // range 0 to 1.
        float cloud = Math.Clamp(MathF.Max(_skyState.Rain * 1.4f, _skyState.Weather == Weather.Cloudy ? 0.6f : 0f), 0f, 1f);
        var grey = Vector3.Lerp(new Vector3(0.02f, 0.022f, 0.03f), new Vector3(0.5f, 0.52f, 0.56f), day);
        var top = Vector3.Lerp(new Vector3(0.005f, 0.008f, 0.025f), new Vector3(0.18f, 0.36f, 0.78f), day);
        var horizon = Vector3.Lerp(new Vector3(0.02f, 0.03f, 0.06f), new Vector3(0.62f, 0.74f, 0.92f), day);
        horizon = Vector3.Lerp(horizon, new Vector3(0.95f, 0.5f, 0.25f), dusk * 0.6f * (1f - cloud));
        _skyTop = Vector3.Lerp(top, grey * 0.85f, cloud * 0.8f);
        _fogColor = Vector3.Lerp(horizon, grey, cloud * 0.8f);
        // the moon lights the night from the other side
        bool moon = sunDir.Y < 0;
        // Below the horizon the light comes from the opposite direction, with a faint bluish
        // colour.
        _sunDir = moon ? -sunDir : sunDir;
        _sunColor = (moon ? new Vector3(0.1f, 0.12f, 0.2f) * Smooth(0f, 0.2f, -sunDir.Y)
            : Vector3.Lerp(new Vector3(1.4f, 0.8f, 0.45f), new Vector3(1.5f, 1.38f, 1.2f), Smooth(0.05f, 0.35f, sunDir.Y)) * Smooth(0f, 0.2f, sunDir.Y)) * (1f - 0.75f * cloud);
        _ambient = Vector3.Lerp(new Vector3(0.035f, 0.04f, 0.07f), new Vector3(0.38f, 0.42f, 0.52f), day) * (1f - 0.3f * cloud);
        // For a render distance of 8, fog ends at 128 and starts at 70.4; full rain halves the
        // start to 35.2.
        float fogEnd = dist * 16f, fogStart = fogEnd * 0.55f * (1f - 0.5f * _skyState.Rain);
        bool underwater = _me.HeadUnderwater && !Replaying && !_cineOn;
        // Under water, short dark-blue fog from 1 to 28 replaces the sky fog.
        if (underwater) { _fogColor = new Vector3(0.03f, 0.12f, 0.2f) * (0.2f + day); fogStart = 1f; fogEnd = 28f; }
        // With waving plants off, both wind and time are passed as 0 to the shaders.
        float wind = _set.WavingPlants ? _skyState.Wind : 0f, sway = _set.WavingPlants ? t : 0f;
        // The flicker stays within 0.84 and 1.0.
        float flicker = 0.92f + 0.05f * MathF.Sin(t * 9.1f) + 0.03f * MathF.Sin(t * 23.7f);

        // ---- placed light round the camera, far torches, carried torches ----
        _lightVol.Update(_world, _camWorld);
        // The world-space box that the light volume covers, from its origin across its SX, SY and
        // SZ sizes.
        var lo = _lightVol.Origin; var hi = lo + new Vector3(LightVolume.SX, LightVolume.SY, LightVolume.SZ);
        _farLights.Clear();
        // Lights of loaded chunks that fall outside the light volume are passed to the shaders as
        // separate far lights.
        foreach (var g in _gpu.Values)
            foreach (var l in g.Lights)
                if (l.X < lo.X || l.Y < lo.Y || l.Z < lo.Z || l.X > hi.X || l.Y > hi.Y || l.Z > hi.Z) _farLights.Add(l);
        // At most the 24 far lights nearest the camera are kept.
        if (_farLights.Count > 24)
        {
            _farLights.Sort((a, b) => Vector3.DistanceSquared(a, _camWorld).CompareTo(Vector3.DistanceSquared(b, _camWorld)));
            _farLights.RemoveRange(24, _farLights.Count - 24);
        }
        var farLights = _farLights.ToArray();
        var carried = new Vector4[4]; int nCarried = 0;
        // The player's own item 35 in either hand adds a point light 0.4 ahead of and 0.35 below
        // the eye.
        if (!Replaying && (_inv.Held.Id == 35 || _inv.Offhand.Id == 35))
            carried[nCarried++] = new Vector4(_me.EyePos + _me.Forward * 0.4f - new Vector3(0, 0.35f, 0), 1f);
        // Other players within 48 blocks who have flag 128 set or hold item 35 fill the rest of
        // the four carried slots.
        if (_net != null)
            foreach (var p in _net.Players.Values)
                if (nCarried < 4 && p.HasState && ((p.Shown.Flags & 128) != 0 || p.Shown.Held == 35) && Vector3.DistanceSquared(p.Shown.Pos, _camWorld) < 48 * 48)
                    carried[nCarried++] = new Vector4(p.Shown.Pos + new Vector3(0, 1.2f, 0), 1f);

        // ---- models and lines, camera-relative ----
        _modelV.Clear(); _lineV.Clear();
        // All models below are placed relative to camPos.
        var camPos = _camWorld;
        if (Replaying) ReplayModels(camPos, fwd);
        else
        {
            _mobs.Draw(_modelV, camPos, fwd);
            DrawPlayers(camPos);
            // The player's own body is drawn only in a third-person camera or a cutscene, never
            // while spectating.
            if ((_camMode != 0 || _cineOn) && _spectate < 0)
                Models.Player(_modelV, _me.Pos - camPos, _me.Yaw, _me.Pitch, _walk, Math.Min(1f, new Vector2(_me.Vel.X, _me.Vel.Z).Length() / 4.3f), _swing,
                    _set.Skin, _inv.Held.Id, _me.Sneaking, false, _me.LimbBits, false, _inv.Offhand.Id, _set.LeftHanded, false,
                    _inv.Armor.Select(a => a.Id).ToArray(), null, 0, null, Tanks().Count, SignNow, (float)(_time % 10000) + 0.01f);
        }
        _veh.Draw(_modelV, camPos);
        _shots.Draw(_modelV, camPos);
        _fx.Draw(_modelV, camPos);
        _dmg.Draw(_modelV, _world, camPos);
        DrawFliers(camPos);
        DrawTornadoCloud(camPos);
        DrawThings(camPos, t);
        DrawLines(camPos, fwd, t);

        // ---- shadow map ----
        bool shadows = _set.Shadows;
        // The size is clamped between 256 and MaxShadowSize.
        int shadowSize = Math.Clamp(_set.ShadowSize, 256, MaxShadowSize());
        _lightVP = LightMatrix(_sunDir, _set.ShadowDistance, shadowSize);
        // The models are uploaded before the shadow pass so that they cast shadows; the hands are
        // added afterwards and uploaded again.
        _models.Upload(CollectionsMarshal.AsSpan(_modelV), true);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _atlas);
        // Chunks are range-limited around the player's chunk; the camera chunk is used later only
        // to choose the far variant.
        var center = ChunkPos.Of((int)MathF.Floor(_me.Pos.X), (int)MathF.Floor(_me.Pos.Z));
        if (shadows)
        {
            // The shadow target is rebuilt only when the map size changes.
            if (_shadowMap == null || _shadowMap.W != shadowSize) { _shadowMap?.Dispose(); _shadowMap = ShadowTarget(shadowSize); }
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _shadowMap.Fbo);
            _gl.Viewport(0, 0, (uint)shadowSize, (uint)shadowSize);
            _gl.Clear(ClearBufferMask.DepthBufferBit);
            _gl.Enable(EnableCap.DepthTest); _gl.DepthFunc(DepthFunction.Lequal); _gl.DepthMask(true);
            // Face culling is off, so both sides of the geometry write depth into the shadow map.
            _gl.Disable(EnableCap.Blend); _gl.Disable(EnableCap.CullFace);
            var lightPlanes = Planes(_lightVP);
            _shadow.Use();
            _shadow.Set("uVP", _lightVP); _shadow.Set("uCamWorld", _camWorld); _shadow.Set("uTime", sway); _shadow.Set("uWind", wind); _shadow.Set("uAtlas", 0);
            foreach (var (p, g) in _gpu)
            {
                // Skips chunks with a negative Version, with no opaque mesh, or farther than dist
                // in either X or Z from the player's chunk.
                if (g.Version < 0 || g.Opaque == null || Math.Max(Math.Abs(p.X - center.X), Math.Abs(p.Z - center.Z)) > dist) continue;
                var rel = new Vector3(p.X * 16, 0, p.Z * 16) - _camWorld;
                // Each chunk is tested as a camera-relative 16×256×16 box against the light's
                // frustum.
                if (!Visible(lightPlanes, rel, rel + new Vector3(16, 256, 16))) continue;
                _shadow.Set("uChunk", rel);
                _shadow.Set("uCutout", 0); g.Opaque.Draw(PrimitiveType.Triangles);
                // Cutout geometry is drawn with uCutout set to 1, so its transparent texels can be
                // left out of the shadow.
                _shadow.Set("uCutout", 1); g.Cutout.Draw(PrimitiveType.Triangles);
            }
            _shadowModel.Use(); _shadowModel.Set("uVP", _lightVP);
            // Models and hands are drawn with the separate _shadowModel shader.
            _models.Draw(PrimitiveType.Triangles);
        }

        // the first-person hands go in after the shadow pass: they cast none
        if (!Replaying && !_cineOn && _camMode == 0 && _spectate < 0 && _me.Health > 0)
        {
            var lh = _set.LeftHanded;
            Models.FirstPersonHands(_modelV, camToRel, _bob, _swing, _set.Skin, _inv.Held.Id, _me.Limbs[lh ? 0 : 1], _inv.Offhand.Id, _me.Limbs[lh ? 1 : 0],
                lh, _aim, _charge, SignNow, t);
            // The upload is repeated so the scene pass draws the hands, which the shadow pass
            // never saw.
            _models.Upload(CollectionsMarshal.AsSpan(_modelV), true);
        }

        // ---- the scene: sky, chunks, models, water, glass, lines ----
        int sw = Math.Max(1, (int)(w * _set.RenderScale * _dynScale)), sh = Math.Max(1, (int)(h * _set.RenderScale * _dynScale));
        // The scene target is rebuilt only when its size changes.
        if (_scene == null || _scene.W != sw || _scene.H != sh) { _scene?.Dispose(); _scene = new Target(_gl, sw, sh, true, true); }
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _scene.Fbo);
        _gl.Viewport(0, 0, (uint)sw, (uint)sh);
        _gl.ClearColor(_fogColor.X, _fogColor.Y, _fogColor.Z, 1);
        _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        // The sky is drawn first, without depth test or depth writes, so everything drawn later
        // covers it.
        _gl.Disable(EnableCap.DepthTest); _gl.DepthMask(false); _gl.Disable(EnableCap.Blend); _gl.Disable(EnableCap.CullFace);
        if (!underwater)
        {
            _sky.Use();
            _sky.Set("uInvVP", Invert(_vp)); _sky.Set("uSunDir", sunDir); _sky.Set("uSkyTop", _skyTop); _sky.Set("uSkyHorizon", _fogColor);
            _sky.Set("uNight", night); _sky.Set("uTime", t); _sky.Set("uCloud", cloud);
            _gl.BindVertexArray(_emptyVao);
            // A single triangle of three vertices from the empty VAO covers the whole screen.
            _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        }
        _gl.Enable(EnableCap.DepthTest); _gl.DepthMask(true); _gl.DepthFunc(DepthFunction.Lequal);
        _gl.ActiveTexture(TextureUnit.Texture5);
        // Unit 5 holds the shadow depth and unit 6 holds the light volume; with shadows off,
        // texture 0 is bound on unit 5.
        _gl.BindTexture(TextureTarget.Texture2D, shadows ? _shadowMap.Depth : 0);
        _gl.ActiveTexture(TextureUnit.Texture6);
        _gl.BindTexture(TextureTarget.Texture3D, _lightVol.Texture);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _atlas);

        // Sets the uniforms that every lit pass shares. Each pass calls it and then adds its own
        // uniforms.
        void Lit(Shader s)
        {
            s.Use();
            s.Set("uVP", _vp); s.Set("uLightVP", _lightVP); s.Set("uCamWorld", _camWorld); s.Set("uWind", wind);
            s.Set("uShadow", 5); s.Set("uShadows", shadows ? 1 : 0); s.Set("uShadowTexel", 1f / shadowSize);
            s.Set("uShadowStrength", _set.ShadowStrength); s.Set("uShadowSoft", _set.ShadowSoft);
            s.Set("uSunDir", _sunDir); s.Set("uSunColor", _sunColor); s.Set("uAmbient", _ambient);
            s.Set("uFogColor", _fogColor); s.Set("uFogStart", fogStart); s.Set("uFogEnd", fogEnd);
            s.Set("uLightVol", 6); s.Set("uLightOrigin", lo); s.Set("uFlicker", flicker); s.Set("uCamPos", _camWorld);
            s.Set("uCarried", carried); s.Set("uCarriedN", nCarried); s.Set("uFar", farLights); s.Set("uFarN", farLights.Length);
        }

        // chunks in view, nearest first; rings past 4 from the camera take the far variant
        var planes = Planes(_vp);
        var camChunk = ChunkPos.Of((int)MathF.Floor(_camWorld.X), (int)MathF.Floor(_camWorld.Z));
        var seen = new List<(Vector3 Rel, GpuChunk G, bool Far, float D)>();
        foreach (var (p, g) in _gpu)
        {
            if (g.Version < 0 || g.Opaque == null || Math.Max(Math.Abs(p.X - center.X), Math.Abs(p.Z - center.Z)) > dist) continue;
            var rel = new Vector3(p.X * 16, 0, p.Z * 16) - _camWorld;
            if (!Visible(planes, rel, rel + new Vector3(16, 256, 16))) continue;
            // Far means more than four chunks from the camera's chunk. D is the squared distance
            // to the chunk's centre column and is used for sorting.
            seen.Add((rel, g, Math.Max(Math.Abs(p.X - camChunk.X), Math.Abs(p.Z - camChunk.Z)) > 4, new Vector2(rel.X + 8, rel.Z + 8).LengthSquared()));
        }
        seen.Sort((a, b) => a.D.CompareTo(b.D));
        // The chunks are drawn in two passes, near ones with _block and far ones with _blockFar,
        // each drawing only its own set.
        foreach (var s in new[] { _block, _blockFar })
        {
            Lit(s);
            s.Set("uTime", sway); s.Set("uAtlas", 0); s.Set("uSnow", _skyState.Snow);
            foreach (var c in seen)
            {
                if (c.Far != (s == _blockFar)) continue;
                s.Set("uChunk", c.Rel);
                // Opaque faces are culled; cutout faces are drawn from both sides.
                _gl.Enable(EnableCap.CullFace);
                s.Set("uCutout", 0); c.G.Opaque.Draw(PrimitiveType.Triangles);
                _gl.Disable(EnableCap.CullFace);
                s.Set("uCutout", 1); c.G.Cutout.Draw(PrimitiveType.Triangles);
            }
        }

        Lit(_model);
        _model.Set("uUnlit", 0);
        // All models share one sky-openness value, taken at the camera.
        _model.Set("uSkyLight", SkyAt(_camWorld));
        _models.Draw(PrimitiveType.Triangles);

        // see-through last, back to front
        _gl.Enable(EnableCap.Blend);
        _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        Lit(_water);
        _water.Set("uTime", t); _water.Set("uSkyTop", _skyTop); _water.Set("uIce", _skyState.Frozen ? 1 : 0);
        // seen is sorted nearest first, so walking it backwards draws the water from back to
        // front.
        for (int i = seen.Count - 1; i >= 0; i--) { _water.Set("uChunk", seen[i].Rel); seen[i].G.Water.Draw(PrimitiveType.Triangles); }
        // Glass is drawn with depth writes off, so it does not hide the glass or lines behind it.
        _gl.DepthMask(false);
        Lit(_block);
        // uCutout 2 selects the glass mode in the block shader.
        _block.Set("uTime", sway); _block.Set("uAtlas", 0); _block.Set("uSnow", _skyState.Snow); _block.Set("uCutout", 2);
        for (int i = seen.Count - 1; i >= 0; i--) { _block.Set("uChunk", seen[i].Rel); seen[i].G.Glass.Draw(PrimitiveType.Triangles); }
        _line.Use();
        _line.Set("uVP", _vp);
        _lines.Upload(CollectionsMarshal.AsSpan(_lineV), true);
        _lines.Draw(PrimitiveType.Lines);
        // Depth writes come back on before the post pass.
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);

        // ---- post into the output: far blur, motion blur, flash, tint, fear ----
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _outFbo);
        _gl.Viewport(0, 0, (uint)w, (uint)h);
        // Only depth is cleared, because the full-screen pass overwrites all of the colour.
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        _gl.Disable(EnableCap.DepthTest);
        _gl.ActiveTexture(TextureUnit.Texture1);
        _gl.BindTexture(TextureTarget.Texture2D, _scene.Depth);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _scene.Color);
        // low health: the heartbeat that Game.Sound plays pulses the red edge
        float fear = _me.Health > 0 && _me.Health < 8f ? (8f - _me.Health) / 8f : 0f;
        // beat is 1 while _beatAt plus (8 − health)·0.06 reaches 1.1, and falls off exponentially
        // below that; lower health lowers the threshold.
        float beat = MathF.Exp(-MathF.Max(0f, 1.1f - (8f - _me.Health) * 0.06f - _beatAt) * 4f);
        _post.Use();
        _post.Set("uScene", 0); _post.Set("uDepth", 1);
        _post.Set("uInvVP", Invert(_vp));
        // Last frame's world-space matrix is moved to the current camera. On the first frame
        // _prevVP is default, so the current _vp is used and there is no motion.
        _post.Set("uPrevVP", _prevVP == default ? _vp : Matrix4x4.CreateTranslation(_camWorld) * _prevVP);
        _post.Set("uNear", NearPlane); _post.Set("uFar", far);
        // Far blur never starts nearer than 24 blocks.
        _post.Set("uBlurStart", MathF.Max(24f, fogEnd * 0.4f)); _post.Set("uBlurStrength", _set.FarBlur);
        // Motion blur is off during replays and cutscenes.
        _post.Set("uMotion", Replaying || _cineOn ? 0f : _set.MotionBlur);
        _post.Set("uFlash", _flash);
        _post.Set("uTint", underwater ? new Vector3(0.45f, 0.75f, 0.95f) : Vector3.One);
        _post.Set("uExposure", 1f);
        _post.Set("uTexel", new Vector2(1f / sw, 1f / sh));
        // The vignette strengthens with _hurtFlash, and the red edge takes the larger of the hurt
        // flash and the heartbeat-pulsed fear.
        _post.Set("uVignette", 0.3f + _hurtFlash * 0.8f);
        _post.Set("uBlood", MathF.Max(_hurtFlash * 0.5f, fear * (0.5f + 0.5f * beat) * 0.8f));
        _post.Set("uDesat", fear * 0.7f);
        _post.Set("uGrain", fear * 0.08f);
        _post.Set("uTime", t);
        _gl.BindVertexArray(_emptyVao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        _gl.Enable(EnableCap.DepthTest);
        // Stores a world-space view-projection. Next frame, translating by the new camera position
        // turns its camera-relative positions back into world positions for this matrix.
        _prevVP = Matrix4x4.CreateTranslation(-_camWorld) * _vp;
    }

    /// <summary>The other players, at their shown state, with the ride their flags tell of.</summary>
    private void DrawPlayers(Vector3 camPos)
    {
        if (_net == null) return;
        float idle = (float)(_time % 10000) + 0.01f;
        foreach (var p in _net.Players.Values)
        {
            if (!p.HasState) continue;
            var s = p.Shown;
            float d = Vector3.Distance(s.Pos, camPos);
            // Players more than 128 blocks away are not drawn.
            if (d > 128f) continue;
            // Detail level 0 is used within 24 blocks, 1 within 48 and 2 beyond. It is reset to 0
            // afterwards so that later models draw at full detail.
            Models.Lod = d < 24f ? 0 : d < 48f ? 1 : 2;
            // Walk speed comes from the gap to the target position times 6, capped at 1. Flag 4
            // gives a swing of 0.8, flag 1 means sneaking, and flag 128 shows item 35 in the
            // off-hand.
            Models.Player(_modelV, s.Pos - camPos, s.Yaw, s.Pitch, p.Walk, Math.Min(1f, Vector3.Distance(s.Pos, p.Target.Pos) * 6f),
                (s.Flags & 4) != 0 ? 0.8f : 0f, p.Skin, s.Held, (s.Flags & 1) != 0, false, s.Limbs, false, (s.Flags & 128) != 0 ? (ushort)35 : (ushort)0,
                false, false, null, null, 0, null, 0, s.Gesture, idle);
            // 16 boat, 48 minecart, 32 any other ride: the rider sits at Vehicles.Seat
            if ((s.Flags & 48) != 0)
            {
                // Both bits (48) mean a minecart, 16 alone a boat, and 32 alone a car.
                var kind = (s.Flags & 48) == 48 ? VehicleKind.Minecart : (s.Flags & 16) != 0 ? VehicleKind.Boat : VehicleKind.Car;
                // The forward direction on the ground from the player's yaw, used to shift the
                // seat along the ride.
                var dir = new Vector3(MathF.Sin(s.Yaw), 0, -MathF.Cos(s.Yaw));
                var at = kind == VehicleKind.Minecart ? s.Pos - new Vector3(0, 0.25f, 0)
                    : kind == VehicleKind.Boat ? s.Pos + new Vector3(0, 0.15f, 0) + dir * 0.2f : s.Pos - new Vector3(0, 0.25f, 0) + dir * 0.15f;
                Vehicles.DrawOne(_modelV, kind, at - camPos, s.Yaw, p.Walk);
            }
        }
        Models.Lod = 0;
    }

    /// <summary>Felled trees, items on the ground, the tech models the mesher leaves out, and the fishing float.</summary>
    private void DrawThings(Vector3 camPos, float t)
    {
        foreach (var tree in _trees)
        {
            // Each part is placed at its offset and then turned about the tree's pivot.
            var m = tree.Turn * Matrix4x4.CreateTranslation(tree.Pivot - camPos);
            foreach (var (off, b) in tree.Parts) BlockArt.Cube(_modelV, Matrix4x4.CreateTranslation(off) * m, b, 1f, 4);
        }
        foreach (var d in _drops.All)
        {
            var p = d.Pos - camPos;
            // Items more than 64 blocks away are skipped.
            if (p.LengthSquared() > 64f * 64f) continue;
            // Items on the ground spin with age and bob 0.04 up and down around 0.18 above their
            // position.
            Models.ItemAt(_modelV, Matrix4x4.CreateRotationY(d.Spin + d.Age * 0.8f) * Matrix4x4.CreateTranslation(p + new Vector3(0, 0.18f + 0.04f * MathF.Sin(d.Age * 2.5f), 0)), d.Stack.Id, 0.3f);
        }
        Vector3 metal = new(0.42f, 0.44f, 0.48f), wood = new(0.36f, 0.22f, 0.10f);
        foreach (var (x, y, z, b) in _tech.Near)
        {
            var m = Matrix4x4.CreateTranslation(new Vector3(x + 0.5f, y, z + 0.5f) - camPos);
            bool on = _tech.Powered.Contains((x, y, z));
            // The turbine turns only when its position is in Powered; otherwise its angle is 0.
            if (b == Blocks.WaterTurbine) Tech.TurbineModel(_modelV, m, on ? t * 2.5f : 0f, metal, wood);
            else if (b == Blocks.HangingLamp || b == Blocks.HangingLampOn) Tech.HangingLampModel(_modelV, m, b == Blocks.HangingLampOn, metal, 0);
            else if (Blocks.IsWindFan(b))
            {
                // the model blows along +X; turn it to the fan's way
                var (dx, dz) = Blocks.WindFanDir(b);
                // atan2(-dz, dx) turns the model's +X direction onto the fan's direction.
                Tech.WindFanModel(_modelV, Matrix4x4.CreateRotationY(MathF.Atan2(-dz, dx)) * m, on ? t * 14f : 0f, metal);
            }
        }
        // The float is shown while fishing or while a bite is on.
        if (_fishAt > 0 || _biteFor > 0)
        {
            // During a bite the float bobs fast and sits 0.08 lower; otherwise it sways slowly.
            var bob = _bobber + new Vector3(0, _biteFor > 0 ? MathF.Sin(t * 20f) * 0.06f - 0.08f : MathF.Sin(t * 2f) * 0.02f, 0) - camPos;
            Models.Box(_modelV, Matrix4x4.CreateTranslation(bob), new Vector3(0.14f, 0.06f, 0.14f), new Vector3(0, 0.03f, 0), new Vector3(0.8f, 0.05f, 0.04f));
            Models.Box(_modelV, Matrix4x4.CreateTranslation(bob), new Vector3(0.14f, 0.06f, 0.14f), new Vector3(0, -0.03f, 0), new Vector3(0.9f, 0.9f, 0.88f));
            // The player's right direction on the ground, used to start the line beside the rod
            // tip.
            var right = Vector3.Normalize(new Vector3(MathF.Cos(_me.Yaw), 0, MathF.Sin(_me.Yaw)));
            Line(_me.EyePos + _me.Forward * 1.2f + right * 0.3f - camPos, bob + new Vector3(0, 0.06f, 0), new Vector4(0.9f, 0.9f, 0.9f, 0.6f));
        }
    }

    /// <summary>The block outline, the aimed throw, the tornado's strokes and the lightning bolt.</summary>
    private void DrawLines(Vector3 camPos, Vector3 fwd, float t)
    {
        // The outline is drawn only from the player's own eye, within the held item's reach or 4.5
        // for an unknown item.
        if (!Replaying && !_cineOn && _spectate < 0
            && Raycast.Cast(_world, CameraEye(), _me.Forward, Items.Get(_inv.Held.Id)?.Reach ?? 4.5f) is { } hit)
        {
            // A block with no special shape box is outlined as a full cube.
            var box = Blocks.ShapeBox(_world.GetBlock, hit.X, hit.Y, hit.Z, hit.Block) ?? (Vector3.Zero, Vector3.One);
            var o = new Vector3(hit.X, hit.Y, hit.Z) - camPos;
            // Growing the box by 0.002 keeps the lines just outside the faces.
            BoxLines(o + box.Min - new Vector3(0.002f), o + box.Max + new Vector3(0.002f), new Vector4(0, 0, 0, 0.55f));
        }
        // where a spear or an arrow would go: Projectiles' gravity and drag, until it meets a solid block
        var def = Items.Get(_inv.Held.Id);
        bool spear = _inv.Held.Id is Items.Spear or Items.IronSpear, bow = def != null && def.Kind == ItemKind.Bow;
        if (!Replaying && _aim > 0.3f && (spear || bow))
        {
            var p = CameraEye() + _me.Forward * (spear ? 0.6f : 0.5f);
            // A spear keeps half of the player's velocity; a bow's speed scales with the charge
            // and with the bow's Speed divided by 1.3.
            var v = spear ? _me.Forward * (10f + _charge * 30f) + _me.Vel * 0.5f : _me.Forward * (14f + _charge * 34f * def!.Speed / 1.3f);
            // At most 90 steps of 1/30 s, so the path covers at most three seconds of flight.
            for (int i = 0; i < 90; i++)
            {
                const float dt = 1f / 30;
                v.Y -= (spear ? 14f : 11f) * dt;
                // Drag is 0.985 per sixtieth of a second, scaled to the step length.
                v *= MathF.Pow(0.985f, dt * 60f);
                var q = p + v * dt;
                Line(p - camPos, q - camPos, new Vector4(1f, 0.85f, 0.3f, 0.7f * _aim));
                p = q;
                // The path ends at the first step that lands inside a solid block.
                if (Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z)))) break;
            }
        }
        DrawTornado(camPos, Line);
        if (_time < _lightningUntil)
        {
            // Seeding from the strike position gives the same bolt shape on every frame of the
            // flash.
            var r = new Random((int)(_lightningAt.X * 31 + _lightningAt.Z * 17));
            var a = _lightningAt + new Vector3(0, 140, 0);
            // The bolt steps down 4 to 10 per segment and drifts up to 3 sideways, from 140 above
            // the strike. The last segment is pinned to the strike point.
            while (a.Y > _lightningAt.Y)
            {
                var b = a + new Vector3((float)r.NextDouble() * 6 - 3, -4f - (float)r.NextDouble() * 6, (float)r.NextDouble() * 6 - 3);
                if (b.Y <= _lightningAt.Y) b = _lightningAt;
                Line(a - camPos, b - camPos, new Vector4(3f, 3f, 3.5f, 1f));
                a = b;
            }
        }
    }

    private void Line(Vector3 a, Vector3 b, Vector4 c)
    {
        // Seven floats per vertex, position followed by RGBA, with both ends of a line in the same
        // colour.
        _lineV.Add(a.X); _lineV.Add(a.Y); _lineV.Add(a.Z); _lineV.Add(c.X); _lineV.Add(c.Y); _lineV.Add(c.Z); _lineV.Add(c.W);
        _lineV.Add(b.X); _lineV.Add(b.Y); _lineV.Add(b.Z); _lineV.Add(c.X); _lineV.Add(c.Y); _lineV.Add(c.Z); _lineV.Add(c.W);
    }

    private void BoxLines(Vector3 a, Vector3 b, Vector4 c)
    {
        // Each of the four passes draws three edges, for all twelve: the two bits of i pick one
        // upright's corner and the y and z of one x-edge and one z-edge.
        for (int i = 0; i < 4; i++)
        {
            float x0 = (i & 1) == 0 ? a.X : b.X, z0 = (i & 2) == 0 ? a.Z : b.Z;
            Line(new Vector3(x0, a.Y, z0), new Vector3(x0, b.Y, z0), c);                      // uprights
            Line(new Vector3(a.X, (i & 1) == 0 ? a.Y : b.Y, z0), new Vector3(b.X, (i & 1) == 0 ? a.Y : b.Y, z0), c);   // along x
            Line(new Vector3(x0, (i & 2) == 0 ? a.Y : b.Y, a.Z), new Vector3(x0, (i & 2) == 0 ? a.Y : b.Y, b.Z), c);   // along z
        }
    }

    /// <summary>
    /// An orthographic sun view over ShadowDistance round the camera, 340 blocks deep, in
    /// camera-relative space. The square is moved by whole texels as the camera moves, so the
    /// shadow edges don't crawl.
    /// </summary>
    private Matrix4x4 LightMatrix(Vector3 dir, float half, int size)
    {
        // The up vector changes when the sun is nearly vertical, so that CreateLookAt is not given
        // parallel vectors.
        var up = MathF.Abs(dir.Y) > 0.99f ? Vector3.UnitX : Vector3.UnitY;
        // The eye sits 170 back along the sun direction, so the 0-340 depth range spans 170 on
        // either side of the camera.
        var view = Matrix4x4.CreateLookAt(dir * 170f, Vector3.Zero, up);
        // The world size of one shadow texel: a half-width of 64 on a 2048 map gives 0.0625.
        float texel = 2f * half / size;
        // The camera's world position projected onto the light view's right and up axes.
        float r = Vector3.Dot(_camWorld, new Vector3(view.M11, view.M21, view.M31)), u = Vector3.Dot(_camWorld, new Vector3(view.M12, view.M22, view.M32));
        // Subtracting the fractional texel part from the bounds keeps the texel grid fixed in
        // world space as the camera moves.
        float fr = r - MathF.Floor(r / texel) * texel, fu = u - MathF.Floor(u / texel) * texel;
        return view * Ortho(-half - fr, half - fr, -half - fu, half - fu, 0f, 340f);
    }

    /// <summary>A depth-only target for the shadow map, sampled as sampler2DShadow.</summary>
    private unsafe Target ShadowTarget(int size)
    {
        // A new target without colour use, whose framebuffer is bound here to be set up as
        // depth-only.
        var s = new Target(_gl, size, size, true, false);
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, s.Fbo);
        // The colour attachment is detached and no draw or read buffer is set, so only depth is
        // written.
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, 0, 0);
        _gl.DrawBuffer(DrawBufferMode.None);
        _gl.ReadBuffer(ReadBufferMode.None);
        // the colour texture is not needed: shrink it rather than hold size² pixels
        _gl.BindTexture(TextureTarget.Texture2D, s.Color);
        // The colour texture is shrunk to a single pixel.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, 1, 1, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        _gl.BindTexture(TextureTarget.Texture2D, s.Depth);
        // Compare mode makes shadow lookups return the result of the depth test, here
        // less-or-equal, instead of the stored depth.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareMode, (int)GLEnum.CompareRefToTexture);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareFunc, (int)GLEnum.Lequal);
        // Linear filtering on a compare texture blends the results of neighbouring depth tests.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        return s;
    }

    /// <summary>
    /// Yaw 0 and pitch 0 look along -Z; a positive pitch looks down.
    /// </summary>
    private static Vector3 LookDir(float yaw, float pitch) => new(MathF.Sin(yaw) * MathF.Cos(pitch), -MathF.Sin(pitch), -MathF.Cos(yaw) * MathF.Cos(pitch));

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, and a smooth curve between them.
    /// </summary>
    private static float Smooth(float a, float b, float x) { float k = Math.Clamp((x - a) / (b - a), 0f, 1f); return k * k * (3 - 2 * k); }

    /// <summary>
    /// A matrix that cannot be inverted gives the identity.
    /// </summary>
    private static Matrix4x4 Invert(Matrix4x4 m) => Matrix4x4.Invert(m, out var i) ? i : Matrix4x4.Identity;

    /// <summary>The OpenGL perspective (depth −1..1), which PostFrag's linear() inverts; as a row-vector matrix.</summary>
    private static Matrix4x4 Perspective(float fovY, float aspect, float n, float f)
    {
        float y = 1f / MathF.Tan(fovY / 2);
        // Row-vector layout: the -1 in the third row's fourth column copies -z into w for the
        // perspective divide.
        return new Matrix4x4(y / aspect, 0, 0, 0, 0, y, 0, 0, 0, 0, (f + n) / (n - f), -1, 0, 0, 2 * f * n / (n - f), 0);
    }

    /// <summary>
    /// An orthographic projection in the same row-vector layout, used here only for the sun view.
    /// </summary>
    private static Matrix4x4 Ortho(float l, float r, float b, float t, float n, float f) =>
        new(2 / (r - l), 0, 0, 0, 0, 2 / (t - b), 0, 0, 0, 0, -2 / (f - n), 0, -(r + l) / (r - l), -(t + b) / (t - b), -(f + n) / (f - n), 1);

    /// <summary>The six clip planes of a view-projection (inside where ax + by + cz + d ≥ 0).</summary>
    private static Vector4[] Planes(Matrix4x4 m)
    {
        // The four columns of the row-vector matrix; sums and differences of the fourth column
        // with the first three give the left, right, bottom, top, near and far planes.
        var c1 = new Vector4(m.M11, m.M21, m.M31, m.M41); var c2 = new Vector4(m.M12, m.M22, m.M32, m.M42);
        var c3 = new Vector4(m.M13, m.M23, m.M33, m.M43); var c4 = new Vector4(m.M14, m.M24, m.M34, m.M44);
        return [c4 + c1, c4 - c1, c4 + c2, c4 - c2, c4 + c3, c4 - c3];
    }

    /// <summary>
    /// For each plane, only the box corner farthest along its normal is tested. A box is rejected
    /// only when that corner is outside, so the test never drops a visible box, though it can keep
    /// one just outside the frustum.
    /// </summary>
    private static bool Visible(Vector4[] planes, Vector3 min, Vector3 max)
    {
        foreach (var p in planes)
            if (p.X * (p.X >= 0 ? max.X : min.X) + p.Y * (p.Y >= 0 ? max.Y : min.Y) + p.Z * (p.Z >= 0 ? max.Z : min.Z) + p.W < 0) return false;
        return true;
    }

    /// <summary>How open to the sky a point is: 1 where nothing opaque stands over it; else half the
    /// share of the eight columns two blocks round it that are open, so 0 deep in a cave and at most
    /// 0.5 under a roof. A column in a chunk not loaded counts as open.</summary>
    private float SkyAt(Vector3 p) => SkyAt(_world, p);

    private static float SkyAt(World w, Vector3 p)
    {
        // The point is rounded down to the block that contains it.
        int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y), z = (int)MathF.Floor(p.Z);
        // A point whose own column is open gets the full value of 1.
        if (SkyOpen(w, x, y, z)) return 1f;
        int n = 0;
        // The eight neighbours are two blocks away on a 3×3 grid, and the centre is skipped by (dx
        // | dz) != 0.
        for (int dz = -2; dz <= 2; dz += 2)
            for (int dx = -2; dx <= 2; dx += 2)
                if ((dx | dz) != 0 && SkyOpen(w, x + dx, y, z + dz)) n++;
        // Dividing by 16 caps the value at 0.5: four open columns give 0.25.
        return n / 16f;
    }

    /// <summary>
    /// A column counts as open when its chunk is not loaded, or when its SunTop entry, at index
    /// z·16 + x within the chunk, is below y.
    /// </summary>
    private static bool SkyOpen(World w, int x, int y, int z) =>
        !w.TryGetChunk(ChunkPos.Of(x, z), out Chunk c) || c.SunTop[((z & 15) << 4) + (x & 15)] < y;

    /// <summary>The block at a cell for the water and lava flow, or null where its chunk is not loaded.</summary>
    private static ushort? FluidCell(World w, int x, int y, int z) =>
        w.TryGetChunk(ChunkPos.Of(x, z), out Chunk c) ? c.Get(x & 15, y, z & 15) : null;
}
