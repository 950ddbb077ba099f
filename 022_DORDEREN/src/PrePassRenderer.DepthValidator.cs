using System;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class PrePassRenderer
{
    private partial class DepthValidator
    {
        /// <summary>
        /// One flag word: the shader ORs in 1 when a texel holds depth other than the cleared far
        /// value (0 under reverse-z).
        /// </summary>
        private static readonly ByteSize FlagSize = ByteSize.Of<uint>();

        /// <summary>
        /// The flag buffer, a host-visible readback copy per frame in flight (starting as "valid"),
        /// and a descriptor set per frame: binding 0 the depth image, binding 1 the flag buffer,
        /// read by the "PrePassDepthValidationCompute" shader in 8×8 groups.
        /// </summary>
        public void Build()
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            int frames = renderer.MaxFramesInFlight;

            _depthValidationBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "PrePassDepthValidation",
                BufferSize = FlagSize,
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
            });

            _readbackBuffers = new BufferEx[frames];
            _readbackMapped = new MappedMemory[frames];
            for (int i = 0; i < frames; i++)
            {
                _readbackBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "PrePassDepthValidationReadback",
                    BufferSize = FlagSize,
                    BufferUsage = VkBufferUsageFlags.TransferDst,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
                });
                _readbackMapped[i] = _readbackBuffers[i].Map();
                _readbackMapped[i].AsSpan<uint>()[0] = 1;
            }

            _DescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings =
                [
                    Utils.CreateDescriptorSetLayoutBinding(0, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute),
                    Utils.CreateDescriptorSetLayoutBinding(1, VkDescriptorType.StorageBuffer, VkShaderStageFlags.Compute),
                ]
            });
            _DescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = frames,
                PoolSizes =
                [
                    new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = frames },
                    new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = frames },
                ]
            });
            _descriptorSets = new VkDescriptorSet[frames];
            for (int i = 0; i < frames; i++)
                _descriptorSets[i] = DescriptorPoolExExtensions.AllocateDescriptorSet(device, _DescriptorPool, _DescriptorSetLayout);

            _pipelineLayout = device.CreatePipelineLayout(setLayouts: [_DescriptorSetLayout]);
            _pipeline = ComputePipelineWrapper.BuildPipeline(_pipelineLayout, ModLibrary.Get<ShaderReference>("PrePassDepthValidationCompute"), renderer);
            _firstFrame = true;
        }

        /// <summary>
        /// Records the check of this frame's pre-pass depth (the image must already be in its
        /// sampled depth layout) and its copy into this frame slot's readback, and returns what
        /// the slot's previous check found: the slot's fence has been waited on before the frame is
        /// recorded again. The first call answers true, as nothing has been checked yet.
        /// </summary>
        public bool Dispatch(CommandBuffer commandBuffer, int frameIndex, RenderImage depthTexture)
        {
            bool hasValidDepth = _firstFrame || _readbackMapped![frameIndex].AsSpan<uint>()[0] != 0;
            _firstFrame = false;

            UpdateDescriptorSet(commandBuffer.Device, frameIndex, depthTexture);

            commandBuffer.FillBuffer(_depthValidationBuffer.VkBuffer, ByteSize.Zero, FlagSize.Bytes, 0);
            Barrier(commandBuffer, VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferWrite,
                VkPipelineStageFlags2.ComputeShader, VkAccessFlags2.ShaderStorageRead | VkAccessFlags2.ShaderStorageWrite);

            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _pipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _pipelineLayout, 0, [_descriptorSets![frameIndex]]);
            commandBuffer.Dispatch((depthTexture.Width + GROUP_SIZE - 1) / GROUP_SIZE, (depthTexture.Height + GROUP_SIZE - 1) / GROUP_SIZE, 1);

            Barrier(commandBuffer, VkPipelineStageFlags2.ComputeShader, VkAccessFlags2.ShaderStorageWrite,
                VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferRead);
            commandBuffer.CopyBuffer(_depthValidationBuffer.VkBuffer, _readbackBuffers![frameIndex].VkBuffer, FlagSize);
            Barrier(commandBuffer, VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferWrite,
                VkPipelineStageFlags2.Host, VkAccessFlags2.HostRead);

            return hasValidDepth;
        }

        private static unsafe void Barrier(CommandBuffer commandBuffer, VkPipelineStageFlags2 srcStage, VkAccessFlags2 srcAccess,
            VkPipelineStageFlags2 dstStage, VkAccessFlags2 dstAccess)
        {
            var barrier = new VkMemoryBarrier2
            {
                SrcStageMask = srcStage,
                SrcAccessMask = srcAccess,
                DstStageMask = dstStage,
                DstAccessMask = dstAccess,
            };
            commandBuffer.PipelineBarrier2(new VkDependencyInfo { MemoryBarrierCount = 1, MemoryBarriers = &barrier });
        }
    }
}
