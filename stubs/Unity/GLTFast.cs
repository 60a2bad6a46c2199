// Stand-in for the glTFast package (not glTFast): parses a GLB with SharpGLTF.Core into one Mesh
// (name, vertices, triangles) per glTF mesh, and its materials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

namespace GLTFast
{
    public interface IDeferAgent { }
    public class UninterruptedDeferAgent : IDeferAgent { }

    public class GltfImport
    {
        Mesh[] meshes = Array.Empty<Mesh>();
        Material[] materials = Array.Empty<Material>();

        public GltfImport(IDeferAgent deferAgent = null) { }

        public int MaterialCount => materials.Length;
        public Mesh[] GetMeshes() => meshes;
        public Material GetMaterial(int index = 0) => materials[index];

        /// <summary>False on bytes that are not a valid GLB. Parses at once, so the task is already done.</summary>
        public Task<bool> Load(byte[] data)
        {
            try
            {
                var model = ModelRoot.ParseGLB(new ArraySegment<byte>(data));
                meshes = model.LogicalMeshes.Select(ToMesh).ToArray();
                materials = model.LogicalMaterials.Select(m =>
                {
                    var colour = m.FindChannel("BaseColor")?.Color ?? System.Numerics.Vector4.One;
                    return new Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = m.Name, color = new Color(colour.X, colour.Y, colour.Z, colour.W) };
                }).ToArray();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Debug.LogError("glTF parse failed: " + e.Message);
                return Task.FromResult(false);
            }
        }

        static Mesh ToMesh(SharpGLTF.Schema2.Mesh source)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var primitive in source.Primitives)
            {
                int offset = vertices.Count;
                vertices.AddRange(primitive.GetVertexAccessor("POSITION").AsVector3Array().Select(v => new Vector3(v.X, v.Y, v.Z)));
                foreach (var (a, b, c) in primitive.GetTriangleIndices())
                    triangles.AddRange(new[] { offset + a, offset + b, offset + c });
            }
            return new Mesh { name = source.Name ?? $"mesh{source.LogicalIndex}", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }
    }
}

namespace GLTFast.Loading
{
    /// <summary>Placeholder: src/ imports this namespace but calls nothing from it.</summary>
    public class DownloadProvider { }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Placeholder: src/ imports this namespace but calls nothing from it.</summary>
    public static class Easing { }
}
