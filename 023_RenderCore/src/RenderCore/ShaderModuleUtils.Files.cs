using System.Text;
using Ellatix.ShaderC;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;

namespace RenderCore;

public static partial class ShaderModuleUtils
{
    /// <summary>
    /// Compiles a GLSL file whose extension names its stage (.vert, .frag, .comp, ...); the path is
    /// the source name includes are resolved against.
    /// </summary>
    public static VkShaderModule FromFile(Device device, string filePath, out VkShaderStageFlags shaderStage, CompileOptions? options = null)
    {
        shaderStage = ShaderStageFromFileExtension(filePath);
        return FromString(device, File.ReadAllBytes(filePath), shaderStage, options, Encoding.UTF8.GetBytes(filePath));
    }

    /// <summary>
    /// Resolves an include relative to the including file, as the default compile options do.
    /// </summary>
    public static unsafe ShaderCResolvedInclude DefaultIncludeResolve(byte* requestedSource, byte* requestingSource)
    {
        delegate* unmanaged[Cdecl]<void*, byte*, IncludeType, byte*, nuint, IncludeResult*> resolve = &ShaderC.Callbacks.Resolve;
        return new(resolve(null, requestedSource, IncludeType.Relative, requestingSource, 0));
    }
}
