/*
 * Coordinates explosion volumes by handing one shared store and settings object to a spawner, a
 * maintenance pass, an upload builder and a light submitter at construction. Each frame,
 * BeginFrame records whether a renderer exists and runs maintenance with a timing profile taken
 * from the universe clock. It also drops prepared upload data when nothing can or needs to be
 * drawn. Spawning, segment copying and fire-light writing are forwarded to the helpers, and
 * copying and light submission receive the current look. A debug panel edits the shared settings
 * by reference and can spawn a test fireball or clear everything.
 */
using Ellatix.Numerics;
using Ellatix.ImGuiApi;

namespace DORDEREN
{
    public class ExplosionVolumeManager
    {
        private readonly ExplosionVolumeSpawner _spawner;
        private readonly ExplosionVolumeMaintenance _maintenance;
        private readonly ExplosionVolumeUploadBuilder _uploadBuilder;
        private readonly ExplosionVolumeLights _lights;
        private readonly ExplosionVolumeSettings _settings = new();
        private readonly ExplosionVolumeStore _store = new();
        public int ActiveVolumeCount => _store.Count;
        /// <summary>
        /// Resolved on each access, so a newly loaded look takes effect without rebuilding the
        /// manager.
        /// </summary>
        public ExplosionVolumeLook Look => ExplosionVolumeLook.Current;
        public bool CanRender { get; private set; }

        public ExplosionVolumeManager()
        {
            _spawner = new(_store, _settings);
            _maintenance = new(_store);
            _uploadBuilder = new(_store, _settings);
            _lights = new(_store, _settings);
        }

        public void SetCapacity(int capacity) => _store.SetCapacity(capacity);

        public void BeginFrame(bool isRendererAvailable)
        {
            CanRender = isRendererAvailable;
            _maintenance.Run(_settings.CreateTimingProfile());
            // With no renderer or an empty store, the upload builder is cleared so that no upload
            // from an earlier frame lingers.
            if (!isRendererAvailable || _store.Count == 0) _uploadBuilder.Clear();
        }

        public void Spawn(ExplosionVolumeTemplate template, Celestial parent, double3 positionCcf, double3 velocityCcf, float intensity, float ambientPressurePa) => _spawner.Spawn(template, parent, positionCcf, velocityCcf, intensity, ambientPressurePa);

        private void SpawnTestFireball(Camera camera)
        {
            Celestial parent = camera.NearbyCelestial;
            // Without a nearby celestial there is no frame to place the volume in, so nothing
            // spawns.
            if (parent is null) return;
            // The point lies ahead of the camera in ecliptic coordinates. It is made relative to
            // the parent and then transformed by the parent's Cce-to-Ccf conversion.
            double3 positionEcl = camera.PositionEcl + camera.GetForwardEcl() * _settings.TestSphereForwardOffsetMeters;
            double3 positionCcf = parent.GetPositionCce(positionEcl);
            double3 positionCcfMeters = positionCcf.Transform(parent.GetCce2Ccf());
            // Uses a built-in debug template when no template named FireballVolume is found.
            ExplosionVolumeTemplate template = ExplosionVolumeTemplate.Get("FireballVolume") ?? ExplosionVolumeTemplate.CreateDebugDefault();
            // The test volume spawns at rest relative to the parent, with sea-level ambient
            // pressure.
            Spawn(template, parent, positionCcfMeters, double3.Zero, _settings.TestSphereIntensity, ExplosionVolumeTemplate.SEA_LEVEL_PRESSURE_PA);
        }

        public void SubmitLights(IViewport viewport) => _lights.Submit(viewport, Look);

        public int CopySegmentsTo(TrailSegmentData[] destination, TrailSegmentMotionData[] motion, int startIndex, ExplosionShapeData[] shapes, out int shapeCount, Celestial parent, double3 cameraPositionCcf, double maxDistance, double3 parentPositionEgo, doubleQuat ccf2Cce) => _uploadBuilder.CopySegmentsTo(destination, motion, startIndex, shapes, out shapeCount, parent, cameraPositionCcf, maxDistance, parentPositionEgo, ccf2Cce, Look);

        public int WriteFireLights(ref FireLightArray spheres, ref FireLightArray glows) => _uploadBuilder.WriteFireLights(ref spheres, ref glows);

        public void Clear()
        {
            // Both are cleared so that upload data cannot outlive the volumes it was built from.
            _store.Clear();
            _uploadBuilder.Clear();
        }

        public void OnDrawUi()
        {
            ImGuiHelper.BeginColumns(2);
            ImGuiHelper.DrawTextWidget("Active volumes", ActiveVolumeCount.ToString(), 18);
            ImGuiHelper.DrawTextWidget("Uploaded this frame", _uploadBuilder.LastUploadedCount.ToString(), 18);
            // These sliders write straight into the settings instance that each helper received at
            // construction.
            ImGuiHelper.DrawFloat("mergeRadiusFraction", ref _settings.MergeRadiusFraction, min: 0f, max: 4f);
            ImGuiHelper.DrawFloat("mergeMaxRelativeSpeed (m/s)", ref _settings.MergeMaximumRelativeSpeed, min: 0f, max: 10000f);
            ImGuiHelper.DrawFloat("mergeMaxGlowFraction", ref _settings.MergeMaximumGlowFraction, min: 0f, max: 1f);
            ImGuiHelper.DrawFloat("testSphereIntensity", ref _settings.TestSphereIntensity, min: 0.05f, max: 100f);
            ImGuiHelper.EndColumns();
            if (ImGuiHelper.DrawButton("Spawn test fireball 30m ahead")) SpawnTestFireball(Program.MainViewport.GetCamera());
            ImGui.SameLine();
            if (ImGuiHelper.DrawButton("Clear volumes")) Clear();
        }
    }
}
