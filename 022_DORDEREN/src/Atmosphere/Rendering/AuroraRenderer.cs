using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN.Atmosphere.Rendering;

/// <summary>
/// Renders one body's aurora for each viewport in three compute passes:
/// - map fills a fixed-size aurora map;
/// - march ray-marches the emission into a flip/flop pair of targets, reprojecting the previous
///   frame's emission when that history is valid;
/// - resolve reads the emission pair back.
/// Each viewport owns its own targets and pipelines. The body's aurora parameters travel in the
/// atmospheric data buffer.
/// </summary>
public class AuroraRenderer
{
    public const int MAP_WIDTH = 2048;
    public const int MAP_HEIGHT = 128;

    // Edge length of a compute workgroup.
    private const int ThreadGroupSize = 8;

    // Extra texels added to the emission area covered by the dispatches.
    private const int EmissionMarginTexels = 4;

    /// <summary>
    /// The range covers the whole TemporalPush: a float4x4 followed by an int.
    /// </summary>
    private static readonly VkPushConstantRange TemporalPushRange = new()
    {
        StageFlags = VkShaderStageFlags.Compute,
        Offset = (ByteSize32)ByteSize.Zero,
        Size = (ByteSize32)ByteSize.Of<TemporalPush>(),
    };

    /// <summary>The period in seconds over which the aurora phase wraps.</summary>
    private const double LoopDurationSeconds = 50_400.0;

    private readonly Core.Renderer _renderer;
    private readonly int _frameCount;

    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;

    private readonly ShaderReference _mapShaderReference;
    private readonly ShaderReference _marchShaderReference;
    private readonly ShaderReference _resolveShaderReference;

    public AuroraRenderer(
        Core.Renderer inRenderer,
        int inFrameCount,
        VkSampler inPointClampSampler,
        VkSampler inLinearClampSampler)
    {
        _renderer = inRenderer;
        _frameCount = inFrameCount;

        _pointClampSampler = inPointClampSampler;
        _linearClampSampler = inLinearClampSampler;

        _mapShaderReference = ModLibrary.Get<ShaderReference>("AuroraMapCompute");
        _marchShaderReference = ModLibrary.Get<ShaderReference>("AuroraMarchCompute");
        _resolveShaderReference = ModLibrary.Get<ShaderReference>("AuroraResolveCompute");
    }

    /// <summary>
    /// Which of the flip and flop emission targets this frame selects, taken from the low bit of the
    /// global frame number.
    /// </summary>
    private static int FrameParity => (int)(Program.FrameNumber & 1);

    /// <summary>Whether aurora rendering is enabled and <paramref name="inBody"/> defines an aurora.</summary>
    public static bool HasAurora(AtmosphericBody inBody)
    {
        return GameSettings.ShowAurora() && inBody.BodyTemplate.GetAurora() is not null;
    }

    /// <summary>The radius of the aurora's top: the body's mean radius plus the aurora's top
    /// altitude.</summary>
    public static float GetTopRadius(AtmosphericBody inBody)
    {
        // This requires the body to define an aurora. Call it only after HasAurora returns true.
        return (float)(inBody.MeanRadius + inBody.BodyTemplate.GetAurora().TopAltitude);
    }

    /// <summary>
    /// Creates one viewport's aurora map and emission targets, each 1x1 when the aurora is turned
    /// off. Call <see cref="RecreateEmission"/> when the viewport's resolution changes.
    /// </summary>
    public ViewportTargets CreateViewportTargets(IViewport inViewport)
    {
        // When the aurora is turned off, the targets are 1x1 so the pipelines still have images to
        // bind.
        VkExtent2D mapExtent = GameSettings.ShowAurora()
            ? new VkExtent2D(MAP_WIDTH, MAP_HEIGHT)
            : new VkExtent2D(1, 1);

        var targets = new ViewportTargets
        {
            Map = RenderImage.CreateColorStorage(
                _renderer,
                $"Atmosphere Aurora Map Viewport {inViewport.ShaderSlot}",
                mapExtent,
                VkFormat.R16G16B16A16Sfloat),
        };

        CreateEmission(inViewport, targets);

        return targets;
    }

