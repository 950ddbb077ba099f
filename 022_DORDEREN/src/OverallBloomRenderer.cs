/*
 * Coordinates four bloom passes over one render target: a Gaussian and a Kawase renderer, each in
 * a threshold form and a global form. The constructor creates one linear-clamp sampler shared by
 * all four renderers and sends each renderer its starting blur parameters. UpdateShaderPass sends
 * the current field values again and lets every renderer update its per-frame shader data. Render
 * then runs the enabled passes in a fixed order, threshold before global, with a barrier on the
 * colour image after each pass. The debug window edits the fields directly, but the Kawase pass
 * count and height limit reach the renderers only through its update button, which also schedules
 * a renderer rebuild.
 */
namespace DORDEREN;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ImGuiApi;

public class OverallBloomRenderer: IDisposable
{
    private Core.Renderer _renderer;
    private Rendering.RenderTarget _renderTarget;
    /// <summary>
    /// Passed by reference to ImGui.Begin, so closing the window clears it and hides the window on
    /// the next call.
    /// </summary>
    public bool DebugEnabled = false;
    /// <summary>
    /// Global-bloom settings, sent to both global renderers with a threshold of 0.
    /// </summary>
    private float _blurSize = 20f;
    private float _blurScalar = 0.1f;
    private float _blurOriginalScalar = 0.85f;
    /// <summary>
    /// Threshold-bloom settings, sent to both threshold renderers together with _blurThreshold.
    /// </summary>
    private float _blurThresholdSize = 300f;
    private float _blurThresholdScalar = 0.34f;
    private float _blurThresholdOriginalScalar = 1f;
    private float _blurThreshold = 3.0f;
    /// <summary>
    /// Sent as the last argument to both Kawase renderers; no control in the debug window edits it.
    /// </summary>
    private float _blurMixLerp = 0f;
    /// <summary>
    /// Passed to the Kawase renderers at construction and afterwards only through the update
    /// button; the slider allows 1 to 10.
    /// </summary>
    private int _numberOfKawasePasses = 6;
    /// <summary>
    /// In scale-factor mode it is the extent height divided by _heightScaleFactor using integer
    /// division, so 1080 / 16 gives 67.
    /// </summary>
    private int _heightLimit;
    private int _heightScaleFactor = 16;
    /// <summary>
    /// While true, UpdateShaderPass overwrites _blurOriginalScalar with 1 - _blurScalar, so the
    /// default 0.85 becomes 0.9 on the first update.
    /// </summary>
    private bool _adjustAsLerp = true;
    private bool _useScaleFactor = true;

    private int _frameCount;
    
    private VkSampler _linearClampSampler;

    /// <summary>
    /// Debug toggles; the Kawase passes can also be switched on by the game settings, while the
    /// Gaussian passes only run through these toggles.
    /// </summary>
    private bool _renderKawaseGlobalBloom = false;
    private bool _renderKawaseThresholdBloom = false;

    private bool _renderGaussianGlobalBloom = false;
    private bool _renderGaussianThresholdBloom= false;

    private readonly BloomRenderer _globalGaussianBloomRenderer;
    private readonly BloomRenderer _thresholdGuassianBloomRenderer;
    private readonly KawaseBloomRenderer _globalKawaseBloomRenderer;
    private readonly KawaseBloomRenderer _thresholdKawaseBloomRenderer;
    public OverallBloomRenderer(Core.Renderer renderer, Rendering.RenderTarget renderTarget, int frameCount)
    {
        _renderer = renderer;
        _frameCount = frameCount;
        _renderTarget = renderTarget;
        _heightLimit = _renderer.Extent.Height / _heightScaleFactor;

        VkSamplerCreateInfo samplerCI = Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped;
        // Owned by this class and destroyed in Dispose, so the four renderers that share it must
        // not outlive this object.
        _linearClampSampler = _renderer.Device.CreateSampler(samplerCI);

        // The last argument is true for the global renderers and false for the threshold ones.
        _globalGaussianBloomRenderer = new(_renderer, _renderTarget, _linearClampSampler, _frameCount, "GaussianGlobalBloom", true);
        _thresholdGuassianBloomRenderer = new(_renderer, _renderTarget, _linearClampSampler, _frameCount, "GaussianThresholdBloom", false);

        _globalKawaseBloomRenderer = new(_renderer, _renderTarget, _linearClampSampler, _frameCount, "KawaseGlobalBloom", _numberOfKawasePasses, true);
        _thresholdKawaseBloomRenderer = new(_renderer, _renderTarget, _linearClampSampler, _frameCount, "KawaseThresholdBloom", _numberOfKawasePasses, false);

        // Global renderers get a threshold of 0, and the threshold renderers get _blurThreshold.
        _globalKawaseBloomRenderer.SetBlurSettings(_blurSize, _blurScalar, _blurOriginalScalar, 0f, _blurMixLerp);
        _globalGaussianBloomRenderer.SetBlurSettings(_blurSize, _blurScalar, _blurOriginalScalar, 0f);
        _thresholdGuassianBloomRenderer.SetBlurSettings(_blurThresholdSize, _blurThresholdScalar, _blurThresholdOriginalScalar, _blurThreshold);
        _thresholdKawaseBloomRenderer.SetBlurSettings(_blurThresholdSize, _blurThresholdScalar, _blurThresholdOriginalScalar, _blurThreshold, _blurMixLerp);
    }

