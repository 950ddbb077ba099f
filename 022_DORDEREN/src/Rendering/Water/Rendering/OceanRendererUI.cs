/*
 * Draws an ImGui editor for the ocean of a chosen planet. Edits to water and Gerstner properties
 * change the OceanReference directly; after all headers have been drawn, the reference is reloaded
 * once and its render data rebuilt. Wind, underwater and geometry controls write renderer fields
 * that Render reads on its next call.
 */
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using DORDEREN.Rendering.Water.Data;
using System;
using System.Linq;
using System.Numerics;
using System.Xml.Serialization;
using System.IO;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    /// <summary>
    /// Static, so the open state and the selected planet are shared by every OceanRenderer.
    /// </summary>
    public static bool ShowEditor = false;

    public static AtmosphericBody SelectedPlanet;

    public void OnDrawUi(Camera camera)
    {
        if (!ShowEditor)
            return;

        // Defaults to the first registered planet; it stays null when no planet has an ocean.
        if (SelectedPlanet == null)
            SelectedPlanet = _planetsWithOceans.FirstOrDefault();

        var flags = ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.MenuBar;

        ImGui.SetNextWindowSize(new float2(700, 550), ImGuiCond.Appearing);

        // When Begin returns false the window is collapsed, but End must still be called.
        if (!ImGui.Begin("Ocean", ref ShowEditor, flags))
        {
            ImGui.End();
            return;
        }

        // Equivalent to: the window is focused, any item is active or hovered, or the window is
        // hovered.
        if (!(!ImGui.IsWindowFocused(ImGuiFocusedFlags.None) && !ImGui.IsAnyItemActive() &&
            !ImGui.IsAnyItemHovered()) || ImGui.IsWindowHovered())
            Program.IsWindowOpen = true;

        // Null when no planet is selected, which hides the editing sections below.
        OceanReference? ocean = SelectedPlanet?.BodyTemplate.OceanReference;

        if (ImGui.BeginMenuBar())
        {
            if (ImGui.BeginMenu(SelectedPlanet?.Id ?? "Select Planet"))
            {
                foreach (var planet in _planetsWithOceans)
                {
                    if (ImGui.MenuItem(planet.Id, selected: SelectedPlanet == planet))
                        SelectedPlanet = planet;
                }

                ImGui.EndMenu();
            }

            if (SelectedPlanet != null && ocean != null)
            {
                if (ImGui.MenuItem("Copy To Clipboard"))
                {
                    DefaultCategory.Log.Info($"ocean data for '{SelectedPlanet.Id}' copied to clipboard");
                    // Serialises the whole ocean reference to XML text and puts it on the
                    // clipboard.
                    XmlSerializer serializer = new XmlSerializer(typeof(OceanReference));
                    using StringWriter textWriter = new StringWriter();
                    serializer.Serialize(textWriter, ocean);
                    string result = textWriter.ToString();
                    ImGui.SetClipboardText(result);
                }
            }

            ImGui.EndMenuBar();
        }

        if (ocean != null && SelectedPlanet != null)
        {
            // Set by any property edit below, so several edits in one frame cause a single reload.
            var debugTableChanged = false;

            if (ImGui.CollapsingHeader("Water properties", ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGuiHelper.BeginColumns(2, false);

                var waterLevel = (float)ocean.Level.InMeters();
                if (ImGuiHelper.DrawFloat("Water level (m)", ref waterLevel, false, -10000f, 10000f))
                {
                    ocean.Level = new DistanceReference(waterLevel);
                    debugTableChanged = true;
                }

                var color = ocean.ColorRgb.Value.AsFloat3;
                if (ImGuiHelper.DrawColor3("Color", ref color))
                {
                    ocean.ColorRgb = new ColorRgbReference(color);
                    // A new colour reference is loaded right away so its value can be used before
                    // the full reload below.
                    ocean.ColorRgb.OnDataLoad(Mod.Empty);
                    debugTableChanged = true;
                }

                var transparencyDepth = (float)ocean.TransparencyDepth.InMeters();
                if (ImGuiHelper.DrawFloat("Transparency depth (m)", ref transparencyDepth, false, 0f, 200_000))
                {
                    ocean.TransparencyDepth = new DistanceReference(transparencyDepth);
                    debugTableChanged = true;
                }

                ImGuiHelper.EndColumns();
            }

            if (ImGui.CollapsingHeader("Wind waves", ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGuiHelper.BeginColumns(2, false);

                // Only with this checked do the wind values below reach the FFT; otherwise Render
                // replaces them with the body's values every frame. Direction and gravity are
                // always used.
                ImGuiHelper.DrawCheckbox("Override settings", ref _debugOverrideWind);

                ImGuiHelper.DrawFloat("Wind speed (m/s)", ref DebugWindSpeed, min: 3f, max: 50f);
                ImGuiHelper.DrawFloat("Wind direction", ref DebugWindDirection, min: -MathF.PI, max: MathF.PI);
                ImGuiHelper.DrawFloat("Wind directionality", ref DebugWindDirectionality, min: 0f, max: 1f);
                ImGuiHelper.DrawFloat("Depth (m)", ref DebugDepth, min: 0.1f, max: 100_000f);
                ImGuiHelper.DrawFloat("Foam amount", ref DebugFoamAmount, min: 0f, max: 1f);
                ImGuiHelper.DrawFloat("Fetch", ref DebugWindFetch, min: 0.1f, max: 100_000f);
                ImGuiHelper.DrawFloat("Gravity", ref DebugG, min: 0.1f, max: 10f);

                ImGuiHelper.EndColumns();
            }

            if (ImGui.CollapsingHeader("Gerstner Waves", ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGuiHelper.BeginColumns(2, false);

                var waveCount = (int)ocean.GerstnerWaves.Count;
                // The wave count is limited to 0 to 128.
                if (ImGuiHelper.DrawInt("wave count", ref waveCount, min: 0, max: 128))
                {
                    ocean.GerstnerWaves.Count.Value = waveCount;
                    debugTableChanged = true;
                }

                var waveLength = (float) ocean.GerstnerWaves.Length.InMeters();
                if (ImGuiHelper.DrawFloat("Wave length (m)", ref waveLength, min: 0, max: 200_000))
                {
                    ocean.GerstnerWaves.Length = new DistanceReference(waveLength);
                    debugTableChanged = true;
                }

                var amplitude = (float)ocean.GerstnerWaves.Amplitude;
                if (ImGuiHelper.DrawFloat("Wave amplitude", ref amplitude, min: 0, max: 10))
                {
                    ocean.GerstnerWaves.Amplitude.Value = amplitude;
                    debugTableChanged = true;
                }

                var speed = (float) ocean.GerstnerWaves.Speed;
                if (ImGuiHelper.DrawFloat("Wave speed", ref speed, min: 0, max: 300))
                {
                    ocean.GerstnerWaves.Speed.Value = speed;
                    debugTableChanged = true;
                }

                var amplitudePersistence = (float)ocean.GerstnerWaves.AmplitudePersistence;
                if (ImGuiHelper.DrawFloat("Amplitude persistence", ref amplitudePersistence, min: 0, max: 1))
                {
                    ocean.GerstnerWaves.AmplitudePersistence.Value = amplitudePersistence;
                    debugTableChanged = true;
                }

                var lengthPersistence = (float)ocean.GerstnerWaves.LengthPersistence;
                if (ImGuiHelper.DrawFloat("Wavelength persistence", ref lengthPersistence, min: 0, max: 1))
                {
                    ocean.GerstnerWaves.LengthPersistence.Value = lengthPersistence;
                    debugTableChanged = true;
                }

                var speedPersistence = (float)ocean.GerstnerWaves.SpeedPersistence;
                if (ImGuiHelper.DrawFloat("Speed persistence", ref speedPersistence, min: 0, max: 1))
                {
                    ocean.GerstnerWaves.SpeedPersistence.Value = speedPersistence;
                    debugTableChanged = true;
                }

                ImGuiHelper.EndColumns();
            }

            // Reloads the edited reference, then rebuilds the selected planet's render data. The
            // dictionary lookup relies on SelectedPlanet having come from the list filled with it.
            if (debugTableChanged)
            {
                ocean.OnDataLoad(Mod.Empty);
                _celestialToOceanRenderData[SelectedPlanet.Hash].UpdateData(_renderer, SelectedPlanet, ocean, _linearRepeatAnisotropicSampler);
            }

            if (ImGui.CollapsingHeader("Underwater", ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGuiHelper.BeginColumns(2, false);

                ImGuiHelper.DrawFloat("Extinction scale", ref UnderwaterExtinctionScale, min: 0f, max: 10f);
                ImGuiHelper.DrawFloat("Inscatter scale", ref UnderwaterInscatterScale, min: 0f, max: 10f);

                ImGuiHelper.EndColumns();
            }

            if (ImGui.CollapsingHeader("Geometry", ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DefaultOpen))
            {
                ImGuiHelper.BeginColumns(2, false);

                // Writes _renderMode, which PerformRendering reads to choose filled or wireframe
                // pipelines.
                ImGuiHelper.DrawCombo("Rendering method", ref _renderMode, OceanRenderModes);

                if (_renderMode is OceanRenderMode.Solid or OceanRenderMode.WireFrame)
                {
                    ImGuiHelper.DrawFloat("Tessellation edge length pixels", ref _tessellationEdgeLengthPixels, min: 0f, max: 10f);
                    ImGuiHelper.DrawFloat("Tessellation range meters", ref _tessellationRangeMeters, min: 0f, max: 300_000f);
                }

                // Switching this off makes Render skip the culling dispatch and draw the full
                // mesh.
                ImGuiHelper.DrawCheckbox("Frustum culling", ref _useFrustumCulling);

                ImGuiHelper.EndColumns();
            }
        }

        ImGui.End();
    }
}
