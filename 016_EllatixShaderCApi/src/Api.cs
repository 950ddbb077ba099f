using Ellatix.Strings;

namespace Ellatix.ShaderCApi;

using PInvoke = ShaderC.PInvoke;

/// <summary>
/// Thrown when a shader compilation fails.
/// </summary>
/// <param name="result">The compilation result.</param>
public class ShaderException(in CompilationResult result) : Exception(result.GetErrorMessage());

/// <summary>
/// One of the shader stages are invalid.
/// </summary>
public class ShaderInvalidStageException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// Error stage reported from the compiler.
/// </summary>
public class ShaderCompilationException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// Unexpected error.
/// </summary>
public class ShaderInternalException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// There are no input values for the compilation.
/// </summary>
public class ShaderNullResultObjectException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// The given assembly is invalid.
/// </summary>
public class ShaderInvalidAssemblyException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// Validation error during validation phase.
/// </summary>
public class ShaderValidationException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// Error during transformation.
/// </summary>
public class ShaderTransformationException(in CompilationResult result) : ShaderException(in result);

/// <summary>
/// Configuration error, e.g. incorrect options passed.
/// </summary>
public class ShaderConfigurationException(in CompilationResult result) : ShaderException(in result);

public enum CompilationStatus : uint
{
    /// <summary>
    /// No errors; output is available.
    /// </summary>
    Success = 0,

    /// <summary>
    /// One of the shader stages are invalid.
    /// </summary>
    InvalidStage = 1,

    /// <summary>
    /// Error stage reported from the compiler.
    /// </summary>
    Error = 2,

    /// <summary>
    /// Unexpected error.
    /// </summary>
    InternalError = 3,

    /// <summary>
    /// There are no input values for the compilation.
    /// </summary>
    NullResultObject = 4,

    /// <summary>
    /// The given assembly is invalid.
    /// </summary>
    InvalidAssembly = 5,

    /// <summary>
    /// Validation error during validation phase.
    /// </summary>
    ValidationError = 6,

    /// <summary>
    /// Error during transformation.
    /// </summary>
    TransformationError = 7,

    /// <summary>
    /// Configuration error, e.g. incorrect options passed.
    /// </summary>
    ConfigurationError = 8,
};

public enum IncludeType : uint
{
    /// <summary>
    /// Relative is 0 and Standard is 1; these values are passed as-is to the include resolver.
    /// </summary>
    Relative = 0,
    Standard = 1,
};

/// <summary>
/// Optimization level.
/// </summary>
public enum OptimizationLevel : uint
{
    /// <summary>
    /// Zero disables optimization, so the output stays closest to the source, which helps when
    /// debugging.
    /// </summary>
    Zero, // no optimization
    Size, // optimize towards reducing code size
    Performance, // optimize towards performance
};

public enum Profile : uint
{
    None,
    Core,
    Compatibility,
    Es
};

