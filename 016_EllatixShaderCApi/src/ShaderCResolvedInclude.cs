using Ellatix.ShaderCApi;

namespace Ellatix.ShaderC;

/// <summary>
/// What an include resolver hands back to shaderc: the include result it allocated, which its
/// release callback frees.
/// </summary>
public readonly unsafe struct ShaderCResolvedInclude(IncludeResult* result)
{
    public IncludeResult* Result { get; } = result;
}
