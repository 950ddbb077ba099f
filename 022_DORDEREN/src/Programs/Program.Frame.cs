using Ellatix.GlfwApi;
using Ellatix.VulkanApi;
using DORDEREN.Networking;
using DORDEREN.Rendering;
using DORDEREN.Rendering.PostProcessing;
using DORDEREN.Rendering.Thumbnails;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// One frame: events and the rebuilds asked for, the frame slot, the simulation's results, the
/// viewports and the UI, then the scene of each viewport, the composite and the UI recorded and
/// presented, and the next simulation step and the delta-v recomputes set going. Before the system starts, the start screens
/// draw over a blank background.
/// </summary>
public partial class Program
{
    private readonly SequencePerformanceJob _vehiclePerformanceJob = new(), _editorPerformanceJob = new();

    private unsafe void RunFrame(double inDeltaTime)
    {
        // The delta-v recomputes set going at the end of the last frame finish before input, the
        // vehicles' results or the editor change the part trees they read.
        JobSystems.ConcurrentWorkers.Wait();
        Glfw.PollEvents();
        if (_window.ShouldClose)
        {
            RequestExit();
            return;
        }

        if (_fontRebuildScheduled)
        {
            _fontRebuildScheduled = false;
            FontManager.RegenerateFonts();
        }

        _shaderReloader?.OnFrame();
        var rebuilt = _rendererRebuildScheduled;
        if (_rendererRebuildScheduled)
            RebuildRenderer(false);
        if (_shadowRendererRebuildScheduled)
            RebuildShadowRenderer();
        _screenshotCapture?.OnPrepareFrame(rebuilt);

        var (result, acquired) = _renderer.TryAcquireNextFrame();
        if (result != FrameResult.Success)
        {
            RebuildRenderer(true);
            return;
        }

        var (frame, commandBuffer) = acquired;
        ResourceFrameIndex = frame.FrameIndex;
        var inGame = Universe.CurrentSystem is not null;
        RetiredResourceQueue.CheckQueued();
        SafeDisposeBufferWrapper.CheckQueuedBuffers();
        if (inGame)
        {
            GlobalShaderBindings.NextFrame();
            JobSystems.OrbitSolvers.Wait();
            JobSystems.VehicleSolver.Wait();
            Universe.ApplyOrbitSolvers();
            Universe.ApplyVehicleSolvers();
            InputEvents.ApplyInputEvents();
            // Explosions: the volumes age (no renderer draws them: their stages fall back to
            // particles), then the destruction requests are flushed and delayed stages fired.
            ExplosionVolumes.BeginFrame(false);
            ExplosionSystem.Update((float)Universe.GetLastSimStep().DeltaTime);
            ChuteClothSystem.SnapshotAndKick((float)Universe.GetLastSimStep().DeltaTime);
            ParticleSystem.UpdateEmitters((float)Universe.GetLastSimStep().DeltaTime);
            // The nearby body's ocean heights this frame slot's last frame measured, to the host
            // (on its own command buffer, outside the GPU profiler's frame).
            _oceanRenderer.PerformReadBack(GetNearbyCelestial(), ResourceFrameIndex);
        }

        ImGuiBackend.NewFrame();
        ImGui.NewFrame();
        ImGuiHelper.StartFrame();
        if (inGame)
            UpdateViewportsAndUi(inDeltaTime);
        else
            ImGuiHelper.BlankBackground(ImGuiHelper.GetMainOverlayDrawList());
        Popup.DrawAll();
        ConsoleWindow.Draw();
        ImGui.Render();

        Network.Tick();
        GameAudio.Update(inDeltaTime);

        commandBuffer.Reset();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        Profiler.Gpu.BeginFrame(commandBuffer);
        if (inGame)
        {
            foreach (var viewport in Viewports)
                if (viewport.RendersThisFrame()) UpdateShaderData((float)inDeltaTime, viewport);
            UpdateRenderingResources(ResourceFrameIndex);
            ParticleSystem.UpdateParticles(commandBuffer, (float)Universe.GetLastSimStep().DeltaTime, ResourceFrameIndex);
            foreach (var viewport in Viewports)
                if (viewport.RendersThisFrame()) RecordScene(commandBuffer, viewport, ResourceFrameIndex);
            GaugeCanvas.CanvasesRender(commandBuffer, MainViewport, ResourceFrameIndex);
            if (GetNearbyCelestial() is { } nearby) ControlledVehicle?.ProcessGroundTrackMap(commandBuffer, nearby, MainViewport, ResourceFrameIndex);
        }

        VkRenderPassBeginInfo passInfo = new()
        {
            RenderPass = MainPass.Pass,
            Framebuffer = frame.Framebuffer,
            RenderArea = new(_renderer.Extent),
            ClearValues = (VkClearValue*)MainPass.ClearValues.Ptr,
            ClearValueCount = MainPass.ClearValues.Count,
        };
        commandBuffer.BeginRenderPass(ref passInfo, VkSubpassContents.Inline);
        if (inGame)
        {
            RenderedViewport = MainViewport;
            SetViewport(commandBuffer);
            var graphics = GameSettings.Current.Graphics;
            TonemapData = new CompositeData
            {
                HableToneMapUniforms = HableFilmicToneCurve.CreateCurve(new HableFilmicToneCurve.UserCurveParams()).GetShaderUniforms(),
                TonemapperIndex = (uint)graphics.Tonemapper,
                TonemapExposure = graphics.TonemapExposure,
                TonemapGamma = graphics.TonemapGamma,
            };
            _composite.Render(commandBuffer, ResourceFrameIndex, TonemapData);
            GaugeCanvas.CanvasesRenderInPass(commandBuffer, MainPass.Pass);
            RenderNavBall(commandBuffer);
        }
        ImGuiBackend.Vulkan.RenderDrawData(commandBuffer);
        commandBuffer.EndRenderPass();
        _screenshotCapture?.OnRenderGameSwapchainGrab(commandBuffer, frame.ColorImage);
        Profiler.Gpu.EndFrame(commandBuffer);
        commandBuffer.End();

        if (_renderer.TrySubmitFrame() != FrameResult.Success)
            RebuildRenderer(true);
        _screenshotCapture?.OnPostRender();
        RenderGlobals.OnFrameEnd();
        ProfilerUi.OnFrame();
        ProfilerCapture.OnFrame(this);

        if (inGame)
        {
            SuperMeshRenderSystem.OnFrameEnd();
            GizmosRenderer.ResetInstances();
            Cursor.UpdateLastPosition();
            var simStep = Universe.GetJobSimStep(inDeltaTime);
            Universe.ExecuteNextOrbitSolvers(inDeltaTime, simStep);
            Universe.ExecuteNextVehicleSolvers(inDeltaTime, simStep);
            // The sequences' delta-v of the controlled vehicle, and of the editor's vehicle while it
            // is open, recomputed in the background when their parts changed.
            _vehiclePerformanceJob.Target = ControlledVehicle?.Parts.PerformanceSequences;
            _editorPerformanceJob.Target = Editor?.EditingSpace.Parts?.PerformanceSequences;
            JobSystems.ConcurrentWorkers.Queue(_vehiclePerformanceJob, 1);
            JobSystems.ConcurrentWorkers.Queue(_editorPerformanceJob, 1);
            JobSystems.ConcurrentWorkers.ExecuteJobs();
        }

        if (_startPopup is { Active: false })
        {
            _startPopup = null;
            // A session holds its messages while the system loads; the first tick after takes them.
            Network.Pause();
            StartGame();
            Network.Resume();
        }
    }

