/*
 * Turns a list of shader file paths into a ShaderStages object by compiling each file, taking each
 * stage from what FromFile reports, and collecting the create-infos in a stack buffer.
 */
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using static Ellatix.VulkanApi.Abstractions.Presets;

namespace RenderCore;

/// <summary>
/// Gets rid of some boilerplate code for creating shader stages from file paths.
/// </summary>
public static class ShaderStagesExtensions
{
    /// <summary>
    /// Passes customCompileOptions through to the compiler, and pairs the compiled module with the
    /// stage that FromFile detected.
    /// </summary>
    private static VkPipelineShaderStageCreateInfo CreateShaderStage(this Device inDevice, string inFilePath, CompileOptions? customCompileOptions = null)
    {
        var shaderModule = ShaderModuleUtils.FromFile(inDevice, inFilePath, out VkShaderStageFlags shaderStageFlags, customCompileOptions);

        return ShaderStage.Make(shaderStageFlags, shaderModule);
    }


    public static ShaderStages CreateShaderStages(this Device device, Span<string> inPaths, CompileOptions? customCompileOptions = null, VkAllocator? allocator = null)
    {
        // The buffer is on the stack and sized by the path count, and it lives only for this call.
        Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[inPaths.Length];

        for (var i = 0; i < inPaths.Length; i++)
            shaderStages[i] = CreateShaderStage(device, inPaths[i], customCompileOptions);

        return new ShaderStages(device, shaderStages, allocator);
    }
}
