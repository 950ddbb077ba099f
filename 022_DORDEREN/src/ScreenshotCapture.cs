using System;
using System.IO;
using System.Threading.Tasks;
using Ellatix.Logging;
using DORDEREN.Rendering;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN
{
    /// <summary>
    /// Handles high-resolution screenshot capture by temporarily rebuilding renderer
    /// resources at a larger size, copying the result to a staging buffer, and
    /// saving it as a PNG file.
    /// </summary>
    public class ScreenshotCapture : RenderCore.IRenderPassInfo
    {
        /// <summary>
        /// State of the current screenshot capture.
        ///   ArmSwapchainGrab  - copy the game's real swapchain image (with UI) out at swapchain size.
        ///   PendingHiRes      - re-render the 3D image offscreen at an integer multiple of the
        ///                       game viewport, composite, and copy out.
        /// </summary>
        private enum State
        {
            /// <summary>
            /// Warming counts down the settling frames. CaptureFrame is the frame whose output is
            /// copied and saved.
            /// </summary>
            Idle = 0, ArmSwapchainGrab = 1, PendingHiRes = 2, Warming = 3, CaptureFrame = 4,
        }

        /// <summary>Maximum scale factor supported for high resolution capture.</summary>
        private const int MAX_SCALE = 8;

        /// <summary>Default frames to render before capture, so TAA/bloom history and the adaptive shadow estimate settle.</summary>
        private const int DEFAULT_WARMUP_FRAMES = 30;

        /// <summary>Folder under Documents where user file exports should live.</summary>
        private const string EXPORTS_FOLDER = "exports";

        /// <summary>Screenshot folder name placed under the exports folder.</summary>
        private const string SCREENSHOTS_FOLDER = "screenshots";

        private static string ScreenshotsFolderPath
        {
            get
            {
                return Path.Combine(Constants.DocumentsFolderPath, EXPORTS_FOLDER, SCREENSHOTS_FOLDER);
            }
        }

        private readonly Core.Renderer _renderer;
        private readonly ShaderReference[] _compositeShaders;
        private readonly VkSampler _sampler;
        private readonly VkPushConstantRange _pushConstantRange;

        /// <summary>Whether a screenshot capture is currently in progress.</summary>
        public bool IsActive => _state != State.Idle;

        /// <summary>
        /// Request moves the state to ArmSwapchainGrab or PendingHiRes. OnPrepareFrame moves
        /// PendingHiRes to Warming or CaptureFrame. OnPostRender or Abort returns it to Idle.
        /// </summary>
        private State _state = State.Idle;
        private int _scale = 1;
        private int _warmupFramesRemaining;
        private bool _keepHud;

        /// <summary>UI toggle state saved before a 'ui'-free capture hides the HUD.</summary>
        private bool _savedDrawUi;
        /// <summary>
        /// DrawUI is restored only when this class changed it, so a HUD the user hid stays hidden.
        /// </summary>
        private bool _drawUiForced;

        /// <summary>Whether the pending high-res capture went through a renderer rebuild.</summary>
        private bool _armedWithRebuild;

        /// <summary>Extent of the current capture frame (offscreen target or swapchain).</summary>
        private VkExtent2D _captureExtent;

        private RenderImage? _captureImage;
        private ScreenspaceRenderer? _captureComposite;
        private BufferEx _stagingBuffer;
        private bool _hasStagingBuffer;

        // Storage for temporarily rebuilt renderer create-info pointers
        private PtrOwner<VkPipelineRenderingCreateInfo>? _renderingCreateInfoPtr;
        private PtrOwner<VkFormat>? _colorFormatPtr;
        private PtrOwner<VkPipelineMultisampleStateCreateInfo>? _multisampleStatePtr;
        private PtrOwner<VkRenderingAttachmentInfo>? _colorInfoPtr;

        private bool _copyRecordedThisFrame;

        /// <summary>
        /// Creates a new screenshot capture handler.
        /// </summary>
        /// <param name="renderer">The renderer to use for capture.</param>
        /// <param name="compositeShaders">Shader references for the composite renderer.</param>
        /// <param name="sampler">Sampler for the composite renderer.</param>
        /// <param name="pushConstantRange">Push constant range for the composite renderer.</param>
        public ScreenshotCapture(
            Core.Renderer renderer,
            ShaderReference[] compositeShaders,
            VkSampler sampler,
            VkPushConstantRange pushConstantRange)
        {
            _renderer = renderer;
            _compositeShaders = compositeShaders;
            _sampler = sampler;
            _pushConstantRange = pushConstantRange;
        }

        /// <summary>
        /// Requests a high-resolution screenshot at the specified scale.
        /// The actual capture will happen on a later frame.
        /// </summary>
        /// <param name="scale">The scale multiplier (clamped to 1..MAX_SCALE).</param>
        /// <param name="flags">Space or comma separated flags: ui, hud, warm=N.</param>
        public void Request(int scale, string flags)
        {
            // Only one capture can run at a time, and options are not queued.
            if (_state != State.Idle)
            {
                Log.Warning("Screenshot: a capture is already in progress");

                return;
            }

            if (Program.EditorFlag)
            {
                Log.Warning("Screenshot: not available in the editor");

                return;
            }

            var includeUi = false;
            _keepHud = false;

            // Cheap DOF/SSR converge in a frame or two; the adaptive shadow and exposure
            // estimates need longer (their history weight is 0.95/frame).
            _warmupFramesRemaining = scale > 1 ? DEFAULT_WARMUP_FRAMES : 0;

            // Flags are processed in order, so a later warm=N replaces an earlier one. A warm=
            // value that does not parse as an integer falls through to the unknown-flag warning.
            foreach (var flag in flags.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (flag.Equals("ui", StringComparison.OrdinalIgnoreCase))
                {
                    includeUi = true;
                }
                else if (flag.Equals("hud", StringComparison.OrdinalIgnoreCase))
                {
                    _keepHud = true;
                }
                else if (flag.StartsWith("warm=", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(flag.AsSpan(5), out var warm))
                {
                    // An explicit warm=N applies even at scale 1, where the default is 0.
                    _warmupFramesRemaining = Math.Clamp(warm, 0, 600);
                }
                else
                {
                    Log.Warning($"Screenshot: unknown flag '{flag}' (expected: ui, hud, warm=N)");
                }
            }

            // The 'ui' path skips the scale clamp, the memory check and warm-up. The swapchain
            // grab runs on the next rendered frame at swapchain size.
            if (includeUi)
            {
                if (scale > 1) Log.Warning("Screenshot: 'ui' captures the swapchain and ignores scale");
                _state = State.ArmSwapchainGrab;
                return;
            }

            var viewportSize = _renderer.SwapchainExtent;

            // Clamp the scale factor to stay within device limits (maxImageDimension2D, framebuffer sizes)
            var limits = _renderer.PhysicalDevice.GetProperties().Limits;
            // The smallest of the three limits is used, so that both the image and the framebuffer
            // fit.
            var maxAllowed = Math.Min(limits.MaxImageDimension2D, Math.Min(limits.MaxFramebufferWidth, limits.MaxFramebufferHeight));

            scale = Math.Clamp(scale, 1, MAX_SCALE);

            // A single square bound is applied to both dimensions. For example, a 2560-wide
            // viewport with a 16384 bound goes from scale 8 (20480) to 7 (17920) to 6 (15360).
            // Scale 1 is always kept.
            while (scale > 1 && (viewportSize.Width * scale > maxAllowed || viewportSize.Height * scale > maxAllowed))
            {
                scale--;
            }

            // The capture renders both a hi-res 16-bit HDR image and a hi-res 8-bit image
            // (and later a buffer readback); on a memory-pressured card a 3x+ request can
            // OOM inside an allocation that the game cannot survive. Estimate the memory
            // cost and degrade the scale until it fits what the OS still reports as free.
            if (scale > 1 && Program.GetRenderer().GetDeviceLocalMemoryUsage(out var usage, out var budget) && budget.Value > usage.Value)
            {
                // Only 85% of the reported headroom counts as usable, leaving a margin for other
                // allocations during the rebuild.
                var freeBytes = (long)((budget.Value - usage.Value) * 0.85f);
                var baseArea = (long)viewportSize.Width * viewportSize.Height;
                var fitted = scale;

                // Each extra pixel beyond the current screen area is budgeted at 64 bytes. For
                // example, 1920x1080 at scale 3 adds 18,662,400 - 2,073,600 = 16,588,800 pixels,
                // which is about 1012 MB. Scale 2 adds 6,220,800 pixels, about 380 MB.
                while (fitted > 1 && (long)viewportSize.Width * fitted * viewportSize.Height * fitted - baseArea
                    is var extra && extra * 64L > freeBytes)
                {
                    fitted--;
                }

                if (fitted != scale)
                {
                    Log.Warning($"Screenshot: scale {scale} needs ~{((long)viewportSize.Width * scale * viewportSize.Height * scale - baseArea) * 64 / 1048576} MB " +
                        $"but only ~{freeBytes / 1048576} MB is free; reducing to scale {fitted}");

                    scale = fitted;
                }
            }

            _scale = scale;
            _captureExtent = new VkExtent2D(viewportSize.Width * scale, viewportSize.Height * scale);

            // This figure only appears in the log. It uses 48 bytes per pixel of the full target,
            // so 3840x2160 gives about 379 MB. The fitting above decides the scale by itself.
            var estimatedMB = (long)_captureExtent.Width * _captureExtent.Height * 48 / (1024 * 1024);

            Log.Info($"Screenshot: capturing {_captureExtent.Width}x{_captureExtent.Height} " +
                $"(scale {scale}, ~{estimatedMB} MB device memory, {_warmupFramesRemaining} warm-up frames)");

            _state = State.PendingHiRes;
        }

        /// <summary>
        /// Called at the start of each frame to set up high-res rebuild if a capture is pending,
        /// and to count down the warm-up frames before the capture frame.
        /// </summary>
        /// <param name="rebuiltThisFrame">Whether the renderer was already rebuilt this frame.</param>
        public void OnPrepareFrame(bool rebuiltThisFrame)
        {
            // The composite viewport override is a one-frame request (pressure backoff).
            Program.CompositeViewportSizeOverride = null;

            if (_state == State.PendingHiRes)
            {
                if (rebuiltThisFrame)
                {
                    // Wait for next frame before setting high-res overrides on rebuild
                    return;
                }

                try
                {
                    // Hide the HUD during the capture frame unless the player asked for it:
                    // the waypoint and orbit overlays draw in *screen* coordinates, so a
                    // viewport-scaled image would show them in the wrong place.
                    _savedDrawUi = Program.DrawUI;

                    if (!_keepHud)
                    {
                        Program.DrawUI = false;
                        _drawUiForced = true;
                    }

                    // Scale 1 renders at screen size, so no rebuild or overrides are needed. The
                    // capture resources are still built.
                    _armedWithRebuild = _scale > 1;

                    if (_armedWithRebuild)
                    {
                        _renderer.ExtentOverride = _captureExtent;
                        // The sample count is forced to 1 for the rebuilt high-resolution targets.
                        GameSettings.SampleCountOverride = VkSampleCountFlags.Count1;
                        Program.Instance.RebuildRenderer(true);
                    }

                    BuildCaptureResources();
                    // With zero warm-up frames, the very next frame is captured.
                    _state = _warmupFramesRemaining > 0 ? State.Warming : State.CaptureFrame;
                }
                catch (Exception ex)
                {
                    // This is read before Abort, because Abort clears _armedWithRebuild and the
                    // rebuild flag is still needed to restore the renderer below.
                    var wasRebuilt = _armedWithRebuild;

                    Log.Error($"Screenshot: failed to arm {_captureExtent.Width}x{_captureExtent.Height} capture, " +
                        $"restoring - try a lower scale ({ex.Message})");

                    // Abort clears the extent and sample-count overrides but does not rebuild. The
                    // rebuild below must come after it, so that it uses the user's settings.
                    Abort();

                    // Put the renderer back the way the user likes it.
                    if (wasRebuilt)
                    {
                        Program.Instance.RebuildRenderer(false);
                    }
                }
            }
            else if (_state == State.Warming)
            {
                // The count drops once per prepared frame, so warm=N yields N frames before the
                // capture frame.
                if (--_warmupFramesRemaining <= 0)
                {
                    _state = State.CaptureFrame;
                }
            }
        }

        /// <summary>
        /// Records the swapchain grab into the frame's command buffer, after the composite. The
        /// swapchain is in PresentSrcKHR at this point with no further passes; everything else
        /// waits on the fence of this very submit, so no barriers are needed beyond the layout.
        /// </summary>
        public void OnRenderGameSwapchainGrab(CommandBuffer commandBuffer, VkImage swapchainImage)
        {
            if (_state != State.ArmSwapchainGrab) return;

            // The extent is taken at grab time rather than at request time, so the copy and the
            // staging buffer match the current swapchain size.
            _captureExtent = _renderer.SwapchainExtent;
            CreateStagingBuffer();

            using var _ = commandBuffer.TagRegion(Profiler.GpuTag.ScreenshotSwapchainGrab);
                
            var range = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1
            };

            var toSrc = new VkImageMemoryBarrier
            {
                OldLayout = VkImageLayout.PresentSrcKHR,
                NewLayout = VkImageLayout.TransferSrcOptimal,
                Image = swapchainImage,
                SubresourceRange = range,
                SrcAccessMask = VkAccessFlags.ColorAttachmentWrite,
                DstAccessMask = VkAccessFlags.TransferRead
            };

            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ColorAttachmentOutput,
                VkPipelineStageFlags.Transfer,
                VkDependencyFlags.None,
                imageMemoryBarriers: [toSrc]);

            // A row length and image height of 0 mean tightly packed rows. This matches the
            // 4-bytes-per-pixel staging size of width*height*4.
            var copyRegion = new VkBufferImageCopy
            {
                BufferOffset = Ellatix.ByteSize.Zero,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = VkImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new VkOffset3D { X = 0, Y = 0, Z = 0 },
                ImageExtent = new VkExtent3D(_captureExtent.Width, _captureExtent.Height, 1)
            };

            commandBuffer.CopyImageToBuffer(
                swapchainImage,
                VkImageLayout.TransferSrcOptimal,
                _stagingBuffer.VkBuffer,
                [copyRegion]);

            var toPresent = new VkImageMemoryBarrier
            {
                OldLayout = VkImageLayout.TransferSrcOptimal,
                NewLayout = VkImageLayout.PresentSrcKHR,
                Image = swapchainImage,
                SubresourceRange = range,
                SrcAccessMask = VkAccessFlags.TransferRead,
                DstAccessMask = VkAccessFlags.None
            };

            // The image goes back to PresentSrcKHR before present. Nothing later in this submit
            // reads it, so the destination access is None.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.Transfer,
                VkPipelineStageFlags.BottomOfPipe,
                VkDependencyFlags.None,
                imageMemoryBarriers: [toPresent]);

            // OnPostRender consumes this flag. It must be set in the same frame that reaches
            // CaptureFrame or ArmSwapchainGrab.
            _copyRecordedThisFrame = true;
        }

        /// <summary>
        /// Called after rendering completes. Checks if a capture was recorded this frame,
        /// waits for GPU completion, saves the image, and restores the renderer.
        /// </summary>
        public void OnPostRender()
        {
            if (_state != State.ArmSwapchainGrab && _state != State.CaptureFrame)
                return;

            // Without a recorded copy, the staging buffer does not hold this frame's image, so the
            // capture is dropped rather than saved.
            if (!_copyRecordedThisFrame)
            {
                // No command buffer was recorded (e.g., no rendering occurred this frame)
                var wasRebuilt = _armedWithRebuild;
                Abort();

                // Abort clears the overrides but does not rebuild, so a rebuild is scheduled here.
                if (wasRebuilt)
                {
                    Program.ScheduleRendererRebuild();
                }

                return;
            }

            _copyRecordedThisFrame = false;

            // Wait for GPU to complete the render + composite + copy
            _renderer.Device.WaitIdle();

            // Read back pixel data from staging buffer
            var pixelData = new byte[(long)_captureExtent.Width * _captureExtent.Height * 4];
            // The buffer is host-coherent and the device is idle, so the mapped bytes can be read
            // without an invalidate.
            var mapped = _stagingBuffer.Map();

            mapped.AsSpan<byte>().CopyTo(pixelData);
            mapped.Unmap();

            // These values are copied into locals because the state goes Idle before the
            // background save runs. A new Request may overwrite _captureExtent in the meantime.
            var width = _captureExtent.Width;
            var height = _captureExtent.Height;
            var swizzleBgra = IsBgraFormat(_renderer.ColorFormat);

            // Restore original renderer state, then trigger a clean rebuild
            DisposeCaptureResources();

            // The overrides are restored only if they were set. A rebuild is scheduled rather than
            // run here, in the middle of post-render.
            if (_armedWithRebuild)
            {
                _renderer.ExtentOverride = null;
                GameSettings.SampleCountOverride = null;
                Program.CompositeViewportSizeOverride = null;
                Program.ScheduleRendererRebuild();
                _armedWithRebuild = false;
            }

            if (_drawUiForced)
            {
                Program.DrawUI = _savedDrawUi;
                _drawUiForced = false;
            }

            // The state becomes Idle before the save is queued, so a new capture can start while
            // the PNG is still being written. The save touches only its own copies.
            _state = State.Idle;

            // Save to file on a background thread
            Task.Run(() => SaveToPng(pixelData, width, height, swizzleBgra));
        }

        /// <summary>
        /// Aborts the current capture and restores the renderer to its original state.
        /// </summary>
        public void Abort()
        {
            if (_state == State.Idle)
                return;

            // The GPU may still reference these resources from frames in flight, so the device is
            // drained before they are destroyed.
            if (_hasStagingBuffer || _captureImage is not null)
            {
                _renderer.Device.WaitIdle();
                DisposeCaptureResources();
            }

            _renderer.ExtentOverride = null;
            GameSettings.SampleCountOverride = null;
            Program.CompositeViewportSizeOverride = null;
            _armedWithRebuild = false;

            if (_drawUiForced)
            {
                Program.DrawUI = _savedDrawUi;
                _drawUiForced = false;
            }

            Log.Warning("Screenshot: capture aborted");

            _state = State.Idle;
        }

        /// <summary>
        /// Builds all transient Vulkan resources for high-resolution capture:
        /// pipeline configs, a scaled-up composite renderer, and the staging buffer.
        /// </summary>
        private void BuildCaptureResources()
        {
            // === Pipeline configs matching the temporarily overridden sample count ===
            _renderingCreateInfoPtr = new PtrOwner<VkPipelineRenderingCreateInfo>(new VkPipelineRenderingCreateInfo());
            _colorFormatPtr = new PtrOwner<VkFormat>(_renderer.ColorFormat);
            _multisampleStatePtr = new PtrOwner<VkPipelineMultisampleStateCreateInfo>(new VkPipelineMultisampleStateCreateInfo());
            _colorInfoPtr = new PtrOwner<VkRenderingAttachmentInfo>(new VkRenderingAttachmentInfo());

            // === Composite image (parameterized by scale) ===
            _captureImage = new RenderImage(new RenderImageCreateInfo
            {
                Name = "Screenshot Capture Image",
                Device = _renderer.Device,
                Allocator = _renderer.Allocator,
                Width = _captureExtent.Width,
                Height = _captureExtent.Height,
                Format = _renderer.ColorFormat,
                Usage = VkImageUsageFlags.ColorAttachment
            });

            // === Composite renderer (samples from the main viewport) ===
            var pushConstantRange = _pushConstantRange;

            _captureComposite = new ScreenspaceRenderer(
                _renderer,
                this,
                _compositeShaders,
                1,
                0,
                _renderer.MaxFramesInFlight,
                _sampler,
                Presets.BlendState.BlendColorAlpha,
                new Span<VkPushConstantRange>(ref pushConstantRange),
                VkDescriptorType.CombinedImageSampler);

            // The composite samples the main viewport's offscreen colour image, which must be in
            // ShaderReadOnlyOptimal when sampled.
            _captureComposite.AddImage(Program.MainViewport.OffscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            _captureComposite.Build();

            // === Staging buffer for readback ===
            CreateStagingBuffer();
        }

        private void CreateStagingBuffer()
        {
            // The buffer is host-visible and coherent, so it can be mapped and read directly after
            // the copy.
            _stagingBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "Screenshot Staging Buffer",
                BufferSize = Ellatix.ByteSize.Of(4) * _captureExtent.Width * _captureExtent.Height,
                BufferUsage = VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            _hasStagingBuffer = true;
        }

        /// <summary>
        /// Destroys all transient capture-specific Vulkan resources.
        /// </summary>
        private void DisposeCaptureResources()
        {
            // BufferEx is held by value, so this flag marks whether it currently owns a buffer. It
            // also prevents a second Dispose.
            if (_hasStagingBuffer)
            {
                _stagingBuffer.Dispose();
                _hasStagingBuffer = false;
            }

            _captureComposite?.Dispose();
            _captureComposite = null;

            _captureImage?.Dispose();
            _captureImage = null;

            _renderingCreateInfoPtr?.Dispose();
            _renderingCreateInfoPtr = null;
            _colorFormatPtr?.Dispose();
            _colorFormatPtr = null;
            _multisampleStatePtr?.Dispose();
            _multisampleStatePtr = null;
            _colorInfoPtr?.Dispose();
            _colorInfoPtr = null;
        }

        /// <summary>
        /// Pipelines of the capture composite draw with dynamic rendering into the single-sample
        /// capture image, in the renderer's colour format.
        /// </summary>
        public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
        {
            _renderingCreateInfoPtr!.Value = new VkPipelineRenderingCreateInfo
            {
                ColorAttachmentCount = 1,
                ColorAttachmentFormats = _colorFormatPtr!,
                Next = info.Next,
            };
            info.Next = _renderingCreateInfoPtr;
            info.RenderPass = VkRenderPass.NullHandle;

            _multisampleStatePtr!.Value = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags.Count1 };
            info.MultisampleState = _multisampleStatePtr;
            info.ViewportState = _renderer.ViewportState;
        }

        /// <summary>
        /// Returns true if the given format uses BGRA byte order. 
        /// </summary>
        /// <param name="format"></param>
        private static bool IsBgraFormat(VkFormat format)
        {
            switch (format)
            {
                case VkFormat.B8G8R8A8Unorm:
                case VkFormat.B8G8R8A8Srgb:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves RGBA pixel data as a PNG file in the dedicated user screenshot folder.
        /// </summary>
        private static void SaveToPng(byte[] pixelData, int width, int height, bool swizzleBgra)
        {
            try
            {
                // Swizzle BGRA → RGBA while setting alpha to 0xFF in a single pass.
                // Uses Parallel.For for CPU multithreading on all cores.
                if (swizzleBgra)
                {
                    // Each iteration touches only its own 4 bytes, so parallel iterations never
                    // overlap.
                    Parallel.For(0, width * height, i =>
                    {
                        ref var b = ref pixelData[i * 4];
                        ref var r = ref pixelData[i * 4 + 2];
                        // Both original bytes are read before either is written, so the swap does
                        // not lose a channel.
                        var originalR = pixelData[i * 4 + 2];
                        var originalB = pixelData[i * 4];

                        b = originalR;
                        r = originalB;

                        // Ensure output PNG is opaque by setting Alpha to 255.
                        pixelData[i * 4 + 3] = 0xFF;
                    });
                }
                else
                {
                    // For RGBA formats, just set Alpha to 255 without swizzling.
                    Parallel.For(0, width * height, i =>
                    {
                        pixelData[i * 4 + 3] = 0xFF;
                    });
                }

                // CreateDirectory also creates the exports folder if it is missing.
                if (!Directory.Exists(ScreenshotsFolderPath))
                {
                    Directory.CreateDirectory(ScreenshotsFolderPath);
                }

                var fileName = $"dorderen_{DateTime.Now:yyyyMMdd_HHmmss}_{width}x{height}.png";
                var filePath = Path.Combine(ScreenshotsFolderPath, fileName);
                // The bytes are RGBA at this point, after any swizzle, which matches
                // R8G8B8A8Unorm.
                var texture = Ellatix.TextureApi.Abstractions.GenericTexture.Defaults.Uncompressed(
                    Ellatix.TextureApi.TextureFormat.R8G8B8A8_UNorm, 
                    new int2(width, height));

                pixelData.CopyTo(texture.Data);
                TextureWriter.SaveToFile(texture, filePath);

                Log.Info($"Screenshot saved: {filePath}");
            }
            catch (Exception ex)
            {
                // The save runs on a pool thread, so failures are logged here rather than
                // surfacing elsewhere.
                Log.Error($"Screenshot: failed to save ({ex.Message})");
            }
        }
    }
}
