/*
 * Holds the game's GLSL 3.30 shader sources as C# string constants, in vertex and fragment stages
 * whose names match across each pair. BlockVS turns chunk-relative block vertices into
 * camera-relative positions and feeds BlockFS, WaterFS and ShadowFS, whose inputs are a subset of
 * its outputs. ModelVS feeds ModelFS and ShadowModelFS the same way. The private Common text is
 * spliced into BlockFS, WaterFS and ModelFS by string concatenation, so all three share one set of
 * shadow, torch-light and fog functions and uniform names. SkyVS and PostVS draw a single
 * full-screen triangle with no vertex buffer, and the UI and line shaders are separate passes.
 */
namespace LateCraft.Client;

/// <summary>
/// Common has no version line of its own, so it is only valid after a header. Its shadowAt maps the
/// light-space position into 0..1 and returns 1 (lit) outside the map. It fades the shadow out over
/// the outer 15% of the map so the map's border leaves no hard line. Its torchLight falls back to
/// distance-only lights beyond the 128x64x128 volume. Its fogged uses squared fog near the ground
/// and a weaker linear share higher up, fully linear from 120 blocks above the camera.
/// </summary>
public static class Shaders
{
    /// <summary>
    /// Positions stay camera-relative, with world = rel + uCamWorld used only as a wave phase, so
    /// every vertex at one world spot gets the same offset and shared corners stay joined. aFlags 1
    /// sways with amplitude 0.05 and 2 with 0.13, each times 0.25 + 1.4 * uWind. With uWind 0 that
    /// is 0.0125 for flag 1, and with uWind 1 it is 0.0825, then times a gust of 0.2 to 1.0. Flag 3
    /// bobs vertically between -0.12 and +0.02. aFace is rounded to index N, so it must be 0 to 5.
    /// The light-space position is pushed 0.08 out along the normal to keep a face from shadowing
    /// itself.
    /// </summary>
    public const string BlockVS = @"#version 330 core
layout(location=0) in vec3 aPos; layout(location=1) in vec2 aUV; layout(location=2) in float aShade; layout(location=3) in float aFace; layout(location=4) in float aFlags; layout(location=5) in float aSky; layout(location=6) in float aOpen;
uniform mat4 uVP; uniform mat4 uLightVP; uniform vec3 uChunk; uniform vec3 uCamWorld; uniform float uTime; uniform float uWind;
out vec2 vUV; out float vShade; out vec3 vN; out vec4 vLight; out vec3 vRel; out vec3 vWorld; flat out float vFlags; out float vSky; out float vOpen;
const vec3 N[6] = vec3[6](vec3(1,0,0), vec3(-1,0,0), vec3(0,1,0), vec3(0,-1,0), vec3(0,0,1), vec3(0,0,-1));
void main() {
  vec3 rel = aPos + uChunk;
  vec3 world = rel + uCamWorld;
  float f = aFlags;
  if (f > 0.5 && f < 2.5) {                       // leaves and plant tops move in the wind
    float amp = (f > 1.5 ? 0.13 : 0.05) * (0.25 + uWind * 1.4);
    float gust = 0.6 + 0.4 * sin(uTime * 0.7 + world.x * 0.05);
    rel.x += sin(uTime * 2.1 + world.x * 0.6 + world.z * 0.4) * amp * gust;
    rel.z += cos(uTime * 1.7 + world.z * 0.5 + world.x * 0.3) * amp * 0.7 * gust;
  }
  if (f > 2.5 && f < 3.5) rel.y += sin(uTime * 1.3 + world.x * 0.7) * 0.035 + cos(uTime * 1.1 + world.z * 0.9) * 0.035 - 0.05;
  vRel = rel; vWorld = world; vUV = aUV; vShade = aShade; vN = N[int(aFace + 0.5)]; vFlags = f; vSky = aSky; vOpen = aOpen;
  vLight = uLightVP * vec4(rel + vN * 0.08, 1.0);
  gl_Position = uVP * vec4(rel, 1.0);
}";

