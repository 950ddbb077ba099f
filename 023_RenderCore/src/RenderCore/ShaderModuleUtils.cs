/*
 * Holds one shared shader compiler and a default set of compile options, and turns shader source
 * into Vulkan shader modules. A static constructor installs the include callbacks and a Vulkan
 * target with version 0; Init then sets the real target environment and SPIR-V version from the
 * Vulkan API version, and defines RAY_QUERIES_SUPPORTED when ray tracing is available. FromString
 * compiles with the caller's options or with those defaults, creates a module on success, maps
 * each failure status to its own exception, and disposes the compilation result on every path.
 * Helpers map Vulkan stage flags and file extensions onto compiler shader kinds and stages.
 */
using System.Buffers;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.Strings;
using Ellatix.VulkanApi;
using static Ellatix.VulkanApi.Abstractions.Presets;
using static Ellatix.VulkanApi.Abstractions.VulkanHelpers;

namespace RenderCore;

public static partial class ShaderModuleUtils
{
    public static readonly Compiler Compiler = ShaderC.CreateCompiler();

    /// <summary>
    /// Changes the shared defaults in place, so Init should run before any compile or clone that
    /// relies on the target settings.
    /// </summary>
    public static void Init(Api inApi, bool inRaytracingSupported)
    {
        _defaultCompileOptions.SetTargetEnv(TargetEnv.Vulkan, (uint)GetVulkanEnvVersion(inApi));
        _defaultCompileOptions.SetTargetSpirv(GetVulkanSpirvVersion(inApi));
        if (inRaytracingSupported)  _defaultCompileOptions.AddMacroDefinition("RAY_QUERIES_SUPPORTED"u8);
    }

    /// <summary>
    /// Static field initializers run in textual order before the static constructor body, so this
    /// object already exists when the constructor configures it.
    /// </summary>
    private static CompileOptions _defaultCompileOptions = ShaderC.CreateCompilerOptions();

    static ShaderModuleUtils()
    {
        _defaultCompileOptions.SetDefaultIncludeCallbacks();
        // Vulkan target with version 0 until Init supplies the real version.
        _defaultCompileOptions.SetTargetEnv(TargetEnv.Vulkan, 0u);

    }

    public static EnvVersion GetVulkanEnvVersion(Api inApi)
    {
        return inApi switch
        {
            Api.V1_0 => EnvVersion.Vulkan10,
            Api.V1_1 => EnvVersion.Vulkan11,
            Api.V1_2 => EnvVersion.Vulkan12,
            Api.V1_3 => EnvVersion.Vulkan13,
            Api.V1_4 => EnvVersion.Vulkan14,
            _ => throw new ArgumentOutOfRangeException(nameof(inApi), $"Unsupported Vulkan API version: {inApi}")
        };
    }


    /// <summary>
    /// Each API version maps to the newest SPIR-V it accepts: 1.0 to 1.0, 1.1 to 1.3, 1.2 to 1.5,
    /// and both 1.3 and 1.4 to 1.6.
    /// </summary>
    public static SpirvVersion GetVulkanSpirvVersion(Api inApi)
    {
        return inApi switch
        {
            Api.V1_0 => SpirvVersion.V10,
            Api.V1_1 => SpirvVersion.V13,
            Api.V1_2 => SpirvVersion.V15,
            Api.V1_3 => SpirvVersion.V16,
            Api.V1_4 => SpirvVersion.V16,
            _ => throw new ArgumentOutOfRangeException(nameof(inApi), $"Unsupported Vulkan API version: {inApi}")
        };
    }

    /// <summary>
    /// The clone copies the defaults as they are at call time; a clone taken before Init lacks its
    /// target and macro settings.
    /// </summary>
    public static CompileOptions CloneDefaultCompileOptions() => _defaultCompileOptions.Clone();


