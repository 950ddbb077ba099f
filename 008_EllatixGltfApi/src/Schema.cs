/*
 * Models a glTF 2.0 document as classes that System.Text.Json can read and write, each type
 * mirroring one JSON object. Objects refer to each other by zero-based int index into the arrays
 * on Gltf (Nodes, Meshes, Accessors and so on), and a null index means the reference is absent.
 * Raw bytes are read in three steps: a Buffer holds the bytes, a BufferView picks a byte range of
 * it, and an Accessor reads typed elements from that range. Meshes, skins and animation samplers
 * name those accessors by index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ellatix.Numerics;

namespace Ellatix.GltfApi;

// The glTF 2.0 document as the loader and its callers use it. Properties the program does not
// read (materials' PBR values, textures, samplers, extras, extensions...) are kept as they were
// read in each object's Unmodelled, so a model saved again keeps them.

public class Gltf
{
    public Asset Asset { get; set; } = new();
    /// <summary>
    /// Index into Scenes of the scene to show; null when the document names none.
    /// </summary>
    public int? Scene { get; set; }
    public Scene[]? Scenes { get; set; }
    public Node[]? Nodes { get; set; }
    public Mesh[]? Meshes { get; set; }
    public Accessor[]? Accessors { get; set; }
    public BufferView[]? BufferViews { get; set; }
    public Buffer[]? Buffers { get; set; }
    public Image[]? Images { get; set; }
    public Material[]? Materials { get; set; }
    public Skin[]? Skins { get; set; }
    public Animation[]? Animations { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Asset
{
    /// <summary>
    /// Defaults to "2.0", so a document built in code still writes a version.
    /// </summary>
    public string Version { get; set; } = "2.0";
    public string? Generator { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Scene
{
    public string? Name { get; set; }
    public int[]? Nodes { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

/// <summary>
/// A node's local transform is either <see cref="Matrix"/> or translation, rotation and scale;
/// the one left out reads as identity.
/// </summary>
public class Node
{
    public string? Name { get; set; }
    public int[]? Children { get; set; }
    public int? Mesh { get; set; }
    public int? Skin { get; set; }

    /// <summary>
    /// The public properties are JsonIgnore, and the internal nullable ones below are what get
    /// serialized. Each setter stores null for the identity value, so Scale = new float3(1f) leaves
    /// ScaleValue null, the same state as a node read without a scale, while Translation = (0, 0,
    /// 2) is stored as given.
    /// </summary>
    [JsonIgnore] public float4x4 Matrix { get => MatrixValue ?? float4x4.Identity; set => MatrixValue = value.Equals(float4x4.Identity) ? null : value; }
    [JsonIgnore] public float3 Translation { get => TranslationValue ?? default; set => TranslationValue = value == default(float3) ? null : value; }
    [JsonIgnore] public floatQuat Rotation { get => RotationValue ?? floatQuat.Identity; set => RotationValue = value == floatQuat.Identity ? null : value; }
    [JsonIgnore] public float3 Scale { get => ScaleValue ?? new float3(1f); set => ScaleValue = value == new float3(1f) ? null : value; }

    /// <summary>
    /// JsonInclude lets the serializer reach these internal properties, and JsonPropertyName gives
    /// them their glTF keys.
    /// </summary>
    [JsonInclude, JsonPropertyName("matrix")] internal float4x4? MatrixValue { get; set; }
    [JsonInclude, JsonPropertyName("translation")] internal float3? TranslationValue { get; set; }
    [JsonInclude, JsonPropertyName("rotation")] internal floatQuat? RotationValue { get; set; }
    [JsonInclude, JsonPropertyName("scale")] internal float3? ScaleValue { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Mesh
{
    public string? Name { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a mesh read without primitives can still be
    /// looped over.
    /// </summary>
    public MeshPrimitive[] Primitives { get; set; } = [];

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class MeshPrimitive
{
    /// <summary>
    /// Accessor index of each vertex attribute, by attribute name (POSITION, NORMAL, TEXCOORD_0...).
    /// </summary>
    public Dictionary<string, int> Attributes { get; set; } = [];
    /// <summary>
    /// Null means the primitive is drawn without an index accessor, one vertex after another.
    /// </summary>
    public int? Indices { get; set; }
    public int? Material { get; set; }
    /// <summary>
    /// Defaults to Triangles, so a primitive read without a mode is triangles, matching glTF's
    /// default.
    /// </summary>
    public ModeEnum Mode { get; set; } = ModeEnum.Triangles;

    public enum ModeEnum
    {
        Points = 0,
        Lines = 1,
        LineLoop = 2,
        LineStrip = 3,
        Triangles = 4,
        TriangleStrip = 5,
        TriangleFan = 6,
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Accessor
{
    public int? BufferView { get; set; }
    /// <summary>
    /// Offset from the start of the buffer view, added to the view's own ByteOffset.
    /// </summary>
    public int ByteOffset { get; set; }
    public ComponentTypeEnum ComponentType { get; set; }
    public bool Normalized { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Read and written as strings such as VEC3 through the member names below; ComponentType
    /// carries no such attribute.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<TypeEnum>))] public TypeEnum Type { get; set; }
    public float[]? Max { get; set; }
    public float[]? Min { get; set; }
    /// <summary>
    /// Kept as raw JSON rather than modelled.
    /// </summary>
    public JsonElement? Sparse { get; set; }

    /// <summary>
    /// Bytes of one element: e.g. 12 for a VEC3 of floats.
    /// </summary>
    public ByteSize ElementSize() => ByteSize.Of((long)ComponentCount(Type) * ComponentSize(ComponentType));

    /// <summary>
    /// ElementSize multiplies this by ComponentSize as a long before ByteSize.Of. Mat4, and any
    /// value not listed, falls to the default arm of 16.
    /// </summary>
    private static int ComponentCount(TypeEnum type) => type switch
    {
        TypeEnum.Scalar => 1,
        TypeEnum.Vec2 => 2,
        TypeEnum.Vec3 => 3,
        TypeEnum.Vec4 or TypeEnum.Mat2 => 4,
        TypeEnum.Mat3 => 9,
        _ => 16,
    };

    /// <summary>
    /// UnsignedInt and Float take the default arm of 4. For example, a VEC2 of UnsignedShort is 2 ×
    /// 2 = 4 bytes, and a MAT4 of Float is 16 × 4 = 64.
    /// </summary>
    private static int ComponentSize(ComponentTypeEnum componentType) => componentType switch
    {
        ComponentTypeEnum.Byte or ComponentTypeEnum.UnsignedByte => 1,
        ComponentTypeEnum.Short or ComponentTypeEnum.UnsignedShort => 2,
        _ => 4,
    };

    public enum ComponentTypeEnum
    {
        Byte = 5120,
        UnsignedByte = 5121,
        Short = 5122,
        UnsignedShort = 5123,
        UnsignedInt = 5125,
        Float = 5126,
    }

    public enum TypeEnum
    {
        [JsonStringEnumMemberName("SCALAR")] Scalar,
        [JsonStringEnumMemberName("VEC2")] Vec2,
        [JsonStringEnumMemberName("VEC3")] Vec3,
        [JsonStringEnumMemberName("VEC4")] Vec4,
        [JsonStringEnumMemberName("MAT2")] Mat2,
        [JsonStringEnumMemberName("MAT3")] Mat3,
        [JsonStringEnumMemberName("MAT4")] Mat4,
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class BufferView
{
    public int Buffer { get; set; }
    public int ByteOffset { get; set; }
    public int ByteLength { get; set; }
    /// <summary>
    /// Null means elements sit back to back, one ElementSize apart.
    /// </summary>
    public int? ByteStride { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

/// <summary>
/// Raw bytes: in the file named by <see cref="Uri"/>, in a data URI, or (no Uri) the binary chunk
/// of a .glb file.
/// </summary>
public class Buffer
{
    public string? Uri { get; set; }
    public int ByteLength { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Image
{
    public string? Name { get; set; }
    public string? Uri { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<MimeTypeEnum>))] public MimeTypeEnum? MimeType { get; set; }
    /// <summary>
    /// When set, the image's bytes come from this buffer view instead of Uri.
    /// </summary>
    public int? BufferView { get; set; }

    public enum MimeTypeEnum
    {
        [JsonStringEnumMemberName("image/jpeg")] ImageJpeg,
        [JsonStringEnumMemberName("image/png")] ImagePng,
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Material
{
    public string? Name { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Skin
{
    public string? Name { get; set; }
    /// <summary>
    /// Accessor holding one matrix per joint; when null, glTF treats every inverse bind matrix as
    /// identity.
    /// </summary>
    public int? InverseBindMatrices { get; set; }
    /// <summary>
    /// Node indices, in the same order as the inverse bind matrices.
    /// </summary>
    public int[] Joints { get; set; } = [];

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class Animation
{
    public string? Name { get; set; }
    public AnimationChannel[] Channels { get; set; } = [];
    public AnimationSampler[] Samplers { get; set; } = [];

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class AnimationChannel
{
    /// <summary>
    /// Indexes the owning Animation's Samplers array, not a document-wide list.
    /// </summary>
    public int Sampler { get; set; }
    public AnimationChannelTarget Target { get; set; } = new();

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class AnimationChannelTarget
{
    public int? Node { get; set; }
    /// <summary>
    /// A channel read without a path keeps Translation, the enum's zero member.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<PathEnum>))] public PathEnum Path { get; set; }

    public enum PathEnum
    {
        [JsonStringEnumMemberName("translation")] Translation,
        [JsonStringEnumMemberName("rotation")] Rotation,
        [JsonStringEnumMemberName("scale")] Scale,
        [JsonStringEnumMemberName("weights")] Weights,
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}

public class AnimationSampler
{
    /// <summary>
    /// Accessor indices: Input holds the keyframe times, Output the values for the target path.
    /// </summary>
    public int Input { get; set; }
    public int Output { get; set; }
    /// <summary>
    /// A sampler read without an interpolation keeps Linear, the enum's zero member, which is also
    /// glTF's default.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<InterpolationEnum>))] public InterpolationEnum Interpolation { get; set; }

    public enum InterpolationEnum
    {
        [JsonStringEnumMemberName("LINEAR")] Linear,
        [JsonStringEnumMemberName("STEP")] Step,
        /// <summary>
        /// With this mode, Output holds three values per keyframe: in-tangent, value and
        /// out-tangent.
        /// </summary>
        [JsonStringEnumMemberName("CUBICSPLINE")] CubicSpline,
    }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Unmodelled { get; set; }
}