    /// <summary>
    /// The viewports follow their controllers, the system draws its markers and the orbit point
    /// and ray under the cursor are found, the location's music plays on and space weather alerts,
    /// the system's windows, the HUD's canvases, the panels, menus and settings draw, and input
    /// ImGui does not take goes on to the game.
    /// </summary>
    private unsafe void UpdateViewportsAndUi(double inDeltaTime)
    {
        // The vehicle editor leaves once its exit is final; while open it works under the cursor
        // after the viewports moved, and draws its panels with the static windows.
        if (Editor is { } closing && !EditorFlag)
        {
            Editor = null;
            closing.Close();
        }
        Universe.ProcessAutoWarp(inDeltaTime);
        GaugeCanvas.UpdateCanvasesOnFrame();
        UpdateHud(inDeltaTime);
        // The frame's lights start empty: the portraits' fill lights, then the viewports' render data fill them.
        LightSystem.ClearLights();
        UpdateCrewPortraits();
        foreach (var viewport in Viewports)
        {
            viewport.OnFrame(inDeltaTime);
            if (viewport.RendersThisFrame()) Universe.OnPreRender(viewport);
            ControlledVehicle?.UpdateBurnNodes(viewport, inDeltaTime);
        }
        // What the cursor is on: bodies under it and the orbit point near it, then a burn handle
        // it highlights; one of them is resolved as the target clicks act on.
        CursorTarget.BeginFrame();
        foreach (var body in Universe.CurrentSystem.All.AsSpan())
        {
            body.CursorHoverEligible = Astronomical.ShouldDrawUiOrLines(body, MainViewport);
            body.UpdateMouseHover(MainViewport, inDeltaTime, Cursor.ScreenPosition);
        }
        Universe.CurrentSystem.SetNearestOrbitPoint();
        if (Universe.CurrentSystem.NearestOrbitPoint is { } orbitPoint)
            CursorTarget.NominateOrbitPoint(orbitPoint, Universe.CurrentSystem.NearestOrbitPointObject,
                GetMainCamera().EclToEgo(orbitPoint.Parent.GetPositionEclFromCce(orbitPoint.Point)).Length(),
                BurnContextMenu.IsHoveringActionableMarker());
        foreach (var body in Universe.CurrentSystem.All.AsSpan())
            if (body.CursorHoverHit) CursorTarget.NominateBody(body, body.CursorHoverDepth, body.CursorHoverIsMarker);
        if (ControlledVehicle?.BurnPlan.GetHoveredBurn() is { } hoveredBurn)
            CursorTarget.NominateBurnGizmo(hoveredBurn);
        CursorTarget.Resolve();
        Cursor.UpdateInputRay(GetHoveredCamera());
        Editor?.OnFrame(MainViewport, inDeltaTime);
        Editor?.OnPreRender(MainViewport, inDeltaTime);
        LocationMusicPlayer.Update(inDeltaTime);
        SpaceWeatherAlerts.Update(Universe.GetElapsedSeconds());

        // The windows drawn below set it again; the viewports' controllers above read last frame's.
        IsWindowOpen = false;
        if (DrawUI)
        {
            DrawMainMenuBar();
            Universe.OnDrawUi(MainViewport);
            BurnContextMenu.Draw();
            Universe.DrawCelestialWindows(MainViewport);
            TransferPlanner.DrawPlanWindow(MainViewport);
            GaugeCanvas.CanvasesOnDrawUi();
            ImGuiWindow.DrawAllStaticWindows(MainViewport);
            MeshDeformationEditor.Draw();
            PartContactLoadDebug.Draw();
            Editor?.DrawLaunchUi(MainViewport);
            Editor?.DrawVehicleUi(MainViewport);
            Editor?.DrawPartMenus();
            Editor?.EditingSpace.DrawStageWindow(MainViewport);
            Editor?.EditingSpace.DrawResourceWindow(MainViewport);
            ControlledVehicle?.DrawResourceWindow(MainViewport);
            ControlledVehicle?.OnDrawSelectedUi(MainViewport);
            GaugeCanvas.OnDrawUiFinal();
            Alert.DrawAll(inDeltaTime);
            if (GameSettings.ShowFrameStatistics())
            {
                // At the top right, under the menu bar and clear of its menus.
                ImString statistics = $"{FramesPerSecond} fps  {FrameTimeMs} ms";
                var viewport = ImGui.GetMainViewport();
                var at = viewport.Pos + new float2(viewport.Size.X - ImGui.CalcTextSize(statistics).X - 8f, ImGui.GetFrameHeight() + 4f);
                ImGui.GetForegroundDrawList().AddText(at, (ImColor8)Color.White.AsByte4, statistics);
            }
        }

        if (EscMenu.Open && !EscMenu.SubMenuOpen)
            EscMenu.Draw();
        GameSettings.OnDrawUi(GetMainCamera());
        GameAudio.DrawDebug();

        var io = ImGui.GetIO();
        ImGuiBackend.InputFallthrough = !io.Ptr->WantCaptureMouse && !io.Ptr->WantCaptureKeyboard;
    }

