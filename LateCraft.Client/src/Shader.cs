using System.Numerics;
using Silk.NET.OpenGL;

namespace LateCraft.Client;

/// <summary>A linked GLSL program. Uniform locations are cached; a uniform the driver dropped
/// (location -1) is a silent no-op, as the shared lighting code declares more than each program uses.</summary>
public sealed class Shader
{
    private readonly GL _gl;
    private readonly uint _prog;
    private readonly Dictionary<string, int> _loc = new();

    public Shader(GL gl, string vertexSrc, string fragmentSrc)
    {
        _gl = gl;
        uint vs = Compile(ShaderType.VertexShader, vertexSrc), fs = Compile(ShaderType.FragmentShader, fragmentSrc);
        _prog = gl.CreateProgram();
        gl.AttachShader(_prog, vs);
        gl.AttachShader(_prog, fs);
        gl.LinkProgram(_prog);
        gl.GetProgram(_prog, ProgramPropertyARB.LinkStatus, out int ok);
        gl.DetachShader(_prog, vs); gl.DetachShader(_prog, fs);
        gl.DeleteShader(vs); gl.DeleteShader(fs);
        if (ok == 0) throw new Exception("shader link: " + gl.GetProgramInfoLog(_prog));
    }

    private uint Compile(ShaderType type, string src)
    {
        uint s = _gl.CreateShader(type);
        _gl.ShaderSource(s, src);
        _gl.CompileShader(s);
        _gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
        if (ok == 0) throw new Exception(type + " compile: " + _gl.GetShaderInfoLog(s));
        return s;
    }

    public void Use() => _gl.UseProgram(_prog);

    private int Loc(string name)
    {
        if (!_loc.TryGetValue(name, out int l)) _loc[name] = l = _gl.GetUniformLocation(_prog, name);
        return l;
    }

    // Each setter applies to this program, which must be the one in use.
    public void Set(string name, int v) { int l = Loc(name); if (l >= 0) _gl.Uniform1(l, v); }
    public void Set(string name, float v) { int l = Loc(name); if (l >= 0) _gl.Uniform1(l, v); }
    public void Set(string name, Vector2 v) { int l = Loc(name); if (l >= 0) _gl.Uniform2(l, v.X, v.Y); }
    public void Set(string name, Vector3 v) { int l = Loc(name); if (l >= 0) _gl.Uniform3(l, v.X, v.Y, v.Z); }
    public void Set(string name, Vector4 v) { int l = Loc(name); if (l >= 0) _gl.Uniform4(l, v.X, v.Y, v.Z, v.W); }

    // System.Numerics keeps row vectors (v * M); read column-major by GL that is the same M * v.
    public unsafe void Set(string name, Matrix4x4 m)
    {
        int l = Loc(name); if (l < 0) return;
        _gl.UniformMatrix4(l, 1, false, (float*)&m);
    }

    // Arrays (uFar[24], uCarried[4]): the name is the array's, the span's length the count.
    public unsafe void Set(string name, ReadOnlySpan<Vector3> v)
    {
        int l = Loc(name); if (l < 0 || v.Length == 0) return;
        fixed (Vector3* p = v) _gl.Uniform3(l, (uint)v.Length, (float*)p);
    }

    public unsafe void Set(string name, ReadOnlySpan<Vector4> v)
    {
        int l = Loc(name); if (l < 0 || v.Length == 0) return;
        fixed (Vector4* p = v) _gl.Uniform4(l, (uint)v.Length, (float*)p);
    }

}
