/*
 * Culls the planet mesh on the GPU with a compute shader. It leaves the result in two buffers that
 * a later indexed indirect draw uses: the frame's culling index buffer and a single
 * VkDrawIndexedIndirectCommand. The indirect command is created once with an index count of 0 and
 * an instance count of 1. Each PerformCulling call writes the frame's descriptor set, refreshes
 * the push constants through UpDateCullingData, zeroes the command's index count between barriers
 * and dispatches over the mesh's triangles. It then records barriers so that index reads and
 * indirect reads wait for the shader's writes. Dispose releases the pipeline, the indirect buffer
 * and the descriptor set layout and pool.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Planet;
using DORDEREN.Rendering.Water.Data;

namespace DORDEREN;

/// <summary>
/// All frames share one indirect command, but each frame index has its own descriptor set. The
/// per-frame culling index buffers can therefore differ, while the draw arguments are reset on
/// every call.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class PlanetFrustumCulling : IDisposable
{
    public const int CULLING_COMPUTE_THREAD_GROUP_DIMENSION = 8;

    /// <summary>
    /// Holds exactly one VkDrawIndexedIndirectCommand, which the culling shader writes and a later
    /// indirect draw reads after PerformCulling.
    /// </summary>
    public BufferEx IndirectDrawIndexedArgumentBuffer => _indirectDrawIndexedArgumentBuffer;
    
    private BufferEx _indirectDrawIndexedArgumentBuffer;

    private readonly Core.Renderer _renderer;
    /// <summary>
    /// Supplies the per-frame renderable vertex buffer and culling index buffer that PerformCulling
    /// binds for the frame it is given.
    /// </summary>
    private readonly PlanetRenderer _planetRenderer;
    
    //INITIALIZATION
    private void InitializeIndirectDrawArgumentBuffer()
    {
        //create the indirect draw buffer
        _indirectDrawIndexedArgumentBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
            {
                Name = "PlanetFrustumCulling.IndirectDrawIndexedArgumentBuffer",
                BufferUsage = VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                BufferSize = ByteSize.Of<VkDrawIndexedIndirectCommand>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        //write to it
        using var stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1);
        {
            // IndexCount starts at 0, so a draw issued before the first culling renders nothing.
            // InstanceCount is 1 because the per-frame reset touches only the first int of the
            // command.
            var indirectCommand = new VkDrawIndexedIndirectCommand
            {
                IndexCount = 0,
                InstanceCount = 1,
                FirstIndex = 0,
                VertexOffset = 0,
                FirstInstance = 0
            };
            // The span covers only this one local command, so exactly one command's worth of data
            // is staged.
            BufferEx indirectCommandsStagingBuffer = stagingPool.AddStagingBuffer(new Span<VkDrawIndexedIndirectCommand>(ref indirectCommand));
            
            var cmd = stagingPool.NextCommandBuffer();
            cmd.Begin();
            cmd.CopyBuffer(indirectCommandsStagingBuffer.VkBuffer, _indirectDrawIndexedArgumentBuffer.VkBuffer,  ByteSize.Of<VkDrawIndexedIndirectCommand>()
            );
            cmd.End();
            // Waiting on the submit makes the copy finish before the using scope disposes the
            // staging pool.
            stagingPool.Submit().Wait();
        }
    }
    //INITIALIZATION END

    //COMPUTE PIPELINE
    private ComputePipelineWrapper _cullingComputePipeline;
    private readonly VkPushConstantRange _cullingPushConstantRange;
    /// <summary>
    /// UpDateCullingData rebuilds this on every PerformCulling, and it is handed to BindPipeline,
    /// so the shader sees the values from the most recent call.
    /// </summary>
    private PlanetCullingData _cullingPushConstant;
    //COMPUTE PIPELINE END

    //DISPOSE
    public void Dispose()
    {
        DeviceEx device = _renderer.Device;
        _cullingComputePipeline.Destroy(device);
        
        _indirectDrawIndexedArgumentBuffer.Dispose();
        
        device.DestroyDescriptorSetLayout(_cullingDescriptorSetLayout);
        device.DestroyDescriptorPool(_cullingDescriptorPool);
    }
    //DISPOSE END
    
    //PERFORM CULLING
    private DescriptorPoolEx _cullingDescriptorPool;
    private DescriptorSetLayoutEx _cullingDescriptorSetLayout;
    /// <summary>
    /// Indexed by frameIndex. Each entry is rewritten on every PerformCulling for that frame, so it
    /// points at the LOD mesh and buffers of the latest call.
    /// </summary>
    private VkDescriptorSet[] _cullingDescriptorSet;

    /// <summary>
    /// Records the whole culling pass into commandBuffer. It must come before the planet draw that
    /// reads IndirectDrawIndexedArgumentBuffer and the frame's culling index buffer, and frameIndex
    /// must be a valid index into _cullingDescriptorSet.
    /// </summary>
    public void PerformCulling(CommandBuffer commandBuffer, Viewport inViewport, int frameIndex, Celestial celestial, CubeMesh lod)
    {
        // The profiler region closes when region is disposed at the end of the method, so every
        // command recorded below counts toward it.
        using var region = commandBuffer.TagRegion(Profiler.GpuTag.PlanetFrustumCulling);
        
        //BIND STUFF
        var desc = _cullingDescriptorSet[frameIndex];
        // Binds three buffer ranges in this order: the frame's renderable vertex buffer, the LOD
        // mesh's source index buffer and the frame's culling index buffer. Rewriting them on each
        // call lets the LOD mesh passed in change from frame to frame.
        Utils.WriteDescriptorSets(desc,
            default,
            default,
            default,
            default,
            [
                new VkDescriptorBufferInfo
                {
                    // Only the first VertexCount entries are exposed, at one 16-byte float4 per
                    // vertex. For example, 1,000 vertices give a 16,000-byte range.
                    Buffer = _planetRenderer.GetRenderableVertexBuffer(frameIndex).VkBuffer,
                    Offset = ByteSize.Zero,
                    Range = ByteSize.Of<float4>(lod.Mesh.VertexCount)
                },
                new VkDescriptorBufferInfo
                {
                    Buffer = lod.Mesh.IndexBuffer,
                    Offset = ByteSize.Zero,
                    Range = VK.WHOLE_SIZE
                },
                new VkDescriptorBufferInfo
                {
                    Buffer = _planetRenderer.GetCullingIndexBuffer(frameIndex).VkBuffer,
                    Offset = ByteSize.Zero,
                    Range = VK.WHOLE_SIZE
                }
            ],
            _renderer
        );
        
        //BEGIN CULLING
        
        UpDateCullingData(inViewport, lod, celestial);

        //Prep the barriers, as they are required after filling the indirect argument buffer, and before the culling
        VkBufferMemoryBarrier indirectBufferBarrier = Utils.CreateBarrier(
            _indirectDrawIndexedArgumentBuffer.VkBuffer,
            VkAccessFlags.IndirectCommandRead,
            VkAccessFlags.TransferWrite,
            ByteSize.Of<VkDrawIndexedIndirectCommand>()
        );
        
        //wait until the previous indirect reads are complete
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.DrawIndirect,
            VkPipelineStageFlags.Transfer,
            bufferMemoryBarriers: stackalloc [] {indirectBufferBarrier}
        );

        //fill indirect argument buffer with 0
        commandBuffer.FillBuffer(_indirectDrawIndexedArgumentBuffer.VkBuffer, ByteSize.Zero, ByteSize.Of<int>(), 0);

        //indirect barrier
        VkBufferMemoryBarrier cullingComputeToComputeBarrier = new VkBufferMemoryBarrier()
        {
            SrcAccessMask = VkAccessFlags.TransferWrite,
            DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            SrcQueueFamilyIndex = -1,
            DstQueueFamilyIndex = -1,
            Buffer = _indirectDrawIndexedArgumentBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<VkDrawIndexedIndirectCommand>()
        };

        // FillBuffer above zeroes only the first 4 bytes, which hold the command's IndexCount
        // field. This barrier makes that transfer write visible to the compute shader, which both
        // reads and writes the buffer, so each dispatch starts from an index count of 0.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.Transfer,
            VkPipelineStageFlags.ComputeShader,
            bufferMemoryBarriers: stackalloc [] {cullingComputeToComputeBarrier}
        );
        
        //Execute compute shader
        _cullingComputePipeline.BindPipeline(commandBuffer, inViewport.Index, [_cullingDescriptorSet[frameIndex]], pushConstant: _cullingPushConstant); //perform culling
        
        // Integer division keeps whole triangles only. For example, 6,144 indices give 2,048
        // triangles, and a leftover one or two indices is dropped.
        int triangleCount = lod.Mesh.IndexCount / 3;
        // The triangle count and the group side of 8 become a two-dimensional group count, which
        // the dispatch below launches with a depth of 1.
        int2 threadGroup = Utils.GetComputeThreadGroupsSquare(triangleCount, CULLING_COMPUTE_THREAD_GROUP_DIMENSION);
        commandBuffer.Dispatch(threadGroup.X, threadGroup.Y, 1);

        //barriers
        VkBufferMemoryBarrier writeComputeToIndirectReadBarrier = new VkBufferMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.IndexRead,
            Buffer = _planetRenderer.GetCullingIndexBuffer(frameIndex).VkBuffer,
            Size = VK.WHOLE_SIZE,
            Offset = ByteSize.Zero
        };
        // Used by the second barrier below, which holds back the DrawIndirect stage so the
        // indirect draw reads the index count the shader wrote.
        VkBufferMemoryBarrier writeIndirectBufferBarrier = new VkBufferMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.IndirectCommandRead,
            Buffer = _indirectDrawIndexedArgumentBuffer.VkBuffer,
            Size = ByteSize.Of<VkDrawIndexedIndirectCommand>(),
            Offset = ByteSize.Zero
        };

        // Makes the shader's writes to the culling index buffer visible to index reads in the
        // vertex input stage, where the later draw uses it as its index buffer.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.VertexInput,
            bufferMemoryBarriers: stackalloc [] {writeComputeToIndirectReadBarrier}
        );
        //wait until the compute shader finished, and stop the read operations untill that is the case
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.DrawIndirect,
            bufferMemoryBarriers: stackalloc [] {writeIndirectBufferBarrier}
        );
    }

    /// <summary>
    /// Fills _cullingPushConstant from the viewport's camera, the LOD mesh and the body. It runs
    /// before BindPipeline in PerformCulling because the push constant value is passed there.
    /// </summary>
    private void UpDateCullingData(Viewport inViewport, CubeMesh lod, Celestial celestial)
    {
        _cullingPushConstant.IndexCount = lod.Mesh.IndexCount;
        
        //copy frustum
        Camera camera = inViewport.GetCamera();
        
        // Copies all six FrustumPlanesEgo planes, packing each normal into xyz and its D value
        // into w.
        for (int i = 0; i < 6; i++)
        {
            var plane = camera.FrustumPlanesEgo[i];
            _cullingPushConstant.FrustumPlanes[i] = new float4(plane.Normal, plane.D);
        }

        // The tolerance is the largest material displacement scale on the body, and it is 0 when
        // the body has no terrain materials.
        _cullingPushConstant.CullingTolerance = GetMaxTesselationDisplacement(celestial);
        // The planet position comes from the camera as a double3 and is narrowed to float for the
        // shader, with w set to 1.
        double3 planetPositionEgo = inViewport.GetCamera().GetPositionEgo(celestial);
        _cullingPushConstant.planetPosition = new float4(float3.Pack(ref planetPositionEgo, default), 1.0f);

        // The occluding radius is the mean radius shifted by the height reference's minimum. For
        // example, a 600,000 m radius with a -1,500 m minimum gives 598,500. Without a height
        // reference, the mean radius is used alone.
        if (celestial.BodyTemplate.HeightReference is { } hr)
            _cullingPushConstant.LowestOccludingRadius = (float)(celestial.MeanRadius + celestial.BodyTemplate.HeightReference.Minimum.InMeters());
        else
            _cullingPushConstant.LowestOccludingRadius = (float)celestial.MeanRadius;

        var oceanRef = celestial?.BodyTemplate.OceanReference;
        // An OceanMaxVisibleDepth of -1 marks the ocean as absent when it is hidden, the body has
        // none or no ocean renderer is built yet.
        if (GameSettings.ShowOcean() && oceanRef != null && Program.GetOceanRenderer() is { } oceanRenderer)
        {
            // OceanLevel is written only here. When the ocean is absent, it keeps its value from
            // an earlier call, and the -1 in OceanMaxVisibleDepth is the only marker of absence.
            _cullingPushConstant.OceanLevel = (float)(double)oceanRef.Level;
            _cullingPushConstant.OceanMaxVisibleDepth = (float)oceanRenderer.GetMaxVisibleDepth(celestial!);
        }
        else
        {
            _cullingPushConstant.OceanMaxVisibleDepth = -1.0f;
        }
    }
    
    /// <summary>
    /// Returns the largest DisplacementScale across every biome material's ground and slope
    /// materials. Because it starts from 0, the result is never negative, and it returns 0 when
    /// there is no terrain reference or no biome materials. For example, ground 2.5 and slope 4.0
    /// give 4.0.
    /// </summary>
    private static float GetMaxTesselationDisplacement(Celestial celestial)
    {
        float maxDisplacement = 0;
        BiomeMaterialsReference? materials = celestial.BodyTemplate.TerrainReference?.BiomeMaterials;
        if (materials != null)
        {
            // The loop is bounded by NumBiomeMaterials rather than by the length of the Materials
            // array.
            for (int i = 0; i < materials.NumBiomeMaterials; ++i)
            {
                BiomeMaterialReference material = materials.Materials[i];
                TerrainMaterialReference? groundMaterial = material.GroundMaterial;
                TerrainMaterialReference? slopeMaterial = material.SlopeMaterial;
            
                if (groundMaterial is not null)
                    maxDisplacement = MathF.Max(maxDisplacement, (float)groundMaterial.DisplacementScale);
            
                if (slopeMaterial is not null)
                    maxDisplacement = MathF.Max(maxDisplacement, (float)slopeMaterial.DisplacementScale);
            }
        }
        return maxDisplacement;
    }
    //PERFORM CULLING END
}