    /// <summary>The viewport's slot of the global shader data for this frame: its camera.</summary>
    public void UpdateShaderData(float inDeltaTime, Viewport inViewport)
    {
        ThumbnailDynamic.UpdateGlobalCameraData(inViewport, inViewport.GetCamera());
    }

    /// <summary>
    /// The frame slot's instance data cleared, the part models' selection reset, and the particles'
    /// draws; each viewport's own data is gathered as it is recorded (UpdateViewportRenderData).
    /// </summary>
    public void UpdateRenderingResources(int inFrameIndex)
    {
        // The part models' composing tells whether one of the main viewport's is selected.
        PartSelectedRenderer.AnySelected = false;
        PartModelRenderer.ClearFrameData(inFrameIndex);
        GenericMeshRenderer.ClearFrameData(inFrameIndex);
        StaticCelestialDistanceRendering.ClearFrameData(inFrameIndex);
        ParticleSystem.UpdateRenderData(inFrameIndex);
    }

    /// <summary>
    /// The frame slot's instance data of the viewport about to be recorded: the system's render
    /// data, the stars (where it shows them), the part models' instances and the far stars' discs.
    /// The super mesh system's buckets are shared by the viewports, so they are emptied first: the
    /// kittens' meshes and the Sun's that go into them are this viewport's only.
    /// </summary>
    private void UpdateViewportRenderData(Viewport inViewport, int inFrameIndex)
    {
        SuperMeshRenderSystem.ClearBuckets();
        Universe.UpdateRenderData(inViewport, inFrameIndex);
        // The open editor's scene: its enclosure, lights and the parts being built.
        Editor?.UpdateRenderData(Editor.EditingSpace.GetMatrixAsmb2Ego(inViewport.GetCamera()), inViewport, inFrameIndex);
        GenericMeshRenderer.UpdateDescriptorSets(inViewport, inFrameIndex);
        if (inViewport.HasAll(ViewportOptionFlags.RenderStars))
            _starTechnique.UpdateInstanceBuffer(inViewport, inFrameIndex);
        PartModelRenderer.UpdateRenderData(inViewport, inFrameIndex);
        PartModelRenderer.UpdateDescriptorSets(inViewport, inFrameIndex);
        StaticCelestialDistanceRendering.UpdateRenderData(inViewport, inFrameIndex);
        StaticCelestialDistanceRendering.UpdateDescriptorSets(inViewport, inFrameIndex);
        UpdateLightsAndShadows(inViewport, inFrameIndex);
    }