public enum Limit : uint
{
    MaxLights,
    MaxClipPlanes,
    MaxTextureUnits,
    MaxTextureCoords,
    MaxVertexAttribs,
    MaxVertexUniformComponents,
    MaxVaryingFloats,
    MaxVertexTextureImageUnits,
    MaxCombinedTextureImageUnits,
    MaxTextureImageUnits,
    MaxFragmentUniformComponents,
    MaxDrawBuffers,
    MaxVertexUniformVectors,
    MaxVaryingVectors,
    MaxFragmentUniformVectors,
    MaxVertexOutputVectors,
    MaxFragmentInputVectors,
    MinProgramTexelOffset,
    MaxProgramTexelOffset,
    MaxClipDistances,
    MaxComputeWorkGroupCountX,
    MaxComputeWorkGroupCountY,
    MaxComputeWorkGroupCountZ,
    MaxComputeWorkGroupSizeX,
    MaxComputeWorkGroupSizeY,
    MaxComputeWorkGroupSizeZ,
    MaxComputeUniformComponents,
    MaxComputeTextureImageUnits,
    MaxComputeImageUniforms,
    MaxComputeAtomicCounters,
    MaxComputeAtomicCounterBuffers,
    MaxVaryingComponents,
    MaxVertexOutputComponents,
    MaxGeometryInputComponents,
    MaxGeometryOutputComponents,
    MaxFragmentInputComponents,
    MaxImageUnits,
    MaxCombinedImageUnitsAndFragmentOutputs,
    MaxCombinedShaderOutputResources,
    MaxImageSamples,
    MaxVertexImageUniforms,
    MaxTessControlImageUniforms,
    MaxTessEvaluationImageUniforms,
    MaxGeometryImageUniforms,
    MaxFragmentImageUniforms,
    MaxCombinedImageUniforms,
    MaxGeometryTextureImageUnits,
    MaxGeometryOutputVertices,
    MaxGeometryTotalOutputComponents,
    MaxGeometryUniformComponents,
    MaxGeometryVaryingComponents,
    MaxTessControlInputComponents,
    MaxTessControlOutputComponents,
    MaxTessControlTextureImageUnits,
    MaxTessControlUniformComponents,
    MaxTessControlTotalOutputComponents,
    MaxTessEvaluationInputComponents,
    MaxTessEvaluationOutputComponents,
    MaxTessEvaluationTextureImageUnits,
    MaxTessEvaluationUniformComponents,
    MaxTessPatchComponents,
    MaxPatchVertices,
    MaxTessGenLevel,
    MaxViewports,
    MaxVertexAtomicCounters,
    MaxTessControlAtomicCounters,
    MaxTessEvaluationAtomicCounters,
    MaxGeometryAtomicCounters,
    MaxFragmentAtomicCounters,
    MaxCombinedAtomicCounters,
    MaxAtomicCounterBindings,
    MaxVertexAtomicCounterBuffers,
    MaxTessControlAtomicCounterBuffers,
    MaxTessEvaluationAtomicCounterBuffers,
    MaxGeometryAtomicCounterBuffers,
    MaxFragmentAtomicCounterBuffers,
    MaxCombinedAtomicCounterBuffers,
    MaxAtomicCounterBufferSize,
    MaxTransformFeedbackBuffers,
    MaxTransformFeedbackInterleavedComponents,
    MaxCullDistances,
    MaxCombinedClipAndCullDistances,
    MaxSamples,
    MaxMeshOutputVerticesNv,
    MaxMeshOutputPrimitivesNv,
    MaxMeshWorkGroupSizeXNv,
    MaxMeshWorkGroupSizeYNv,
    MaxMeshWorkGroupSizeZNv,
    MaxTaskWorkGroupSizeXNv,
    MaxTaskWorkGroupSizeYNv,
    MaxTaskWorkGroupSizeZNv,
    MaxMeshViewCountNv,
    MaxMeshOutputVerticesExt,
    MaxMeshOutputPrimitivesExt,
    MaxMeshWorkGroupSizeXExt,
    MaxMeshWorkGroupSizeYExt,
    MaxMeshWorkGroupSizeZExt,
    MaxTaskWorkGroupSizeXExt,
    MaxTaskWorkGroupSizeYExt,
    MaxTaskWorkGroupSizeZExt,
    MaxMeshViewCountExt,
    MaxDualSourceDrawBuffersExt,
};

public enum EnvVersion : uint
{
    /// <summary>
    /// The Vulkan values pack the major version at bit 22 and the minor at bit 12, e.g. Vulkan 1.2
    /// is (1 &lt;&lt; 22) | (2 &lt;&lt; 12) = 4202496. These are passed as the version argument of
    /// SetTargetEnv.
    /// </summary>
    Vulkan10 = (1u << 22),
    Vulkan11 = (1u << 22) | (1u << 12),
    Vulkan12 = (1u << 22) | (2u << 12),
    Vulkan13 = (1u << 22) | (3u << 12),
    Vulkan14 = (1u << 22) | (4u << 12),

    /// <summary>
    /// The OpenGL version is written as major*100 + minor*10, so 4.5 is 450, not a packed value
    /// like the Vulkan entries.
    /// </summary>
    Opengl_4_5 = 450u,

    /// <summary>
    /// Has no explicit value, so it takes the next integer after Opengl_4_5, which is 451.
    /// </summary>
    [Obsolete("Deprecated, WebGPU env never defined versions")]
    Webgpu,
};

/// <summary>
/// The result of an include resolver.
/// </summary>
public unsafe struct IncludeResult
{
    /// <summary>
    /// Byte pointers with explicit lengths; neither pointer is required to be null-terminated
    /// because the lengths are given.
    /// </summary>
    public byte* SourceName;
    public ByteSize64 SourceNameLength;

    public byte* Content;
    public ByteSize64 ContentLength;

    /// <summary>
    /// Opaque pointer the resolver can use to find its own allocation again when the release
    /// callback receives this result.
    /// </summary>
    public void* UserData;
}