    /// <summary>Recreates the emission targets at the viewport's current resolution.</summary>
    public void RecreateEmission(IViewport inViewport, ViewportTargets inTargets)
    {
        // The old pair is disposed before new targets are created under the same names. The
        // history is then cleared because its view-projection refers to the old texel grid.
        inTargets.DisposeEmission();

        CreateEmission(inViewport, inTargets);

        // The history no longer matches the new targets.
        inTargets.HistoryFrame = null;
    }

    private void CreateEmission(IViewport inViewport, ViewportTargets inTargets)
    {
        VkExtent2D emissionExtent = new VkExtent2D(1, 1);
        if (GameSettings.ShowAurora())
        {
            int2 size = inViewport.Size;
            float scale = GameSettings.GetAuroraResolutionScale();
            // The ceiling and the minimum of 1 keep a small scale or a tiny viewport from
            // producing a zero extent. For example, a 1920 x 1080 viewport at scale 0.5 gives 960
            // x 540.
            emissionExtent = new VkExtent2D(
                Math.Max((int)MathF.Ceiling(size.X * scale), 1),
                Math.Max((int)MathF.Ceiling(size.Y * scale), 1));
        }

        int shaderSlot = inViewport.ShaderSlot;
        inTargets.EmissionFlip = RenderImage.CreateColorStorage(
            _renderer,
            $"Atmosphere Aurora Emission Flip Viewport {shaderSlot}",
            emissionExtent,
            VkFormat.R16G16B16A16Sfloat);
        inTargets.EmissionFlop = RenderImage.CreateColorStorage(
            _renderer,
            $"Atmosphere Aurora Emission Flop Viewport {shaderSlot}",
            emissionExtent,
            VkFormat.R16G16B16A16Sfloat);
    }

    /// <summary>
    /// Builds the three aurora pipelines against one viewport's <paramref name="inTargets"/>.
    /// </summary>
    public void BuildPipelines(
        int inShaderSlot,
        ViewportTargets inTargets,
        DescriptorSetLayoutEx inAtmosphereDataSetLayout,
        RenderImage inTransmittanceLut)
    {
        inTargets.MapPass = new ComputePipelineWrapper(
            [inTargets.Map],
            [],
            [],
            [],
            _mapShaderReference,
            [(VkDescriptorSetLayout)inAtmosphereDataSetLayout],
            [],
            _frameCount,
            _renderer,
            $"AuroraRenderer.MapPass.Viewport{inShaderSlot}",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute);

        // The march writes both emission targets and reads the map through the extra sampled-image
        // slot with the linear repeat sampler.
        inTargets.MarchPass = new ComputePipelineWrapper(
            [inTargets.EmissionFlip, inTargets.EmissionFlop],
            [],
            [inTransmittanceLut],
            [],
            _marchShaderReference,
            [(VkDescriptorSetLayout)inAtmosphereDataSetLayout],
            [TemporalPushRange],
            _frameCount,
            _renderer,
            $"AuroraRenderer.MarchPass.Viewport{inShaderSlot}",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [],
            null,
            [],
            [],
            [],
            [inTargets.Map],
            Program.LinearRepeatSampler);

        inTargets.ResolvePass = new ComputePipelineWrapper(
            [inTargets.EmissionFlip, inTargets.EmissionFlop],
            [],
            [inTargets.EmissionFlip, inTargets.EmissionFlop],
            [],
            _resolveShaderReference,
            [(VkDescriptorSetLayout)inAtmosphereDataSetLayout],
            [TemporalPushRange],
            _frameCount,
            _renderer,
            $"AuroraRenderer.ResolvePass.Viewport{inShaderSlot}",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute);
    }

