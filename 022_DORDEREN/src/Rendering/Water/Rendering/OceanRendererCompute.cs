/*
 * Holds the culling pass's group dimension, the culling buffers and pipeline used across the other
 * partial files, and the render mode enum.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ShaderC;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using RenderCore;
using System.Runtime.CompilerServices;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    /// <summary> Check <see cref="OceanFrustumCullingCompute.glsl"/>. </summary>
    public const int CULLING_COMPUTE_THREAD_GROUP_DIMENSION = 8;

    private BufferEx _indirectDrawIndexedArgumentBuffer;

    private ComputePipelineWrapper _cullingComputePipeline;

    private BufferEx _dynamicCullingDataBuffer;

    private MappedMemory _dynamicCullingDataMemory;

    private enum OceanRenderMode
    {
        /// <summary>
        /// Value 0, which PerformRendering tests to choose the filled pipelines.
        /// </summary>
        Solid,
        WireFrame
    }
}