/// <summary>
/// A resolver that resolves include directives.
///
/// The resolver takes a requested source and returns a <see cref="IncludeResult" />
/// that Shaderc must hold its values until the next invocation of
/// <see cref="IncludeResolveFn.Invoke" /> or <see cref="IncludeResultReleaseFn.Invoke" />.
///
/// If the requested source is invalid or doesn’t exist, the resolver should return
/// a <see cref="IncludeResult" /> with <c>SourceName = null</c> and
/// <c>Content = nuint.Zero</c>.
///
/// If an error occurs while attempting to resolve the request, the resolver
/// should return a <see cref="IncludeResult" /> with
/// <c>Content = error-message</c> and <c>ContentLength = error-message length</c>
///  with all the other fields pointing to valid data.
///  The <c>Content</c> string will be treated as an error
/// message.
///
/// Implementations of this type should handle all allocations for include
/// results, such that the lifetime needs not exceed the next invocation of
/// an include related function.
/// </summary>
public readonly unsafe struct IncludeResolveFn
{
    /// <summary>
    /// Native callback: receives user data, the requested source name, the include type, the
    /// requesting source name and the length of the requested name, and returns a pointer to an
    /// IncludeResult that must stay valid until the release callback runs.
    /// </summary>
    public readonly delegate* unmanaged[Cdecl]<void*, byte*, IncludeType, byte*, nuint, IncludeResult*> Invoke;

    /// <param name="handle">
    /// The C function to use as the invocation function.
    /// The returned <see cref="IncludeResult" /> must not be null.
    /// </param>
    public IncludeResolveFn(delegate* unmanaged[Cdecl]<void*, byte*, IncludeType, byte*, nuint, IncludeResult*> handle)
    {
        Invoke = handle;
    }
}

/// <summary>
/// A resolver that releases an include result.
///
/// The resolver takes an <see cref="IncludeResult" /> that was previously returned
/// by a <see cref="IncludeResolveFn" />, allowing the user the opportunity to
/// de-allocate memory or update book keeping about <see cref="IncludeResult" />.
///
/// This has no return value, and the data passed into this function must be
/// freed at this invocation, as the lifetime of the data is not valid after
/// this function is invoked.
/// </summary>
public readonly unsafe struct IncludeResultReleaseFn
{
    public readonly delegate* unmanaged[Cdecl]<void*, IncludeResult*, void> Invoke;

    /// <param name="handle">The C function to use as the invocation function.</param>
    public IncludeResultReleaseFn(delegate* unmanaged[Cdecl]<void*, IncludeResult*, void> handle)
    {
        Invoke = handle;
    }
}

