using StbImageWriteSharp;

namespace LateCraft.Client;

/// <summary>PNG files of RGBA8 pixels (screenshots, the atlas and sprite sheets). Safe on worker threads.</summary>
public static class Png
{
    /// <summary>flipY turns glReadPixels rows (bottom first) the right way up.</summary>
    public static byte[] Encode(byte[] rgba, int w, int h, bool flipY = false)
    {
        var ms = new MemoryStream();
        new ImageWriter().WritePng(flipY ? Flip(rgba, w, h) : rgba, w, h, ColorComponents.RedGreenBlueAlpha, ms);
        return ms.ToArray();
    }

    public static void Write(string path, byte[] rgba, int w, int h, bool flipY = false)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null) Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, Encode(rgba, w, h, flipY));
    }

    // stb's own flip flag is one global, so the rows are turned here instead.
    private static byte[] Flip(byte[] rgba, int w, int h)
    {
        var o = new byte[w * h * 4]; int row = w * 4;
        for (int y = 0; y < h; y++) Array.Copy(rgba, (h - 1 - y) * row, o, y * row, row);
        return o;
    }
}

/// <summary>Baseline JPEG of RGBA8 pixels, top row first; alpha is dropped (live frames).</summary>
public static class Jpeg
{
    public static byte[] Encode(byte[] rgba, int w, int h, int quality)
    {
        var ms = new MemoryStream();
        new ImageWriter().WriteJpg(rgba, w, h, ColorComponents.RedGreenBlueAlpha, ms, quality);
        return ms.ToArray();
    }
}