    public void OnDrawUi(Camera c)
    {
        if (!DebugEnabled) return;

        // ImGui.End is called below whether or not Begin returns true, which ImGui requires.
        if (ImGui.Begin("Overall Bloom Debug"u8, ref DebugEnabled))
        {
            ImGuiHelper.DrawTextWidget("Turn off Blooms in Game Settings to toggle below");

            ImGuiHelper.BeginColumns(2, false);

            ImGuiHelper.DrawCheckbox("Render Kawase Threshold Bloom"u8, ref _renderKawaseThresholdBloom, false);
            ImGuiHelper.DrawCheckbox("Render Kawase Global Bloom"u8, ref _renderKawaseGlobalBloom, false);
            ImGuiHelper.DrawCheckbox("Render Gaussian Threshold Bloom"u8, ref _renderGaussianThresholdBloom);
            ImGuiHelper.DrawCheckbox("Render Gaussian Global Bloom"u8, ref _renderGaussianGlobalBloom);
            ImGuiHelper.EndColumns();
            
            ImGui.Separator();
            ImGuiHelper.DrawTextWidget("Global Blur Settings");
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("Blur Radius"u8, ref _blurSize, false, min: 0.1f, max: 1000f);
            ImGuiHelper.DrawCheckbox("Adjust as Lerp"u8, ref _adjustAsLerp, false);
            ImGuiHelper.DrawFloat("Blur Scalar"u8, ref _blurScalar, false, min: 0f, max: 1f);
            // In lerp mode the original scalar is derived from the blur scalar, so its slider is
            // hidden.
            if (!_adjustAsLerp)
            {
                ImGuiHelper.DrawFloat("Blur Original Scalar"u8, ref _blurOriginalScalar, false, min: 0f, max: 1f);
            }
            ImGuiHelper.EndColumns();

            ImGui.Separator();
            ImGuiHelper.DrawTextWidget("Threshold Blur Settings");
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("Blur Radius"u8, ref _blurThresholdSize, false, min: 0.1f, max: 1000f);
            ImGuiHelper.DrawFloat("Final Blur Scalar"u8, ref _blurThresholdScalar, false, min: 0f, max: 1f);
            ImGuiHelper.DrawFloat("Final Blur Original Scalar"u8, ref _blurThresholdOriginalScalar, false, min: 0f, max: 1f);
            ImGuiHelper.DrawFloat("Blur Threshold"u8, ref _blurThreshold, false, min: 0f, max: 20.0f);
            ImGuiHelper.EndColumns();
            
            ImGui.Separator();
            ImGuiHelper.DrawTextWidget("Kawase Specific Settings");

            ImGuiHelper.BeginColumns(2, false);
            // Edits here only change the fields; the renderers see them only when the button below
            // is pressed.
            ImGuiHelper.DrawInt("Number of Kawase Passes (Requires Rebuild)"u8, ref _numberOfKawasePasses, false, min: 1, max: 10);
            ImGuiHelper.DrawCheckbox("Use Scale Factor (Requires Rebuild)", ref _useScaleFactor);
            if (_useScaleFactor)
            {
                ImGuiHelper.DrawInt("Factor of Downscale Height Limit", ref _heightScaleFactor, false, min: 1, max: 32);
            }
            else
            {
                ImGuiHelper.DrawInt("Downscale Height Limit (0 to turn off)"u8, ref _heightLimit, false, min: 0, max: 1000);
            }
            ImGuiHelper.EndColumns();
            
            // Applies the Kawase pass count and height limit to both Kawase renderers and
            // schedules a rebuild so their resources match.
            if (ImGuiHelper.DrawButton("Update Kawase Pass/Limit (Causes Rebuild)"))
            {
                if (_useScaleFactor)
                {
                    // The limit is recomputed from the current extent, while in manual mode the
                    // typed value is sent unchanged.
                    _heightLimit = _renderer.Extent.Height / _heightScaleFactor;
                }

                _globalKawaseBloomRenderer.SetNumberOfPasses(_numberOfKawasePasses);
                _thresholdKawaseBloomRenderer.SetNumberOfPasses(_numberOfKawasePasses);
                
                _globalKawaseBloomRenderer.SetHeightLimit(_heightLimit);
                _thresholdKawaseBloomRenderer.SetHeightLimit(_heightLimit);
                
                Program.ScheduleRendererRebuild();
            }
        }

        ImGui.End();
    }

