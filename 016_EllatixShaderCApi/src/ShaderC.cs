/*
 * Loads the native shaderc library once and points every P/Invoke in this assembly at it. It also
 * offers small helpers: creating compiler and option handles, reading the SPIR-V version, parsing
 * version-profile strings and guessing a shader stage from a file extension. PInvoke holds the raw
 * native entry points that those helpers and other callers use. Callbacks implements include
 * resolution for the native compiler: Resolve reads the requested file from disk into memory
 * allocated with Mem, and Release frees exactly what Resolve allocated. BespokeUtf8Encoder packs
 * several strings into one rented buffer as null-terminated UTF-8 and keeps an index of where each
 * one ends.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Ellatix.Interop;
using Ellatix.Memory;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;
using Ellatix.Strings;
using CommunityToolkit.HighPerformance;
using Microsoft.Win32.SafeHandles;

namespace Ellatix.ShaderCApi;

/// <summary>
/// Provides methods to compile and assemble glslang GLSL/HLSL into SPIR-V binaries in runtime.
/// </summary>
public static partial class ShaderC
{
    /// <summary>
    /// Every LibraryImport below names this library, but the resolver set in the static constructor
    /// ignores the requested name and always returns the same loaded handle.
    /// </summary>
    private const string DLL = "shaderc";

    /// <summary>
    /// The library must be loaded and the resolver registered before the first native call binds.
    /// Calls made through this class's own methods touch the class first, so the constructor has
    /// already run by the time they bind.
    /// </summary>
    static ShaderC()
    {
        // The assembly is used both as the anchor for searching its own directory and as the key
        // for the import resolver.
        Assembly assembly = typeof(ShaderC).Assembly;
        // Debian's libshaderc.so.1 lacks the glslang and SPIRV-Tools it uses; libshaderc_glslang.so
        // (stubs/shaderc-glslang) brings them and loads libshaderc.so.1 along.
        if (OperatingSystem.IsLinux()) NativeLibrary.Load("shaderc_glslang", assembly, DllImportSearchPath.AssemblyDirectory);
        // On Linux the library is loaded by soname through the normal system search. Elsewhere a
        // platform-specific file name is looked up only next to the assembly, and a failed load
        // throws, so the type fails to initialize.
        nint nativeDll = OperatingSystem.IsLinux() ? NativeLibrary.Load("libshaderc.so.1")
            : NativeLibrary.Load(OperatingSystem.IsMacOS() ? "shaderc_shared.1" : "shaderc_shared", assembly, DllImportSearchPath.AssemblyDirectory);
        // The runtime allows one resolver per assembly, so this registration covers every native
        // import declared in the assembly, whatever library name it uses.
        NativeLibrary.SetDllImportResolver(assembly, (libraryName, _, _) => nativeDll);
    }

    /// <summary>
    /// Creates a new glslang compiler handle.
    /// </summary>
    public static Compiler CreateCompiler()
    {
        // The caller owns the returned handle, and the native API pairs it with
        // shaderc_compiler_release.
        return PInvoke.shaderc_compiler_initialize();
    }

    /// <summary>
    /// Creates a new glslang compile options handle.
    /// </summary>
    public static CompileOptions CreateCompilerOptions()
    {
        // The returned options handle is owned by the caller and is paired with
        // shaderc_compile_options_release; it can be copied with shaderc_compile_options_clone.
        return PInvoke.shaderc_compile_options_initialize();
    }

    /// <summary>
    /// Provides information about the SPIR-V version
    /// </summary>
    public static void GetSpvVersion(out uint version, out uint revision)
    {
        // The out parameters may live inside heap objects, so they are pinned for the duration of
        // the native call that writes through the pointers.
        unsafe
        {
            fixed (uint* v = &version)
            {
                fixed (uint* r = &revision)
                {
                    PInvoke.shaderc_get_spv_version(v, r);
                }
            }
        }
    }

    /// <summary>
    /// Parses the version and profile from a given null-terminated string containing both version and corresponding profile,
    /// separated by a hyphen.<para/>
    /// Example values are versions like "450", "450core", etc. and corresponding profiles are "none", "core", "es" and "compatibility".
    /// </summary>
    public static bool TryParseVersionProfile(ReadOnlySpan<byte> str, out int version, out Profile profile)
    {
        // Only a pointer crosses to native code, with no length, so the caller must include the
        // terminating zero byte in str; otherwise the parser reads past the span.
        unsafe
        {
            fixed (byte* v = &str.GetPinnableReference())
            {
                fixed (int* ver = &version)
                {
                    fixed (Profile* p = &profile)
                    {
                        // The native Bool8 result is converted to a managed bool. When it reports
                        // failure, the values written to version and profile should not be relied
                        // on.
                        return (bool)PInvoke.shaderc_parse_version_profile(v, ver, p);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tries to infer the shader kind from the file name or path extension.<para/>
    /// See extension table as follows: <br/>
    /// "vert" for a vertex shader<br/>
    /// "frag" for a fragment shader<br/>
    /// "comp" for a compute shader<br/>
    /// "geom" for a geometry shader<br/>
    /// "tesc" for a tessellation control shader<br/>
    /// "tese" for a tessellation evaluation shader<br/>
    /// "rgen" for a ray generation shader.<br/>
    /// "rint" for a ray intersection shader.<br/>
    /// "rahit" for a ray any hit shader.<br/>
    /// "rchit" for a ray closest hit shader.<br/>
    /// "rmiss" for a ray miss shader.<br/>
    /// "rcall" for a ray callable shader.<br/>
    /// "mesh" for a mesh shader.<br/>
    /// "task" for a task shader.<br/>
    /// </summary>
    /// <returns>True if inference succeeded, otherwise false.</returns>
    public static bool TryInferShaderKind(ReadOnlySpan<char> path, out ShaderKind kind)
    {
        // GetExtension returns the extension including its leading dot. For example,
        // "shaders/lit.FRAG" gives ".FRAG", and a path with no extension gives an empty span.
        ReadOnlySpan<char> extension = Path.GetExtension(path);

        // A length of 0 means there is no extension, and a length of 1 means a bare trailing dot;
        // neither can name a stage.
        if (extension.Length <= 1)
        {
            kind = ShaderKind.VertexShader;
            return false;
        }

        // Drops the dot, so ".FRAG" becomes "FRAG".
        extension = extension[1..];

        // Every known extension is at most five characters, so a 16-character stack buffer is
        // ample for lowercasing. Anything longer cannot match and is rejected without allocating.
        Span<char> lowerExtension = stackalloc char[16];
        if (extension.Length > lowerExtension.Length)
        {
            kind = ShaderKind.VertexShader;
            return false;
        }

        // Lowercasing makes the match case-insensitive. For example, "FRAG" is written as "frag",
        // and written is 4.
        int written = extension.ToLowerInvariant(lowerExtension);
        ReadOnlySpan<char> e = lowerExtension[..written];

        // A cheap switch on length and one distinguishing character picks at most two candidates
        // before a full comparison. Four-letter names are split by their last character and
        // five-letter ray names by their second. For example, "frag" has length 4 and e[3] is 'g',
        // so it becomes FragmentShader. "vert" and "rint" share the final 't', so both are tried.
        ShaderKind? k = e.Length switch
        {
            4 => e[3] switch
            {
                't' => e.SequenceEqual("vert") ? ShaderKind.VertexShader :
                       e.SequenceEqual("rint") ? ShaderKind.IntersectionShader : null,
                'g' => e.SequenceEqual("frag") ? ShaderKind.FragmentShader : null,
                'p' => e.SequenceEqual("comp") ? ShaderKind.ComputeShader : null,
                'm' => e.SequenceEqual("geom") ? ShaderKind.GeometryShader : null,
                'c' => e.SequenceEqual("tesc") ? ShaderKind.TessControlShader : null,
                'e' => e.SequenceEqual("tese") ? ShaderKind.TessEvaluationShader : null,
                'h' => e.SequenceEqual("mesh") ? ShaderKind.MeshShader : null,
                'k' => e.SequenceEqual("task") ? ShaderKind.TaskShader : null,
                'n' => e.SequenceEqual("rgen") ? ShaderKind.RaygenShader : null,
                _ => null,
            },
            5 => e[1] switch
            {
                'm' => e.SequenceEqual("rmiss") ? ShaderKind.MissShader : null,
                'c' => e.SequenceEqual("rchit") ? ShaderKind.ClosestHitShader :
                       e.SequenceEqual("rcall") ? ShaderKind.CallableShader : null,
                'a' => e.SequenceEqual("rahit") ? ShaderKind.AnyhitShader : null,
                _ => null,
            },
            _ => null,
        };

        // On failure, kind receives the default enum value and the method returns false. Callers
        // must check the return value rather than the kind.
        kind = k.GetValueOrDefault();
        return k.HasValue;
    }

    /// <summary>
    /// Same as <c>TryInferShaderKind</c> but throws if the inference fails.
    /// </summary>
    public static ShaderKind InferShaderKind(ReadOnlySpan<char> path)
    {
        // Reuses the try variant and turns a false result into an ArgumentException that quotes
        // the offending path.
        return TryInferShaderKind(path, out ShaderKind kind)
            ? kind
            : throw new ArgumentException($"Could not infer {nameof(ShaderKind)} from path '{path}'.", nameof(path));
    }

    /// <summary>
    /// Provides extensions that are hidden from users.
    /// </summary>
    public static partial class PInvoke
    {
        /// <summary>
        /// Returns a newly created compiler handle.<para/>
        /// This handle must support all the methods defined below.<para/>
        /// It may define synchronization semantics allowing or disallowing concurrent calls.<para/>
        /// The handle must later be destroyed with shaderc_compiler_release.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial Compiler shaderc_compiler_initialize();

        /// <summary>
        /// releases the necessary resources used by the given compiler
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compiler_release(Compiler arg);

        /// <summary>
        /// Creates a fresh options object with native defaults, which the setters below then modify
        /// in place.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial CompileOptions shaderc_compile_options_initialize();

        /// <summary>
        /// Produces an independent copy that must be released separately with
        /// shaderc_compile_options_release.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial CompileOptions shaderc_compile_options_clone(CompileOptions options);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_release(CompileOptions options);

        /// <summary>
        /// Name and value are passed with explicit byte lengths, so neither needs a terminating
        /// zero byte.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial void shaderc_compile_options_add_macro_definition(CompileOptions options, byte* name, ByteSize64 nameLength, byte* value, ByteSize64 valueLength);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_source_language(CompileOptions options, SourceLanguage lang);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_generate_debug_info(CompileOptions options);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_emit_nonsemantic_shader_debug_info(CompileOptions options);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_optimization_level(CompileOptions options, OptimizationLevel level);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_forced_version_profile(CompileOptions options, int version, Profile profile);

        /// <summary>
        /// The native side stores both callbacks and hands userData back unchanged as the first
        /// argument of each call. Callbacks.Resolve and Callbacks.Release receive it as data.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial void shaderc_compile_options_set_include_callbacks(CompileOptions options, IncludeResolveFn resolver, IncludeResultReleaseFn resultReleaser, void* userData);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_suppress_warnings(CompileOptions options);

        /// <summary>
        /// The version argument is interpreted together with the chosen target environment.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_target_env(CompileOptions options, TargetEnv target, uint version);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_target_spirv(CompileOptions options, SpirvVersion version);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_warnings_as_errors(CompileOptions options);

        /// <summary>
        /// Sets one numeric resource limit, selected by the Limit value, for subsequent
        /// compilations with these options.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_limit(CompileOptions options, Limit limit, int value);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_auto_bind_uniforms(CompileOptions options, Bool8 autoBind);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_auto_combined_image_sampler(CompileOptions options, Bool8 upgrade);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_hlsl_io_mapping(CompileOptions options, Bool8 hlslIomap);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_hlsl_offsets(CompileOptions options, Bool8 hlslOffsets);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_binding_base(CompileOptions options, UniformKind kind, uint @base);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_binding_base_for_stage(CompileOptions options, ShaderKind shaderKind, UniformKind kind, uint @base);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_preserve_bindings(CompileOptions options, Bool8 preserveBindings);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_max_id_bound(CompileOptions options, uint maxIdBound);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_auto_map_locations(CompileOptions options, Bool8 autoMap);

        /// <summary>
        /// The register, set and binding arguments are read as null-terminated C strings, and this
        /// variant applies only to the given shader stage.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial void shaderc_compile_options_set_hlsl_register_set_and_binding_for_stage(CompileOptions options, ShaderKind shaderKind, byte* reg, byte* @set, byte* binding);

        /// <summary>
        /// Same as the per-stage variant, but applies the mapping to all stages.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial void shaderc_compile_options_set_hlsl_register_set_and_binding(CompileOptions options, byte* reg, byte* @set, byte* binding);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_hlsl_functionality1(CompileOptions options, Bool8 enable);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_hlsl_16bit_types(CompileOptions options, Bool8 enable);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_vulkan_rules_relaxed(CompileOptions options, Bool8 enable);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_invert_y(CompileOptions options, Bool8 enable);

        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_compile_options_set_nan_clamp(CompileOptions options, Bool8 enable);

        /// <summary>
        /// The source text is passed with an explicit size, so it needs no terminator, while the
        /// file name and entry point are C strings. The returned result must be freed with
        /// shaderc_result_release.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial CompilationResult shaderc_compile_into_spv(Compiler compiler, byte* sourceText, ByteSize64 sourceTextSize, ShaderKind shaderKind, byte* inputFileName, byte* entryPointName, CompileOptions additionalOptions);

        /// <summary>
        /// Takes the same inputs as shaderc_compile_into_spv but yields SPIR-V assembly text
        /// instead of a binary module.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial CompilationResult shaderc_compile_into_spv_assembly(Compiler compiler, byte* sourceText, ByteSize64 sourceTextSize, ShaderKind shaderKind, byte* inputFileName, byte* entryPointName, CompileOptions additionalOptions);

        /// <summary>
        /// Runs only the preprocessor, so the result bytes hold expanded source text.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial CompilationResult shaderc_compile_into_preprocessed_text(Compiler compiler, byte* sourceText, ByteSize64 sourceTextSize, ShaderKind shaderKind, byte* inputFileName, byte* entryPointName, CompileOptions additionalOptions);

        /// <summary>
        /// Takes an assembly string of the format defined in the SPIRV-Tools project (https://github.com/KhronosGroup/SPIRV-Tools/blob/master/syntax.md),
        /// and returns a SPIR-V binary module as a result.<para/>
        /// Setting of options is same as shaderc_compile_into_spv.<para/>
        /// Stage specific options(e.g. shaderc_compile_options_set_binding_base_for_stage) are ignored.<para/>
        /// The return value and its lifetime is similar to shaderc_compile_into_spv.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial CompilationResult shaderc_assemble_into_spv(Compiler compiler, byte* sourceAssembly, ByteSize64 sourceAssemblySize, CompileOptions additionalOptions);

        /// <summary>
        /// Releases an allocated compilation result structure.<para/>
        /// It's a no-op to call this on nullptr.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial void shaderc_result_release(CompilationResult result);

        /// <summary>
        /// Returns the number of bytes of the result.<para/>
        /// Always 0 if this result means a compilation error.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial ByteSize64 shaderc_result_get_length(CompilationResult result);

        /// <summary>
        /// Returns the number of warnings generated during the compilation.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial ByteSize64 shaderc_result_get_num_warnings(CompilationResult result);

        /// <summary>
        /// Returns the number of errors generated during the compilation.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial ByteSize64 shaderc_result_get_num_errors(CompilationResult result);

        /// <summary>
        /// Returns the compilation status, indicating whether the compilation succeeded, or the failure reason
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static partial CompilationStatus shaderc_result_get_compilation_status(CompilationResult arg);

        /// <summary>
        /// Returns a pointer to the start of the compilation byte.<para/>
        /// If the result is an error, returns 0.<para/>
        /// The bytes are owned by the compilation result and released when it's destroyed.
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial byte* shaderc_result_get_bytes(CompilationResult result);

        /// <summary>
        /// Returns the error messages generated during the compilation as a string.
        /// </summary>
        [LibraryImport(DLL, StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(InteropStringMarshaller))]
        public static partial string shaderc_result_get_error_message(CompilationResult result);

        /// <summary>
        /// Gets the corresponding version and revision number with the SPIR-V header<para/>
        /// The version number Mmmm (for major, minor) in the header is defined by<para/>
        /// (major &lt;&lt; 16) | (minor &lt;&lt; 8)
        /// </summary>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial void shaderc_get_spv_version(uint* version, uint* revision);

        /// <summary>
        /// Parses the version and profile from a given null-terminated string containing both version and corresponding profile,<para/>
        /// separated by a hyphen.<para/>
        /// </summary>
        /// <returns>True if successful</returns>
        /// <remarks>
        /// Examples of valid version-profile combinations are<para/>
        /// "450core"<para/>
        /// "460compatibility"<para/>
        /// "310es"<para/>
        /// <para/>
        /// "450"<para/>
        /// Interpreted as version number 450<para/>
        /// Profile defaults to shaderc_profile_none
        /// </remarks>
        [LibraryImport(DLL)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe partial Bool8 shaderc_parse_version_profile(byte* str, int* version, Profile* profile);
    }

    /// <summary>
    /// Provides include callback.
    /// </summary>
    public static unsafe class Callbacks
    {
        /// <summary>
        /// The resolver for handling include requests.<para/>
        /// Should return a pointer to a valid IncludeResult everytime, which
        /// signals error on failure.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        public static IncludeResult* Resolve(void* data, byte* source, IncludeType type, byte* requestingSource, nuint depth)
        {
            // The block is zero-filled so Content and SourceName start as null. This lets the
            // catch block tell which buffers were already allocated when a failure happened.
            var result = Mem.AllocZeroed<IncludeResult>();
            try
            {
                // Native code passes the requested and requesting names as null-terminated C
                // strings, which are turned into spans without the terminator before resolving.
                ResolveInternal(ref result.Value, data, Utf8.GetNullTerminatedSpan((Ptr<byte>)source), type, Utf8.GetNullTerminatedSpan((Ptr<byte>)requestingSource), depth);
            }
            catch (Exception ex)
            {
                // Any content already read is freed, because the failure message will take its
                // place in Content.
                if (result.Value.Content != null)
                {
                    Mem.Free((Ptr)result.Value.Content);
                    result.Value.Content = null;
                    result.Value.ContentLength = ByteSize.Zero;
                }

                // The partially built source name is freed and left null; a result with no source
                // name is how an include failure is reported to the compiler.
                if (result.Value.SourceName != null)
                {
                    Mem.Free((Ptr)result.Value.SourceName);
                    result.Value.SourceName = null;
                    result.Value.SourceNameLength = ByteSize.Zero;
                }

                // The exception message is encoded as UTF-8 into Mem-allocated memory, so Release
                // can free it the same way as normal file content.
                int count = Utf8.GetByteCount(ex.Message);
                Span<byte> buf = Mem.Alloc<byte>(count);

                Utf8.GetBytes(ex.Message, buf);
                result.Value.Content = buf.AsPointer();
                result.Value.ContentLength = ByteSize.Of(count);
            }

            // A non-null result is returned on both success and failure. The native side later
            // hands this same pointer to Release.
            return (IncludeResult*)result;
        }

        /// <summary>
        /// Deeper nesting than this is treated as an include cycle. For example, a request arriving
        /// at depth 201 throws and is reported as an include error.
        /// </summary>
        private const nuint MaxIncludeDepth = 200;

        /// <summary>
        /// Fills result with the resolved path and the file bytes. Any exception is caught by
        /// Resolve, which cleans up whatever has been allocated here.
        /// </summary>
        private static unsafe void ResolveInternal(ref IncludeResult result, void* data, ReadOnlySpan<byte> source, IncludeType type, ReadOnlySpan<byte> requestingSource, nuint depth)
        {
            // Checked before any file access or allocation, so a runaway cycle costs nothing
            // beyond the exception.
            if (depth > MaxIncludeDepth)
            {
                throw new InvalidOperationException($"Include depth {depth} exceeded the maximum of {MaxIncludeDepth}; possible #include cycle.");
            }

            // The requested name is resolved against the directory of the file that contains the
            // include directive, which keeps relative includes relative to their includer.
            String8 filePath = Utf8.Path.Combine(Utf8.Path.GetDirectoryName(requestingSource), source);

            // The handle is opened before any allocation, so a missing or unreadable file throws
            // while result is still empty.
            string nativeFilePath = Utf8.GetString((ReadOnlySpan<byte>)filePath);
            using SafeFileHandle handle = File.OpenHandle(nativeFilePath);

            // One extra byte holds a terminating zero, while SourceNameLength, set below, counts
            // only the path bytes.
            Span<byte> sourceNameBytes = Mem.Alloc<byte>(filePath.Length + 1);

            filePath.CopyTo(sourceNameBytes);
            sourceNameBytes[filePath.Length] = 0;
            result.SourceName = sourceNameBytes.AsPointer();
            result.SourceNameLength = ByteSize.Of(filePath.Length);

            // Span lengths are int, so a file larger than int.MaxValue bytes cannot be held in one
            // buffer and is rejected.
            long fileLength = RandomAccess.GetLength(handle);
            if (fileLength > int.MaxValue)
            {
                throw new IOException($"Include file is too large to read ({fileLength} bytes): {nativeFilePath}");
            }

            int requestedCount = (int)fileLength;
            Span<byte> inputBytes = Mem.Alloc<byte>(requestedCount);
            // Content is recorded before reading, so a read failure still leaves the buffer
            // reachable for Resolve's cleanup.
            result.Content = inputBytes.AsPointer();
            result.ContentLength = ByteSize.Of(requestedCount);

            // Repeat here because a single read may return fewer bytes than requested.
            int totalRead = 0;
            Span<byte> fullContent = inputBytes;
            while (totalRead < requestedCount)
            {
                // Each read starts at the file offset equal to the bytes already read and fills
                // the rest of the buffer. For example, after a 4096-byte read of a 6000-byte file,
                // the next read starts at offset 4096 into the remaining 1904 bytes.
                int read = RandomAccess.Read(handle, fullContent[totalRead..], totalRead);
                // A zero-byte read means end of file was reached early, for example because the
                // file shrank after its length was taken, so the loop stops instead of spinning.
                if (read == 0)
                {
                    break;
                }

                totalRead += read;
            }

            // A short read throws, which makes Resolve free the buffers and report the message as
            // an include error.
            if (totalRead != requestedCount)
            {
                throw new IOException($"Failed to read expected {requestedCount} bytes, read {totalRead} bytes instead.");
            }
        }

        /// <summary>
        /// The resolver for releasing include dependencies.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        public static void Release(void* data, IncludeResult* result)
        {
            // The fields are freed before the block itself, because the block must still be
            // readable to find them; all three were allocated with Mem by Resolve.
            if (result != null)
            {
                Mem.Free((Ptr)result->SourceName);
                Mem.Free((Ptr)result->Content);
                Mem.Free((Ptr)result);
            }
        }
    }
}

/// <summary>
/// Encodes a glsl string into Bespoke UTF8.
/// </summary>
internal readonly ref partial struct BespokeUtf8Encoder : IDisposable
{
    /// <summary>
    /// Allocates buffer into given array and encodes all the strings into UTF8 format.
    /// </summary>
    private BespokeUtf8Encoder(params ReadOnlySpan<string> strings)
    {
        // One buffer holds both parts: first an int array with each string's end offset, then the
        // packed UTF-8 bytes. For example, three strings reserve 3 × 4 = 12 bytes of index.
        int indexStorageSize = (int)ByteSize.Of<int>(strings.Length);

        int byteStorageSize = 0;
        foreach (string str in strings)
        {
            // The maximum UTF-8 byte count is an upper bound, and the extra 1 leaves room for each
            // string's zero terminator, so encoding can never overrun the buffer.
            byteStorageSize += Utf8.GetMaxByteCount(str.Length) + 1;
        }

        // A single rented allocation backs both the index and the content spans that are sliced
        // from it below.
        _storage = CommunityToolkit.HighPerformance.Buffers.SpanOwner<byte>.Allocate(indexStorageSize + byteStorageSize);

        // The index slice is reinterpreted as ints. Its size is a whole multiple of sizeof(int),
        // so the content region starts right after the last entry.
        _indexToEndLookup = _storage.Span[..indexStorageSize].Cast<byte, int>();
        _content = _storage.Span[indexStorageSize..];

        int contentLength = 0;
        for (int i = 0; i < strings.Length; i++)
        {
            // Each string is written directly after the previous string's terminator.
            int strLen = Utf8.GetBytes(strings[i].AsSpan(), _content[contentLength..]);

            contentLength += strLen;
            // Each stored end offset points at that string's zero terminator, and the
            // post-increment moves past it for the next string. For example, "ab" and "c" give the
            // content bytes a,b,0,c,0 and the index [2, 4].
            _content[contentLength] = 0;

            _indexToEndLookup[i] = contentLength++;
        }
    }

    /// <summary>
    /// Reads bytes as null-terminated string in Utf8.
    /// </summary>
    private ReadOnlySpan<byte> Read(int index)
    {
        // Only indexes that were filled by the constructor are valid, and this is checked only in
        // debug builds.
        Debug.Assert(index >= 0 && index < _indexToEndLookup.Length);

        int end = _indexToEndLookup[index];
        // A string starts one byte after the previous string's terminator, and the first string
        // starts at 0. With the index [2, 4], Read(1) returns content[3..4], which is "c".
        int start = index > 0 ? _indexToEndLookup[index - 1] + 1 : 0;
        // The returned span excludes the terminator, which still sits in memory right after it for
        // callers that need a C string.
        return _content[start..end];
    }

    /// <summary>
    /// This owns the rented memory behind both spans below; they are only valid while it is held.
    /// </summary>
    private readonly CommunityToolkit.HighPerformance.Buffers.SpanOwner<byte> _storage;
    /// <summary>
    /// Holds each string's end offset, meaning the position of its zero terminator within the
    /// content span.
    /// </summary>
    private readonly Span<int> _indexToEndLookup;
    /// <summary>
    /// Holds the packed, null-terminated UTF-8 bytes of all strings in their original order.
    /// </summary>
    private readonly Span<byte> _content;
}
