namespace Ellatix.ShaderCApi;

/// <summary>
/// Shader stage to compile for; the values are shaderc's.
/// </summary>
public enum ShaderKind : uint
{
    VertexShader = 0,
    FragmentShader = 1,
    ComputeShader = 2,
    GeometryShader = 3,
    TessControlShader = 4,
    TessEvaluationShader = 5,
    RaygenShader = 14,
    AnyhitShader = 15,
    ClosestHitShader = 16,
    MissShader = 17,
    IntersectionShader = 18,
    CallableShader = 19,
    TaskShader = 26,
    MeshShader = 27,
}

public enum SourceLanguage : uint
{
    Glsl,
    Hlsl,
}

/// <summary>
/// The environment whose semantics the SPIR-V follows.
/// </summary>
public enum TargetEnv : uint
{
    Vulkan = 0,
}

/// <summary>
/// SPIR-V version, major at bit 16 and minor at bit 8.
/// </summary>
public enum SpirvVersion : uint
{
    V10 = 0x010000,
    V13 = 0x010300,
    V14 = 0x010400,
    V15 = 0x010500,
    V16 = 0x010600,
}

/// <summary>
/// Kind of a uniform resource, for binding bases.
/// </summary>
public enum UniformKind : uint
{
    Image,
    Sampler,
    Texture,
    Buffer,
    StorageBuffer,
    UnorderedAccessView,
}