    /// <summary>
    /// After the lights' and shadows' passes (Program.Lights), the viewport's scene into its
    /// offscreen target: the stars and the Milky Way, the bodies' spheres, the far stars' discs, the
    /// vehicles' part models, the super mesh system's buckets (the kittens, the Sun's sphere when
    /// near), the gizmos, the particles and the ocean, then the parts' glass and the orbit lines over
    /// them, then the target resolved; on it the planets' atmospheres and clouds, the bloom, the
    /// hovered part's highlight (the main viewport's part models mark it in PartSelectedRenderer's
    /// mask) and in the map the grid; then left for the composite to sample. The stars, gizmos and
    /// orbit lines only where the viewport's options show them; a crew portrait's own composite tone
    /// maps it into the image the panel shows.
    /// </summary>
    private void RecordScene(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        RenderedViewport = inViewport;
        UpdateViewportRenderData(inViewport, inFrameIndex);
        var camera = inViewport.GetCamera();
        SuperMeshRenderSystem.SetCamMatrices(camera.MVP.view, camera.MVP.projection);
        _sunRenderer.UpdateShaderData((float)Universe.WorldSun.MeanRadius, (float3)camera.GetPositionEgo(Universe.WorldSun), inViewport);
        _sunRenderer.Draw();
        RecordLightsAndShadows(inCommandBuffer, inViewport, inFrameIndex);
        var target = inViewport.OffscreenTarget;
        // The part models of the main viewport mark the hovered (selected) part in the mask.
        var highlightsParts = inViewport == MainViewport && PartSelectedRenderer.AnySelected;
        if (highlightsParts)
            PartSelectedRenderer.ClearColorImage(inCommandBuffer);
        target.BeginRendering(inCommandBuffer,
            new VkClearValue { Color = new VkClearColorValue { Float32 = Color.Black.AsFloat4 } },
            new VkClearValue { DepthStencil = new VkClearDepthStencilValue { Depth = 0f } });
        if (inViewport.HasAll(ViewportOptionFlags.RenderStars) && GameSettings.ShowStars())
            _starTechnique.Render(inCommandBuffer, inViewport, inFrameIndex);
        if (inViewport.HasAll(ViewportOptionFlags.RenderStars) && GameSettings.GetMilkyWayQuality() > 0)
            _milkyWay.RenderMilkyWay(inCommandBuffer, inViewport, inFrameIndex);
        foreach (var body in Universe.CurrentSystem.All.AsSpan())
            if (body is StaticCelestial celestial) celestial.RenderSphere(inViewport, inCommandBuffer, inFrameIndex);
        StaticCelestialDistanceRendering.Run(inCommandBuffer, inViewport, inFrameIndex);
        PartModelRenderer.ColorData.WriteCommands(inCommandBuffer, inViewport, inFrameIndex);
        GenericMeshRenderer.WriteCommands(inCommandBuffer, inViewport, inFrameIndex);
        SetViewport(inCommandBuffer);
        SuperMeshRenderSystem.RenderOpaque(inCommandBuffer);
        if (inViewport.HasAll(ViewportOptionFlags.RenderGizmos))
            GizmosRenderer.Render(inCommandBuffer, inViewport, inFrameIndex);
        ParticleSystem.WriteCommandsColorOpaque(inCommandBuffer, inViewport, inFrameIndex);
        target.EndRendering(inCommandBuffer, ImageBarrierInfo.Presets.ColorAttachmentReadWrite, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite);
        // The nearby body's ocean over the opaque scene, behind what stands in front of it.
        if (inViewport.HasAll(ViewportOptionFlags.RenderTerrain) && GameSettings.ShowOcean() && camera.NearbyCelestial is { } nearby)
            _oceanRenderer.Render(nearby, inCommandBuffer, inViewport, inFrameIndex);
        PartModelGlass.Shared.WriteCommandsColor(inCommandBuffer, inViewport, inFrameIndex);

        if (inViewport.HasAll(ViewportOptionFlags.RenderOrbitLines))
            OrbitLinePass.Run(inCommandBuffer, inViewport, inFrameIndex);

        target.BeginRendering(inCommandBuffer, default, default, VkAttachmentLoadOp.Load, VkAttachmentLoadOp.Load);
        target.EndRendering(inCommandBuffer);
        // Over the resolved scene: the planets' atmospheres and clouds, then the bloom.
        if (inViewport.HasAll(ViewportOptionFlags.RenderAtmosphere) && GameSettings.ShowAtmosphere())
            _planetTransparencies.Render(inCommandBuffer, inViewport, inFrameIndex, (int)FrameNumber);
        _bloom.UpdateShaderPass(inFrameIndex);
        _bloom.Render(inCommandBuffer, inViewport, inFrameIndex);

        if (highlightsParts)
            PartSelectedRenderer.Run(inCommandBuffer);
        GridPass.Run(inCommandBuffer, inViewport);
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[1]);
        barriers.Add(target.ColorImage!, ImageBarrierInfo.Presets.SampledReadVfc);
        barriers.SubmitAndFlush(inCommandBuffer);
        RecordCrewPortraitComposite(inCommandBuffer, inViewport, inFrameIndex);
    }

    /// <summary>
    /// Builds again what the window's size and the sample count set: the swapchain unless it is
    /// kept (a capture renders offscreen at its own extent; after a failed acquire or present the
    /// renderer has rebuilt it already), its render pass for the main pass and the UI, then the
    /// shared offscreen target, the viewports on it, the pipelines drawing into it and the
    /// composite that reads it.
    /// </summary>
    public void RebuildRenderer(bool inKeepSwapchain)
    {
        _rendererRebuildScheduled = false;
        _renderer.Device.WaitIdle();
        if (!inKeepSwapchain)
            _renderer.Rebuild(GameSettings.GetPresentMode());
        MainPass.Pass = _renderer.MainRenderPass;
        ImGuiBackend.Vulkan.UpdateMainRenderPass(_renderer.MainRenderPass);

        if (MainViewport is null)
            return;

        var extent = _renderer.Extent;
        OffscreenTarget.Rebuild(extent.Width, extent.Height, GameSettings.GetSampleCount());
        ((IViewportLifecycle)MainViewport).ApplyResize(new int2(extent.Width, extent.Height), GameSettings.GetSampleCount());
        _starTechnique.RebuildFrameResources();
        _milkyWay.RebuildFrameResources();
        _bloom.RebuildFrameResources(OffscreenTarget);
        StaticCelestialDistanceRendering.Rebuild();
        GizmosRenderer.RebuildFrameResources(_renderer.Device);
        foreach (var viewport in Viewports)
            OrbitLinePass.Rebuild(viewport);
        GridPass.Rebuild();
        if (_planetTransparencies is not null)
        {
            _transparenciesColor.Rebuild(extent.Width, extent.Height);
            _transparenciesTransmittance.Rebuild(extent.Width, extent.Height);
            _planetTransparencies.RebuildFrameResources(OffscreenTarget, _transparenciesColor, _transparenciesTransmittance);
            RebuildLightsAndShadows();
            // The global set again on the LUTs and cloud shadow volumes the rebuild made.
            GlobalShaderBindings.AddAtmosphereBindings(PlanetAtmosphereRenderer);
            GlobalShaderBindings.AddCloudShadowVolumeBindings(_planetTransparencies.GetCloudRenderer());
            _oceanColorCopy.Rebuild(extent.Width, extent.Height);
            _oceanRenderer.UpdateTargets(OffscreenTarget, _transparenciesColor, _transparenciesTransmittance, _oceanColorCopy);
            _oceanRenderer.RebuildFrameResources();
            PartSelectedRenderer.Rebuild();
            PartModelRenderer.Rebuild();
            GenericMeshRenderer.Rebuild();
            foreach (var body in Universe.CurrentSystem.All.AsSpan())
                if (body is StaticCelestial celestial) celestial.RebuildFrameResources();
            SuperMeshRenderSystem.Rebuild(_renderer);
            CharacterRenderResources.Rebuild(this);
            _sunRenderer.Rebuild();
        }
        _composite.Dispose();
        _composite = CreateComposite();
        RebuildCrewPortraits();
    }
}