    public void Render(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {    
        // The profiler region covers all enabled bloom passes.
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.OverallBloom);
        {

        // Threshold passes run before global ones, and every pass ends with a barrier on the
        // colour image so the next pass, or later work, reads its finished output.
        if (_renderGaussianThresholdBloom)
        {
            _thresholdGuassianBloomRenderer.Render(commandBuffer, viewport, frameIndex);
            commandBuffer.PipelineBarrier2(_renderTarget.ColorImage, Rendering.ImageBarrierInfo.Presets.StorageReadC);
        }

        // The Kawase passes run when either the debug toggle or the matching game setting is on.
        if (_renderKawaseThresholdBloom || GameSettings.Current.Graphics.ThresholdBloom)
        {
            _thresholdKawaseBloomRenderer.Render(commandBuffer, viewport, frameIndex);
            commandBuffer.PipelineBarrier2(_renderTarget.ColorImage, Rendering.ImageBarrierInfo.Presets.StorageReadC);
        }

        if (_renderGaussianGlobalBloom)
        {
            _globalGaussianBloomRenderer.Render(commandBuffer, viewport, frameIndex);
            commandBuffer.PipelineBarrier2(_renderTarget.ColorImage, Rendering.ImageBarrierInfo.Presets.StorageReadC);
        }

        if (_renderKawaseGlobalBloom || GameSettings.Current.Graphics.GlobalBloom)
        {
            _globalKawaseBloomRenderer.Render(commandBuffer, viewport, frameIndex);
            commandBuffer.PipelineBarrier2(_renderTarget.ColorImage, Rendering.ImageBarrierInfo.Presets.StorageReadC);
        }
        }
    }

    public void Dispose()
    {
        _renderer.Device.DestroySampler(_linearClampSampler);
        _thresholdGuassianBloomRenderer.Dispose();
        _thresholdKawaseBloomRenderer.Dispose();
        _globalGaussianBloomRenderer.Dispose();
        _globalKawaseBloomRenderer.Dispose();
    }

    /// <summary>
    /// The new target is kept so that the barriers in Render point at the current colour image.
    /// </summary>
    public void RebuildFrameResources(Rendering.RenderTarget renderTarget)
    {
        _renderTarget = renderTarget;
        _thresholdGuassianBloomRenderer.RebuildFrameResources(renderTarget);
        _thresholdKawaseBloomRenderer.RebuildFrameResources(renderTarget);
        _globalGaussianBloomRenderer.RebuildFrameResources(renderTarget);
        _globalKawaseBloomRenderer.RebuildFrameResources(renderTarget);
    }

    /// <summary>
    /// Every field is sent again on each call, so blur edits from the debug window take effect on
    /// the next call without a rebuild.
    /// </summary>
    public void UpdateShaderPass(int frameIndex)
    {
        // The derived value must be set before the global renderers receive their settings below.
        if (_adjustAsLerp) _blurOriginalScalar = 1f - _blurScalar;
        _thresholdGuassianBloomRenderer.SetBlurSettings(_blurThresholdSize, _blurThresholdScalar, _blurThresholdOriginalScalar, _blurThreshold);
        _globalGaussianBloomRenderer.SetBlurSettings(_blurSize, _blurScalar, _blurOriginalScalar, 0f);
        
        _thresholdKawaseBloomRenderer.SetBlurSettings(_blurThresholdSize, _blurThresholdScalar, _blurThresholdOriginalScalar, _blurThreshold, _blurMixLerp);
        _globalKawaseBloomRenderer.SetBlurSettings(_blurSize, _blurScalar, _blurOriginalScalar, 0f, _blurMixLerp);

        // Each renderer updates its shader data for frameIndex only after receiving the settings
        // above.
        _thresholdGuassianBloomRenderer.UpdateShaderPass(frameIndex);
        _globalGaussianBloomRenderer.UpdateShaderPass(frameIndex);
        _thresholdKawaseBloomRenderer.UpdateShaderPass(frameIndex);
        _globalKawaseBloomRenderer.UpdateShaderPass(frameIndex);
    }
}