/// <summary>
/// Optional compilation arguments.
/// </summary>
[InteropHandle]
public readonly partial struct CompileOptions
{
    /// <summary>
    /// Returns a new native handle that must be disposed separately from this one.
    /// </summary>
    public CompileOptions Clone() => PInvoke.shaderc_compile_options_clone(this);

    /// <summary>
    /// Releases the native options; the struct is a copyable handle, so disposing one copy
    /// invalidates all copies and no copy may be used afterwards.
    /// </summary>
    public void Dispose() => PInvoke.shaderc_compile_options_release(this);

    public unsafe void AddMacroDefinition(ReadOnlySpan<byte> name, ReadOnlySpan<byte> value = default)
    {
        // Pinning GetPinnableReference on an empty span yields a null pointer, so an empty name or
        // value reaches the native side as null with length zero.
        fixed (byte* pName = &name.GetPinnableReference())
        fixed (byte* pValue = &value.GetPinnableReference())
        {
            PInvoke.shaderc_compile_options_add_macro_definition(
                this,
                pName,
                (ByteSize64)ByteSize.Of<byte>(name),
                pValue,
                (ByteSize64)ByteSize.Of<byte>(value)
            );
        }
    }

    public void SetSourceLanguage(SourceLanguage lang) => PInvoke.shaderc_compile_options_set_source_language(this, lang);
    public void SetGenerateDebugInfo() => PInvoke.shaderc_compile_options_set_generate_debug_info(this);
    public void SetEmitNonsemanticShaderDebugInfo() => PInvoke.shaderc_compile_options_set_emit_nonsemantic_shader_debug_info(this);
    public void SetOptimizationLevel(OptimizationLevel level) => PInvoke.shaderc_compile_options_set_optimization_level(this, level);
    public void SetForcedVersionProfile(int version, Profile profile) => PInvoke.shaderc_compile_options_set_forced_version_profile(this, version, profile);

    /// <summary>
    /// The userData pointer is handed back to both callbacks; whatever it points to must outlive
    /// every compile that uses these options.
    /// </summary>
    public unsafe void SetIncludeCallbacks(IncludeResolveFn resolver, IncludeResultReleaseFn resultReleaser, void* userData)
        => PInvoke.shaderc_compile_options_set_include_callbacks(this, resolver, resultReleaser, userData);

    public void SetSuppressWarnings() => PInvoke.shaderc_compile_options_set_suppress_warnings(this);
    public void SetTargetEnv(TargetEnv target, uint version) => PInvoke.shaderc_compile_options_set_target_env(this, target, version);
    public void SetTargetSpirv(SpirvVersion version) => PInvoke.shaderc_compile_options_set_target_spirv(this, version);
    public void SetWarningsAsErrors() => PInvoke.shaderc_compile_options_set_warnings_as_errors(this);
    public void SetLimit(Limit limit, int value) => PInvoke.shaderc_compile_options_set_limit(this, limit, value);
    public void SetAutoBindUniforms(Bool8 autoBind) => PInvoke.shaderc_compile_options_set_auto_bind_uniforms(this, autoBind);
    public void SetAutoCombinedImageSampler(Bool8 upgrade) => PInvoke.shaderc_compile_options_set_auto_combined_image_sampler(this, upgrade);
    public void SetHlslIoMapping(Bool8 hlslIomap) => PInvoke.shaderc_compile_options_set_hlsl_io_mapping(this, hlslIomap);
    public void SetHlslOffsets(Bool8 hlslOffsets) => PInvoke.shaderc_compile_options_set_hlsl_offsets(this, hlslOffsets);
    public void SetBindingBase(UniformKind kind, uint @base) => PInvoke.shaderc_compile_options_set_binding_base(this, kind, @base);
    public void SetBindingBaseForStage(ShaderKind shaderKind, UniformKind kind, uint @base) => PInvoke.shaderc_compile_options_set_binding_base_for_stage(this, shaderKind, kind, @base);
    public void SetPreserveBindings(Bool8 preserveBindings) => PInvoke.shaderc_compile_options_set_preserve_bindings(this, preserveBindings);
    public void SetMaxIdBound(uint maxIdBound) => PInvoke.shaderc_compile_options_set_max_id_bound(this, maxIdBound);
    public void SetAutoMapLocations(Bool8 autoMap) => PInvoke.shaderc_compile_options_set_auto_map_locations(this, autoMap);

    public unsafe void SetHlslRegisterSetAndBindingForStage(ShaderKind shaderKind,
        RefString8 reg, RefString8 @set, RefString8 binding)
    {
        // The RefString8 arguments are pinned so the native call receives stable pointers; the
        // call takes no lengths, so these strings are read as zero-terminated.
        fixed (byte* pReg = &reg.GetPinnableReference())
        fixed (byte* pSet = &@set.GetPinnableReference())
        fixed (byte* pBinding = &binding.GetPinnableReference())
        {
            PInvoke.shaderc_compile_options_set_hlsl_register_set_and_binding_for_stage(this, shaderKind, pReg, pSet, pBinding);
        }
    }

    public unsafe void SetHlslRegisterSetAndBinding(RefString8 reg, RefString8 @set, RefString8 binding)
    {
        fixed (byte* pReg = &reg.GetPinnableReference())
        fixed (byte* pSet = &@set.GetPinnableReference())
        fixed (byte* pBinding = &binding.GetPinnableReference())
        {
            PInvoke.shaderc_compile_options_set_hlsl_register_set_and_binding(this, pReg, pSet, pBinding);
        }
    }

    public void SetHlslFunctionality1(Bool8 enable) => PInvoke.shaderc_compile_options_set_hlsl_functionality1(this, enable);
    public void SetHlsl16BitTypes(Bool8 enable) => PInvoke.shaderc_compile_options_set_hlsl_16bit_types(this, enable);
    public void SetVulkanRulesRelaxed(Bool8 enable) => PInvoke.shaderc_compile_options_set_vulkan_rules_relaxed(this, enable);
    public void SetInvertY(Bool8 enable) => PInvoke.shaderc_compile_options_set_invert_y(this, enable);
    public void SetNanClamp(Bool8 enable) => PInvoke.shaderc_compile_options_set_nan_clamp(this, enable);

}