    /// <summary>
    /// Fills the aurora fields of the atmospheric data block from the body's aurora definition.
    /// When the body's magnetosphere defines an aurora, its dipole frame and offset are used and the
    /// storm at the current Universe time shifts the oval latitude and scales the brightness.
    /// </summary>
    public static void FillAuroraData(
        ref ShaderStructs.AtmosphereData atmosphereData,
        AtmosphericBody inBody,
        float3 inPlanetPosition)
    {
        if (!HasAurora(inBody))
        {
            return;
        }

        AuroraReference aurora = inBody.BodyTemplate.GetAurora();

        // If the magnetosphere defines an aurora, the dipole frame, the offset and the storm all
        // come from it. Otherwise the aurora's own pole frame is used, with no offset and a quiet
        // storm.
        doubleQuat dipoleCcf = inBody.BodyTemplate.MagnetosphereReference?.Aurora is not null
            ? inBody.BodyTemplate.MagnetosphereReference.Mag2Ccf
            : aurora.Pole2Ccf;
        double3 offsetCcf = inBody.BodyTemplate.MagnetosphereReference?.Aurora is not null
            ? inBody.BodyTemplate.MagnetosphereReference.OffsetCcf
            : double3.Zero;

        // Rotate the dipole frame into the body's current orientation.
        doubleQuat dipoleCce = doubleQuat.Concatenate(dipoleCcf, inBody.GetCcf2Cce());

        Storm storm = inBody.BodyTemplate.MagnetosphereReference?.Aurora is not null
            ? StormState.Get(inBody, Universe.GetElapsedSeconds())
            : Storm.Quiet;
        // The storm's ring current moves the oval in latitude and scales its brightness. Under
        // Storm.Quiet, any change comes only from what StormState returns for that ring current.
        double ovalLatitude = aurora.OvalLatitude + StormState.ComputeOvalShift(storm.RingCurrent);
        double brightness = aurora.Brightness * StormState.ComputeBrightnessScale(storm.RingCurrent);

        double3 magX = Double3Ex.Transform(double3.UnitX, dipoleCce);
        atmosphereData.AuroraMagXAndOvalLatitude = new float4(
            float3.Pack(ref magX),
            (float)ovalLatitude);
        double3 magY = Double3Ex.Transform(double3.UnitY, dipoleCce);
        atmosphereData.AuroraMagYAndOvalHalfWidth = new float4(
            float3.Pack(ref magY),
            (float)aurora.OvalHalfWidth);
        double3 magZ = Double3Ex.Transform(double3.UnitZ, dipoleCce);
        atmosphereData.AuroraMagZAndBrightness = new float4(
            float3.Pack(ref magZ),
            (float)brightness);
        // The offset is only rotated into the body's current orientation, not translated. It is
        // then added to the planet's position to give the dipole centre.
        double3 offsetCce = Double3Ex.Transform(offsetCcf, inBody.GetCcf2Cce());
        atmosphereData.AuroraDipoleCentreAndTopRadius = new float4(
            inPlanetPosition + float3.Pack(ref offsetCce),
            GetTopRadius(inBody));

        atmosphereData.AuroraGreenAndAfterClouds = new float4(
            aurora.Green.R,
            aurora.Green.G,
            aurora.Green.B,
            0.0f);
        atmosphereData.AuroraRedAndAirglow = new float4(
            aurora.Red.R,
            aurora.Red.G,
            aurora.Red.B,
            (float)aurora.Airglow);
        atmosphereData.AuroraFrameParity = FrameParity;

        // The phase wraps to [0, 1) every 50,400 s. For example, 75,600 s gives 1.5, so the phase
        // is 0.5.
        atmosphereData.AuroraPhase = (float)Utils.GetFractionalPart(Universe.GetElapsedSeconds() / LoopDurationSeconds);
    }

