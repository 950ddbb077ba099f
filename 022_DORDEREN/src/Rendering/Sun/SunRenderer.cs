/*
 * Draws the sun as a glTF sphere mesh whose scale and position come from UpdateShaderData, and
 * draws it only while the main viewport's camera is closer to the sun than StartShowingDist.
 */
using Ellatix.Numerics;
using System.Runtime.CompilerServices;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Sun;
using DORDEREN.Rendering.Planet;
using DORDEREN.Rendering.Atmosphere;
using Ellatix.Monitor;
using Ellatix.Logging;
using DORDEREN.Rendering.Thumbnails;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN.Rendering.Sun;

public partial class SunRenderer
{
    private readonly SunMeshRenderable _sphereMesh;

    private readonly MeshRenderTechnique _renderer;

    private const double EARTH_RADIUS = 6.371e+06;

    public SunRenderer(IGlobalRenderSystem context, SuperMeshRenderSystem meshRenderSystem)
    {
        _renderer = CreateMeshRenderer(context, meshRenderSystem);
        // The technique is rebuilt before the mesh renderable registers its meshes with it.
        _renderer.Rebuild();

        _sphereMesh = new SunMeshRenderable(_renderer, "SunSurfaceGlb");
    }
    
    public readonly static double MeshRadius = 5.5 * Universe.WorldSun.MeanRadius;

    /// <summary>
    /// This is sixteen mesh radii, which is 16 × 5.5 = 88 sun mean radii.
    /// </summary>
    public readonly static double StartShowingDist = 16.0 * MeshRadius;

    public readonly static  double OrbitCamDistPow = MeshRadius / EARTH_RADIUS * 0.5 / 20.0;
    
    public void UpdateShaderData(float radius, float3 pos, Viewport viewport)
    {
        // A uniform scale by radius is combined with a translation to pos, and the result replaces
        // the previous transform entirely.
        _sphereMesh.Transform = float4x4.CreateScale(radius) * float4x4.CreateTranslation(pos);
    }

    public void Draw()
    {
        // get main Viewport for distance, we don't want the ocular Viewport view here
        Camera camera = Program.MainViewport.GetCamera();
        double camFromBodyPosLength = camera.GetPositionEgo(Universe.WorldSun).Length();
        
        if (camFromBodyPosLength < StartShowingDist)
        {
            _sphereMesh.Draw();
        }
    }

    public void Rebuild()
    {
        _renderer.Rebuild();
    }

    public void Dispose()
    {
        // The mesh is disposed first because it unregisters its handles through this technique's
        // bucket system.
        _sphereMesh.Dispose();
        _renderer.Dispose();
    }
}
