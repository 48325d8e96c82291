using System.Numerics;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

/// <summary>
/// Menus and HUD in pixels, (0,0) top left: quads are batched in call order and drawn by Flush with
/// Shaders.UiVS/UiFS (8 floats a vertex; mode 0 flat colour, 1 text coverage, 2 sRGB texture).
/// Buttons and sliders are remembered as targets for the controller.
/// </summary>
public sealed class Ui
{
    readonly GL _gl;
    readonly Font _font;
    readonly Shader _sh;
    readonly uint _vao, _vbo;
    float[] _v = new float[8 * 6 * 1024];
    int _n;   // floats used
    // Draw calls: a new one starts whenever mode or texture changes.
    readonly List<(int Mode, uint Tex, int First, int Count)> _segs = new();
    List<(Vector4 Rect, bool Slider)> _targets = new();
    Vector4? _dragging;   // the slider held since the press, until release

    public float W { get; private set; }
    public float H { get; private set; }
    public float Scale { get; private set; } = 1;
    public uint Atlas { get; set; }
    public Vector2 Mouse { get; set; }
    public bool Click { get; set; }
    public bool MouseDown { get; set; }
    public bool Released { get; set; }
    public bool RightClick { get; set; }
    /// <summary>A D-pad step (−1/+1) for the slider under the pointer.</summary>
    public int Nudge { get; set; }
    /// <summary>Last frame's buttons and sliders in draw order.</summary>
    public List<(Vector4 Rect, bool Slider)> LastTargets { get; private set; } = new();

