/*
 * Collects per-frame instances of dynamic part models and writes them into per-viewport GPU
 * buffers shared with the static part models. Callers add instances per viewport with AddInstance.
 * WriteInstancesToGpu then appends a draw command, a per-draw material entry and the instance data
 * to that viewport's frame vectors, feeds the shadow culler, and empties the list. Shared binds
 * those sets and issues one indirect draw over all commands for a viewport and frame, or the
 * shadow culler's per-light draws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommunityToolkit.HighPerformance;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

/// <summary>
/// One shared model per dynamic part template, found through Get, like <see cref="PartModel"/>,
/// but its instances carry temperature and thin film instead of an emissive colour and it draws
/// with the dynamic pipelines.
/// </summary>
public class PartModelDynamic : IDisposable
{
    /// <summary>
    /// Linear search by template Id. On a miss the new model adds itself to Instances, so a second
    /// call for the same template returns it.
    /// </summary>
    public static PartModelDynamic Get(PartModelDynamicModule.Template template)
    {
        foreach (var instance in Instances)
        {
            if (instance.Template.Id.Equals(template.Id))
                return instance;
        }

        return new PartModelDynamic(template);
    }

    /// <summary>
    /// Holds what template.Get() returned at construction; its Id is what Get compares.
    /// </summary>
    public PartModelDynamicModule.Template Template;

    /// <summary>
    /// Every constructed model adds itself here; Get relies on this list.
    /// </summary>
    public static List<PartModelDynamic> Instances = [];

    /// <summary>
    /// The per-viewport GPU state is laid out as the static models': PerInstanceData has the same
    /// 80-byte size as <see cref="PartModel.PerInstanceData"/> and the draws use the same
    /// descriptor set layouts.
    /// </summary>
    public static class Shared
    {
        /// <summary>
        /// One ViewportData per viewport, created on the first GetViewportData call for it.
        /// </summary>
        public static Dictionary<Viewport, PartModel.Shared.ViewportData> ViewportDataLookup = new();

        public static PartModel.Shared.ViewportData GetViewportData(Viewport viewport)
        {
            if (!ViewportDataLookup.TryGetValue(viewport, out var result))
            {
                result = new PartModel.Shared.ViewportData();
                ViewportDataLookup.Add(viewport, result);
            }

            return result;
        }

        /// <summary>
        /// Unlike GetViewportData it never creates an entry, so a viewport with no instances
        /// written gets null and every draw method below does nothing.
        /// </summary>
        private static PartModel.Shared.ViewportData TryGetViewportData(Viewport viewport)
        {
            ViewportDataLookup.TryGetValue(viewport, out var result);
            return result;
        }

        public static void Build()
        {
        }

        public static void Rebuild()
        {
        }

        /// <summary>
        /// Disposes each viewport's data, then every registered model.
        /// </summary>
        public static void Dispose()
        {
            foreach (var kv in ViewportDataLookup)
                kv.Value.Dispose();

            foreach (var model in Instances)
                model.Dispose();
        }

        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
            => TryGetViewportData(viewport)?.UpdateDescriptorSets(frameIndex);

        /// <summary>
        /// Clears the given frame slot of every viewport, whichever models wrote to it.
        /// </summary>
        public static void ClearFrameData(int frameIndex)
        {
            foreach (var kv in ViewportDataLookup)
                kv.Value.ClearFrameData(frameIndex);
        }

        /// <summary>
        /// Per-draw set at 2 and per-instance set at 3, as the static models bind them.
        /// </summary>
        public static void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
            => WriteCommands(commandBuffer, PartModelRenderer.ColorData.PipelineLayout, viewport, frameIndex);

        public static void WriteCommandsPrePass(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
            => WriteCommands(commandBuffer, PartModelRenderer.PrePassData.PipelineLayout, viewport, frameIndex);

        /// <summary>
        /// Binds the per-draw and per-instance sets from set 2 of the given layout, then the shared
        /// mesh buffers, then issues the indirect draw.
        /// </summary>
        private static void WriteCommands(CommandBuffer commandBuffer, VkPipelineLayout layout, Viewport viewport, int frameIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            if (viewportData == null)
                return;

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 2,
                [viewportData.PerDrawDescriptorSets[frameIndex], viewportData.PerInstanceDescriptorSets[frameIndex]]);
            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);
            DrawIndirect(commandBuffer, viewportData, frameIndex);
        }

        /// <summary>
        /// Depth layouts take only the per-instance set, at set 1; per-draw material data is not
        /// bound.
        /// </summary>
        public static void WriteCommandsDepth(CommandBuffer commandBuffer, VkPipelineLayout layout, Viewport viewport, int frameIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            if (viewportData == null)
                return;

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);
            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);
            DrawIndirect(commandBuffer, viewportData, frameIndex);
        }

        /// <summary>
        /// The caller must already have bound the vertex and index buffers.
        /// </summary>
        public static void WriteCommandsSetAndDraw(CommandBuffer commandBuffer, VkPipelineLayout layout, Viewport viewport, int frameIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            if (viewportData == null)
                return;

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);
            DrawIndirect(commandBuffer, viewportData, frameIndex);
        }

        /// <summary>
        /// Skips lights the culler found no draws for; otherwise the culler records its own draws
        /// for that light instead of using the shared indirect list.
        /// </summary>
        public static void WriteShadowCommandsSetAndDraw(CommandBuffer commandBuffer, VkPipelineLayout layout,
            Viewport viewport, int frameIndex, int lightIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            if (viewportData == null || !viewportData.ShadowCull.LightHasDraws(lightIndex))
                return;

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);
            viewportData.ShadowCull.Draw(commandBuffer, frameIndex, lightIndex);
        }

        /// <summary>
        /// Rebuilds this frame's shadow draws from the casting lights and reports whether any
        /// exist; also false when the viewport has no data.
        /// </summary>
        public static bool BuildShadowDraws(Viewport viewport, ReadOnlySpan<Light> castingLights, int frameIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            if (viewportData == null)
                return false;

            viewportData.ShadowCull.Build(castingLights, frameIndex);
            return viewportData.ShadowCull.HasDraws;
        }

        public static bool LightHasShadowDraws(Viewport viewport, int lightIndex)
        {
            var viewportData = TryGetViewportData(viewport);
            return viewportData != null && viewportData.ShadowCull.LightHasDraws(lightIndex);
        }

        /// <summary>
        /// One indirect call over every command appended this frame, spaced one
        /// VkDrawIndexedIndirectCommand (20 bytes) apart.
        /// </summary>
        private static void DrawIndirect(CommandBuffer commandBuffer, PartModel.Shared.ViewportData viewportData, int frameIndex)
        {
            var commands = viewportData.DrawCommandVectors[frameIndex];
            commandBuffer.DrawIndexedIndirect(commands.VkBuffer, commands.Offset, (int)commands.ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }
    }

    /// <summary>
    /// Uploaded as raw bytes: 64 for the matrix and four 4-byte fields, 80 bytes per instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PerInstanceData
    {
        /// <summary>
        /// Sequential layout keeps the order as written: matrix at 0, then StateBitFlag at 64,
        /// Temperature at 68, TfiThickness at 72 and Wetness at 76.
        /// </summary>
        public float4x4 ModelMatrix;
        public int StateBitFlag;
        public float Temperature;
        public float TfiThickness;
        public float Wetness;
    }

    /// <summary>
    /// Instances waiting to be written, per viewport; AddInstance appends and WriteInstancesToGpu
    /// empties.
    /// </summary>
    public Dictionary<Viewport, List<PerInstanceData>> InstanceLists = [];

    /// <summary>
    /// Protected, so models come from Get; each one registers itself in Instances.
    /// </summary>
    protected PartModelDynamic(PartModelDynamicModule.Template template)
    {
        Template = template.Get();
        Instances.Add(this);
    }

    ~PartModelDynamic()
    {
        Dispose();
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Creates the viewport's list on first use, then appends the instance.
    /// </summary>
    public void AddInstance(PerInstanceData instanceData, Viewport viewport, int frameIndex)
    {
        if (!InstanceLists.TryGetValue(viewport, out var instances))
        {
            instances = [];
            InstanceLists.Add(viewport, instances);
        }

        instances.Add(instanceData);
    }

    /// <summary>
    /// Appends one draw command, one per-draw entry and this model's instances to the viewport's
    /// buffers for this frame, then empties the instance list.
    /// </summary>
    public unsafe void WriteInstancesToGpu(Viewport viewport, int frameIndex)
    {
        // No instances means no draw command at all, rather than one with zero instances.
        if (!InstanceLists.TryGetValue(viewport, out var instances) || instances.Count <= 0)
            return;

        var viewportShared = Shared.GetViewportData(viewport);
        var mesh = Template.Mesh.DeviceMeshInterleaved;
        // Mesh offsets are bytes, so dividing by the stride gives elements: IndicesOffset 6000
        // with a 2-byte stride gives FirstIndex 3000. FirstInstance is the count already in this
        // frame's instance vector (8 after models with 5 and 3), pointing at the block appended
        // below.
        var drawData = new VkDrawIndexedIndirectCommand
        {
            FirstIndex = (int)(mesh.IndicesOffset / mesh.IndicesStride),
            IndexCount = mesh.IndexCount,
            FirstInstance = (int)viewportShared.PerInstanceDataVectors[frameIndex].ElementCount,
            InstanceCount = instances.Count,
            VertexOffset = (int)(mesh.VerticesOffset / mesh.VertexStride)
        };
        // The command's raw bytes are appended as one element.
        viewportShared.DrawCommandVectors[frameIndex].Add(new Span<VkDrawIndexedIndirectCommand>(&drawData, 1).AsBytes());

        var shadowCull = viewportShared.ShadowCull;
        // The culler gets the same command, then one bounding sphere per instance from its model
        // matrix and the mesh's local radius.
        shadowCull.BeginSource(drawData);
        var radiusLocal = (float)Template.Mesh.BoundingSphereRadius;
        foreach (ref readonly var instance in instances.AsSpan())
            shadowCull.AddInstanceBounds(instance.ModelMatrix, radiusLocal);

        // A missing emissive or thin-film map becomes index -1.
        var perDrawData = new PartModel.PerDrawData
        {
            DiffuseTextureIndex = Template.Material.DiffuseReference.BindlessHandle,
            NormalTextureIndex = Template.Material.NormalReference.BindlessHandle,
            PbrTextureIndex = Template.Material.PBRMap.BindlessHandle,
            EmissiveTextureIndex = Template.Material.EmissiveMap?.BindlessHandle ?? -1,
            TfiTextureIndex = Template.Material.ThinFilmMap?.BindlessHandle ?? -1
        };
        // Appended at the same position as the draw command, keeping the two vectors in step.
        viewportShared.PerDrawDataVectors[frameIndex].Add(new Span<PartModel.PerDrawData>(&perDrawData, 1).AsBytes());
        // Must come after FirstInstance is read above, since that value is this vector's count
        // before the append.
        viewportShared.PerInstanceDataVectors[frameIndex].Add(instances.AsSpan().AsBytes());

        // Emptied so the next frame starts with no instances.
        instances.Clear();
    }
}
