using Silk.NET.OpenGL;

namespace LateCraft.Client;

/// <summary>A vertex array of float attributes: attribute i at location i, interleaved in order.
/// Chunks use 10 floats a vertex, models 9, lines 7.</summary>
public sealed class Mesh : IDisposable
{
    private readonly GL _gl;
    private readonly uint _vao, _vbo;
    private readonly int _stride;     // floats per vertex
    private int _count;

    public unsafe Mesh(GL gl, params int[] attributeSizes)
    {
        _gl = gl;
        _stride = attributeSizes.Sum();
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        int off = 0;
        for (uint i = 0; i < attributeSizes.Length; i++)
        {
            gl.EnableVertexAttribArray(i);
            gl.VertexAttribPointer(i, attributeSizes[i], VertexAttribPointerType.Float, false, (uint)(_stride * 4), (void*)(off * 4));
            off += attributeSizes[i];
        }
        gl.BindVertexArray(0);
    }

    /// <summary>Replaces the vertices. dynamic marks data rebuilt every frame; an empty upload draws nothing.</summary>
    public unsafe void Upload(ReadOnlySpan<float> data, bool dynamic)
    {
        _count = data.Length / _stride;
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        fixed (float* p = data)
            _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * 4), p, dynamic ? BufferUsageARB.StreamDraw : BufferUsageARB.StaticDraw);
    }

    public void Draw(PrimitiveType mode)
    {
        if (_count == 0) return;
        _gl.BindVertexArray(_vao);
        _gl.DrawArrays(mode, 0, (uint)_count);
    }

    public void Dispose()
    {
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteBuffer(_vbo);
    }
}