    public unsafe Ui(GL gl, Font font, uint atlas)
    {
        _gl = gl; _font = font; Atlas = atlas;
        _sh = new Shader(gl, Shaders.UiVS, Shaders.UiFS);
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // aPos vec2, aUV vec2, aColor vec4
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 32, (void*)0);
        gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 32, (void*)8);
        gl.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, 32, (void*)16);
        for (uint i = 0; i < 3; i++) gl.EnableVertexAttribArray(i);
        gl.BindVertexArray(0);
    }

    /// <summary>0xAARRGGBB to (r, g, b, a) in 0..1.</summary>
    public static Vector4 Rgba(uint argb) => new(((argb >> 16) & 255) / 255f, ((argb >> 8) & 255) / 255f, (argb & 255) / 255f, (argb >> 24) / 255f);
    public static Vector4 Rgba(uint argb, float alpha) { var c = Rgba(argb); c.W = alpha; return c; }

    public void Begin(int w, int h)
    {
        W = w; H = h;
        // Every layout fits 1280×720 at scale 1.
        Scale = Math.Clamp(MathF.Min(w / 1280f, h / 720f), 0.5f, 4f);
        _n = 0; _segs.Clear();
    }

    public void NextFrameTargets() { LastTargets = _targets; _targets = new(); }

    void Quad(float x, float y, float w, float h, float u0, float v0, float u1, float v1, Vector4 c, int mode, uint tex)
    {
        if (mode == 0) tex = 0;
        if (_segs.Count == 0 || _segs[^1].Mode != mode || _segs[^1].Tex != tex) _segs.Add((mode, tex, _n / 8, 0));
        var s = _segs[^1]; _segs[^1] = (s.Mode, s.Tex, s.First, s.Count + 6);
        if (_n + 48 > _v.Length) Array.Resize(ref _v, _v.Length * 2);
        void V(float px, float py, float u, float v)
        {
            _v[_n++] = px; _v[_n++] = py; _v[_n++] = u; _v[_n++] = v;
            _v[_n++] = c.X; _v[_n++] = c.Y; _v[_n++] = c.Z; _v[_n++] = c.W;
        }
        V(x, y, u0, v0); V(x + w, y, u1, v0); V(x + w, y + h, u1, v1);
        V(x, y, u0, v0); V(x + w, y + h, u1, v1); V(x, y + h, u0, v1);
    }

    public void Rect(float x, float y, float w, float h, Vector4 rgba) => Quad(x, y, w, h, 0, 0, 0, 0, rgba, 0, 0);

    /// <summary>An outline of the given thickness, inside the box.</summary>
    public void Frame(float x, float y, float w, float h, float thickness, Vector4 rgba)
    {
        float t = MathF.Min(thickness, MathF.Min(w, h) / 2);
        Rect(x, y, w, t, rgba); Rect(x, y + h - t, w, t, rgba);
        Rect(x, y + t, t, h - 2 * t, rgba); Rect(x + w - t, y + t, t, h - 2 * t, rgba);
    }

    public float TextWidth(string s, float size) => _font.Width(s, size / _font.PixelHeight);

    /// <summary>y is the top of the line; shadow adds a dark copy one step down and right (for text over the world).</summary>
    public void Text(string s, float x, float y, float size, Vector4 rgba, bool shadow = false)
    {
        if (shadow)
        {
            float o = MathF.Max(1, size / 18);
            Text(s, x + o, y + o, size, new Vector4(0, 0, 0, rgba.W * 0.7f));
        }
        float k = size / _font.PixelHeight, pen = x, baseline = y + size * 0.8f;   // DejaVu's ascent is 0.8 of the baked height
        foreach (char c in s)
        {
            if (!_font.Glyphs.TryGetValue(c, out var g)) continue;
            if (g.x1 > g.x0)
                Quad(pen + g.xoff * k, baseline + g.yoff * k, (g.x1 - g.x0) * k, (g.y1 - g.y0) * k,
                    g.x0 / (float)Font.AtlasW, g.y0 / (float)Font.AtlasH, g.x1 / (float)Font.AtlasW, g.y1 / (float)Font.AtlasH, rgba, 1, _font.Texture);
            pen += g.xadvance * k;
        }
    }

    public void TextCentered(string s, float cx, float y, float size, Vector4 rgba) => Text(s, cx - TextWidth(s, size) / 2, y, size, rgba);

    bool Over(float x, float y, float w, float h) => Mouse.X >= x && Mouse.X < x + w && Mouse.Y >= y && Mouse.Y < y + h;

    public bool Button(string label, float x, float y, float w, float h, bool enabled = true)
    {
        _targets.Add((new Vector4(x, y, w, h), false));
        bool hover = Over(x, y, w, h);
        Rect(x, y, w, h, !enabled ? new Vector4(0.12f, 0.13f, 0.16f, 0.75f) : hover ? new Vector4(0.32f, 0.38f, 0.55f, 0.95f) : new Vector4(0.17f, 0.2f, 0.29f, 0.92f));
        Frame(x, y, w, h, MathF.Max(1, Scale), hover && enabled ? new Vector4(1, 0.85f, 0.4f, 0.8f) : new Vector4(1, 1, 1, 0.18f));
        // The label takes half the height, smaller when it would not fit the width.
        float size = h * 0.5f, tw = TextWidth(label, size);
        if (tw > w - 12 * Scale && tw > 0) size *= (w - 12 * Scale) / tw;
        TextCentered(label, x + w / 2, y + (h - size) / 2, size, enabled ? new Vector4(1, 1, 1, 1) : new Vector4(1, 1, 1, 0.4f));
        return Click && hover && enabled;
    }

    /// <summary>Press and drag to set; the controller's Nudge steps 1/20 of the range. The caller rounds.</summary>
    public float Slider(string label, float value, float min, float max, float x, float y, float w, float h, string valueText)
    {
        var r = new Vector4(x, y, w, h);
        _targets.Add((r, true));
        bool hover = Over(x, y, w, h);
        if (Click && hover) _dragging = r;
        if (!MouseDown && !Click) _dragging = null;
        if (_dragging == r) value = min + Math.Clamp((Mouse.X - x) / w, 0, 1) * (max - min);
        if (hover && Nudge != 0) { value = Math.Clamp(value + Nudge * (max - min) / 20, min, max); Nudge = 0; }
        float f = max > min ? Math.Clamp((value - min) / (max - min), 0, 1) : 0;
        Rect(x, y, w, h, new Vector4(0.1f, 0.12f, 0.18f, 0.92f));
        Rect(x, y, w * f, h, hover ? new Vector4(0.36f, 0.48f, 0.72f, 0.95f) : new Vector4(0.26f, 0.36f, 0.56f, 0.92f));
        Rect(x + w * f - 2 * Scale, y, 4 * Scale, h, new Vector4(1, 0.85f, 0.4f, 1));
        Frame(x, y, w, h, MathF.Max(1, Scale), new Vector4(1, 1, 1, hover ? 0.5f : 0.18f));
        string t = label + ": " + valueText;
        float size = h * 0.48f, tw = TextWidth(t, size);
        if (tw > w - 12 * Scale && tw > 0) size *= (w - 12 * Scale) / tw;
        TextCentered(t, x + w / 2, y + (h - size) / 2, size, new Vector4(1, 1, 1, 1));
        return value;
    }

    /// <summary>ASCII pixel art: one px-sized square per character that has a colour, only columns below maxCols.</summary>
    public void Pixels(string[] rows, float x, float y, float px, Func<char, Vector4?> color, int maxCols = int.MaxValue)
    {
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length && c < maxCols; c++)
                if (color(rows[r][c]) is { } col) Rect(x + c * px, y + r * px, px, px, col);
    }

    /// <summary>A block tile from the atlas.</summary>
    public void Icon(byte tile, float x, float y, float size, float alpha)
    {
        var uv = LateCraft.Client.Atlas.UV(tile);
        Quad(x, y, size, size, uv.X, uv.Y, uv.Z, uv.W, new Vector4(1, 1, 1, alpha), 2, Atlas);
    }

    /// <summary>An item's painted icon (callers check ItemSprites.Has).</summary>
    public void Sprite(ushort itemId, float x, float y, float size)
    {
        var uv = ItemSprites.UV(itemId);
        Quad(x, y, size, size, uv.X, uv.Y, uv.Z, uv.W, new Vector4(1, 1, 1, 1), 2, ItemSprites.Texture);
    }

    public void Image(uint tex, float x, float y, float w, float h, float alpha, float u0, float v0, float u1, float v1) =>
        Quad(x, y, w, h, u0, v0, u1, v1, new Vector4(1, 1, 1, alpha), 2, tex);

    /// <summary>Draws the frame's batch into the bound framebuffer, on top of what is there.</summary>
    public void Flush()
    {
        if (_n > 0)
        {
            _gl.Viewport(0, 0, (uint)W, (uint)H);
            _gl.Disable(EnableCap.DepthTest);
            _gl.Disable(EnableCap.CullFace);
            _gl.Enable(EnableCap.Blend);
            // The framebuffer keeps its own alpha, so screenshots of the UI stay opaque.
            _gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.One);
            _sh.Use();
            _sh.Set("uScreen", new Vector2(W, H));
            _sh.Set("uTex", 0);
            _gl.BindVertexArray(_vao);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
            _gl.BufferData<float>(BufferTargetARB.ArrayBuffer, new ReadOnlySpan<float>(_v, 0, _n), BufferUsageARB.StreamDraw);
            _gl.ActiveTexture(TextureUnit.Texture0);
            foreach (var s in _segs)
            {
                _sh.Set("uMode", s.Mode);
                if (s.Mode != 0) _gl.BindTexture(TextureTarget.Texture2D, s.Tex);
                _gl.DrawArrays(PrimitiveType.Triangles, s.First, (uint)s.Count);
            }
            _gl.BindVertexArray(0);
            _gl.Disable(EnableCap.Blend);
            _gl.Enable(EnableCap.DepthTest);
        }
        _n = 0; _segs.Clear();
    }
}