    /// <summary>
    /// Records on <paramref name="inTargets"/> whether the viewport's aurora is active and whether
    /// the camera is above the body's cloud tops, and stores the latter flag in the aurora block.
    /// </summary>
    public static void Prepare(
        ref ShaderStructs.AtmosphereData atmosphereData,
        ViewportTargets inTargets,
        AtmosphericBody inBody,
        double inCameraAltitude,
        float4 inScreenExtents)
    {
        // This reads the brightness that FillAuroraData wrote, so FillAuroraData must run first in
        // the same frame. When the body has no aurora, FillAuroraData returns early and this field
        // keeps whatever the block already held.
        inTargets.Active = atmosphereData.AuroraMagZAndBrightness.W > 0.0f;
        // If clouds are off or the body has none, the cloud top is positive infinity. In that case
        // the camera is never treated as above the clouds.
        inTargets.AfterClouds = inTargets.Active && inCameraAltitude > GetCloudTopAltitude(inBody);
        inTargets.ScreenExtents = inScreenExtents;
        // This overwrites the 0 placeholder that FillAuroraData leaves in the W component.
        atmosphereData.AuroraGreenAndAfterClouds.W = inTargets.AfterClouds ? 1.0f : 0.0f;
    }

    /// <summary>The highest top altitude among the body's cloud layers, or positive infinity when
    /// clouds are turned off or the body has none.</summary>
    private static double GetCloudTopAltitude(AtmosphericBody inBody)
    {
        CloudsReference clouds;
        if (!GameSettings.ShowClouds() || (clouds = inBody.BodyTemplate.CloudsReference) is null)
        {
            return double.PositiveInfinity;
        }

        // If the layer list is empty, the result stays at negative infinity. Any camera altitude
        // then counts as above the clouds.
        double top = double.NegativeInfinity;
        foreach (CloudLayerReference layer in clouds.Layers)
        {
            top = Math.Max(top, layer.TopAltitude);
        }

        return top;
    }

    /// <summary>
    /// Records one viewport's aurora: the map pass over the whole map, then the march and resolve
    /// passes as checkerboard dispatches over the emission texels covering the viewport's screen
    /// extents. Does nothing until the viewport's pipelines are built.
    /// </summary>
    public void Render(
        CommandBuffer inCommandBuffer,
        IViewport inViewport,
        ViewportTargets inTargets,
        AtmosphericBody inBody,
        double3 inPlanetRelativeCameraPosition,
        VkDescriptorSet inAtmosphereDataSet,
        ByteSize inAtmosphereDataOffset,
        RenderImage inTransmittanceLut)
    {
        // Until BuildPipelines has run, and after DestroyPipelines, this returns without recording
        // anything.
        if (inTargets is null || inTargets.MapPass is null || inTargets.MarchPass is null || inTargets.ResolvePass is null)
        {
            return;
        }

        using GpuRegion region = inCommandBuffer.TagRegion(Profiler.GpuTag.Aurora);

        TemporalPush temporalPush = UpdateHistory(inViewport.GetCamera(), inTargets, inBody, inPlanetRelativeCameraPosition);
        RenderImage emission = inTargets.CurrentEmission;
        // The capacity of four matches the largest batch, which is the march with two emission
        // targets, the map and the transmittance LUT.
        BarrierBatch barrierBatch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);
        int2 screenSize = inViewport.Size;
        float4 extents = inTargets.ScreenExtents;
        // Both sizes are rounded up to whole workgroups. For example, a 1920 px wide viewport with
        // extents from 0 to 0.5 covers 960 px, which is already 120 groups of 8. Content with a
        // width of 1001 px would round up to 1008.
        float width = MathF.Ceiling(screenSize.X * (extents.Z - extents.X) / ThreadGroupSize) * ThreadGroupSize;
        float height = MathF.Ceiling(screenSize.Y * (extents.W - extents.Y) / ThreadGroupSize) * ThreadGroupSize;
        // This converts screen pixels into emission texels and adds a margin. For example, 1920
        // screen px with a 960 px emission width and the full extents gives 1920 * 960 / 1920 + 4
        // = 964 texels.
        float mapTexelsX = width * emission.Width / screenSize.X + EmissionMarginTexels;
        float mapTexelsY = height * emission.Height / screenSize.Y + EmissionMarginTexels;