    // light configuration shared by the lit shaders (a shadow map filter and the scene's lighting);
    // torchLight() is the light from placed blocks, sampled from the 128x64x128 window of the light volume whose
    // bottom corner is uLightOrigin (uCarried: the torches the player is carrying, as position+strength, all nearby)
    private const string Common = @"
uniform sampler2DShadow uShadow; uniform int uShadows; uniform float uShadowTexel; uniform float uShadowStrength; uniform float uShadowSoft;
uniform vec3 uSunDir; uniform vec3 uSunColor; uniform vec3 uAmbient; uniform vec3 uFogColor; uniform float uFogStart; uniform float uFogEnd;
float shadowAt(vec4 lp) {
  if (uShadows == 0) return 1.0;
  vec3 p = lp.xyz / lp.w * 0.5 + 0.5;
  if (p.x <= 0.0 || p.x >= 1.0 || p.y <= 0.0 || p.y >= 1.0 || p.z >= 1.0) return 1.0;
  // the bias: about a tenth of a block in the light's depth (340 blocks deep), plus a texel's worth for big texels
  float bias = 0.0003 + uShadowTexel * 0.6;
  float s = 0.0;
  if (uShadowSoft < 0.05) s = texture(uShadow, vec3(p.xy, p.z - bias));                    // razor sharp (one filtered tap)
  else {
    float r = uShadowSoft * 1.5;                                                             // soft: 3x3 taps spread by the setting
    for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++) s += texture(uShadow, vec3(p.xy + vec2(i, j) * uShadowTexel * r, p.z - bias));
    s /= 9.0;
  }
  float edge = smoothstep(0.85, 1.0, max(abs(p.x - 0.5), abs(p.y - 0.5)) * 2.0);
  return mix(mix(1.0, s, uShadowStrength), 1.0, edge);
}
uniform sampler3D uLightVol; uniform vec3 uLightOrigin; uniform float uFlicker; uniform vec3 uCamPos;
uniform vec4 uCarried[4]; uniform int uCarriedN; uniform vec3 uFar[24]; uniform int uFarN;
// torch light at a surface: placed torches and lava from the light volume (a little out from the face so a wall's own
// cell doesn't count); torches someone carries as a smooth circle round the flame by real distance, facing it brighter,
// and only where their light can reach (the volume's second channel), so it doesn't shine through walls
vec3 torchLight(vec3 world, vec3 n) {
  vec3 t = (world + n * 0.5 - uLightOrigin) / vec3(128.0, 64.0, 128.0);
  if (any(lessThan(t, vec3(0.0))) || any(greaterThan(t, vec3(1.0)))) {
    // out past the light volume: the torches there light round them by distance (no walls counted, it is far away)
    float lf = 0.0;
    for (int i = 0; i < 24; i++) {
      if (i >= uFarN) break;
      vec3 d = uFar[i] - world; float dist = length(d);
      float k = clamp(1.0 - dist / 12.0, 0.0, 1.0);
      lf = max(lf, k * k * (0.4 + 0.6 * max(dot(n, d / max(dist, 0.001)), 0.0)));
    }
    return vec3(1.0, 0.68, 0.38) * pow(lf, 1.2) * 2.3 * uFlicker;
  }
  vec2 v = texture(uLightVol, t.xzy).rg;          // the volume is stored y-major (rows of z, layers of y): swap to match
  // walls hold no light (else it would shine through them): next to one, the smooth sample is darkened by the wall,
  // so it never drops much below the light of the cell the surface faces
  vec3 c = (floor(world + n * 0.5 - uLightOrigin) + 0.5) / vec3(128.0, 64.0, 128.0);
  v = max(v, texture(uLightVol, c.xzy).rg * 0.85);
  float l = pow(v.r, 1.7);
  if (uCarriedN > 0) {
    float reach = smoothstep(0.0, 0.25, v.g);
    for (int i = 0; i < 4; i++) {
      if (i >= uCarriedN) break;
      vec3 d = uCarried[i].xyz - world;
      float dist = length(d);
      float k = clamp(1.0 - dist / 11.0, 0.0, 1.0);
      float face = 0.45 + 0.55 * max(dot(n, d / max(dist, 0.001)), 0.0);
      l = max(l, k * k * face * uCarried[i].w * reach);
    }
  }
  return vec3(1.0, 0.68, 0.38) * l * 2.3 * uFlicker;
}
vec3 fogged(vec3 col, vec3 rel) {
  float d = length(rel);
  float f = clamp((d - uFogStart) / (uFogEnd - uFogStart), 0.0, 1.0);
  float h = clamp(1.0 - rel.y / 120.0, 0.0, 1.0);
  return mix(col, uFogColor, f * f * h + f * (1.0 - h) * 0.6);
}";

    /// <summary>
    /// uCutout 1 is a hard cutout at alpha 0.5, and 2 keeps partial alpha and is the only mode that
    /// writes it out. vOpen carries two things: a value of 1.5 or more flags snow-eligible and has
    /// 2 subtracted. For example, 2.7 gives snowOk 1 and open 0.7, while 0.4 gives snowOk 0 and
    /// open 0.4. Snow on side faces covers only the top 0.8 to 0.95 of each block's height. A hash
    /// over quarter-block cells makes patches: with uSnow 0.5 and hash 0.5, the amount is clamp(0.7
    /// - 0.2) = 0.5. Open sky scales ambient from 0.28 to 1 and sun from 0.2 to 1. Flag 4 and above
    /// ignore all lighting but still get fog.
    /// </summary>
    public const string BlockFS = @"#version 330 core
