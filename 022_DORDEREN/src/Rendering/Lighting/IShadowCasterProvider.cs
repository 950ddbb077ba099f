using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Plugs an object category (terrain patches, individual spacecraft, ...) into shadow pipeline,
/// so <see cref="KssLightingSystem"/> can render any object category.
/// </summary>
public interface IShadowCasterProvider
{
    /// <summary>
    /// Human-readable name for applied debug label, e.g. `"Spacecraft"` or `"Terrain"`.
    /// </summary>
    public string DebugName { get; }

    /// <summary>
    /// GPU profiler tag bracketing this provider's shadow draw commands.
    /// </summary>
    public ProfilerTag ShadowTag { get; }

    /// <summary>
    /// CPU-side cost of <see cref="PrepareShadowCasters"/>, feeding the lighting system's CPU timing/debug state.
    /// </summary>
    public CpuPhaseTimer TimerPrepare { get; }

    /// <summary>
    /// CPU-side cost of recording <see cref="DrawShadowCastersForLight"/> into the command buffer for one cube-map face, complementing the GPU-side <see cref="ShadowTag"/> ranges.
    /// </summary>
    public CpuPhaseTimer TimerDraw { get; }

    /// <summary>
    /// Clears the <see cref="TimerDraw"/> and <see cref="TimerPrepare"/> worst-case counters.
    /// </summary>
    public void ResetWorstTimer();

    /// <summary>
    /// `true` when this provider has casters for, at least, one shadow-casting light this frame, so the lighting system can skip the whole shadow pass when everything reports `false`.
    /// Must be readable between <see cref="PrepareShadowCasters"/> and the matching <see cref="FinishShadowCasters"/> call.
    /// </summary>
    public bool HasDraws { get; }

    /// <summary>
    /// Sets up any per-frame machinery (instance/draw-command builders, per-light buckets, VP arrays) and runs casting predicates.
    /// The span is <see cref="KssLightingSystem"/>'s shadow-casting list and its index is the lighting system's shadow-map slice.
    /// </summary>
    /// <param name="inCastingLights">Shadow-casting lights this frame.</param>
    /// <param name="inFrameIndex">Frame slot whose GPU resources are rebuilt, or `-1` when all frames in flight rebuild together.</param>
    public bool PrepareShadowCasters(ReadOnlySpan<Light> inCastingLights, int inFrameIndex);

    /// <summary>
    /// Draws all casters covering one shadow-casting light's face.
    /// </summary>
    /// <param name="inCmdBuffer">Command buffer recording graphics pipeline shadow passes.</param>
    /// <param name="inVpSet">Descriptor set holding this provider's GPU-side shadow VP.</param>
    /// <param name="inFaces">Cube-map faces to render for light.</param>
    /// <param name="inLightIndex">Shadow-map slice this light writes.</param>
    /// <param name="inFrameIndex">Frame slot being drawn.</param>
    public void DrawShadowCastersForLight(CommandBuffer inCmdBuffer, VkDescriptorSet inVpSet, ReadOnlySpan<ShadowFaceDrawInfo> inFaces, int inLightIndex, int inFrameIndex);

    /// <summary>
    /// Clean-up hook invoked once per frame after all <see cref="DrawShadowCastersForLight"/> calls have been issued.
    /// </summary>
    public void FinishShadowCasters();

    /// <summary>
    /// If `true`, <see cref="PrepareShadowCasters"/> runs in `Update`, one frame ahead of `Render`, and the lighting system consumes its result from the next frame.
    /// If `false`, frame is prepared in `Render` and consumed immediately.
    /// </summary>
    /// <remarks>
    /// Only safe when the casting set is stable in composition across frames and when the render-time frame correction is too: decoupling makes both decisions act on `Update`-time state.
    /// Defaults to `false`.
    /// </remarks>
    public bool PreparesInUpdatePhase => false;
}
