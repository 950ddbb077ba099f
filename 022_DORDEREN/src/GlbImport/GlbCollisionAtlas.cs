using System;
using System.Collections.Generic;
using System.IO;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN.GlbImport;

/// <summary>
/// Gathers the <c>[Hull]</c>-only parts of an import into one glb.
///
/// A part's collision hull is copied, accessor bytes and all, into this shared file, which the bundle
/// lists as host-only.
/// </summary>
public sealed class GlbCollisionAtlas
{
    /// <summary>
    /// Whether no mesh has been added.
    /// </summary>
    public bool IsEmpty => _meshes.Count == 0;

    /// <summary>
    /// Copies <paramref name="meshIndex"/> of <paramref name="loader"/> and returns the name to write
    /// into <c>MeshName</c> in place of the part's normal mesh.
    /// </summary>
    public string Add(GltfLoader loader, int meshIndex, string meshName)
    {
        // Only the first primitive is copied. A mesh with no primitives throws here.
        var primitive = loader.GltfJson.Meshes[meshIndex].Primitives[0];

        var attributes = new Dictionary<string, int>();
        foreach (var (attribute, accessor) in primitive.Attributes)
        {
            // Each attribute gets its own view and accessor in this file, so the stored index
            // points into the atlas, not into the source glb.
            attributes[attribute] = CopyAccessor(loader, accessor, meshName, attribute);
        }

        var newPrimitive = new MeshPrimitive
        {
            Attributes = attributes,
            Mode = primitive.Mode
        };
        // Indices are optional. Without them the copy stays non-indexed and keeps the source draw
        // mode.
        if (primitive.Indices is { } indices)
        {
            newPrimitive.Indices = CopyAccessor(loader, indices, meshName, "index");
        }

        // The name is returned unchanged, so the caller's MeshName matches the atlas mesh.
        _meshes.Add(new Mesh { Name = meshName, Primitives = [newPrimitive] });
        return meshName;
    }

    /// <summary>
    /// Writes the atlas into <paramref name="outputPath"/> and inserts it into the bundle's asset
    /// list. An empty atlas writes nothing.
    /// </summary>
    public void Emit(string setPrefix, PartInputSet set, AssetBundle bundle, string outputPath)
    {
        // A stem of "Tank" gives "Meshes/Tank_CollisionAtlas.glb" under the output path.
        var localPath = set.Stem + "_CollisionAtlas.glb";
        var file = Path.Combine(outputPath, "Meshes", localPath);

        if (IsEmpty)
        {
            // A stale file is only reported. It is never deleted or overwritten.
            if (File.Exists(file))
            {
                Console.WriteLine(setPrefix
                    + $"[WARNING] '{localPath}' is left over from an earlier import - this set has no hull colliders. Delete it.");
            }
            return;
        }

        Write(file);
        Console.WriteLine($"  writing {localPath}");

        // The atlas goes first in the asset list, or second when the set has a MeshAtlasGlb, which
        // leaves index 0 to that entry.
        bundle.Assets.Insert(set.MeshAtlasGlb == null ? 0 : 1,
            new MeshAtlasFileReference { Id = null, LocalPath = $"Meshes/{localPath}", HostOnly = true });
    }

    /// <summary>
    /// Writes the collected meshes as a binary glb to <paramref name="path"/>.
    /// </summary>
    public void Write(string path)
    {
        var gltf = new Gltf
        {
            Asset = new Asset { Version = "2.0", Generator = "DORDEREN GlbToXmlUtility" },
            Buffers = [new Ellatix.GltfApi.Buffer { ByteLength = (int)_buffer.Length }],
            BufferViews = _bufferViews.ToArray(),
            Accessors = _accessors.ToArray(),
            Meshes = _meshes.ToArray()
        };

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        GltfUtility.SaveBinaryModel(gltf, _buffer.ToArray(), path);
    }

    private int CopyAccessor(GltfLoader loader, int accessorIndex, string meshName, string what)
    {
        var gltf = loader.GltfJson;
        var accessor = gltf.Accessors[accessorIndex];

        // Bytes straight into a buffer view would be the sparse encoding's base data, wrong if any
        // index were rewritten.
        if (accessor.Sparse != null)
        {
            throw new Exception(
                $"Collision mesh '{meshName}' stores its {what} data sparsely, which cannot be copied. Re-export it.");
        }

        if (accessor.BufferView is not { } viewIndex)
        {
            throw new Exception($"Collision mesh '{meshName}' has no {what} data.");
        }

        var elementSize = (int)accessor.ElementSize();

        // Interleaved data reads as garbage once it sits in a view of its own.
        var stride = gltf.BufferViews[viewIndex].ByteStride;
        // A missing stride means tightly packed. A float3 position is 12 bytes, so stride 12
        // passes and stride 24 throws.
        if ((stride ?? elementSize) != elementSize)
        {
            throw new Exception(
                $"Collision mesh '{meshName}' stores its {what} data interleaved, which cannot be copied. Re-export it.");
        }

        var span = loader.GetAccessorBufferSpan(accessorIndex);
        // For 100 float3 positions this is 1200 bytes. Any extra bytes in the span are left
        // behind.
        var length = elementSize * accessor.Count;

        if (span.Length < length)
        {
            throw new Exception(
                $"Collision mesh '{meshName}' has {span.Length} bytes of {what} data, short of the {length} its accessor claims.");
        }

        _bufferViews.Add(new BufferView
        {
            Buffer = 0,
            ByteOffset = Append(span.Slice(0, length)),
            ByteLength = length
        });

        // Min and Max travel with the data because glTF requires them on position accessors.
        _accessors.Add(new Accessor
        {
            BufferView = _bufferViews.Count - 1,
            ComponentType = accessor.ComponentType,
            Count = accessor.Count,
            Type = accessor.Type,
            Normalized = accessor.Normalized,
            Min = accessor.Min,
            Max = accessor.Max
        });

        // Every call adds one view and one accessor, so accessor n always uses view n.
        return _accessors.Count - 1;
    }

    private int Append(ReadOnlySpan<byte> bytes)
    {
        // Pads to a 4-byte boundary, so every copied accessor starts aligned for any component
        // type up to 4 bytes. A 6-byte buffer gets 2 zero bytes, and the next copy starts at
        // offset 8.
        while (_buffer.Length % 4 != 0)
        {
            _buffer.WriteByte(0);
        }

        var offset = (int)_buffer.Length;
        _buffer.Write(bytes);
        return offset;
    }

    private readonly List<Accessor> _accessors = [];
    private readonly List<BufferView> _bufferViews = [];
    private readonly List<Mesh> _meshes = [];
    private readonly MemoryStream _buffer = new();
}