in vec2 vUV; in float vShade; in vec3 vN; in vec4 vLight; in vec3 vRel; in vec3 vWorld; flat in float vFlags; in float vSky; in float vOpen;
uniform sampler2D uAtlas; uniform int uCutout; uniform float uSnow;" + Common + @"
out vec4 o;
void main() {
  vec4 c = texture(uAtlas, vUV);
  if (uCutout == 1 && c.a < 0.5) discard;
  if (uCutout == 2 && c.a < 0.02) discard;
  // winter: snow on what faces the open sky (tops, and a rim along the top of the sides); patchy while it settles or melts
  float snowOk = step(1.5, vOpen), open = vOpen - 2.0 * snowOk;     // the mesher marks the topmost block of each column
  if (uSnow > 0.0 && vFlags < 2.5 && vSky > 0.85 && snowOk > 0.5) {
    float up = vN.y > 0.5 ? 1.0 : (vN.y > -0.5 ? smoothstep(0.8, 0.95, fract(vWorld.y - 0.001)) * 0.9 : 0.0);
    float n = fract(sin(dot(floor(vWorld.xz * 4.0), vec2(12.9898, 78.233))) * 43758.5453);
    float amt = up * clamp(uSnow * 1.4 - n * 0.4, 0.0, 1.0) * (vFlags > 0.5 && vFlags < 1.5 ? 0.75 : uCutout == 1 ? 0.12 : 1.0);     // leaves get a cap, plants and grass only a dusting
    c.rgb = mix(c.rgb, vec3(0.9, 0.93, 0.98) * (0.93 + 0.07 * n), amt);
  }
  float ndl = max(dot(vN, uSunDir), 0.0);
  if (vFlags > 0.5 && vFlags < 2.5) ndl = 0.5 + 0.5 * ndl;       // leaves and grass let light through
  float sky = vShade;
  // the sun shines straight in only where the sky is open (not under a roof, where the shadow map's edges would leak)
  float sh = shadowAt(vLight) * smoothstep(0.62, 0.95, vSky);
  // at the bottom of a deep narrow shaft only a little of the sky is seen: less sky light, and the sun hardly gets down
  sh *= mix(0.2, 1.0, smoothstep(0.15, 0.6, open));
  vec3 light = uAmbient * sky * mix(0.28, 1.0, open) + uSunColor * ndl * sh + torchLight(vWorld, vN);
  if (vFlags > 3.5) light = vec3(1.8, 1.4, 1.0);
  o = vec4(fogged(c.rgb * light, vRel), uCutout == 2 ? c.a : 1.0);       // stained glass keeps its see-through
}";

    /// <summary>
    /// Only upward faces take the wave normal, and the sides keep their flat face normal. The three
    /// wave sums are slopes, so the normal is (-gx, 1, -gy) normalized. Reflectance goes from 0.08
    /// head-on to 1 at grazing angles, so alpha runs from about 0.65 when looking straight down to
    /// the 0.97 cap. Here vShade dims the reflection and the sun highlight together with the
    /// shadow. Ice replaces the whole result and returns early with alpha 0.93. It only applies to
    /// sky-open top faces, so water under cover stays liquid.
    /// </summary>
    public const string WaterFS = @"#version 330 core