        using (inCommandBuffer.TagRegion(Profiler.GpuTag.AuroraMap))
        {
            // The map is written from scratch each frame, so this barrier only has to order the
            // write after earlier reads.
            barrierBatch.Add(
                inTargets.Map,
                ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.SubmitAndFlush(inCommandBuffer);

            inTargets.MapPass.BindPipeline(
                inCommandBuffer,
                inViewport.ShaderSlot,
                [inAtmosphereDataSet],
                [(ByteSize32)inAtmosphereDataOffset]);

            // 2048 / 8 = 256 and 128 / 8 = 16, so the map is dispatched in whole groups with no
            // remainder.
            inCommandBuffer.Dispatch(
                MAP_WIDTH / ThreadGroupSize,
                MAP_HEIGHT / ThreadGroupSize,
                1);
        }

        using (inCommandBuffer.TagRegion(Profiler.GpuTag.AuroraRaymarching))
        {
            barrierBatch.Add(
                inTargets.EmissionFlip,
                ImageBarrierInfo.Presets.StorageReadWriteC);
            barrierBatch.Add(
                inTargets.EmissionFlop,
                ImageBarrierInfo.Presets.StorageReadWriteC);
            // The march samples the map just written, so the map must be transitioned for reading
            // after the map dispatch.
            barrierBatch.Add(inTargets.Map, ImageBarrierInfo.Presets.StorageReadC);
            barrierBatch.Add(inTransmittanceLut, ImageBarrierInfo.Presets.StorageReadC);
            barrierBatch.SubmitAndFlush(inCommandBuffer);

            inTargets.MarchPass.BindPipeline(
                inCommandBuffer,
                inViewport.ShaderSlot,
                [inAtmosphereDataSet],
                [(ByteSize32)inAtmosphereDataOffset],
                temporalPush);

            // The march covers two more texels on each axis than the resolve. This gives the
            // resolve valid emission to read past the edge of its own area.
            DispatchCheckerboard(inCommandBuffer, mapTexelsX + 2f, mapTexelsY + 2f);
        }

        using (inCommandBuffer.TagRegion(Profiler.GpuTag.AuroraResolve))
        {
            // The resolve reads the emission the march has just written, so both targets are
            // barriered again between the two passes.
            barrierBatch.Add(
                inTargets.EmissionFlip,
                ImageBarrierInfo.Presets.StorageReadWriteC);
            barrierBatch.Add(
                inTargets.EmissionFlop,
                ImageBarrierInfo.Presets.StorageReadWriteC);
            barrierBatch.SubmitAndFlush(inCommandBuffer);

            inTargets.ResolvePass.BindPipeline(
                inCommandBuffer,
                inViewport.ShaderSlot,
                [inAtmosphereDataSet],
                [(ByteSize32)inAtmosphereDataOffset],
                temporalPush);

            DispatchCheckerboard(inCommandBuffer, mapTexelsX, mapTexelsY);
        }
    }

    /// <summary>
    /// Builds the push constants that reproject the previous frame's emission for one viewport,
    /// then stores this frame's world-to-planet transform and view-projection as the history. The
    /// reprojection is valid only when the history was recorded on the previous frame for the same
    /// body.
    /// </summary>
    private static TemporalPush UpdateHistory(
        Camera inCamera,
        ViewportTargets inTargets,
        AtmosphericBody inBody,
        double3 inPlanetRelativeCameraPosition)
    {
        double4x4 worldToPlanet = double4x4.CreateTranslation(inPlanetRelativeCameraPosition)
            * double4x4.CreateFromQuaternion(inBody.GetCce2Ccf());

        TemporalPush push = new TemporalPush();

        // Checking FrameNumber > 0 first means FrameNumber - 1 is never evaluated on frame zero.
        // History counts only if it was written on exactly the previous frame for the same body. A
        // skipped frame, a new body or a reset history starts the accumulation fresh with
        // HistoryValid left at 0.
        if (Program.FrameNumber > 0
            && inTargets.HistoryFrame == Program.FrameNumber - 1
            && ReferenceEquals(inTargets.HistoryBody, inBody))
        {
            double4x4.Invert(inTargets.PreviousWorldToPlanet, out var previousPlanetToWorld);
            // Applied to a row vector, this takes a point from this frame's world space into
            // planet space, then back into the previous frame's world space. The previous
            // view-projection then places that point in last frame's screen. This keeps the
            // reprojection fixed to the rotating planet rather than to the camera.
            double4x4 delta = worldToPlanet * previousPlanetToWorld;

            // HistoryValid tells the shaders whether Reprojection may be used. Otherwise
            // Reprojection stays at its default value.
            push.Reprojection = float4x4.Pack(ref delta) * inTargets.PreviousViewProjection;
            push.HistoryValid = 1;
        }

        // The history is overwritten only after the push has been built from the old values.
        // Moving these lines above the check would make every reprojection compare the frame with
        // itself.
        inTargets.HistoryFrame = Program.FrameNumber;
        inTargets.HistoryBody = inBody;
        inTargets.PreviousWorldToPlanet = worldToPlanet;
        inTargets.PreviousViewProjection = inCamera.MVP.view * inCamera.MVP.projection;

        return push;
    }

