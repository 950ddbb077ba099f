/*
 * Supplies the static and skinned PBR mesh renderers for InstanceData.
 */
namespace DORDEREN;

public interface IMeshRendererProvider
{
    IMeshRenderer<InstanceData> MeshRendererStaticPbr { get; }
    ISkinnedMeshRenderer<InstanceData> MeshRendererSkinnedPbr { get; }
}