in vec2 vUV; in float vShade; in vec3 vN; in vec4 vLight; in vec3 vRel; in vec3 vWorld; flat in float vFlags; in float vSky;
uniform float uTime; uniform vec3 uSkyTop; uniform int uIce;" + Common + @"
out vec4 o;
void main() {
  vec2 p = vWorld.xz;
  // a sum of travelling waves for the surface normal
  vec2 g = vec2(0.0);
  g += vec2(cos(p.x * 0.9 + uTime * 1.3), cos(p.y * 0.7 + uTime * 1.1)) * 0.08;
  g += vec2(cos(p.x * 2.3 - p.y * 1.7 + uTime * 2.4), cos(p.y * 2.1 + p.x * 1.3 + uTime * 2.0)) * 0.035;
  g += vec2(cos((p.x + p.y) * 5.1 + uTime * 3.7), cos((p.x - p.y) * 4.7 + uTime * 3.1)) * 0.012;
  vec3 n = normalize(vec3(-g.x, 1.0, -g.y));
  if (vN.y < 0.5) n = vN;
  vec3 v = normalize(-vRel);
  float fres = 0.08 + 0.92 * pow(1.0 - max(dot(n, v), 0.0), 4.0);
  float sh = shadowAt(vLight) * vShade;
  vec3 deep = vec3(0.02, 0.12, 0.22) * (uAmbient * 1.6 + uSunColor * 0.4);
  vec3 refl = mix(uFogColor, uSkyTop, 0.5) * (0.6 + 0.4 * sh);
  vec3 col = mix(deep, refl, fres);
  float spec = pow(max(dot(reflect(-uSunDir, n), v), 0.0), 120.0) * sh;
  col += uSunColor * spec * 2.5;
  float a = clamp(0.62 + fres * 0.35, 0.0, 0.97);
  // winter: open water is frozen - pale blue-white ice with cracks, almost opaque (you can walk on it)
  if (uIce == 1 && vN.y > 0.5 && vSky > 0.85) {
    vec2 q = vWorld.xz * 1.7;
    float crack = smoothstep(0.05, 0.0, abs(fract(q.x + sin(q.y * 1.3) * 0.4) - 0.5) * abs(fract(q.y + sin(q.x * 0.9) * 0.4) - 0.5));
    float cloud = 0.5 + 0.5 * sin(vWorld.x * 0.37 + sin(vWorld.z * 0.23) * 2.0) * cos(vWorld.z * 0.31);
    vec3 ice = mix(vec3(0.42, 0.62, 0.78), vec3(0.66, 0.8, 0.9), cloud) * (uAmbient * 0.95 + uSunColor * (0.25 + 0.35 * shadowAt(vLight))) * (1.0 - crack * 0.45);
    ice += uSunColor * pow(max(dot(reflect(-uSunDir, vec3(0, 1, 0)), v), 0.0), 60.0) * 0.6;
    o = vec4(fogged(ice, vRel), 0.93);
    return;
  }
  o = vec4(fogged(col, vRel), a);
}";

    // the shadow map pass for blocks: depth only, cutout textures keep their holes
    public const string ShadowFS = @"#version 330 core
in vec2 vUV; flat in float vFlags; uniform sampler2D uAtlas; uniform int uCutout;
// leaves cast a whole shadow (as dark as the trunk's); flowers and grass keep their shape
void main() { if (uCutout == 1 && vFlags != 1.0 && texture(uAtlas, vUV).a < 0.5) discard; }";

    // entities, tools and other small models
    public const string ModelVS = @"#version 330 core
