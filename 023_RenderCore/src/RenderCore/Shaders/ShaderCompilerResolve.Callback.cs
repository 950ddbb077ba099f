using System.Runtime.InteropServices;
using Ellatix.ShaderC;
using Ellatix.ShaderCApi;

namespace RenderCore.Shaders;

public static partial class ShaderCompilerResolve
{
    /// <summary>
    /// Resolves includes through ResolveCallback, which reports each one and then resolves it as
    /// the default options do; results are released by the default releaser.
    /// </summary>
    public static unsafe void SetIncludeCallback(CompileOptions options)
    {
        delegate* unmanaged[Cdecl]<void*, byte*, int, byte*, nuint, ShaderCResolvedInclude> resolve = &ResolveCallback;
        options.SetIncludeCallbacks(
            new IncludeResolveFn((delegate* unmanaged[Cdecl]<void*, byte*, IncludeType, byte*, nuint, IncludeResult*>)resolve),
            new IncludeResultReleaseFn(&ShaderC.Callbacks.Release),
            null);
    }

    private static unsafe ReadOnlySpan<byte> CreateByteSpanCStr(byte* text) => MemoryMarshal.CreateReadOnlySpanFromNullTerminated(text);
}
