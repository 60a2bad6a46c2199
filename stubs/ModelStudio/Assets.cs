// Stand-in for the 3D-model generation service: the files it hands out. Plain, no AI: images are
// gradients coloured from a hash, meshes are icospheres, textures are a base colour. The formats
// are real: PNG (StbImageWriteSharp), GLB (SharpGLTF.Core) and Wavefront OBJ.
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SharpGLTF.Schema2;
using StbImageWriteSharp;

namespace ModelStudio;

/// <summary>A triangle mesh: vertices (unit normals are the normalized positions) and indices.</summary>
public sealed record Geometry(Vector3[] Vertices, int[] Triangles)
{
    public int TriangleCount => Triangles.Length / 3;
}

public static class Assets
{
    /// <summary>SHA-256 of the parts, joined; the source of every colour and shape.</summary>
    public static byte[] Hash(params string[] parts) => SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u0001", parts)));

    public static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();

    /// <summary>Triangles of an icosphere at a detail level 1..5: 20, 80, 320, 1280, 5120.</summary>
    public static int Triangles(int level) => 20 << (2 * (level - 1));

    /// <summary>
    /// An icosphere subdivided level-1 times, scaled per axis by the hash (0.8..1.2) and by radius.
    /// When cap is 1..19 the triangle list is cut to cap triangles.
    /// </summary>
    public static Geometry Icosphere(int level, byte[] hash, float radius, int cap = 0)
    {
        float p = (1 + MathF.Sqrt(5)) / 2;
        var v = new List<Vector3>();
        foreach (var (x, y, z) in new (float, float, float)[] { (-1, p, 0), (1, p, 0), (-1, -p, 0), (1, -p, 0), (0, -1, p), (0, 1, p),
                     (0, -1, -p), (0, 1, -p), (p, 0, -1), (p, 0, 1), (-p, 0, -1), (-p, 0, 1) })
            v.Add(Vector3.Normalize(new Vector3(x, y, z)));
        var t = new List<int> { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
        for (int s = 1; s < level; s++)
        {
            var mid = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a);
                if (!mid.TryGetValue(key, out int i)) { i = v.Count; v.Add(Vector3.Normalize(v[a] + v[b])); mid[key] = i; }
                return i;
            }
            var next = new List<int>(t.Count * 4);
            for (int i = 0; i < t.Count; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2], ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            t = next;
        }
        var scale = new Vector3(0.8f + hash[0] / 637.5f, 0.8f + hash[1] / 637.5f, 0.8f + hash[2] / 637.5f) * radius;
        var tris = t.ToArray();
        if (cap > 0 && cap * 3 < tris.Length) tris = tris[..(cap * 3)];
        return new Geometry(v.Select(x => x * scale).ToArray(), tris);
    }

    /// <summary>A GLB of the geometry (POSITION, NORMAL, indices); with a colour, one PBR material.</summary>
    public static byte[] Glb(Geometry g, string name, Vector4? color = null)
    {
        var normals = g.Vertices.Select(Vector3.Normalize).ToArray();
        int vBytes = g.Vertices.Length * 12, iBytes = g.Triangles.Length * 4;
        var data = new byte[vBytes * 2 + iBytes];
        MemoryMarshal.AsBytes(g.Vertices.AsSpan()).CopyTo(data);
        MemoryMarshal.AsBytes(normals.AsSpan()).CopyTo(data.AsSpan(vBytes));
        MemoryMarshal.AsBytes(g.Triangles.AsSpan()).CopyTo(data.AsSpan(vBytes * 2));

        var model = ModelRoot.CreateModel();
        var buffer = model.UseBuffer(data);
        Accessor Vec3(string accessorName, int offset)
        {
            var a = model.CreateAccessor(accessorName);
            a.SetVertexData(model.UseBufferView(buffer, offset, vBytes, 0, BufferMode.ARRAY_BUFFER), 0, g.Vertices.Length,
                new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC3, EncodingType.FLOAT, false));
            return a;
        }
        var indices = model.CreateAccessor("indices");
        indices.SetIndexData(model.UseBufferView(buffer, vBytes * 2, iBytes, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0,
            g.Triangles.Length, IndexEncodingType.UNSIGNED_INT);

        var mesh = model.CreateMesh(name);
        var prim = mesh.CreatePrimitive();
        prim.SetVertexAccessor("POSITION", Vec3("positions", 0));
        prim.SetVertexAccessor("NORMAL", Vec3("normals", vBytes));
        prim.SetIndexAccessor(indices);
        if (color is Vector4 c)
        {
            var material = model.CreateMaterial("texture");
            material.InitializePBRMetallicRoughness();
            var baseColor = material.FindChannel("BaseColor").Value;
            baseColor.Color = c;
            prim.Material = material;
        }
        model.UseScene("scene").CreateNode(name).Mesh = mesh;
        return model.WriteGLB().ToArray();
    }

    /// <summary>Wavefront OBJ of the geometry, 1-based indices, normals as "vn".</summary>
    public static byte[] Obj(Geometry g, string name)
    {
        var sb = new StringBuilder("# Wavefront OBJ written by the model service stand-in\no ").Append(name).Append('\n');
        string F(float f) => f.ToString("0.######", CultureInfo.InvariantCulture);
        foreach (var v in g.Vertices) sb.Append($"v {F(v.X)} {F(v.Y)} {F(v.Z)}\n");
        foreach (var n in g.Vertices.Select(Vector3.Normalize)) sb.Append($"vn {F(n.X)} {F(n.Y)} {F(n.Z)}\n");
        for (int i = 0; i < g.Triangles.Length; i += 3)
        {
            int a = g.Triangles[i] + 1, b = g.Triangles[i + 1] + 1, c = g.Triangles[i + 2] + 1;
            sb.Append($"f {a}//{a} {b}//{b} {c}//{c}\n");
        }
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    static (float r, float g, float b) Color(byte[] h, int i) => (0.15f + h[i] / 300f, 0.15f + h[i + 1] / 300f, 0.15f + h[i + 2] / 300f);

    /// <summary>A colour (alpha 1) from a hash, for textures.</summary>
    public static Vector4 BaseColor(byte[] h) { var (r, g, b) = Color(h, 3); return new Vector4(r, g, b, 1); }

    /// <summary>A 128x128 PNG: a diagonal gradient between two hashed colours with a hashed disc on it.</summary>
    public static byte[] ImagePng(byte[] h)
    {
        const int N = 128;
        var (c1, c2, c3) = (Color(h, 0), Color(h, 3), Color(h, 6));
        float cx = 32 + h[9] / 4f, cy = 32 + h[10] / 4f, rad = 12 + h[11] / 12f;
        var px = new byte[N * N * 3];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float k = (x + y) / (2f * (N - 1));
                var c = (x - cx) * (x - cx) + (y - cy) * (y - cy) <= rad * rad ? c3
                    : (r: c1.r + (c2.r - c1.r) * k, g: c1.g + (c2.g - c1.g) * k, b: c1.b + (c2.b - c1.b) * k);
                int o = (y * N + x) * 3;
                (px[o], px[o + 1], px[o + 2]) = (To8(c.r), To8(c.g), To8(c.b));
            }
        return Png(px, N, ColorComponents.RedGreenBlue);
    }

    /// <summary>A 64x64 PNG preview: a lit sphere of the given colour on a transparent background.</summary>
    public static byte[] PreviewPng(Vector4 color)
    {
        const int N = 64;
        var light = Vector3.Normalize(new Vector3(-0.4f, 0.5f, 0.75f));
        var px = new byte[N * N * 4];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float u = (x + 0.5f) / N * 2 - 1, w = 1 - (y + 0.5f) / N * 2, rr = (u * u + w * w) / 0.81f;
                if (rr > 1) continue;
                float shade = 0.25f + 0.75f * MathF.Max(0, Vector3.Dot(new Vector3(u / 0.9f, w / 0.9f, MathF.Sqrt(1 - rr)), light));
                int o = (y * N + x) * 4;
                (px[o], px[o + 1], px[o + 2], px[o + 3]) = (To8(color.X * shade), To8(color.Y * shade), To8(color.Z * shade), 255);
            }
        return Png(px, N, ColorComponents.RedGreenBlueAlpha);
    }

    static byte To8(float f) => (byte)Math.Clamp((int)(f * 255), 0, 255);

    static byte[] Png(byte[] px, int n, ColorComponents comp)
    {
        using var ms = new MemoryStream();
        new ImageWriter().WritePng(px, n, n, comp, ms);
        return ms.ToArray();
    }
}