layout(location=0) in vec3 aPos; layout(location=1) in vec3 aNormal; layout(location=2) in vec3 aColor;
uniform mat4 uVP; uniform mat4 uLightVP;
out vec3 vN; out vec3 vColor; out vec4 vLight; out vec3 vRel;
void main() { vN = aNormal; vColor = aColor; vRel = aPos; vLight = uLightVP * vec4(aPos + aNormal * 0.05, 1.0); gl_Position = uVP * vec4(aPos, 1.0); }";

    /// <summary>
    /// With uUnlit 1 the vertex colour goes out as is, with no light or fog. Otherwise the normal's
    /// length is a channel. Length 1 means full sky, and lengths between 1.01 and 2.5 give sky = 2
    /// - length, so 1.3 gives 0.7. Anything over 2.5 is drawn at 60% of its colour with only fog.
    /// The normal is normalized wherever it is used as a direction, so this encoding never scales
    /// the sun or torch terms. vRel comes from ModelVS's aPos unchanged, so adding uCamPos gives
    /// the world position torchLight expects. The 0.03 floor keeps models from going fully black.
    /// </summary>
    public const string ModelFS = @"#version 330 core
in vec3 vN; in vec3 vColor; in vec4 vLight; in vec3 vRel;
uniform float uSkyLight; uniform int uUnlit;" + Common + @"
out vec4 o;
void main() {
  if (uUnlit == 1) { o = vec4(vColor, 1.0); return; }
  float ndl = max(dot(normalize(vN), uSunDir), 0.0);
  // a block being broken carries its own daylight in the normal's length (1 + darkness); everything else has length 1
  float nl = length(vN), sky = nl > 1.01 ? clamp(2.0 - nl, 0.0, 1.0) : 1.0;
  if (nl > 2.5) { o = vec4(fogged(vColor * 0.6, vRel), 1.0); return; }      // fire: shines by itself, in its own colour
  vec3 light = (uAmbient * uSkyLight + uSunColor * ndl * shadowAt(vLight) * uSkyLight * smoothstep(0.62, 0.95, sky)) * sky + vec3(0.03) + torchLight(vRel + uCamPos, normalize(vN));
  o = vec4(fogged(vColor * light, vRel), 1.0);
}";

    // the shadow map pass for models: depth only
    public const string ShadowModelFS = @"#version 330 core
void main() { }";

    // sky: a full-screen triangle, with stars, the sun and moon, and clouds
    public const string SkyVS = @"#version 330 core
out vec2 vNdc;
void main() { vec2 p = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2) * 2.0 - 1.0; vNdc = p; gl_Position = vec4(p, 1.0, 1.0); }";

    /// <summary>
    /// SkyVS's vertex IDs 0, 1 and 2 become (-1,-1), (3,-1) and (-1,3), a triangle covering the
    /// screen at the far plane. Here each pixel is unprojected with uInvVP to get its view
    /// direction. The sun is a disc where the cosine to uSunDir passes 0.9993 to 0.9997, and the
    /// moon sits exactly opposite it. Stars split directions into cells 1/300 wide and light the
    /// cells whose hash passes 0.9975, twinkling with time. Clouds are five-octave noise on a plane
    /// reached by dividing xz by height. uCloud lowers their threshold from 0.55 to 0.20 and greys
    /// them. Below the horizon the colour reaches 60% of the horizon colour by d.y = -0.25.
    /// </summary>
    public const string SkyFS = @"#version 330 core
in vec2 vNdc; uniform mat4 uInvVP; uniform vec3 uSunDir; uniform vec3 uSkyTop; uniform vec3 uSkyHorizon; uniform float uNight; uniform float uTime; uniform float uCloud;
out vec4 o;
float hash(vec3 p) { p = fract(p * 0.3183099 + 0.1); p *= 17.0; return fract(p.x * p.y * p.z * (p.x + p.y + p.z)); }
float noise(vec2 p) { vec2 i = floor(p), f = fract(p); f = f * f * (3.0 - 2.0 * f);
  float a = hash(vec3(i, 0)), b = hash(vec3(i + vec2(1, 0), 0)), c = hash(vec3(i + vec2(0, 1), 0)), d = hash(vec3(i + vec2(1, 1), 0));
  return mix(mix(a, b, f.x), mix(c, d, f.x), f.y); }
