/*
 * Builds GPU vertex and index buffers sized to hold every particle mesh in the library, and hands
 * out per-mesh draw info from a cache keyed by mesh hash. The constructor sums vertex and index
 * counts through Shared.CountMeshTotals, creates device-local buffers with a layout picked by
 * MeshBufferType, then preloads every library mesh. Because the totals are read only at
 * construction, meshes added to AllParticleMeshes afterwards are not counted in the buffer sizes.
 * Shared.PopulateParticleMeshes is what fills AllParticleMeshes from AllFiles.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Particles.MeshBuffers;

public partial class ParticleMeshBuffer
{
    private readonly MeshBufferType _meshBufferType;

    private readonly BufferEx _vertexBuffer;
    private readonly BufferEx _indexBuffer;

    private int _nextVertexOffset;
    private int _nextIndexOffset;
    
    /// <summary>
    /// Keyed by the mesh reference's hash, so two references with equal hashes resolve to one
    /// entry.
    /// </summary>
    private readonly Dictionary<KeyHash, MeshDrawInfo> _drawInfos = new();

    public VertexInput VertexInput { get; }
    /// <summary>
    /// Matches the index buffer below, which is sized in uint elements.
    /// </summary>
    public VkIndexType IndexType => VkIndexType.Uint32;
    
    public ParticleMeshBuffer(
        IGlobalRenderSystem renderSystem,
        MeshBufferType meshBufferType
    ) {
        _meshBufferType = meshBufferType;

        var (totalVertices, totalIndices) = Shared.CountMeshTotals();
        var allocator = renderSystem.DeviceContext.Allocator;

        if (_meshBufferType == MeshBufferType.Position) {
            // One binding and one attribute: location 0 reads a tightly packed float3 position per
            // vertex.
            VertexInput = new VertexInput(1, 1)
                .AddBinding(0, ByteSize.Of<float3>(), VkVertexInputRate.Vertex)
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat);

            _vertexBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = "PositionParticleMeshVertexBuffer",
                BufferSize = ByteSize.Of<float3>(totalVertices),
                BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            });
        }
        else {
            // One interleaved binding with three attributes: position at offset 0, normal after
            // one float3, and UV after two float3s. This must match the field order of
            // PositionNormalUvVertex.
            VertexInput = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<PositionNormalUvVertex>(), VkVertexInputRate.Vertex)
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>(2));

            _vertexBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = "PositionNormalUvParticleMeshVertexBuffer",
                BufferSize = ByteSize.Of<PositionNormalUvVertex>(totalVertices),
                BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            });
        }

        // Both layouts share a single index buffer of 32-bit indices, one slot per counted index.
        _indexBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
            Name = "ParticleMeshIndexBuffer",
            BufferSize = ByteSize.Of<uint>(totalIndices),
            BufferUsage = VkBufferUsageFlags.IndexBuffer | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        // Runs last, after both buffers exist, because it registers every library mesh through
        // GetOrRegister.
        Preload();
    }

    public MeshDrawInfo GetOrRegister(ParticleMeshReference meshRef) {
        // A cached hash returns the stored info; any miss goes to Register.
        return _drawInfos.TryGetValue(meshRef.Hash, out var info) ? info : Register(meshRef);
    }
    public void Preload() {
        foreach(var meshRef in ModLibrary.AllParticleMeshes.GetList())
            GetOrRegister(meshRef);
    }
    
    public static class Shared {
        public static void PopulateParticleMeshes() {
            // Add all of the ParticleMeshReferences to their library
            foreach (var obj in ModLibrary.AllFiles.GetList()) {
                if (obj is not ParticleMeshReference meshRef)
                    continue;
                
                ModLibrary.AllParticleMeshes.Register(meshRef);
            }
        }
        
        /// <summary>
        /// Counts the total number of vertices and indices of all ParticleMeshReferences in the library.
        /// </summary>
        /// <returns>A tuple of the total number of vertices and indices.</returns>
        public static (int TotalVertices, int TotalIndices) CountMeshTotals() {
            var totalVertices = 0;
            var totalIndices = 0;

            foreach (var meshRef in ModLibrary.AllParticleMeshes.GetList()) {
                // References with no mesh or no host mesh are skipped and add nothing to either
                // total.
                if (meshRef.Mesh?.Get().HostMesh is not { } mesh)
                    continue;

                // The vertex count is the length of the position attribute span. For example,
                // meshes with 24 and 8 positions and 36 and 12 indices give totals of 32 and 48.
                totalVertices += mesh.GetVertexSpan<float3>(MeshAttribute.Position).Length;
                totalIndices += (int)mesh.IndexBuffer.Count;
            }

            return (totalVertices, totalIndices);
        }
    }
    
    public enum MeshBufferType
    {
        Position,
        PositionNormalUv,
    }

    /// <summary>
    /// Field order here fixes the attribute offsets used by the PositionNormalUv layout.
    /// </summary>
    private struct PositionNormalUvVertex
    {
        public float3 Position;
        public float3 Normal;
        public float2 UV;
    }
}
