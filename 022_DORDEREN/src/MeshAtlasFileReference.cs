using Ellatix.GltfApi;

namespace DORDEREN;

/// <summary>
/// A glTF file holding many meshes. Every node with a mesh becomes a <see cref="MeshReference"/>
/// named after the node, which is how parts, objects and colliders refer to them.
/// </summary>
public class MeshAtlasFileReference : MeshFileReference
{
    internal override void DoLoad()
    {
        using var gltf = new GltfLoader(ModPath);
        foreach (var node in gltf.GltfJson.Nodes ?? [])
        {
            if (node.Mesh is not { } meshIndex || string.IsNullOrEmpty(node.Name))
                continue;

            var mesh = new MeshReference { Id = node.Name, Interleaved = Interleaved, Simple = Simple };
            mesh.OnDataLoad(Mod);

            // A name that another mesh holds already keeps the first one.
            if (!ModLibrary.Register(mesh))
                continue;

            mesh.Load(gltf, meshIndex, !HostOnly);
        }
    }
}
