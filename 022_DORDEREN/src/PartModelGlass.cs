/*
 * Batches glass part instances per template and viewport, copies them into per-frame GPU buffers
 * and draws them all with one indirect indexed draw. Each template gets one PartModelGlass, which
 * keeps a CPU instance list for each viewport. The nested Shared class keeps the GPU-side data for
 * each viewport: a device vector for each frame in flight for draw commands, per-draw material
 * records and per-instance records. In a frame, AddInstance fills the lists, WriteInstancesToGpu
 * appends one draw command and one material record per template and then empties its list,
 * UpdateDescriptorSets rebinds buffers that have moved, and WriteCommandsColor records the
 * barriers and the single draw. ClearFrameData empties a frame slot's vectors so they can be
 * filled again.
 */
using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;
using PPC = DORDEREN.Rendering.PBR.PushConstants.PBRPushConstants;

namespace DORDEREN
{
    public partial class PartModelGlass : IDisposable
    {
        /// <summary>
        /// Compared by Id in Get. It holds the value returned by template.Get(), not the template
        /// passed to the constructor.
        /// </summary>
        public PartModelGlassModule.Template Template;

        /// <summary>
        /// Searches Instances in order for a template with the same Id and returns the first match.
        /// Only if none is found does it build a new object, which registers itself in the
        /// constructor. Calls that go through Get therefore produce one object per Id.
        /// </summary>
        public static PartModelGlass Get(PartModelGlassModule.Template template)
        {
            PartModelGlass match = null;
            for (var i = 0; i < Instances.Count; i++)
            {
                var existing = Instances[i];
                if (!existing.Template.Id.Equals(template.Id))
                {
                    continue;
                }

                match = existing;
                break;
            }

            match ??= new PartModelGlass(template);
            return match;
        }

        /// <summary>
        /// One CPU batch per viewport for this template. ViewportData.Get creates entries on first
        /// use, and this code never removes them.
        /// </summary>
        public Dictionary<Viewport, ViewportData> ViewportDataLookup = new();
        protected PartModelGlass(PartModelGlassModule.Template template)
        {
            Template = template.Get();
            // Registration happens here, so the Get that follows finds this object without adding
            // it again.
            Instances.Add(this);
            // Only templates flagged for ray tracing are also listed in InstancesRayTrace.
            if (Template.RayTracing)
            {
                InstancesRayTrace.Add(this);
            }
        }

        ~PartModelGlass()
        {
            Dispose();
        }

        public void Rebuild()
        {

        }

        /// <summary>
        /// Only suppresses finalization. This object releases no GPU resources of its own, because
        /// all buffers live in Shared.ViewportData.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends one instance either to the ray-tracing path or to the raster batch, never to both.
        /// The ray-tracing route needs all five conditions: ray tracing is running, the IVA
        /// ray-tracing setting is on, the template is flagged, the viewport is the main viewport
        /// and the camera is in IVA mode. If any one fails, the instance is rasterized.
        /// </summary>
        public unsafe void AddInstance(PerInstanceData inInstanceData, Viewport viewport, int inFrameIndex)
        {
            ViewportData viewportData = ViewportData.Get(this, viewport);
            Span<PerInstanceData> self;
            var needsToAddToRayTraceInstanceList =
                Program.Instance.IsRaytracingActive && GameSettings.Current.Graphics.IVARayTracing && Template.RayTracing
                    && viewport == Program.MainViewport && Program.MainViewport.Mode == CameraMode.IVA;
            if (needsToAddToRayTraceInstanceList)
            {
                // Instances sent to ray tracing never reach InstanceList, so WriteInstancesToGpu
                // does not rasterize them. The renderer call is skipped when RaytracingRenderer is
                // null, but the transform is still recorded.
                viewportData.RayTraceTransforms.Add(inInstanceData);
                Program.Instance.RaytracingRenderer?.PartRaytracingDataTranslucent.AddInstance(this, inInstanceData, inFrameIndex);
            }
            else
            {
                var instanceSpan = new Span<PerInstanceData>(&inInstanceData, 1);
                self = instanceSpan;
                viewportData.InstanceList.Add(inInstanceData);
            }
        }

