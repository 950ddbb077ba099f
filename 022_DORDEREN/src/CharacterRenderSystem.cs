namespace DORDEREN;

/// <summary>
/// The character rendering the program holds: the shared character render resources and the mesh
/// render system whose glTF systems load the character meshes.
/// </summary>
public class CharacterRenderSystem(CharacterRenderResources resources, SuperMeshRenderSystem meshRenderSystem)
{
    public readonly CharacterRenderResources _resources = resources;
    public readonly SuperMeshRenderSystem _meshRenderSystem = meshRenderSystem;
}