float fbm(vec2 p) { float s = 0.0, a = 0.5; for (int i = 0; i < 5; i++) { s += noise(p) * a; p *= 2.03; a *= 0.5; } return s; }
void main() {
  vec4 w = uInvVP * vec4(vNdc, 1.0, 1.0);
  vec3 d = normalize(w.xyz / w.w);
  float h = clamp(d.y, -0.2, 1.0);
  vec3 col = mix(uSkyHorizon, uSkyTop, pow(max(h, 0.0), 0.55));
  float sd = dot(d, uSunDir);
  col += vec3(1.0, 0.75, 0.45) * pow(max(sd, 0.0), 8.0) * 0.35 * (1.0 - uNight);             // glow round the sun
  col += vec3(1.2, 1.05, 0.85) * smoothstep(0.9993, 0.9997, sd) * 6.0 * (1.0 - uNight * 0.9);  // the sun
  float md = dot(d, -uSunDir);
  col += vec3(0.85, 0.9, 1.0) * smoothstep(0.9990, 0.9994, md) * 1.6 * uNight;                // the moon
  if (uNight > 0.0 && d.y > 0.0) { vec3 sp = floor(d * 300.0); float s = hash(sp); col += vec3(step(0.9975, s) * uNight * (0.6 + 0.4 * sin(uTime * 3.0 + s * 50.0))); }
  if (d.y > 0.02) {                                                                             // clouds
    vec2 cp = d.xz / d.y * 2.0 + vec2(uTime * 0.01, uTime * 0.004);
    float c = smoothstep(0.55 - uCloud * 0.35, 0.85, fbm(cp));
    vec3 cc = mix(vec3(1.0), vec3(0.45, 0.47, 0.52), uCloud) * mix(1.0, 0.25, uNight);
    col = mix(col, cc, c * smoothstep(0.02, 0.2, d.y) * 0.9);
  }
  if (d.y < 0.0) col = mix(col, uSkyHorizon * 0.6, clamp(-d.y * 4.0, 0.0, 1.0));
  o = vec4(col, 1.0);
}";

    // post: far-blur, motion blur, flash, tint, tonemap, vignette; fear: bleed vignette, desaturation, grain
    public const string PostVS = @"#version 330 core
out vec2 vNdc;
void main() { vec2 p = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2) * 2.0 - 1.0; vNdc = p; gl_Position = vec4(p, 1.0, 1.0); }";

    /// <summary>
    /// linear() turns a 0..1 perspective depth into view distance from uNear and uFar. The far blur
    /// takes 12 samples on a spiral turned by a fixed 2.39996 radians each step. Their radius is
    /// sqrt(i + 0.5) / 3.5, so just under 1, times far * 6 texels. The sky, at depth 1.0, gets only
    /// 60% of the blur. Motion blur rebuilds each pixel's world position from depth and reprojects
    /// it with last frame's uPrevVP. The step is capped at 0.08 of the screen, and the pixel
    /// averages itself with 7 samples behind it. Tonemapping comes after tint and flash and before
    /// vignette, desaturation, blood and grain. The last line applies gamma 2.2.
    /// </summary>
    public const string PostFS = @"#version 330 core
