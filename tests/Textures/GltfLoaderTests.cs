/*
 * Builds small .glb models in a per-test temporary directory and checks what GltfLoader reads from
 * them and how FlipZAxis changes them. WriteModel writes a 2x2 PNG and a one-triangle GLB whose
 * image names that PNG by URI. AssertTriangle then checks the loaded data in three ways: the
 * accessor's element size, the vertices and indices as a renderer Mesh takes them, and the
 * texture. The Z-flip tests compare the raw accessor and buffer-view bytes after the flip with
 * values worked out by hand.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Collections;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using Ellatix.TextureApi;
using Xunit;

namespace Tests.Textures;

public sealed class GltfLoaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gltf").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Three float3 of 12 bytes each make 36 bytes, which is buffer view 0's length. Index view 1
    /// starts right after, at offset 36.
    /// </summary>
    private static readonly float3[] Positions = [new(0, 0, 1), new(1, 0, 2), new(0, 1, 3)];
    private static readonly ushort[] Indices = [0, 1, 2];

    /// <summary>
    /// A .glb with one triangle on a translated node, and a 2x2 PNG beside it that its image names.
    /// </summary>
    private string WriteModel()
    {
        // Sixteen bytes, four for each of the 2x2 texels in R8G8B8A8.
        var pixels = new byte[2 * 2 * 4];
        Ellatix.TextureApi.Stb.Writer.SaveToFile(new TextureDescriptor
        {
            Data = pixels, Format = TextureFormat.R8G8B8A8_UNorm, Extent = new(2, 2, 1),
            LayerCount = 1, MipmapCount = 1, FaceCount = 1, IsCubemap = false,
        }, Path.Combine(_dir, "albedo.png"));

        var buffer = new List<byte>(MemoryMarshal.AsBytes(Positions.AsSpan()).ToArray());
        buffer.AddRange(MemoryMarshal.AsBytes(Indices.AsSpan()).ToArray());
        // The positions and indices come to 36 + 6 = 42 bytes. These two extra bytes bring the
        // buffer to 44, a multiple of four, as a GLB binary chunk is aligned.
        buffer.AddRange(new byte[2]);
        var gltf = new Gltf
        {
            Asset = new Asset { Version = "2.0" },
            Scene = 0,
            Scenes = [new Scene { Nodes = [0] }],
            Nodes = [new Node { Name = "Triangle", Mesh = 0, Translation = new float3(5, 6, 7) }],
            Meshes = [new Mesh { Name = "Triangle", Primitives = [new MeshPrimitive { Attributes = new() { ["POSITION"] = 0 }, Indices = 1 }] }],
            Accessors =
            [
                new Accessor { BufferView = 0, ComponentType = Accessor.ComponentTypeEnum.Float, Count = 3, Type = Accessor.TypeEnum.Vec3, Min = [0, 0, 1], Max = [1, 1, 3] },
                new Accessor { BufferView = 1, ComponentType = Accessor.ComponentTypeEnum.UnsignedShort, Count = 3, Type = Accessor.TypeEnum.Scalar },
            ],
            BufferViews = [new BufferView { Buffer = 0, ByteLength = 36 }, new BufferView { Buffer = 0, ByteOffset = 36, ByteLength = 6 }],
            Buffers = [new Ellatix.GltfApi.Buffer { ByteLength = buffer.Count }],
            Images = [new Image { Uri = "albedo.png" }],
        };
        var path = Path.Combine(_dir, "triangle.glb");
        GltfUtility.SaveBinaryModel(gltf, buffer.ToArray(), path);
        return path;
    }

    private static void AssertTriangle(GltfLoader loader)
    {
        var gltf = loader.GltfJson;
        var primitive = gltf.Meshes![0].Primitives[0];
        // A float Vec3 element is 3 x 4 = 12 bytes.
        Assert.Equal(12, (int)gltf.Accessors![primitive.Attributes["POSITION"]].ElementSize());

        // The vertex data goes into a mesh the way the renderer reads it.
        using var mesh = new Mesh<int>();
        // The stride is one float3, so AddData below reads the accessor's 36 bytes as three
        // tightly packed positions.
        var positions = mesh.EnsureVertexBuffer(0, 0, ByteSize.Of<float3>());
        positions.AddData(NativeStrideSpan.FromSpan(loader.GetAccessorBufferSpan(primitive.Attributes["POSITION"])).WithStride(ByteSize.Of<float3>()));
        // The index bytes are reinterpreted as ushorts, since the index accessor is UnsignedShort,
        // and copied before they reach the mesh.
        mesh.SetIndicesFromData(MemoryMarshal.Cast<byte, ushort>(loader.GetAccessorBufferSpan(primitive.Indices!.Value)).ToArray().AsSpan());
        // The vertex count is set from the position buffer's element count, which is 3 here.
        mesh.VertexCount = (int)positions.Count;

        Assert.Equal(3, mesh.VertexCount);
        Assert.Equal(3, mesh.IndexCount);
        Assert.Equal(Positions, mesh.GetVertexSpan<float3>(0).ToArray());

        // In the first test the image is loaded from albedo.png beside the model. In the packed
        // test it comes from inside the file.
        var texture = loader.GetOrLoadImage(0);
        Assert.Equal(new TexelCount3(2, 2, 1), texture.Extent);
        Assert.Equal(TextureFormat.R8G8B8A8_UNorm, texture.Format);
    }

    [Fact]
    public void GlbLoadsItsNodesVerticesIndicesAndImage()
    {
        using var loader = new GltfLoader(WriteModel());

        var node = loader.GltfJson.Nodes![0];
        Assert.Equal(new float3(5, 6, 7), node.Translation);
        // The node sets only a translation, so rotation, scale and matrix must come back as glTF's
        // defaults.
        Assert.Equal(floatQuat.Identity, node.Rotation);
        Assert.Equal(new float3(1), node.Scale);
        Assert.Equal(float4x4.Identity, node.Matrix);
        AssertTriangle(loader);
    }

    [Fact]
    public void PackedGlbCarriesItsExternalImageInside()
    {
        var packed = Path.Combine(_dir, "packed.glb");
        // The first loader is disposed before the PNG is deleted.
        using (var loader = new GltfLoader(WriteModel()))
            loader.SaveAsGlb(packed);
        // With the external file gone, a successful reload can only have read the image from
        // inside packed.glb.
        File.Delete(Path.Combine(_dir, "albedo.png"));

        using var reloaded = new GltfLoader(packed);
        var image = reloaded.GltfJson.Images![0];
        Assert.Null(image.Uri);
        Assert.Equal(Image.MimeTypeEnum.ImagePng, image.MimeType);
        AssertTriangle(reloaded);
    }

    [Fact]
    public void FlippingZMirrorsPositionsAndTranslationAndReversesWinding()
    {
        using var loader = new GltfLoader(WriteModel());
        loader.FlipZAxis();

        var primitive = loader.GltfJson.Meshes![0].Primitives[0];
        // Each position's z is negated: 1, 2, 3 become -1, -2, -3, while x and y stay the same.
        Assert.Equal([new(0, 0, -1), new(1, 0, -2), new(0, 1, -3)],
            MemoryMarshal.Cast<byte, float3>(loader.GetAccessorBufferSpan(primitive.Attributes["POSITION"])).ToArray());
        // Mirroring reverses the triangle's winding, so indices 1 and 2 are swapped to restore it.
        Assert.Equal([0, 2, 1], MemoryMarshal.Cast<byte, ushort>(loader.GetAccessorBufferSpan(primitive.Indices!.Value)).ToArray());
        Assert.Equal(new float3(5, 6, -7), loader.GltfJson.Nodes![0].Translation);
    }

    [Fact]
    public void FlippingZLeavesTheIndicesOfALineStripInOrder()
    {
        using var loader = new GltfLoader(WriteModel());
        var primitive = loader.GltfJson.Meshes![0].Primitives[0];
        // The mode is changed before the flip. Winding only means something for triangles, so the
        // line strip's order must stay 0, 1, 2.
        primitive.Mode = MeshPrimitive.ModeEnum.LineStrip;
        loader.FlipZAxis();

        Assert.Equal([0, 1, 2], MemoryMarshal.Cast<byte, ushort>(loader.GetAccessorBufferSpan(primitive.Indices!.Value)).ToArray());
    }

    [Fact]
    public void FlippingZNegatesOnlyTheZOfInterleavedPositionsAndNormals()
    {
        // Each vertex holds its position then its normal, 24 bytes apart, in one view.
        float[] vertices = [0, 0, 1, 0, 0, 1, 1, 0, 2, 0, 1, 0, 0, 1, 3, 1, 0, 0];
        var buffer = new List<byte>(MemoryMarshal.AsBytes(vertices.AsSpan()).ToArray());
        buffer.AddRange(MemoryMarshal.AsBytes(Indices.AsSpan()).ToArray());
        buffer.AddRange(new byte[2]);
        var path = Path.Combine(_dir, "interleaved.glb");
        // Both attribute accessors read the one 72-byte view with stride 24: positions at offset 0
        // and normals at offset 12.
        GltfUtility.SaveBinaryModel(new Gltf
        {
            Asset = new Asset { Version = "2.0" },
            Scene = 0,
            Scenes = [new Scene { Nodes = [0] }],
            Nodes = [new Node { Mesh = 0 }],
            Meshes = [new Mesh { Primitives = [new MeshPrimitive { Attributes = new() { ["POSITION"] = 0, ["NORMAL"] = 1 }, Indices = 2 }] }],
            Accessors =
            [
                new Accessor { BufferView = 0, ComponentType = Accessor.ComponentTypeEnum.Float, Count = 3, Type = Accessor.TypeEnum.Vec3, Min = [0, 0, 1], Max = [1, 1, 3] },
                new Accessor { BufferView = 0, ByteOffset = 12, ComponentType = Accessor.ComponentTypeEnum.Float, Count = 3, Type = Accessor.TypeEnum.Vec3 },
                new Accessor { BufferView = 1, ComponentType = Accessor.ComponentTypeEnum.UnsignedShort, Count = 3, Type = Accessor.TypeEnum.Scalar },
            ],
            BufferViews = [new BufferView { Buffer = 0, ByteLength = 72, ByteStride = 24 }, new BufferView { Buffer = 0, ByteOffset = 72, ByteLength = 6 }],
            Buffers = [new Ellatix.GltfApi.Buffer { ByteLength = buffer.Count }],
        }, buffer.ToArray(), path);

        using var loader = new GltfLoader(path);
        loader.FlipZAxis();

        // Each z is negated exactly once even though two accessors share the view. For example,
        // vertex 0's position (0,0,1) and normal (0,0,1) both end at z = -1, and vertex 1's normal
        // (0,1,0) keeps its zero z.
        Assert.Equal([0, 0, -1, 0, 0, -1, 1, 0, -2, 0, 1, 0, 0, 1, -3, 1, 0, 0],
            MemoryMarshal.Cast<byte, float>(loader.GetBufferView(0)).ToArray());
    }
}
