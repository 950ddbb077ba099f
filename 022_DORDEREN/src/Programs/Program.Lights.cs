using Ellatix.Numerics;
using Ellatix.VulkanApi;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

/// <summary>
/// The frame's lights and shadows. Each frame the light system's lists start empty, each viewport's
/// render data fills them (the parts' light modules among them), and the lights, the Sun's direction
/// and the shadow matrices go to the shaders; before the main viewport's scene, in the order of the
/// GPU profiler's tags: the opaque depth and normal pre-pass, the ambient occlusion read from it,
/// the light passes (the light system's shadow atlas and culling), the Sun's terrain shadow map and
/// the cascaded shadow map; then the opaque pass samples them. Ray tracing is not joined.
/// </summary>
public partial class Program
{
    private static bool _sunShadowMapCleared;

    /// <summary>
    /// After a viewport's render data made its light instances: the light system's work for it
    /// and its forward lights and Sun direction in its lighting block; for the main viewport also
    /// its clustered lights and the matrices of the cascades and of the terrain shadow (while
    /// terrain shadows are on).
    /// </summary>
    private void UpdateLightsAndShadows(Viewport inViewport, int inFrameIndex)
    {
        LightSystem.OnFrame(inViewport, GetPlayerDeltaTime());
        ref var lighting = ref GlobalShaderBindings.LightingData(inViewport.Index);
        LightSystem.WriteForwardLights(inViewport, ref lighting);
        lighting.SunDirection = SunDirection(inViewport.GetCamera());
        if (inViewport != MainViewport) return;
        var camera = GetMainCamera();
        var sunPositionEgo = camera.GetPositionEgo(Universe.WorldSun);
        LightSystem.UpdateRenderResources(MainViewport, inFrameIndex);
        _csmSystem.UpdateUniforms(camera, sunPositionEgo, inFrameIndex);
        if (GameSettings.ShowTerrainShadows())
            SunShadowSystem.UpdateUniforms(MainViewport, float3.Pack(sunPositionEgo), inFrameIndex);
    }

    /// <summary>The direction from the camera towards the Sun; w 0 while the camera's nearby body stands in the way, else 1.</summary>
    private static float4 SunDirection(Camera inCamera)
    {
        var sun = inCamera.GetPositionEgo(Universe.WorldSun);
        var direction = double3.Normalize(sun);
        var hidden = inCamera.NearbyCelestial is { } body && !ReferenceEquals(body, Universe.WorldSun)
            && SunShadowSystem.RaySphere(inCamera.GetPositionEgo(body), body.MeanRadius, double3.Zero, direction) is { X: >= 0 } hit
            && hit.X < sun.Length();
        return new float4(float3.Pack(direction), hidden ? 0f : 1f);
    }

    /// <summary>
    /// Before the main viewport's scene (the super mesh system's camera set): the opaque
    /// pre-pass; the ambient occlusion while the setting is on; the light system's shadow atlas
    /// (drawn while its shadows are on) and light culling; the Sun's terrain shadow map while
    /// terrain shadows are on, drawn by the planet renderer (without one nothing draws into it, so it
    /// is only cleared once, for its readers); the cascades, into which the part models draw while
    /// vessel shadows are on. Other viewports read the unshadowed cascades and the light system's
    /// secondary set.
    /// </summary>
    private void RecordLightsAndShadows(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        if (inViewport != MainViewport) return;
        PrePassRenderer.Render(inCommandBuffer, inViewport, inFrameIndex, SuperMeshRenderSystem, RaytracingRenderer!);
        var camera = inViewport.GetCamera();
        if (GameSettings.ShowAmbientOcclusion())
            AmbientOcclusionRenderer.Render(inCommandBuffer, camera.MVP.projection, camera.MVP.view);
        using (inCommandBuffer.TagRegion(Profiler.GpuTag.LightPasses))
        {
            LightSystem.RenderShadowPass(inCommandBuffer, inViewport, inFrameIndex);
            LightSystem.DispatchComputePasses(inCommandBuffer, inViewport, inFrameIndex);
        }
        if (GameSettings.ShowTerrainShadows() && (_planetRenderer is not null || !_sunShadowMapCleared))
        {
            using var sunShadow = inCommandBuffer.TagRegion(Profiler.GpuTag.SunShadow);
            SunShadowSystem.TerrainShadowMap.BeginDepthPass(inCommandBuffer);
            _planetRenderer?.RenderSunShadow(inCommandBuffer, inViewport, inFrameIndex);
            SunShadowSystem.TerrainShadowMap.EndDepthPass(inCommandBuffer);
            _sunShadowMapCleared = true;
        }
        using (inCommandBuffer.TagRegion(Profiler.GpuTag.CascadedShadows))
        {
            foreach (var cascade in _csmSystem.CascadesToRenderThisFrame)
            {
                _csmSystem.BeginCascade(inCommandBuffer, cascade);
                if (GameSettings.ShowVesselInCascadeShadows())
                    PartModelRenderer.DepthData.AddCommandsCSM(inCommandBuffer, inViewport, inFrameIndex, cascade);
                _csmSystem.EndCascade(inCommandBuffer, cascade);
            }
            _csmSystem.DispatchPostFilterPass(inCommandBuffer);
        }
        SetViewport(inCommandBuffer);
    }

    /// <summary>
    /// At the start, once the part models' pipelines are built: the static objects' pre-pass
    /// pipeline (their colour pipelines need the planet renderer), the ambient occlusion's textures
    /// and pipelines for the pre-pass targets, and the part models as shadow casters of the light
    /// system's atlas.
    /// </summary>
    private void BuildLightsAndShadows()
    {
        StaticObjectRenderer.BuildPrePass();
        RebuildAmbientOcclusion();
        LightSystem.RegisterShadowCasterProvider(new PartModelShadowCasterProvider(MainViewport));
    }

    /// <summary>
    /// In the renderer's rebuild (a size or sample count change, the device idle), before the
    /// pipelines drawing into the pre-pass: its targets, the light system's cluster buffers and
    /// images, the ambient occlusion's textures (when the pre-pass images changed) and the static
    /// objects' pipelines.
    /// </summary>
    private void RebuildLightsAndShadows()
    {
        PrePassRenderer.Rebuild();
        LightSystem.Rebuild();
        RebuildAmbientOcclusion();
        StaticObjectRenderer.Rebuild();
    }

    private void RebuildAmbientOcclusion() => AmbientOcclusionRenderer.Rebuild(
        PrePassRenderer.OpaquePrePassData.DepthTextureForSampling.Texture, PrePassRenderer.OpaquePrePassData.NormalTextureForSampling.Texture);

    /// <summary>
    /// The cascaded shadow map debug window's request (a new cascade count): the device idle, the
    /// system built again with its current settings (its window left open), the super mesh
    /// system's shadow techniques pointed at it and the renderer rebuilt.
    /// </summary>
    private void RebuildShadowRenderer()
    {
        _shadowRendererRebuildScheduled = false;
        _renderer.Device.WaitIdle();
        var old = _csmSystem;
        _csmSystem = new CascadedShadowSystem(this, TextureSystem, TextureSystem.AddSampler(PointClampedSampler), TextureSystem.AddSampler(LinearClampedSampler),
            old.CurrentSettings) { DebugWindowEnabled = old.DebugWindowEnabled };
        old.Dispose();
        SuperMeshRenderSystem.PassContext.ShadowMapPass = _csmSystem;
        RebuildRenderer(true);
    }
}