    public static VkShaderModule FromString(
        Device device,
        ReadOnlySpan<byte> shaderCode,
        VkShaderStageFlags shaderStage,
        CompileOptions? options = null,
        ReadOnlySpan<byte> debugName = default)
    {

        // An empty debugName is replaced by a fixed placeholder label, and the entry point is
        // always "main".
        var compilationResult = Compiler.CompileIntoSpv(
            shaderCode,
            GetShaderKind(shaderStage),
            (RefString8)(debugName.Length == 0 ? "(unnamed shader from string)"u8 : debugName),
            (RefString8)"main"u8,
            options ?? _defaultCompileOptions);

        // The finally block disposes the result after a successful return and after every throw,
        // and FromSpirv runs inside the try so the SPIR-V bytes are still alive while the module
        // is created.
        try
        {
            var status = compilationResult.GetCompilationStatus();

            switch (status)
            {
                case CompilationStatus.Success:
                    return FromSpirv(device, compilationResult);
                case CompilationStatus.InvalidStage:
                    throw new ShaderInvalidStageException(ref compilationResult);
                case CompilationStatus.Error:
                    throw new ShaderCompilationException(ref compilationResult);
                case CompilationStatus.InternalError:
                    throw new ShaderInternalException(ref compilationResult);
                case CompilationStatus.NullResultObject:
                    throw new ShaderNullResultObjectException(ref compilationResult);
                case CompilationStatus.InvalidAssembly:
                    throw new ShaderInvalidAssemblyException(ref compilationResult);
                case CompilationStatus.ValidationError:
                    throw new ShaderValidationException(ref compilationResult);
                case CompilationStatus.TransformationError:
                    throw new ShaderTransformationException(ref compilationResult);
                case CompilationStatus.ConfigurationError:
                    throw new ShaderConfigurationException(ref compilationResult);
                default:
                    // Reached only by status values that none of the cases above name.
                    throw new Exception($"Unknown shader compilation status: {status}");
            }
        }
        finally
        {
            compilationResult.Dispose();
        }
    }

    /// <summary>
    /// CodeSize is the byte length reported by the result, and the byte pointer is passed as int*
    /// because Vulkan reads SPIR-V as 32-bit words; the result must not be disposed before this
    /// call.
    /// </summary>
    public static unsafe VkShaderModule FromSpirv(Device device, CompilationResult result)
    {
        return device.CreateShaderModule(new VkShaderModuleCreateInfo
        {
            Code = (int*)result.GetBytes(),
            CodeSize = result.GetLength(),
        });
    }

    /// <summary>
    /// Only single-stage values map: a combined value such as Vertex | Fragment matches no case and
    /// throws.
    /// </summary>
    public static ShaderKind GetShaderKind(VkShaderStageFlags shaderStage)
    {
        return shaderStage switch
        {
            VkShaderStageFlags.Vertex => ShaderKind.VertexShader,
            VkShaderStageFlags.Fragment => ShaderKind.FragmentShader,
            VkShaderStageFlags.Compute => ShaderKind.ComputeShader,
            VkShaderStageFlags.Geometry => ShaderKind.GeometryShader,
            VkShaderStageFlags.TessellationControl => ShaderKind.TessControlShader,
            VkShaderStageFlags.TessellationEvaluation => ShaderKind.TessEvaluationShader,
            VkShaderStageFlags.RaygenKHR => ShaderKind.RaygenShader,
            VkShaderStageFlags.ClosestHitKHR => ShaderKind.ClosestHitShader,
            VkShaderStageFlags.MissKHR => ShaderKind.MissShader,
            VkShaderStageFlags.AnyHitKHR => ShaderKind.AnyhitShader,
            VkShaderStageFlags.IntersectionKHR => ShaderKind.IntersectionShader,
            _ => throw new ArgumentOutOfRangeException($"Unsupported shader stage: {shaderStage}")
        };
    }

    /// <summary>
    /// The extension includes its leading dot and is compared case-sensitively, so "shader.VERT"
    /// throws just like an unknown extension.
    /// </summary>
    public static VkShaderStageFlags ShaderStageFromFileExtension(string filePath) =>
        Path.GetExtension(filePath) switch
        {
            ".vert" => VkShaderStageFlags.Vertex,
            ".frag" => VkShaderStageFlags.Fragment,
            ".comp" => VkShaderStageFlags.Compute,
            ".geom" => VkShaderStageFlags.Geometry,
            ".tesc" => VkShaderStageFlags.TessellationControl,
            ".tese" => VkShaderStageFlags.TessellationEvaluation,
            ".rgen" => VkShaderStageFlags.RaygenKHR,
            ".rchit" => VkShaderStageFlags.ClosestHitKHR,
            ".rmiss" => VkShaderStageFlags.MissKHR,
            ".rahit" => VkShaderStageFlags.AnyHitKHR,
            ".rint" => VkShaderStageFlags.IntersectionKHR,
            _ => throw new ArgumentOutOfRangeException("Unsupported shader extension: " + Path.GetExtension(filePath))
        };

    /// <summary>
    /// Delegates to the overload that also reports the detected stage, and discards that stage.
    /// </summary>
    public static VkShaderModule FromFile(Device device, string filePath) =>
        FromFile(device, filePath, out var _);
}
