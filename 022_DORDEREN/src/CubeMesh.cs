/*
 * Builds a sphere mesh by subdividing a cube through a base layer and a list of selection layers,
 * uploads it to the GPU, and derives the spacing values used for billboard snapping. Generate
 * turns the layers into subdivisions, builds the graph and mesh, and projects every vertex onto a
 * unit sphere shifted by +Z. It then builds per-vertex adjacency and average neighbor spacing,
 * uploads both as storage buffers, and adds either a hardware acceleration structure or a BVH.
 * Snap values are only meaningful after Generate, since GetBillboardSnapStep returns 0 while
 * OriginVertexSpacing is still 0. The small layer classes convert XML layer settings to
 * MeshGenerator.Subdivision through an implicit operator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;
using Ellatix.Render.Mesh;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Raytracing;
using RenderCore;
using RenderCore.Mesh;
using RenderCore.Utilities;

namespace DORDEREN;

/// <summary>
/// XML-serialized cube mesh definition: the Distance, Face and Select elements come from data,
/// while every GPU resource and derived snap value is marked XmlIgnore and filled in by Generate.
/// </summary>
[XmlRoot("CubeMesh")]
public class CubeMesh : SerializedId
{
    // Max number adjacent vertices of any vertex in a subdivided cube
    [XmlIgnore]
    public const int MAX_ADJACENT_VERTICES = 6;

    // Vertices whose average neighbor spacing is within this factor of the finest spacing count as the finest region.
    private const float FINEST_REGION_SPACING_TOLERANCE = 1.25f;

    // Tolerance that bounds the snap step by the finest region's half-width.
    private const double SNAP_MISMATCH_TOLERANCE_CELLS = 0.05;

    // Fraction of the nominal render range used to limit the snap step.
    private const double SNAP_MIN_TRAVEL_ALTITUDE_FRACTION = 0.1;

    [XmlIgnore] 
    public required SimpleVkMesh Mesh;              // Vulkan mesh container for vertex buffer, index buffer, and acceleration structure.
    /// <summary>
    /// Holds MAX_ADJACENT_VERTICES ints per vertex, each the offset of an adjacent triangle's first
    /// index in the index buffer, or -1 for an empty slot.
    /// </summary>
    [XmlIgnore] 
    public BufferEx AdjacencyBuffer;                // Buffer of info about which triangles are adjacent to a vertex    
    /// <summary>
    /// One float per vertex, in vertex order; a vertex with no non-zero-length neighbor gets 0.
    /// </summary>
    [XmlIgnore] 
    public BufferEx AverageNeighborDistanceBuffer;  // Buffer giving the average length between a vertex to all its neighbors.
    [XmlIgnore]
    public AccelerationStructure? TopLevelAccelerationStructure;
    [XmlIgnore]
    public AccelerationStructure? BottomLevelAccelerationStructure;
    [XmlIgnore]
    public PlanetMeshCollection? Collection { get; private set; }
    [XmlIgnore]
    public BoundingVolumeHierarchy? Bvh { get; private set; }

    /// <summary>
    /// Populate reads the collection set here to resolve reference entries.
    /// </summary>
    public void SetParent(PlanetMeshCollection collection) => Collection = collection;

    
    /// <summary>
    /// Set to true only at the very end of Generate, after all uploads have been recorded.
    /// </summary>
    public bool IsLoaded;

    [XmlElement("Distance")]
    public DistanceReference RenderDistance = new DistanceReference();

    [XmlElement("Face")]
    public ResolutionLayer BaseLayer = new ResolutionLayer();
    [XmlElement("Select")]
    public List<SelectionLayer> Layers = [];

    /// <summary>
    /// SnapDistance is positive only when the graph builder reported one, so a zero result from it
    /// disables billboarding.
    /// </summary>
    public bool Billboard => SnapDistance > 0;
    [XmlIgnore]
    public float SnapDistance { get; private set; }
    /// <summary>
    /// Product of the subdivision ratios of every layer after the first Snap layer; stays 1 when no
    /// later layer exists.
    /// </summary>
    [XmlIgnore]
    public int SnapVertexSpacingRatio { get; private set; } = 1;
    /// <summary>
    /// Shortest edge length at the vertex closest to the origin, falling back to that vertex's
    /// average neighbor spacing.
    /// </summary>
    [XmlIgnore]
    public float OriginVertexSpacing { get; private set; }
    [XmlIgnore]
    public float SnapVertexSpacing => OriginVertexSpacing * SnapVertexSpacingRatio;
    /// <summary>
    /// Smallest of the two per-axis extents of the finest-spaced region, measured as
    /// coordinate-over-depth ratios around the point on the sphere touching the origin.
    /// </summary>
    [XmlIgnore]
    public float FinestRegionHalfWidth { get; private set; }

    /// <summary>
    /// Snap step is a whole number of snap cells, capped by the finest region's width in cells and
    /// by a travel limit from the render range. Example: spacing 0.01, half-width 1, range 1e6 and
    /// radius 1e6 give snapMaxCells 100, mismatch 0.05 and travel 0.1·1e6/(2e6·0.01) = 5, so
    /// min(100, max(0.05, 5)) = 5 cells, a step of 0.05.
    /// </summary>
    public float GetBillboardSnapStep(double bodyRadiusMeters)
    {
        float spacing = SnapVertexSpacing;
        // Before Generate both spacing inputs are 0, so no snap step exists yet.
        if (spacing <= 0f)
        {
            return 0f;
        }

        // With a zero half-width, snapMaxCells is 1 and mismatch is MaxValue, so the result
        // collapses to exactly one spacing.
        double halfWidth = FinestRegionHalfWidth;
        double snapMaxCells = halfWidth > 0.0 ? halfWidth / spacing : 1.0;

        double mismatch = halfWidth > 0.0 ? SNAP_MISMATCH_TOLERANCE_CELLS / (halfWidth * halfWidth) : double.MaxValue;

        double nominalRange = RenderDistance.InMeters();
        double travelLimitCells = snapMaxCells;
        // A NaN, infinite or non-positive range, or a non-positive radius, leaves the travel limit
        // equal to snapMaxCells, which removes it from the min/max.
        if (double.IsFinite(nominalRange) && nominalRange > 0.0 && bodyRadiusMeters > 0.0)
        {
            travelLimitCells = SNAP_MIN_TRAVEL_ALTITUDE_FRACTION * nominalRange / ((bodyRadiusMeters + nominalRange) * spacing);
        }

        double limitCells = Math.Min(snapMaxCells, Math.Max(mismatch, travelLimitCells));
        // Flooring keeps the step on whole cells, and the lower bound of 1 means the step is never
        // smaller than one snap spacing.
        return spacing * (float)Math.Max(1.0, Math.Floor(limitCells));
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(["CubeMesh", Id]);
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // The base class load runs first; then the distance reference is resolved against the same
        // mod.
        RenderDistance.OnDataLoad(mod);
    }

    public override SerializedId Populate()
    {
        // A reference entry is swapped for the entry with the same Hash in the parent collection;
        // with no collection, or a null lookup, the object stands for itself.
        return IsReference() ? (Collection?.Get(Hash) ?? this) : this;
    }

    public override void ToConsole()
    {
        DefaultCategory.Log.Debug($"cube mesh {Id}");
    }

    /// <summary>
    /// Records every vertex, index and auxiliary upload into one command buffer, then uses a second
    /// staging pool for acceleration structure builds or BVH uploads. Snap fields are updated along
    /// the way, and IsLoaded is set last.
    /// </summary>
    public void Generate(Renderer renderer, bool generateAccelerationStructure)
    {
        bool raytracingSupported = renderer.RayQueriesSupported;

        // Ray query support picks the hardware structure; without it the CPU-built BVH is used
        // instead, and no structure is built when none is requested.
        AccelerationStructureType accelerationStructureType = !generateAccelerationStructure ?
            AccelerationStructureType.None :
            raytracingSupported ? AccelerationStructureType.AccelerationStructure : AccelerationStructureType.Bvh;

        // Only used on the hardware path, where it backs both the mesh buffers and the
        // acceleration structures built after the first staging pool is disposed.
        var accelerationStructureAllocator = new AccelerationStructureAllocator(renderer.Device);
        using (Loading.Task(Id))
        using (var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute))
        {
            var commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);

            // Index 0 is the base layer and index i+1 is Layers[i]; the snap loops further down
            // rely on this offset of one.
            var subdivisions = new MeshGenerator.Subdivision[Layers.Count + 1];
            subdivisions[0] = BaseLayer;

            for(int i = 0; i < Layers.Count; i++)
            {
                subdivisions[i + 1] = Layers[i];
            }

            var positionBuffer = new NativeStrideList(ByteSize.Of<float3>(), default);
            var indexBuffer = new NativeStrideList(ByteSize.Of<uint>(), default);
            var procGenMesh = new ProcGenMesh(positionBuffer, indexBuffer, null, null);

            // Initial node capacity of the graph.
            const int expectedBaseNodes = 6;
            const int subdivideCreatesFactor = 4;
            // Example: two selection layers give 3 subdivisions and a capacity of 6 + 3·4 = 18
            // nodes.
            int expectedNumNodes = expectedBaseNodes + subdivisions.Length * subdivideCreatesFactor;

            var mesh = new GridMeshGraph(64, 128, expectedNumNodes);
            // The reported snap distance is raw here and is scaled by later layer ratios once the
            // layers are known.
            PlanetGraphUtils.CreatedSubdividedPlanetGraph(mesh, subdivisions, out var snapDistance);
            SnapDistance = snapDistance;

            HalfEdgeGridMeshUtils.CreateMeshFromGridMeshGraph(ref procGenMesh, mesh);

            // Build full position buffer.
            var positionDataDelta = new NativeList<float4>(positionBuffer.Count);
            int numVertices = procGenMesh.VertexCount;
            var positions = procGenMesh.OutPositions.ToSpan<float3>();

            for(int i = 0; i < numVertices; i++)
            {
                float3 vertex = positions[i];

                // Move from packed face position to unit sphere.
                double3 spherePosition = MeshGenerator.CubeToSphere(double3.Unpack(ref vertex));
                // Normalizing puts every vertex at unit length whatever CubeToSphere returns.
                spherePosition = double3.Normalize(spherePosition);

                // Offset by one unit along +Z.
                spherePosition += new double3(0.0, 0.0, 1.0);
                // After the +Z shift the sphere touches the origin at its former (0, 0, -1) point,
                // which the origin search below relies on; w is fixed at 1.
                positionDataDelta.Add(new float4(float3.Pack(ref spherePosition), 1.0f));
            }

            // Build adjacency buffer.
            var adjacencyInfo = new int[procGenMesh.VertexCount * MAX_ADJACENT_VERTICES];
            // Adjacency only needs the vertex count from the positions; triangle offsets come from
            // the index buffer.
            ConstructAdjacencyData(adjacencyInfo, positionDataDelta.AsSpan(), indexBuffer.AsSpan<uint>());

            // Upload adjacency buffer.
            AdjacencyBuffer = renderer.Allocator.CreateBuffer(
                new BufferEx.CreateInfo()
                {
                    Name = "AdjacencyBuffer",
                    BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                    AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
                    ,
                    BufferSize = positionDataDelta.Count * ByteSize.Of<int>() * MAX_ADJACENT_VERTICES
                });
            
            // The copy size equals the device buffer size created just above: one int per slot,
            // six slots per vertex.
            SetAdjacencyData(renderer, stagingPool, commandBuffer, positionDataDelta.Count * ByteSize.Of<int>() * MAX_ADJACENT_VERTICES, adjacencyInfo);

            // Build neighbor average length buffer.
            float[] averageDistances = new float[procGenMesh.VertexCount];
            // Must run after adjacency is built, since it walks the adjacency slots.
            ConstructAverageNeighborDistance(averageDistances, positionDataDelta.AsSpan(), indexBuffer.AsSpan<uint>(), adjacencyInfo);
            // Find the vertex closest to the origin, then measure the spacing to its nearest neighbor
            // and the half-width of the finest region around it.
            {
                var positions2 = positionDataDelta.AsSpan();
                Span<uint> adjacencyPositions = indexBuffer.AsSpan<uint>();

                // Smallest length from the origin finds the vertex nearest the sphere point
                // touching the origin.
                int minimumDistanceVertex = 0;
                float minimumPositionDistanceSquared = float.MaxValue;

                for(int i = 0; i < positions2.Length; i++)
                {
			        float positionDistanceSquared = positions2[i].XYZ.LengthSquared();
                    if(positionDistanceSquared < minimumPositionDistanceSquared)
                    {
                        minimumPositionDistanceSquared = positionDistanceSquared;
                        minimumDistanceVertex = i;
                    };
                }

                // The reference vertex itself is skipped, since its distance to itself is zero.
                float3 originPosition = positions2[minimumDistanceVertex].XYZ;
                float originVertexSpacing = float.MaxValue;
                // Start of this vertex's six adjacency slots.
                int adjacencyPitch = minimumDistanceVertex * MAX_ADJACENT_VERTICES;

                for(int adjacencyIndex = 0; adjacencyIndex < MAX_ADJACENT_VERTICES; adjacencyIndex++)
                {
                    int triangleIndex = adjacencyInfo[adjacencyPitch + adjacencyIndex];
                    if(triangleIndex < 0)
                    {
                        continue;
                    }

                    // Vertices of triangles which touch the minimum vertex, other than the minimum vertex.
                    for(int triangleVertex = 0; triangleVertex < 3; triangleVertex++)
                    {
                        // Adjacency entries are first-index offsets, so adding 0 to 2 reads the
                        // triangle's three vertex ids.
                        int neighbor = (int)adjacencyPositions[triangleIndex + triangleVertex];
                        if(neighbor == minimumDistanceVertex)
                        {
                            continue;
                        }

                        float spacing = (positions2[neighbor].XYZ - originPosition).Length();
                        // The 1e-8 threshold skips vertices lying at the same position as the
                        // origin vertex.
                        if(spacing > 1e-8f && spacing < originVertexSpacing)
                        {
                            originVertexSpacing = spacing;
                        }
                    }
                }

                // If no neighbor passed the filter, the vertex's average spacing stands in for the
                // edge length.
                OriginVertexSpacing = originVertexSpacing == float.MaxValue ? averageDistances[minimumDistanceVertex] : originVertexSpacing;

                // Half-width of the finest region around the minimum vertex.
                float finestVertexSpacing = averageDistances[minimumDistanceVertex];
			    // Ratios of the form |x / -z| measured on the unshifted sphere, one per axis,
			    // maxed over the finest vertices.
			    float halfWidthXY = 0.0f;
			    float halfWidthZ = 0.0f;

			    for(int i = 0; i < positions2.Length; i++)
                {
                    // Example: a finest spacing of 0.002 keeps vertices whose average spacing is
                    // at most 0.0025.
                    if(averageDistances[i] > finestVertexSpacing * FINEST_REGION_SPACING_TOLERANCE)
                    {
                        continue;
                    }

                    // Removing the +Z shift restores the unit-sphere position.
                    float3 offset = positions2[i].XYZ - new float3(0.0f, 0.0f, 1.0f);
				    // Keeps only vertices with z below -0.5, the cap around (0, 0, -1); this also
				    // keeps the divisor well away from zero.
				    if(-offset.Z <= 0.5f)
                    {
                        continue;
                    }

                    halfWidthXY = Math.Max(halfWidthXY, Math.Abs(offset.X / -offset.Z));
				    halfWidthZ = Math.Max(halfWidthZ, Math.Abs(offset.Y / -offset.Z));
                }

                // The narrower axis bounds the region, so the snap step fits in both directions.
                FinestRegionHalfWidth = Math.Min(halfWidthXY, halfWidthZ);
            }
            // Upload neighbor average length buffer.
            AverageNeighborDistanceBuffer = renderer.Allocator.CreateBuffer(
                new BufferEx.CreateInfo()
                {
                    Name = "AverageNeighborDistanceBuffer",
                    BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                    AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                    BufferSize = positionDataDelta.Count * ByteSize.Of<float>()
                });

			// Same byte count as the device buffer: one float per vertex.
			SetAverageDistanceData(renderer, stagingPool, commandBuffer, ByteSize.Of<float>(positionDataDelta.Count), averageDistances);

            var extraMeshUsage = VkBufferUsageFlags.StorageBuffer;
            IBufferAllocator meshAllocator = renderer.Allocator;
            // The hardware path needs device addresses and build-input usage on the mesh buffers,
            // allocated from the acceleration structure allocator.
            if (accelerationStructureType == AccelerationStructureType.AccelerationStructure)
            {
                // Supplement mesh usage for acceleration structures and use different allocator.
                extraMeshUsage |= (VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR | VkBufferUsageFlags.ShaderDeviceAddress);
                meshAllocator = accelerationStructureAllocator;
            }

            Mesh = new SimpleVkMesh(renderer, procGenMesh.VertexCount, procGenMesh.IndexCount, meshAllocator);

            // Upload buffers.
            Mesh.SetVertices(stagingPool, MeshAttribute.Position, positionDataDelta.AsSpan(), commandBuffer, extraMeshUsage);
            Mesh.SetIndices(stagingPool, indexBuffer.AsNativeSpan(), commandBuffer, extraMeshUsage);

            // The BVH is built on the CPU from the shifted positions and indices still held in
            // memory; its GPU buffers are uploaded later.
            if (accelerationStructureType == AccelerationStructureType.Bvh)
            {
                Bvh = new BoundingVolumeHierarchy();
                using (Loading.Task(Id + " (BVH)"))
                {
                    Bvh.GenerateRadialBvh(positionDataDelta, indexBuffer);
                }
            }

            // With no Snap layer this stays Layers.Count, so both loops below do nothing and the
            // ratio stays 1.
            int firstSnappedLayerIndex = Layers.Count;
			for (int i = 0; i < Layers.Count; i++)
            {
				if (Layers[i].Snap)
                {
					firstSnappedLayerIndex = i;
					break;
                }
            }

            // Scale the snap distance by the subdivision ratios past the first snapped layer.
            for (int layer = Layers.Count - 1; layer > firstSnappedLayerIndex; layer--)
            {
                // Example: layer ratios [2, 2, 4] with Snap on layer 0 visit layers 2 and 1 and
                // multiply by 4 and 2, giving 8; snapRatio below gets the same product.
                SnapDistance *= subdivisions[layer + 1].Ratio;
            }

            int snapRatio = 1;
            for (int layer = firstSnappedLayerIndex + 1; layer < Layers.Count; layer++)
            {
                snapRatio *= Layers[layer].Subdivision.Ratio;
            }
            SnapVertexSpacingRatio = snapRatio;

            commandBuffer.End();
        }

        // A separate staging pool and command buffer are used; the bottom-level structure is built
        // from Mesh first, because the top-level build takes it as input.
        if (accelerationStructureType == AccelerationStructureType.AccelerationStructure)
        {
            using (var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute))
            {
                var commandBuffer = stagingPool.NextCommandBuffer();
                commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);

                // Build acceleration structures.
                BottomLevelAccelerationStructure =
                    AccelerationStructureUtils.BuildBottomLevelAccelerationStructure(accelerationStructureAllocator, renderer, Mesh);
                TopLevelAccelerationStructure =
                    AccelerationStructureUtils.BuildTopLevelAccelerationStructure(accelerationStructureAllocator, renderer, BottomLevelAccelerationStructure.Value);

                commandBuffer.End();
            }
        }
        else if (accelerationStructureType == AccelerationStructureType.Bvh && Bvh != null)
        {
            // Uploads the BVH generated earlier in the first pool block.
            using (var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute))
            {
                var commandBuffer = stagingPool.NextCommandBuffer();
                commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);

                // Upload BVH buffers.
                Bvh.CreateBuffers(renderer, stagingPool, commandBuffer);

                commandBuffer.End();
            }
        }

        IsLoaded = true;
    }

    /// <summary>
    /// Every slot starts at -1, then each triangle's offset is added to its three vertices in
    /// parallel. Slot order depends on thread timing, and entries beyond six per vertex are
    /// dropped.
    /// </summary>
    void ConstructAdjacencyData(int[] adjacencyInfo, ReadOnlySpan<float4> vertices, ReadOnlySpan<uint> indices)
    {
        int numVertices = vertices.Length;
        var adjacencyCounts = new int[numVertices];

        // Number of triangles is indices.Length / 3, and adjacency is vertices.Length * maxAdjacent.
        for (int i = 0; i < adjacencyInfo.Length; i++)
        {
            adjacencyInfo[i] = -1;
        }

        unsafe
        {
            // Spans cannot be captured by a lambda, so Parallel.For reads the indices through a
            // raw pointer instead.
            uint* indicesPointer = indices.AsPointer();
            Parallel.For(0, indices.Length / 3, (int i) =>
            {
                int triangleStart = i * 3;
                uint index0 = indicesPointer[triangleStart + 0];
                uint index1 = indicesPointer[triangleStart + 1];
                uint index2 = indicesPointer[triangleStart + 2];

                TryAddTriangle(adjacencyInfo, adjacencyCounts, index0, triangleStart);
                TryAddTriangle(adjacencyInfo, adjacencyCounts, index1, triangleStart);
                TryAddTriangle(adjacencyInfo, adjacencyCounts, index2, triangleStart);
            });
        }
    }

    /// <summary>
    /// The triangleIndex argument is the triangle's first-index offset (triangle number times 3),
    /// not its ordinal.
    /// </summary>
    void TryAddTriangle(int[] adjacencyInfo, int[] adjacencyCounts, uint vertexIndex, int triangleIndex)
    {
        // Interlocked increments give each concurrent caller its own slot; the counter still grows
        // past six, so excess triangles are silently skipped.
        int adjacencyCount = Interlocked.Increment(ref adjacencyCounts[vertexIndex]) - 1;
        if (adjacencyCount < MAX_ADJACENT_VERTICES)
        {
            // Each vertex owns MAX_ADJACENT_VERTICES consecutive slots holding the first index of each adjacent triangle.
            adjacencyInfo[vertexIndex * MAX_ADJACENT_VERTICES + adjacencyCount] = triangleIndex;
        }
    }

    /// <summary>
    /// Copies the adjacency ints into a mapped staging buffer and records a whole-buffer copy into
    /// AdjacencyBuffer in the given command buffer.
    /// </summary>
    void SetAdjacencyData(Renderer renderer, StagingPool stagingPool, CommandBuffer commandBuffer, ByteSize bufferSize, int[] adjacencyInfo)
    {
        var stagingBuffer = stagingPool.AddStagingBuffer(bufferSize);
        using (var data = stagingBuffer.Map())
        {
            MemoryMarshal.AsBytes(adjacencyInfo.AsSpan()).CopyTo(data.AsSpan<byte>());
            commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, AdjacencyBuffer.VkBuffer,
                new VkBufferCopy()
                {
                    Size = stagingBuffer.BufferSize,
                    DstOffset = ByteSize.Zero,
                    SrcOffset = ByteSize.Zero
                });
        }
    }

    /// <summary>
    /// Averages the distances from each vertex to every vertex of its adjacent triangles, skipping
    /// zero lengths such as the vertex itself. A neighbor shared by two triangles is counted twice.
    /// For example, six triangles yield twelve samples covering the six ring neighbors twice each.
    /// </summary>
    void ConstructAverageNeighborDistance(float[] averageDistances, ReadOnlySpan<float4> vertices, ReadOnlySpan<uint> indices, int[] adjacencyInfo)
    {
        var numVertices = vertices.Length;

        unsafe
        {
            var verticesPointer = vertices.AsPointer();
            var indicesPointer = indices.AsPointer();
            Parallel.For(0, numVertices, (int vertex) =>
            {
                int adjacencyPitch = vertex * MAX_ADJACENT_VERTICES;
                float4 vertexPosition = verticesPointer[vertex];
                float distance = 0.0f;
                int count = 0;

                for (int i = 0; i < MAX_ADJACENT_VERTICES; i++)
                {
                    // Ignore null adjacency entries.
                    int adjacentTriangle = adjacencyInfo[adjacencyPitch + i];
                    if (adjacentTriangle < 0)
                    {
                        continue;
                    }

                    for (int j = 0; j < 3; j++)
                    {
                        // Obtain triangle and compare neighbors to vertexPosition.
                        int adjacentTriangleIndexed = adjacentTriangle + j;
                        uint neighborVertexId = indicesPointer[adjacentTriangleIndexed];

                        float4 adjacentPosition = verticesPointer[(int)neighborVertexId];
                        float length = (adjacentPosition.XYZ - vertexPosition.XYZ).Length();
                        // If neighbor is vertex, skip because we actually want the true average spacing.
                        if (length > 0.0f)
                        {
                            distance += length;
                            count++;
                        }
                    }
                }

                // A vertex with no adjacent triangles, or only zero-length neighbors, keeps a
                // distance of 0.
                if (count > 0)
                {
                    distance /= (float)count;
                }

                averageDistances[vertex] = distance;
            });
        }
    }

    /// <summary>
    /// Unlike the adjacency upload, the mapping is closed before the copy is recorded; offsets
    /// default to zero.
    /// </summary>
    void SetAverageDistanceData(Renderer renderer, StagingPool stagingPool, CommandBuffer commandBuffer, ByteSize bufferSize, float[] averageDistances)
    {
        var stagingBuffer = stagingPool.AddStagingBuffer(bufferSize);
        using (var data = stagingBuffer.Map())
        {
            MemoryMarshal.AsBytes(averageDistances.AsSpan()).CopyTo(data.AsSpan<byte>());
        }

        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, AverageNeighborDistanceBuffer.VkBuffer, new VkBufferCopy()
        {
            Size = stagingBuffer.BufferSize
        });
    }

    /// <summary>
    /// None builds no structure, Bvh is the CPU-side fallback used when ray queries are
    /// unsupported, and AccelerationStructure uses the hardware path.
    /// </summary>
    public enum AccelerationStructureType {
            None,
            Bvh,
            AccelerationStructure,
        }
}

/// <summary>
/// A layer of the cube mesh that converts to a mesh generator subdivision.
/// </summary>
public abstract class CubeMeshLayer
{
    protected abstract MeshGenerator.Subdivision ToSubdivision();

    /// <summary>
    /// Lets Generate store layers directly in the subdivision array.
    /// </summary>
    public static implicit operator MeshGenerator.Subdivision(CubeMeshLayer layer) => layer.ToSubdivision();
}

public class ResolutionLayer : CubeMeshLayer
{
    [XmlAttribute("Resolution")]
    public int Resolution = 1;
    /// <summary>
    /// The base layer never subdivides; its offset is half the resolution using integer division,
    /// so a resolution of 5 gives 2.
    /// </summary>
    protected override MeshGenerator.Subdivision ToSubdivision() => new MeshGenerator.Subdivision() { Ratio = 1, Offset = Resolution / 2 };
}

/// <summary>
/// Wrapper for the nested Subdivide element, whose Ratio is also read directly by the snap-ratio
/// loop.
/// </summary>
public class Subdivision
{
    [XmlAttribute("Ratio")]
    public int Ratio = 1;
}

public class SelectionLayer : CubeMeshLayer
{
    [XmlElement("Subdivide")]
    public Subdivision Subdivision = new Subdivision();
    [XmlAttribute("Offset")]
    public int Offset = 1;
    [XmlAttribute("Snap")]
    public bool Snap = false;

    protected override MeshGenerator.Subdivision ToSubdivision() => new MeshGenerator.Subdivision() { Ratio = Subdivision.Ratio, Offset = Offset };
}

public class SubdivisionLayer : CubeMeshLayer
{
    [XmlAttribute("Ratio")]
    public int Ratio = 1;
    [XmlAttribute("Offset")]
    public int Offset = 1;
    protected override MeshGenerator.Subdivision ToSubdivision() => new MeshGenerator.Subdivision() { Ratio = Ratio, Offset = Offset };
}
