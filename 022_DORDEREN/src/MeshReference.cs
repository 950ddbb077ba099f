using System;
using System.Xml.Serialization;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using RenderCore;
using RenderCore.Gltf;
using RenderCore.Mesh;

namespace DORDEREN;

/// <summary>
/// A mesh by Id. Data files hold only the Id; the mesh files of the mods load the real ones, and
/// <see cref="Get"/> swaps a reference for the loaded mesh of the same Id.
/// </summary>
public class MeshReference : SerializedId
{
    /// <summary>
    /// Device copies to make on load: a simple mesh with a buffer per attribute, and an interleaved
    /// one in the buffers all interleaved meshes share.
    /// </summary>
    [XmlIgnore] public bool Simple = true;
    [XmlIgnore] public bool Interleaved;

    /// <summary>
    /// Every primitive in one mesh, indices offset to match.
    /// </summary>
    [XmlIgnore] public MeshAsset? HostMesh;

    /// <summary>
    /// One mesh per glTF primitive, in file order, with the material index each one uses.
    /// </summary>
    [XmlIgnore] public MeshAsset[] HostPrimitives = [];
    [XmlIgnore] public int[] PrimitiveMaterialIds = [];
    public int PrimitiveCount => HostPrimitives.Length;

    [XmlIgnore] public SimpleVkMesh? DeviceMesh;
    [XmlIgnore] public DeviceMeshInterleaved? DeviceMeshInterleaved;

    /// <summary>
    /// Three positions per triangle in index order, for exact ray tests.
    /// </summary>
    [XmlIgnore] public double3[] PositionCompare = [];

    /// <summary>
    /// Radius of the sphere around the mesh origin that holds every vertex.
    /// </summary>
    [XmlIgnore] public double BoundingSphereRadius;

    /// <summary>
    /// Center of the bounding box, and the radius around it that holds every vertex.
    /// </summary>
    [XmlIgnore] public double3 BoundsCenter;
    [XmlIgnore] public double BoundsRadius;

    public override bool IsReference() => HostMesh == null;

    public MeshReference Get() => IsReference() ? ModLibrary.Get<MeshReference>(Id) : this;

    /// <summary>
    /// Reads mesh meshIndex of the file; upload makes the device copies too.
    /// </summary>
    public void Load(GltfLoader gltf, int meshIndex, bool upload)
    {
        var primitives = gltf.GltfJson.Meshes![meshIndex].Primitives;
        HostPrimitives = new MeshAsset[primitives.Length];
        PrimitiveMaterialIds = new int[primitives.Length];
        for (var i = 0; i < primitives.Length; i++)
        {
            HostPrimitives[i] = GltfUtils.LoadMeshAssetForPrim(gltf, primitives[i],
                GltfUtils.VertexImportFlags.Normals | GltfUtils.VertexImportFlags.Tangents | GltfUtils.VertexImportFlags.UVs);
            PrimitiveMaterialIds[i] = primitives[i].Material ?? 0;
        }

        var mesh = HostPrimitives.Length == 1 ? HostPrimitives[0] : Merge(HostPrimitives);
        ComputeBounds(mesh);

        if (upload)
        {
            if (Simple)
                DeviceMesh = new SimpleVkMesh(((IGlobalRenderSystem)Program.Instance).DeviceContext, mesh);
            if (Interleaved)
                DeviceMeshInterleaved = new DeviceMeshInterleaved(mesh);
        }

        // Set last: a mesh stops being a reference only once it is whole.
        HostMesh = mesh;
    }

    private static MeshAsset Merge(MeshAsset[] primitives)
    {
        var merged = new MeshAsset();
        foreach (var primitive in primitives)
        {
            foreach (var key in primitive.GetVertexKeys())
                merged.AddVerticesFromData(key, primitive.GetVertexList(key).AsNativeSpan());

            var indices = primitive.IndexBuffer!.ToSpan<int>().ToArray();
            for (var i = 0; i < indices.Length; i++)
                indices[i] += merged.VertexCount;
            merged.AddIndicesFromData<int>(indices);

            merged.VertexCount += primitive.VertexCount;
        }

        return merged;
    }

    private void ComputeBounds(MeshAsset mesh)
    {
        var positions = mesh.GetVertexSpan<float3>(MeshAttribute.Position);
        var min = new double3(double.MaxValue);
        var max = new double3(double.MinValue);
        double radiusSquared = 0;
        foreach (var p in positions)
        {
            var position = new double3(p.X, p.Y, p.Z);
            min = double3.Min(min, position);
            max = double3.Max(max, position);
            radiusSquared = Math.Max(radiusSquared, position.LengthSquared());
        }

        mesh.PositionMinimum = min;
        mesh.PositionMaximum = max;
        BoundingSphereRadius = Math.Sqrt(radiusSquared);
        BoundsCenter = (min + max) * 0.5;
        BoundsRadius = (max - min).Length() * 0.5;

        var indices = mesh.IndexBuffer!.ToSpan<int>();
        PositionCompare = new double3[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var p = positions[indices[i]];
            PositionCompare[i] = new double3(p.X, p.Y, p.Z);
        }
    }
}