        /// <summary>
        /// Turns this template's batch for the viewport into one indirect draw command. The early
        /// return means templates with no instances this frame add no command, no material record
        /// and no instance records.
        /// </summary>
        public unsafe void WriteInstancesToGpu(Viewport viewport, int frameIndex)
        {
            var viewportData = ViewportData.Get(this, viewport);
            if (viewportData.InstanceList.Count <= 0)
            {
                return;
            }

            var sharedViewportData = Shared.ViewportData.Get(viewport);
            // Read before the instance records are appended below, so the value is the index where
            // this batch will start. Example: if other templates already wrote 5 instances this
            // frame and this one has 3, FirstInstance is 5 and its records fill slots 5 to 7.
            var instanceOffset = sharedViewportData.PerInstanceDataVectors[frameIndex].ElementCount;
            var meshIndices = Template.Mesh.DeviceMeshInterleaved;
            // The mesh offsets are in bytes and are divided by their strides to get element
            // indices. Example: IndicesOffset 1200 with IndicesStride 4 gives FirstIndex 300.
            // Integer division drops any remainder, so offsets must be whole multiples of the
            // stride.
            VkDrawIndexedIndirectCommand drawIndexedIndirectCommand = new()
            {
                FirstIndex = (int)(meshIndices.IndicesOffset / meshIndices.IndicesStride),
                IndexCount = meshIndices.IndexCount,
                FirstInstance = (int)instanceOffset,
                InstanceCount = viewportData.InstanceList.Count,
                VertexOffset = (int)(meshIndices.VerticesOffset / meshIndices.VertexStride),
            };
            var span = new Span<VkDrawIndexedIndirectCommand>(&drawIndexedIndirectCommand, 1);
            // Each call appends exactly one draw command here and one PerDrawData below, so in
            // this code the two vectors grow together, one entry per drawn template.
            sharedViewportData.DrawCommandVectors[frameIndex].Add(span.AsBytes());

            // Diffuse, normal and PBR handles are read directly from the material. Emissive and
            // thin-film handles become -1 when the material or that map is absent.
            PerDrawData perDrawData = new()
            {
                DiffuseTextureIndex = Template.Material.DiffuseReference.BindlessHandle,
                NormalTextureIndex = Template.Material.NormalReference.BindlessHandle,
                PbrTextureIndex = Template.Material.PBRMap.BindlessHandle,
                EmissiveTextureIndex = Template.Material?.EmissiveMap?.BindlessHandle ?? -1,
                TfiTextureIndex = Template.Material?.ThinFilmMap?.BindlessHandle ?? -1
            };
            var span2 = new Span<PerDrawData>(&perDrawData, 1);
            sharedViewportData.PerDrawDataVectors[frameIndex].Add(span2.AsBytes());
            // Copies the whole instance list as raw bytes. Clearing it afterwards leaves the list
            // empty for the next frame.
            sharedViewportData.PerInstanceDataVectors[frameIndex].Add(viewportData.InstanceList.AsSpan().AsBytes());
            viewportData.InstanceList.Clear();
        }

        /// <summary>
        /// A 64-byte matrix plus four ints makes the struct 80 bytes, a multiple of 16. The three
        /// private ints exist only as padding after StateBitFlag.
        /// </summary>
        public struct PerInstanceData
        {
            public float4x4 ModelMatrix;
            public int StateBitFlag;
            private int packing1;
            private int packing2;
            private int packing3;
        }

        /// <summary>
        /// Five bindless texture handles, 20 bytes in all. Unused maps hold -1, as set in
        /// WriteInstancesToGpu.
        /// </summary>
        public struct PerDrawData
        {
            public int DiffuseTextureIndex;
            public int NormalTextureIndex;
            public int PbrTextureIndex;
            public int EmissiveTextureIndex;
            public int TfiTextureIndex;
        }

        /// <summary>
        /// Every glass model ever created through the constructor. Get searches this list and
        /// Shared.Dispose disposes each entry.
        /// </summary>
        public static List<PartModelGlass> Instances = [];
        public static List<PartModelGlass> InstancesRayTrace = [];

        /// <summary>
        /// Per-template, per-viewport CPU lists. InstanceList is emptied by WriteInstancesToGpu.
        /// This code only adds to RayTraceTransforms.
        /// </summary>
        public class ViewportData
        {