/// <summary>
/// Result of a shader compilation. Get the resulting buffer using
/// <see cref="CompilationResult.GetBytes" />.
/// If there are any errors, they can be found using <see cref="CompilationResult.GetErrorMessage" />. Use
/// <see cref="CompilationResult.GetCompilationStatus" /> to get the exact category of error.
/// </summary>
[InteropHandle]
public readonly partial struct CompilationResult
{
    /// <summary>
    /// Frees the native result, after which GetBytes pointers and this handle are no longer valid.
    /// </summary>
    public void Dispose() => PInvoke.shaderc_result_release(this);
    public ByteSize64 GetLength() => PInvoke.shaderc_result_get_length(this);
    public ByteSize64 GetNumWarnings() => PInvoke.shaderc_result_get_num_warnings(this);
    public ByteSize64 GetNumErrors() => PInvoke.shaderc_result_get_num_errors(this);
    public CompilationStatus GetCompilationStatus() => PInvoke.shaderc_result_get_compilation_status(this);
    /// <summary>
    /// Points into memory owned by the native result; copy the bytes before calling Dispose.
    /// </summary>
    public unsafe byte* GetBytes() => PInvoke.shaderc_result_get_bytes(this);
    public string GetErrorMessage() => PInvoke.shaderc_result_get_error_message(this);
}

public static class CompilerExtensions
{
    /// <summary>
    /// Maps each CompilationStatus to its typed exception; the result is passed by reference so the
    /// exception message is read from the native result before any release. Unknown status values
    /// fall through to the base ShaderException. This method does not dispose the result on
    /// failure.
    /// </summary>
    public static CompilationResult ThrowIfFailed(this in CompilationResult result)
    {
        return result.GetCompilationStatus() switch
        {
            CompilationStatus.Success => result,
            CompilationStatus.InvalidStage => throw new ShaderInvalidStageException(in result),
            CompilationStatus.Error => throw new ShaderCompilationException(in result),
            CompilationStatus.InternalError => throw new ShaderInternalException(in result),
            CompilationStatus.NullResultObject => throw new ShaderNullResultObjectException(in result),
            CompilationStatus.InvalidAssembly => throw new ShaderInvalidAssemblyException(in result),
            CompilationStatus.ValidationError => throw new ShaderValidationException(in result),
            CompilationStatus.TransformationError => throw new ShaderTransformationException(in result),
            CompilationStatus.ConfigurationError => throw new ShaderConfigurationException(in result),
            _ => throw new ShaderException(in result)
        };
    }

