using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Logging;
using Ellatix.ShaderC;
using Ellatix.ShaderCApi;

namespace RenderCore.Shaders;

/// <summary>
/// Provides compile options with an include resolving callback, which reports every resolved include during the initial parse pass.
/// </summary>
public static partial class ShaderCompilerResolve
{
    /// <summary>
    /// Thread-static because the native compiler invokes the callback on the compiling thread, and
    /// each thread can collect its own includes.
    /// </summary>
    [ThreadStatic]
    public static IncludeResolvedCallback? OnIncludeResolved;

    public static CompileOptions GetCompileOptionsWithIncludeCallback()
    {
        var options = ShaderModuleUtils.CloneDefaultCompileOptions();
        SetIncludeCallback(options);
        return options;
    }

    /// <summary>
    /// Called when doing the initial parse pass to resolve includes. 
    /// </summary>
    /// <param name="sourcePath">Path of the actual shader file</param>
    /// <param name="includePath">Path of the included file</param>
    public delegate void IncludeResolvedCallback(ReadOnlySpan<byte> sourcePath, ReadOnlySpan<byte> includePath);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe ShaderCResolvedInclude ResolveCallback(void* userData, byte* requestedSource, int type, byte* requestingSource, nuint includeDepth)
    {
        var requestedStringSpan = CreateByteSpanCStr(requestedSource);
        var requestingStringSpan = CreateByteSpanCStr(requestingSource);

        // Reports the requesting file first and the requested file second, which is the order the
        // delegate's parameters expect.
        OnIncludeResolved?.Invoke(requestingStringSpan, requestedStringSpan);
        var action = ShaderModuleUtils.DefaultIncludeResolve;
        return action(requestedSource, requestingSource);
    }
}