            public List<PerInstanceData> InstanceList = [];
            public List<PerInstanceData> RayTraceTransforms = [];

            /// <summary>
            /// Returns the existing entry or creates, stores and returns a new one, so every call
            /// for the same pair gives the same object.
            /// </summary>
            public static ViewportData Get(PartModelGlass partModelGlass, Viewport viewport)
            {
                if (partModelGlass.ViewportDataLookup.TryGetValue(viewport, out var existingData))
                {
                    return existingData;
                }

                existingData = new ViewportData();
                partModelGlass.ViewportDataLookup.Add(viewport, existingData);
                return existingData;
            }
        }
        public static partial class Shared
        {
            /// <summary>
            /// Destroyed before rebuilding in Rebuild, and destroyed in Dispose.
            /// </summary>
            public static VkPipeline Pipeline;
            /// <summary>
            /// One GPU data set per viewport, shared by every glass template. Its vectors collect
            /// the draws of all templates for that viewport.
            /// </summary>
            public static Dictionary<Viewport, ViewportData> ViewportDataLookup = new();

            /// <summary>
            /// Every array has one entry per frame in flight, indexed by frameIndex. Writing one
            /// frame's slot therefore leaves the buffers of other frames untouched.
            /// </summary>
            public class ViewportData : IDisposable
            {
                public DORDEREN.Rendering.DeviceVector[] DrawCommandVectors;
                public DORDEREN.Rendering.DeviceVector[] PerDrawDataVectors;
                public DORDEREN.Rendering.DeviceVector[] PerInstanceDataVectors;
                public DescriptorPoolEx DescriptorPool;
                /// <summary>
                /// The renderer FrameCount at which each frame's descriptor set was last pointed at
                /// its buffer. UpdateDescriptorSets compares it with the vector's
                /// FullLastFrameMoved.
                /// </summary>
                public ulong[] PerInstanceLastFrameUpdated;
                public VkDescriptorSet[] PerInstanceDescriptorSets;
                public ulong[] PerDrawLastFrameUpdated;
                public VkDescriptorSet[] PerDrawDescriptorSets;
                public static ViewportData Get(Viewport viewport)
                {
                    if (ViewportDataLookup.TryGetValue(viewport, out var viewportData))
                    {
                        return viewportData;
                    }

                    viewportData = new ViewportData();
                    ViewportDataLookup.Add(viewport, viewportData);
                    return viewportData;
                }

                /// <summary>
                /// Unlike Get, this never creates an entry and returns null for a viewport that has
                /// none. Callers use this to skip viewports with no glass data.
                /// </summary>
                public static ViewportData TryGet(Viewport viewport)
                {
                    ViewportDataLookup.TryGetValue(viewport, out var viewportData);
                    return viewportData;
                }

                public unsafe ViewportData()
                {
                    var renderer = Program.GetRenderer();
                    DrawCommandVectors = new DORDEREN.Rendering.DeviceVector[renderer.MaxFramesInFlight];
                    for (var i = 0; i < renderer.MaxFramesInFlight; i++)
                    {
                        DrawCommandVectors[i] = new DORDEREN.Rendering.DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 2);
                    }

                    PerDrawDataVectors = new DORDEREN.Rendering.DeviceVector[renderer.MaxFramesInFlight];
                    for (var i = 0; i < renderer.MaxFramesInFlight; i++)
                    {
                        PerDrawDataVectors[i] = new DORDEREN.Rendering.DeviceVector(ByteSize.Of<PerDrawData>(), 2);
                    }

                    PerInstanceDataVectors = new DORDEREN.Rendering.DeviceVector[renderer.MaxFramesInFlight];
                    for (var i = 0; i < renderer.MaxFramesInFlight; i++)
                    {
                        PerInstanceDataVectors[i] = new DORDEREN.Rendering.DeviceVector(ByteSize.Of<PerInstanceData>(), 2);
                    }

