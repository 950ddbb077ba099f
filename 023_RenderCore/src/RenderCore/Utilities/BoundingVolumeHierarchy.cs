using System.Runtime.InteropServices;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore.Utilities;

/// <summary>
/// A bounding volume hierarchy over a triangle mesh, built on the CPU and uploaded for the shaders
/// that trace rays against the mesh without hardware ray queries. Nodes are axis-aligned boxes;
/// a node is split at the middle of the longest axis of its triangles' centroids until it holds
/// MAX_LEAF_TRIANGLES or fewer. The children of an inner node are stored next to each other, and
/// a leaf's triangles are a run of ReorderedIndices, three vertex indices per triangle.
/// </summary>
public class BoundingVolumeHierarchy : IDisposable
{
    public const int MAX_LEAF_TRIANGLES = 4;

    /// <summary>
    /// 32 bytes as the shaders read it. With TriangleCount 0 the node is inner and its children are
    /// LeftFirst and LeftFirst + 1; otherwise LeftFirst is its first triangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BvhNode
    {
        public float3 Min;
        public int LeftFirst;
        public float3 Max;
        public int TriangleCount;
    }

    public List<BvhNode> BvhNodes { get; } = [];
    public uint[] ReorderedIndices { get; private set; } = [];
    public BufferEx? NodesBuffer { get; private set; }
    public BufferEx? TrianglesBuffer { get; private set; }

    /// <summary>
    /// Builds the hierarchy over the triangles of the index list (uint, three per triangle) in the
    /// space of the positions' xyz, the space the rays are cast in.
    /// </summary>
    public void GenerateRadialBvh(NativeList<float4> positions, NativeStrideList indices)
    {
        var vertices = positions.AsSpan();
        var vertexIndices = indices.AsSpan<uint>();
        var triangleCount = vertexIndices.Length / 3;
        var order = new int[triangleCount];
        var centroids = new float3[triangleCount];
        for (var t = 0; t < triangleCount; t++)
        {
            order[t] = t;
            centroids[t] = (vertices[(int)vertexIndices[3 * t]].XYZ + vertices[(int)vertexIndices[3 * t + 1]].XYZ +
                            vertices[(int)vertexIndices[3 * t + 2]].XYZ) / 3f;
        }

        BvhNodes.Clear();
        BvhNodes.Add(new BvhNode { LeftFirst = 0, TriangleCount = triangleCount });
        var pending = new Stack<int>();
        pending.Push(0);
        while (pending.Count > 0)
        {
            var nodeIndex = pending.Pop();
            var node = BvhNodes[nodeIndex];
            int first = node.LeftFirst, count = node.TriangleCount;

            var min = new float3(float.MaxValue);
            var max = new float3(float.MinValue);
            var centroidMin = new float3(float.MaxValue);
            var centroidMax = new float3(float.MinValue);
            for (var i = first; i < first + count; i++)
            {
                var t = order[i];
                for (var corner = 0; corner < 3; corner++)
                {
                    var p = vertices[(int)vertexIndices[3 * t + corner]].XYZ;
                    min = float3.Min(min, p);
                    max = float3.Max(max, p);
                }
                centroidMin = float3.Min(centroidMin, centroids[t]);
                centroidMax = float3.Max(centroidMax, centroids[t]);
            }
            node.Min = min;
            node.Max = max;

            var extent = centroidMax - centroidMin;
            var axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
            if (count <= MAX_LEAF_TRIANGLES || Component(extent, axis) <= 0f)
            {
                BvhNodes[nodeIndex] = node;
                continue;
            }

            // Partition the node's run about the middle of the centroids' extent.
            var split = Component(centroidMin, axis) + Component(extent, axis) * 0.5f;
            int low = first, high = first + count - 1;
            while (low <= high)
            {
                if (Component(centroids[order[low]], axis) < split)
                {
                    low++;
                }
                else
                {
                    (order[low], order[high]) = (order[high], order[low]);
                    high--;
                }
            }
            var leftCount = low - first;
            // Every centroid on one side of the middle can only happen with a zero extent, which
            // was made a leaf above; the halves are still guarded against being empty.
            if (leftCount == 0 || leftCount == count)
                leftCount = count / 2;

            var left = BvhNodes.Count;
            BvhNodes.Add(new BvhNode { LeftFirst = first, TriangleCount = leftCount });
            BvhNodes.Add(new BvhNode { LeftFirst = first + leftCount, TriangleCount = count - leftCount });
            node.LeftFirst = left;
            node.TriangleCount = 0;
            BvhNodes[nodeIndex] = node;
            pending.Push(left);
            pending.Push(left + 1);
        }

        ReorderedIndices = new uint[triangleCount * 3];
        for (var i = 0; i < triangleCount; i++)
            vertexIndices.Slice(3 * order[i], 3).CopyTo(ReorderedIndices.AsSpan(3 * i, 3));
    }

    /// <summary>
    /// Device-local storage copies of the nodes and the reordered indices, recorded as copies from
    /// the staging pool into the command buffer.
    /// </summary>
    public void CreateBuffers(Core.Renderer renderer, StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        NodesBuffer = Upload(renderer, stagingPool, commandBuffer, CollectionsMarshal.AsSpan(BvhNodes), "Bvh.Nodes");
        TrianglesBuffer = Upload(renderer, stagingPool, commandBuffer, ReorderedIndices.AsSpan(), "Bvh.Triangles");
    }

    private static BufferEx Upload<T>(Core.Renderer renderer, StagingPool stagingPool, CommandBuffer commandBuffer, Span<T> data, string name)
        where T : unmanaged
    {
        var size = ByteSize.Of<T>(data.Length);
        var buffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = name,
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
            BufferSize = size,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        var staging = stagingPool.AddStagingBuffer(data);
        commandBuffer.CopyBuffer(staging.VkBuffer, buffer.VkBuffer, size);
        return buffer;
    }

    private static float Component(float3 value, int axis) => axis == 0 ? value.X : axis == 1 ? value.Y : value.Z;

    public void Dispose()
    {
        NodesBuffer?.Dispose();
        TrianglesBuffer?.Dispose();
        NodesBuffer = null;
        TrianglesBuffer = null;
    }
}
