/*
 * Draws debug shapes for placed clutter and runs the GPU pass that places clutter in newly loaded
 * cells. GenerateGroundClutter writes each new cell's data into this frame's mapped buffer and
 * records the (cell, buffer id) pair for the frame. It then dispatches the generate shader and
 * copies the results into the frame's readback buffers. DrawColliders works from read-back
 * instance data obtained through TryGetCellData. The generate pipeline is built lazily on first
 * use.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public partial class ClutterEcotypePhysicalData
{
    /// <summary>
    /// Null until the first GenerateGroundClutter call with new cells builds them.
    /// </summary>
    private VkPipelineLayout _generatePipelineLayout;
    private VkPipeline _generatePipeline;

    /// <summary>
    /// Draws the colliders (and, when asked, the bounding spheres) of every read-back instance of
    /// the loaded cells.
    /// </summary>
    private void DrawColliders()
    {
        var camera = Program.GetCamera();
        var ccf2Cce = Celestial.GetCcf2Cce();
        foreach (var cell in VesselGrid.loadedCells)
        {
            if (!TryGetCellData(cell, out var instances)) continue;
            double3 anchorDirection = VesselGrid.GetCellAnchorDirection(cell);
            foreach (ref readonly var instance in instances)
            {
                // The direction is the normalized sum of the anchor and the instance's offset, and
                // the position scales it by mean radius plus terrain altitude; NormalizeOrZero
                // gives zero for a zero sum.
                double3 direction = Double3Ex.NormalizeOrZero(anchorDirection + (double3)instance.CcfDirDelta);
                double3 positionCcf = direction * (Celestial.MeanRadius + instance.TerrainAltitude);
                doubleQuat rotationCcf = ReconstructQuat(instance.RotationQuat);
                // Goes from Ccf through Cce and ecliptic coordinates to the camera's ego frame.
                double3 positionEgo = camera.EclToEgo(Celestial.GetPositionEclFromCce(Double3Ex.Transform(positionCcf, ccf2Cce)));
                doubleQuat rotationEgo = QuaternionEx.Concatenate(rotationCcf, ccf2Cce);
                foreach (var collider in GetColliders(instance.ObjectId, instance.ScaleId))
                {
                    // Ends the collider loop at once when collider drawing is off, so bounding
                    // spheres can still be drawn on their own.
                    if (!DebugDrawColliders) break;
                    DrawColliderShape(collider.Handle, positionEgo + collider.LocalPosition.Transform(rotationEgo),
                        QuaternionEx.Concatenate(collider.LocalRotation, rotationEgo), GizmosRenderer.DebugColliderColor);
                }
                if (DebugDrawBoundingSpheres)
                {
                    // Per-object radius times the instance's scale, so radius 2 at scale 1.5 draws
                    // a sphere of radius 3.
                    double radius = _objectBoundingSphereRadii[instance.ObjectId] * GetScale(instance.ScaleId);
                    Program.GizmosRenderer.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Sphere, positionEgo, rotationEgo,
                        new double3(radius, 0, 0), GizmosRenderer.DebugColliderColor);
                }
            }
        }
    }

    /// <summary>
    /// Places the instances of the newly loaded cells on the GPU: their cell data is written for
    /// this frame, the generate pass runs one group per cell, and the placed instances and counts
    /// are copied to this frame's readback buffers, read when the frame index comes round again.
    /// </summary>
    private void GenerateGroundClutter(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, ReadOnlySpan<CubeCellGrid.Cell> newCells)
    {
        // No new cells means no writes, dispatch or copies this frame.
        if (newCells.IsEmpty) return;

        // Entry i describes newCells[i]; newCells must not outnumber the NumCells entries this
        // buffer was created with.
        var cellData = GenerateCellDataMemory[frameIndex].AsSpan<ClutterCubeCellGrid.CellData>();
        for (int i = 0; i < newCells.Length; i++)
        {
            var cell = newCells[i];
            // With bufferId 7 and 64 objects per cell, the cell's instances start at offset 448.
            int bufferId = cell.GetBufferId();
            // The double anchor is sent as two floats: Hi is its nearest float and Lo the rounding
            // error, so Hi + Lo carries more precision than one float.
            double3 anchor = VesselGrid.GetCellAnchorDirection(cell);
            cellData[i] = new ClutterCubeCellGrid.CellData
            {
                CellBufferOffset = bufferId * VesselGrid.NumObjectsPerCell,
                CellId = bufferId,
                CellPositionX = cell.X,
                CellPositionY = cell.Y,
                CellFaceId = cell.FaceId,
                CellAnchorDirCcfHi = new float4((float3)anchor, 0f),
                CellAnchorDirCcfLo = new float4((float3)(anchor - (double3)(float3)anchor), 0f),
            };
            // Kept per frame index, alongside that frame's readback buffers; the buffer id is also
            // marked as in use.
            _idsGeneratedThisFrame[frameIndex].Add((cell, bufferId));
            _bufferIdsInUse.Add(bufferId);
        }

        // Built on the first frame that has new cells.
        if (_generatePipeline.IsNull()) BuildGeneratePipeline();
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _generatePipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _generatePipelineLayout, 0, [GenerateDescriptorSets[frameIndex]], []);
        GeneratePushConstant = new GroundClutterRenderer.GeneratePushConstData { CellCount = (uint)newCells.Length, FrameIndex = (uint)frameIndex };
        commandBuffer.PushConstants(_generatePipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, GeneratePushConstant);
        // One workgroup per new cell along X.
        commandBuffer.Dispatch(newCells.Length, 1, 1);

        // Compute writes to the positions and counts must be complete and visible before the
        // transfer stage copies them.
        var positionsBarrier = Rendering.Utils.CreateBarrier(OutCcfPositionsBuffer.VkBuffer, VkAccessFlags.ShaderWrite, VkAccessFlags.TransferRead);
        var countsBarrier = Rendering.Utils.CreateBarrier(CellObjectCountsBuffer.VkBuffer, VkAccessFlags.ShaderWrite, VkAccessFlags.TransferRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.Transfer, bufferMemoryBarriers: [positionsBarrier, countsBarrier]);
        // Whole buffers are copied, not just the new cells' ranges, into the buffers that belong
        // to this frame index.
        commandBuffer.CopyBuffer(OutCcfPositionsBuffer.VkBuffer, ReadbackCcfPositionsBuffers[frameIndex].VkBuffer, OutCcfPositionsBuffer.BufferSize);
        commandBuffer.CopyBuffer(CellObjectCountsBuffer.VkBuffer, ReadbackCountsBuffers[frameIndex].VkBuffer, CellObjectCountsBuffer.BufferSize);
    }

    private unsafe void BuildGeneratePipeline()
    {
        var device = _renderer.Device;
        // One set layout plus a compute push constant range the size of GeneratePushConstData.
        _generatePipelineLayout = device.CreatePipelineLayout([GenerateDescriptorSetLayout],
            [new VkPushConstantRange { StageFlags = VkShaderStageFlags.Compute, Offset = 0, Size = (ByteSize32)ByteSize.Of<GroundClutterRenderer.GeneratePushConstData>() }]);
        var shader = ModLibrary.Get<ShaderReference>("GroundClutterGenerateCollisionsCS");
        VkComputePipelineCreateInfo info = new()
        {
            Layout = _generatePipelineLayout,
            Stage = new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = shader.Shader.Value, Stage = shader.Stage },
        };
        Span<VkPipeline> pipelines = stackalloc VkPipeline[1];
        // No pipeline cache is used; on failure it throws and _generatePipeline stays null.
        if (device.CreateComputePipelines(default, [info], null, pipelines) != VkResult.Success)
            throw new Exception("Failed to create the clutter collision generate pipeline");
        _generatePipeline = pipelines[0];
    }
}