                    // Sized for exactly the sets allocated below: two sets per frame, one storage
                    // buffer in each set and one sampler in each per-draw set. Example: with
                    // MaxFramesInFlight 2, that is 4 sets, 4 storage-buffer descriptors and 2
                    // samplers.
                    DescriptorPool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
                    {
                        MaxSets = renderer.MaxFramesInFlight * 2,
                        PoolSizes =
                        [
                            new VkDescriptorPoolSize() {
                                Type = VkDescriptorType.StorageBuffer, 
                                DescriptorCount = 2 * renderer.MaxFramesInFlight
                            },
                            new VkDescriptorPoolSize()
                            {
                                Type = VkDescriptorType.Sampler,
                                DescriptorCount = renderer.MaxFramesInFlight,
                            }
                        ],
                    });

                    PerInstanceLastFrameUpdated = new ulong[renderer.MaxFramesInFlight];
                    PerInstanceDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];
                    for (var i = 0; i < renderer.MaxFramesInFlight; i++)
                    {
                        // The per-instance set has one storage buffer at binding 0, pointed at
                        // this frame's instance vector.
                        PerInstanceDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool, PartModelRenderer.ColorData.PerInstanceDataDescriptorSetLayout);
                        var descriptorBufferInfo = PerInstanceDataVectors[i].VkDescriptorBufferInfo;
                        
