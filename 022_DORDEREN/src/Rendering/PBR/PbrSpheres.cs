/*
 * Renders the MetalRoughSpheres static mesh with a PBR technique that carries its own vertex and
 * fragment shaders, placed relative to the controlled vehicle. The constructor builds and rebuilds
 * the technique before creating the mesh on it, and Draw recomputes the mesh transform every
 * frame.
 */
using Ellatix.Numerics;

namespace DORDEREN.Rendering.PBR;

public partial class PbrSpheres
{
    public PbrSpheres(RenderCore.IGlobalRenderSystem context, SuperMeshRenderSystem meshRenderSystem)
    {
        _renderer = CreateMeshRenderer(context, meshRenderSystem);
        _renderer.Rebuild();
        _mesh = new(_renderer, (Core.AssetName)"MetalRoughSpheres", null, true);
    }

    /// <summary>
    /// A static lit mesh technique in the main opaque pass, with the spheres' shaders.
    /// </summary>
    private static MeshRenderTechnique CreateMeshRenderer(RenderCore.IGlobalRenderSystem context, SuperMeshRenderSystem meshRenderSystem)
    {
        var technique = meshRenderSystem.CreatePbrTechnique(meshRenderSystem.PassContext.MainOpaquePass, false);
        Utils.SetShaderFromMod(technique.PipelineWrapper, context.DeviceContext.Device, VERT_SHADER_NAME);
        Utils.SetShaderFromMod(technique.PipelineWrapper, context.DeviceContext.Device, FRAG_SHADER_NAME);
        return technique;
    }

    public void Rebuild() => _renderer.Rebuild();

    public void Draw(Viewport viewport)
    {
        var v = Program.ControlledVehicle;
        if (v is null || v.GetWorldMatrix(viewport.GetCamera()) is null)
        {
            // A zero scale collapses every vertex to one point, so the spheres disappear while
            // Draw still runs the same path.
            _mesh.Transform = float4x4.CreateScale(0f);
        }
        else _mesh.Transform = _xTranslation * v.GetWorldMatrix(viewport.GetCamera())!.Value;

        _mesh.Draw();
    }

    public void Dispose()
    {
        // The mesh was created on the renderer, so it is released first.
        _mesh.Dispose();
        _renderer.Dispose();
    }

    private readonly StaticMeshRenderable _mesh;
    private readonly MeshRenderTechnique _renderer;
    private const string VERT_SHADER_NAME = "ModelVert";
    private const string FRAG_SHADER_NAME = "PbrSphereFrag";
    /// <summary>
    /// Multiplied with the vehicle's world matrix in Draw to offset the spheres 20 units along x.
    /// </summary>
    private readonly float4x4 _xTranslation = float4x4.CreateTranslation(20f, 0f, 0f);
}