in vec2 vNdc; uniform sampler2D uScene; uniform sampler2D uDepth; uniform mat4 uInvVP; uniform mat4 uPrevVP;
uniform float uNear; uniform float uFar; uniform float uBlurStart; uniform float uBlurStrength; uniform float uMotion; uniform float uFlash; uniform vec3 uTint; uniform float uExposure; uniform vec2 uTexel; uniform float uVignette;
uniform float uBlood; uniform float uDesat; uniform float uGrain; uniform float uTime;
out vec4 o;
float linear(float z) { float n = z * 2.0 - 1.0; return 2.0 * uNear * uFar / (uFar + uNear - n * (uFar - uNear)); }
vec3 aces(vec3 x) { return clamp((x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14), 0.0, 1.0); }
void main() {
  vec2 uv = vNdc * 0.5 + 0.5;
  float z = texture(uDepth, uv).r;
  float dist = linear(z);
  vec3 col = texture(uScene, uv).rgb;
  // far away: softly out of focus (what you would squint at), not rendered sharper than you can see
  float far = smoothstep(uBlurStart, uBlurStart * 1.8 + 8.0, dist) * uBlurStrength * (z < 1.0 ? 1.0 : 0.6);
  if (far > 0.01) {
    vec3 acc = col; float wsum = 1.0;
    for (int i = 0; i < 12; i++) {
      float a = float(i) * 2.39996; float r = sqrt(float(i) + 0.5) / 3.5;
      vec2 off = vec2(cos(a), sin(a)) * r * far * 6.0 * uTexel;
      acc += texture(uScene, uv + off).rgb; wsum += 1.0;
    }
    col = acc / wsum;
  }
  // turning: the picture smears the way the camera moves (bodycam feel)
  if (uMotion > 0.001) {
    vec4 wp = uInvVP * vec4(vNdc, z * 2.0 - 1.0, 1.0); wp /= wp.w;
    vec4 pp = uPrevVP * wp; vec2 prev = pp.xy / pp.w * 0.5 + 0.5;
    vec2 vel = (uv - prev) * uMotion;
    float len = length(vel); if (len > 0.08) vel *= 0.08 / len;
    vec3 acc = col;
    for (int i = 1; i < 8; i++) acc += texture(uScene, uv - vel * (float(i) / 8.0)).rgb;
    col = acc / 8.0;
  }
  col *= uTint;
  col += vec3(0.85, 0.9, 1.0) * uFlash;
  col = aces(col * uExposure);
  vec2 q = uv - 0.5; col *= 1.0 - dot(q, q) * uVignette;
  // fear: the colour drains, red creeps in from the edges with your heartbeat, the dark gets grainy
  float lum = dot(col, vec3(0.299, 0.587, 0.114));
  col = mix(col, vec3(lum), uDesat);
  float edge = smoothstep(0.28, 0.62, length(q * vec2(1.25, 1.0)));
  col = mix(col, vec3(0.35, 0.0, 0.0), edge * uBlood);
  float n = fract(sin(dot(uv * 913.7 + uTime * 61.3, vec2(12.9898, 78.233))) * 43758.5453);
  col += (n - 0.5) * uGrain;
  o = vec4(pow(max(col, 0.0), vec3(1.0 / 2.2)), 1.0);
}";

    // line drawing (outline, debug)
    public const string LineVS = @"#version 330 core
layout(location=0) in vec3 aPos; layout(location=1) in vec4 aColor; uniform mat4 uVP; out vec4 vColor;
void main() { vColor = aColor; gl_Position = uVP * vec4(aPos, 1.0); }";

    /// <summary>
    /// Writes the interpolated vertex colour, alpha included, with no lighting, depth effects or
    /// fog.
    /// </summary>
    public const string LineFS = @"#version 330 core
in vec4 vColor; out vec4 o; void main() { o = vColor; }";

    // the HUD: coloured shapes (mode 0) and text or block icons from the atlas (mode 1/2), in pixel coordinates
    public const string UiVS = @"#version 330 core
layout(location=0) in vec2 aPos; layout(location=1) in vec2 aUV; layout(location=2) in vec4 aColor; uniform vec2 uScreen; out vec2 vUV; out vec4 vColor;
void main() { vUV = aUV; vColor = aColor; gl_Position = vec4(aPos / uScreen * vec2(2.0, -2.0) + vec2(-1.0, 1.0), 0.0, 1.0); }";

    /// <summary>
    /// UiVS maps pixel coordinates with the origin at the top left and y growing downward. On a
    /// 1920x1080 screen, (0,0) lands at (-1,1) and (1920,1080) at (1,-1). Mode 1 uses only the
    /// texture's alpha as coverage for the vertex colour. Any mode other than 0 or 1 goes down the
    /// icon path, and vertex colour tints the icon and scales its alpha.
    /// </summary>
    public const string UiFS = @"#version 330 core
in vec2 vUV; in vec4 vColor; uniform sampler2D uTex; uniform int uMode; out vec4 o;
void main() {
  if (uMode == 0) { o = vColor; return; }                                       // flat colour
  vec4 t = texture(uTex, vUV);
  if (uMode == 1) { o = vec4(vColor.rgb, vColor.a * t.a); return; }             // text
  o = vec4(pow(t.rgb, vec3(1.0 / 2.2)) * vColor.rgb, t.a * vColor.a);            // block icons (the atlas is sRGB)
}";
}