                        VkWriteDescriptorSet writeSet = new()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerInstanceDescriptorSets[i],
                            BufferInfo = &descriptorBufferInfo
                        };
                        renderer.Device.UpdateDescriptorSets([writeSet]);
                    }

                    PerDrawLastFrameUpdated = new ulong[renderer.MaxFramesInFlight];
                    PerDrawDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];
                    for (var i = 0; i < renderer.MaxFramesInFlight; i++)
                    {
                        // The per-draw set binds this frame's PerDrawData vector at binding 0 and
                        // the shared sampler at binding 1.
                        PerDrawDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool, PartModelRenderer.ColorData.PerDrawDataDescriptorSetLayout);
                        var descriptorBufferInfo = PerDrawDataVectors[i].VkDescriptorBufferInfo;
                        VkDescriptorImageInfo samplerDescriptorInfo = new()
                        {
                            Sampler = PartModelRenderer.ColorData.Sampler,
                        };
                        // Both writes point at locals of this loop pass, so they are submitted
                        // together before the locals go out of scope.
                        var writeSets = new VkWriteDescriptorSet[2]
                        {
                            new()
                            {
                                DescriptorType = VkDescriptorType.StorageBuffer,
                                DstBinding = 0,
                                DescriptorCount = 1,
                                DstSet = PerDrawDescriptorSets[i],
                                BufferInfo = &descriptorBufferInfo
                            },
                            new()
                            {
                                DescriptorType = VkDescriptorType.Sampler,
                                DstBinding = 1,
                                DescriptorCount = 1,
                                DstSet = PerDrawDescriptorSets[i],
                                ImageInfo = &samplerDescriptorInfo,
                            }
                        };
                        renderer.Device.UpdateDescriptorSets(writeSets);
                    }
                }

                ~ViewportData()
                {
                    Dispose();
                }

                /// <summary>
                /// Destroying the descriptor pool also frees every set allocated from it, so the
                /// sets are not freed one by one.
                /// </summary>
                public void Dispose()
                {
                    GC.SuppressFinalize(this);
                    var renderer = Program.GetRenderer();
                    DrawCommandVectors.Dispose();
                    PerDrawDataVectors.Dispose();
                    PerInstanceDataVectors.Dispose();
                    renderer.Device.DestroyDescriptorPool(DescriptorPool);
                }

                /// <summary>
                /// Rewrites binding 0 of a frame's set only when that vector's buffer has moved
                /// since the set was last written. Recording FrameCount stops the same move from
                /// causing another rewrite. The sampler at binding 1 does not depend on the buffer,
                /// so it is left as is. The draw-command vector is passed straight to the draw call
                /// and needs no descriptor.
                /// </summary>
                public unsafe void UpdateDescriptorSets(int frameIndex)
                {
                    if (PerInstanceLastFrameUpdated[frameIndex] < PerInstanceDataVectors[frameIndex].FullLastFrameMoved)
                    {
                        var descriptorBufferInfo = PerInstanceDataVectors[frameIndex].VkDescriptorBufferInfo;
                        VkWriteDescriptorSet writeSet = new()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerInstanceDescriptorSets[frameIndex],
                            BufferInfo = &descriptorBufferInfo
                        };
                        Program.GetRenderer().Device.UpdateDescriptorSets([writeSet]);
                        PerInstanceLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
                    }

                    if (PerDrawLastFrameUpdated[frameIndex] < PerDrawDataVectors[frameIndex].FullLastFrameMoved)
                    {
                        var descriptorBufferInfo = PerDrawDataVectors[frameIndex].VkDescriptorBufferInfo;
                        VkWriteDescriptorSet writeSet = new()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[frameIndex],
                            BufferInfo = &descriptorBufferInfo
                        };
                        Program.GetRenderer().Device.UpdateDescriptorSets([writeSet]);
                        PerDrawLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
                    }
                }

                /// <summary>
                /// Empties one frame slot's three vectors so the next frame using that slot starts
                /// its FirstInstance offsets from zero.
                /// </summary>
                public void ClearFrameData(int frameIndex)
                {
                    PerInstanceDataVectors[frameIndex].Clear();
                    PerDrawDataVectors[frameIndex].Clear();
                    DrawCommandVectors[frameIndex].Clear();
                }
            }

            public static void Build()
            {
                BuildPipeline();
            }

            /// <summary>
            /// Destroys the current pipeline before building a new one, so only one pipeline is
            /// held at a time.
            /// </summary>
            public static void Rebuild()
            {
                var renderer = Program.GetRenderer();
                renderer.Device.DestroyPipeline(Pipeline);
                BuildPipeline();
            }

            /// <summary>
            /// Destroys the pipeline, then each viewport's GPU data, then each glass model in
            /// Instances. The lookup and the lists keep their entries.
            /// </summary>
            public static void Dispose()
            {
                var renderer = Program.GetRenderer();
                renderer.Device.DestroyPipeline(Pipeline);
                foreach (var viewportPair in ViewportDataLookup)
                {
                    viewportPair.Value.Dispose();
                }
                foreach (var instance in Instances)
                {
                    instance.Dispose();
                }
            }

            /// <summary>
            /// Uses TryGet so that viewports which never received glass data get no GPU data.
            /// </summary>
            public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
            {
                ViewportData.TryGet(viewport)?.UpdateDescriptorSets(frameIndex);
            }

            public static void ClearFrameData(int frameIndex)
            {
                foreach (var viewportPair in ViewportDataLookup)
                {
                    viewportPair.Value.ClearFrameData(frameIndex);
                }
            }

            /// <summary>
            /// Records the glass color pass for one viewport and frame slot. The barriers before
            /// and after are recorded even when the viewport has no data, so the atmosphere images
            /// always end in the storage read/write state.
            /// </summary>
            public static unsafe void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
            {
                using var gpu = commandBuffer.TagRegion(Profiler.GpuTag.Glass);

                var renderTarget = viewport.OffscreenTarget;
                var atmosphereRenderer = Program.PlanetAtmosphereRenderer;

                var viewportData = ViewportData.TryGet(viewport);

                // Layout transitions BEFORE dynamic rendering (outside render area)
                var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);
                // The color target is made readable and writable because LoadOp Load keeps the
                // scene already drawn, and the glass is drawn over it. The three atmosphere images
                // are set up for sampled reads during the draw.
                barriers.Add(renderTarget.ColorAttachment, ImageBarrierInfo.Presets.ColorAttachmentReadWrite);
                barriers.Add(atmosphereRenderer.AmbientTarget, ImageBarrierInfo.Presets.SampledReadF);
                barriers.Add(atmosphereRenderer.SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.SampledReadF);
                barriers.Add(atmosphereRenderer.SkyTransmittanceGb, ImageBarrierInfo.Presets.SampledReadF);
                barriers.SubmitAndFlush(commandBuffer);

                if (viewportData != null)
                {
                    var colorAttachment = new VkRenderingAttachmentInfo()
                    {
                        ImageLayout = VkImageLayout.ColorAttachmentOptimal,
                        ImageView = renderTarget.ColorAttachment.ImageView,
                        ResolveMode = VkResolveModeFlags.None,
                        LoadOp = VkAttachmentLoadOp.Load,
                        StoreOp = VkAttachmentStoreOp.Store
                    };
                    // Depth is loaded rather than cleared, so the glass is tested against depth
                    // already in the target.
                    var depthAttachment = new VkRenderingAttachmentInfo()
                    {
                        ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
                        ImageView = renderTarget.DepthAttachment.ImageView,
                        ResolveMode = VkResolveModeFlags.None,
                        LoadOp = VkAttachmentLoadOp.Load,
                        StoreOp = VkAttachmentStoreOp.Store
                    };
                    VkRenderingInfo renderingInfo = new()
                    {
                        Flags = 0,
                        RenderArea = new VkRect2D { Extent = new VkExtent2D(viewport.Size.X, viewport.Size.Y) },
                        LayerCount = 1,
                        ViewMask = 0,
                        ColorAttachmentCount = 1,
                        ColorAttachments = &colorAttachment,
                        DepthAttachment = &depthAttachment
                    };

                    commandBuffer.BeginRendering(renderingInfo);
                    commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
                    Program.SetViewport(commandBuffer);

                    // Bind descriptor sets
                    var csmSystem = Program.GetCSMSystem();
                    var lightSystem = Program.LightSystem;

                    // Sets 0 and 1 are the global bindings and the bindless texture set. The
                    // dynamic offset picks this viewport's part of the global data.
                    commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.ColorData.PipelineLayout,
                        0, [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet],
                        (ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index));

                    // Sets 4 and 5 are the selection image and the shadow-cascade set, with the
                    // cascade system's dynamic offset. The light system binds set 6.
                    commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.ColorData.PipelineLayout,
                        4, [PartSelectedRenderer.SelectedImageDescriptorSet, csmSystem.DescriptorSet], [(ByteSize32)csmSystem.DescriptorDynamicOffset.Value]);
                    lightSystem.BindDescriptorSet(commandBuffer, PartModelRenderer.ColorData.PipelineLayout, 6);

                    var showReflections = GameSettings.ShowReflections();
                    var showStars = GameSettings.ShowStars();
                    var showAtmosphere = GameSettings.ShowAtmosphere();
                    var showThinFilm = GameSettings.ShowThinFilmInterference();
                    var inFlightMode = Program.Editor == null;

                    // Star and atmosphere contributions depend on reflections: with reflections
                    // off, both flags are false whatever their own settings are. Flight mode means
                    // no editor exists.
                    PPC.Data pushConstantData = new(showReflections && showStars, showReflections && showAtmosphere, showThinFilm, inFlightMode, false);

                    commandBuffer.PushConstants(PartModelRenderer.ColorData.PipelineLayout, VkShaderStageFlags.Fragment, 0, pushConstantData);
                    // Sets 2 and 3 are this frame slot's per-draw and per-instance buffers, filled
                    // by WriteInstancesToGpu.
                    commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.ColorData.PipelineLayout,
                        2, [viewportData.PerDrawDescriptorSets[frameIndex], viewportData.PerInstanceDescriptorSets[frameIndex]]);
                    // All meshes share one index buffer and one vertex buffer. This is why each
                    // draw command carries its own FirstIndex and VertexOffset.
                    commandBuffer.BindIndexBuffer(DeviceMeshInterleaved.Shared.IndexAllocation.VkBuffer, 0, DeviceMeshInterleaved.Shared.UniversalIndexType);
                    commandBuffer.BindVertexBuffer(0, DeviceMeshInterleaved.Shared.VertexAllocation.VkBuffer, 0);

                    // One indirect call issues every command collected for this frame slot. The
                    // command count is the vector's element count and the stride is one command's
                    // size.
                    commandBuffer.DrawIndexedIndirect(viewportData.DrawCommandVectors[frameIndex].VkBuffer, viewportData.DrawCommandVectors[frameIndex].Offset, (int)viewportData.DrawCommandVectors[frameIndex].ElementCount, ByteSize.Of<VkDrawIndexedIndirectCommand>());
                    commandBuffer.EndRendering();
                }
                // storageWrite -> storageWrite (atmosphere keeps GENERAL, just need compute-shader barrier)
                barriers.Add(atmosphereRenderer.AmbientTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                // Uses the same batch as the first barriers, which was flushed earlier, so only
                // these three transitions are submitted here.
                barriers.Add(atmosphereRenderer.SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.Add(atmosphereRenderer.SkyTransmittanceGb, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.SubmitAndFlush(commandBuffer);
            }
        }
    }
}