    /// <summary>Dispatches workgroups over half the requested columns plus one, and over all the
    /// requested rows.</summary>
    private static void DispatchCheckerboard(CommandBuffer inCommandBuffer, float inTexelsX, float inTexelsY)
    {
        // Each dispatched thread covers two columns of the checkerboard, so only half the columns
        // are needed, plus one for the odd column at the edge. For example, 964 texels becomes
        // ceil(482 + 1) / 8, which is 61 groups across. 964 rows become 121 groups down.
        inCommandBuffer.Dispatch(
            (int)MathF.Ceiling((MathF.Ceiling(inTexelsX / 2f) + 1f) / ThreadGroupSize),
            (int)MathF.Ceiling(inTexelsY / ThreadGroupSize),
            1);
    }

    /// <summary>
    /// One viewport's aurora targets and the pipelines that write and read them. The emission pair
    /// alternates by frame parity.
    /// </summary>
    public sealed class ViewportTargets : IDisposable
    {
        public RenderImage Map;

        public RenderImage EmissionFlip;

        public RenderImage EmissionFlop;

        public ComputePipelineWrapper MapPass, MarchPass, ResolvePass;

        /// <summary>Whether the aurora's brightness is positive this frame.</summary>
        public bool Active;

        /// <summary>Whether the aurora is active and the camera is above the body's cloud
        /// tops.</summary>
        public bool AfterClouds;

        /// <summary>The viewport's screen extents as prepared for this frame.</summary>
        public float4 ScreenExtents;

        /// <summary>The frame on which <see cref="HistoryBody"/>,
        /// <see cref="PreviousWorldToPlanet"/> and <see cref="PreviousViewProjection"/> were
        /// recorded, or null when there is no history.</summary>
        public ulong? HistoryFrame;
        public AtmosphericBody HistoryBody;
        public double4x4 PreviousWorldToPlanet;
        public float4x4 PreviousViewProjection;

        /// <summary>The emission target selected by this frame's parity.</summary>
        public RenderImage CurrentEmission => FrameParity == 0 ? EmissionFlip : EmissionFlop;

        public void DestroyPipelines(Device inDevice)
        {
            MapPass?.Destroy(inDevice);
            MarchPass?.Destroy(inDevice);
            ResolvePass?.Destroy(inDevice);
            // The passes are cleared so that Render skips this viewport and a second call here
            // does not destroy them again.
            MapPass = null;
            MarchPass = null;
            ResolvePass = null;
        }

        /// <summary>Disposes the emission pair, leaving the map.</summary>
        public void DisposeEmission()
        {
            EmissionFlip?.Dispose();
            EmissionFlop?.Dispose();
        }

        public void Dispose()
        {
            Map?.Dispose();
            DisposeEmission();
        }
    }

    /// <summary>Push constants for the march and resolve passes: the reprojection from the previous
    /// frame and whether it is valid.</summary>
    private struct TemporalPush
    {
        public float4x4 Reprojection;

        public int HistoryValid;
    }
}