    /// <summary>
    /// Disposes the result only when ThrowIfFailed throws, then rethrows, so a failed native result
    /// is never leaked and the caller owns only successful results. On success the handle is
    /// returned undisposed and the caller must release it.
    /// </summary>
    private static CompilationResult ThrowIfFailedOrDispose(this in CompilationResult result)
    {
        try
        {
            return result.ThrowIfFailed();
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws a typed ShaderException on any status other than Success and releases the native
    /// result in that case; on success the caller must dispose the returned result.
    /// </summary>
    public static CompilationResult Compile(this in Compiler c, ReadOnlySpan<byte> source, ShaderKind kind, RefString8 inputFileName, RefString8 entryPoint, CompileOptions options)
    {
        var result = c.CompileIntoSpv(source, kind, inputFileName, entryPoint, options);
        return result.ThrowIfFailedOrDispose();
    }

    /// <summary>
    /// Produces preprocessed source text instead of SPIR-V, with the same ownership rules as
    /// Compile.
    /// </summary>
    public static CompilationResult Preprocess(this in Compiler c, ReadOnlySpan<byte> source, ShaderKind kind, RefString8 inputFileName, RefString8 entryPoint, CompileOptions options)
    {
        var result = c.CompileIntoPreprocessedText(source, kind, inputFileName, entryPoint, options);
        return result.ThrowIfFailedOrDispose();
    }

    /// <summary>
    /// Encodes the source, file name and entry point to UTF-8 into buffers owned by the encoder,
    /// which is disposed in finally whether compilation succeeds or throws. The spans must not be
    /// used after the encoder is disposed, which holds here because the native call completes
    /// inside the try.
    /// </summary>
    public static CompilationResult Compile(this in Compiler c, string source, ShaderKind kind, string inputFileName, string entryPoint = "main", CompileOptions options = default)
    {
        var encoder = new BespokeUtf8Encoder(source, inputFileName, entryPoint, out var srcUtf8, out var inputFileNameUtf8, out var entryPointUtf8);

        try
        {
            return c.Compile(srcUtf8, kind, inputFileNameUtf8, entryPointUtf8, options);
        }
        finally
        {
            encoder.Dispose();
        }
    }

    /// <summary>
    /// The path is both read from disk and passed as the input file name, so diagnostics from the
    /// compiler name the file as given. File.ReadAllBytes throws on a missing or unreadable file
    /// before any native call, and the encoder is still disposed.
    /// </summary>
    public static CompilationResult CompileFile(this in Compiler c, string path, ShaderKind kind, string entryPoint = "main", CompileOptions options = default)
    {
        var encoder = new BespokeUtf8Encoder(path, entryPoint, out var pathUtf8, out var entryPointUtf8);
        try
        {
            var src = File.ReadAllBytes(path).AsSpan();
            return c.Compile(src, kind, pathUtf8, entryPointUtf8, options);
        }
        finally
        {
            encoder.Dispose();
        }
    }

    /// <summary>
    /// Assembles SPIR-V text to binary; failure disposes the result and throws, success leaves
    /// disposal to the caller.
    /// </summary>
    public static CompilationResult Assemble(this in Compiler c, ReadOnlySpan<byte> sourceAssembly, CompileOptions options)
    {
        var result = c.AssembleIntoSpv(sourceAssembly, options);
        return result.ThrowIfFailedOrDispose();
    }
}

[InteropHandle]
public readonly partial struct Compiler
{
    /// <summary>
    /// Disposing one copy of the handle invalidates every copy of this compiler.
    /// </summary>
    public void Dispose() => PInvoke.shaderc_compiler_release(this);

    public unsafe CompilationResult CompileIntoSpv(ReadOnlySpan<byte> sourceText, ShaderKind shaderKind,
        RefString8 inputFileName, RefString8 entryPointName, CompileOptions additionalOptions)
    {
        // The source is passed with an explicit length, so it need not be null-terminated, while
        // the file name and entry point are passed as bare pointers. An empty source span pins to
        // a null pointer with length zero.
        fixed (byte* pSourceText = &sourceText.GetPinnableReference())
        fixed (byte* pInputFileName = &inputFileName.GetPinnableReference())
        fixed (byte* pEntryPointName = &entryPointName.GetPinnableReference())
        {
            // Returns the raw result without checking its status; the caller must check it and
            // must dispose it in every case.
            return PInvoke.shaderc_compile_into_spv(this, pSourceText, (ByteSize64)ByteSize.Of<byte>(sourceText), shaderKind, pInputFileName, pEntryPointName, additionalOptions);
        }
    }

    public unsafe CompilationResult CompileIntoSpvAssembly(ReadOnlySpan<byte> sourceText, ShaderKind shaderKind,
        RefString8 inputFileName, RefString8 entryPointName, CompileOptions additionalOptions)
    {
        fixed (byte* pSourceText = &sourceText.GetPinnableReference())
        fixed (byte* pInputFileName = &inputFileName.GetPinnableReference())
        fixed (byte* pEntryPointName = &entryPointName.GetPinnableReference())
        {
            // Produces SPIR-V assembly text instead of binary; nothing here checks the result
            // status.
            return PInvoke.shaderc_compile_into_spv_assembly(this, pSourceText, (ByteSize64)ByteSize.Of<byte>(sourceText), shaderKind, pInputFileName, pEntryPointName, additionalOptions);
        }
    }

    public unsafe CompilationResult CompileIntoPreprocessedText(ReadOnlySpan<byte> sourceText, ShaderKind shaderKind,
     RefString8 inputFileName, RefString8 entryPointName, CompileOptions additionalOptions)
     {
        fixed (byte* pSourceText = &sourceText.GetPinnableReference())
        fixed (byte* pInputFileName = &inputFileName.GetPinnableReference())
        fixed (byte* pEntryPointName = &entryPointName.GetPinnableReference())
        {
            // Nothing here checks the result status, and the caller must dispose the result.
            return PInvoke.shaderc_compile_into_preprocessed_text(this, pSourceText, (ByteSize64)ByteSize.Of<byte>(sourceText), shaderKind, pInputFileName, pEntryPointName, additionalOptions);
        }
     }

    public unsafe CompilationResult AssembleIntoSpv(ReadOnlySpan<byte> sourceAssembly, CompileOptions additionalOptions)
    {
        fixed (byte* pSourceAssembly = &sourceAssembly.GetPinnableReference())
        {
            // Nothing here checks the result status, and the caller must dispose the result.
            return PInvoke.shaderc_assemble_into_spv(this, pSourceAssembly, (ByteSize64)ByteSize.Of<byte>(sourceAssembly), additionalOptions);
        }
    }
}
