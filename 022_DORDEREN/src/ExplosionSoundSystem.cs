using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN
{
    // Plays explosion sounds at anchored positions and keeps their spatial audio
    // (position, velocity, atmospheric pressure) updated every frame.
    public static class ExplosionSoundSystem
    {
        // Maximum audible distance for an explosion sound, in meters.
        public static float MaxAudibleDistanceMeters = 50000.0f;

        // Volume at or below FloorVolumeIntensity; full volume at or above FullVolumeIntensity.
        public static float FloorVolume = 0.5f;
        /// <summary>
        /// Between the two thresholds the volume is interpolated on cube-root-scaled intensity; if
        /// FullVolumeIntensity is not above FloorVolumeIntensity, every sound plays at full volume.
        /// </summary>
        public static float FloorVolumeIntensity = 0.05f;
        public static float FullVolumeIntensity = 0.1f;

        private struct TrackedSound
        {
            public BubbleOrigin Anchor;
            public IChannel Channel;
            public float Intensity;
        }

        // Hard cap on simultaneously tracked explosion sounds.  Caps the per-frame
        // UpdateAudio cost, which updates the spatial audio and parameters of every
        // tracked channel.
        private const int MAX_TRACKED_SOUNDS = 64;

        private static readonly KeyHash DistanceHash = KeyHash.Make("Distance".AsSpan());
        private static readonly KeyHash PressureHash = KeyHash.Make("Pressure".AsSpan());
        private static readonly KeyHash IntensityHash = KeyHash.Make("Intensity".AsSpan());

        /// <summary>
        /// Holds at most MAX_TRACKED_SOUNDS entries, because Spawn evicts or refuses before adding;
        /// a sound leaves the list once its channel stops being active.
        /// </summary>
        private static readonly List<TrackedSound> _tracked = new(MAX_TRACKED_SOUNDS);

        // Plays an explosion sound at the anchor and tracks it for per-frame spatial updates.
        public static void Spawn(in BubbleOrigin anchor, SoundEvent soundEvent, float intensity)
        {
            // An anchor without a parent cannot be positioned.
            if (anchor.Parent == null)
            {
                return;
            }

            // Skip sounds that are not in the library.
            if (!ModLibrary.TryGet<SoundBehavior>(soundEvent.SoundId, out var behavior) || behavior == null) { return; }

            // The spatial state is built before the cap check so an out-of-range sound never
            // evicts a tracked one.
            var localSpatial = BuildSpatialAudio(anchor);
            if (localSpatial.Distance() > MaxAudibleDistanceMeters)
            {
                return;
            }

            // Cap simultaneous tracked sounds to bound per-frame UpdateAudio cost.
            // Steal the quietest existing channel if a louder one wants in; if the
            // new intensity isn't louder than anything we're tracking, drop it.
            if (_tracked.Count >= MAX_TRACKED_SOUNDS)
            {
                // Eviction happens before PlaySound, so a slot is freed even if playback then
                // yields no channel.
                if (!TryStealQuietest(intensity))
                {
                    return;
                }
            }

            // The final true argument plays the sound paused, so the position, velocity and
            // parameters are applied before anything is heard.
            GameAudio.PlaySound(soundEvent, localSpatial, out IChannel? channel, null, VolumeForIntensity(intensity), true);

            // When no channel comes back there is nothing to update or stop, so the sound is left
            // untracked.
            if (channel == null) 
            {
                return;
            }

            ApplySpatialAudio(channel, localSpatial, intensity);

            // Unpause the channel and its cluster sound once the spatial audio is set.
            channel.SetPaused(isPaused: false);
            var subscribedCluster = channel.SubscribedClusterSound;
            if (subscribedCluster != null && subscribedCluster.IsPaused())
            {
                subscribedCluster.SetPaused(isPaused: false);
            }

            _tracked.Add(new TrackedSound
            {
                Anchor = anchor,
                Channel = channel,
                Intensity = intensity
            });
        }

        // Evaluates playing explosion sounds and updates their spatial coordinates in real time
        public static void UpdateAudio()
        {
            // The loop walks backwards so RemoveAt does not skip the entry that moves into the
            // freed index.
            for (var i = _tracked.Count - 1; i >= 0; i--)
            {
                var entry = _tracked[i];
                if (!GameAudio.IsStillActive(entry.Channel))
                {
                    _tracked.RemoveAt(i);
                    continue;
                }

                // The anchor is resolved again every frame because both its parent and the
                // listening camera move.
                var spatial = BuildSpatialAudio(entry.Anchor);
                ApplySpatialAudio(entry.Channel, spatial, entry.Intensity);
            }
        }

        public static void StopAll()
        {
            foreach (var entry in _tracked)
            {
                // Stop(true) is called on every channel before the list is cleared, so no playing
                // sound is left without an entry.
                entry.Channel.Stop(true);
            }
            _tracked.Clear();
        }

        private static SpatialAudio BuildSpatialAudio(in BubbleOrigin anchor)
        {
            var cam = GameAudio.GetAudioCamera();

            // Absolute position of the source in listener Ego space.
            var anchorEgo = ExplosionFlashSystem.ResolveAnchorEgo(anchor, cam);

            // The anchor's parent-relative states in CCI.
            anchor.GetStatesCci(out var posCci, out var velCci);

            // Contributions:
            // 1. Listener Ego velocity relative to the source parent
            var listenerVelEgo = cam.GetVelocityEgo(anchor.Parent);

            // 2. Anchor velocity transformed from CCI to CCE
            var parentCci2cVel = Double3Ex.Transform(velCci, anchor.Parent.GetCci2Cce());

            // Sum them up and pack with pressure into SpatialAudio
            return new SpatialAudio(
                anchorEgo,
                listenerVelEgo + parentCci2cVel,
                PhysicalAtmosphereReference.GetAtmosphericPressure(cam));
        }

        /// <summary>
        /// Distance is recomputed from the spatial state on each call, so the parameter always
        /// matches the position just set.
        /// </summary>
        private static void ApplySpatialAudio(IChannel channel, in SpatialAudio spatial, float intensity)
        {
            channel.SetSpatialAudio(spatial);

            // Hash the params before the call so the audio worker doesn't have to.
            channel.SetParameter(DistanceHash, (float)spatial.Distance());
            channel.SetParameter(PressureHash, (float)spatial.AtmosphericPressure);
            channel.SetParameter(IntensityHash, intensity);
        }

        // Linear interpolation between FloorVolume (at FloorVolumeIntensity or below)
        // and 1.0 (at FullVolumeIntensity or above), driven by cube-root scaling of the
        // intensity so the audible drop tracks E^(1/3) instead of E.
        private static float VolumeForIntensity(float intensity)
        {
            var lo = DORDEREN.Rendering.ExplosionIntensity.CubeRootScale(FloorVolumeIntensity);
            var hi = DORDEREN.Rendering.ExplosionIntensity.CubeRootScale(FullVolumeIntensity);
            var denom = hi - lo;
            // The negated comparison also catches a NaN denominator, not only zero or negative
            // ones.
            if (!(denom > 0.0f)) return 1.0f;
            var t = float.Clamp((DORDEREN.Rendering.ExplosionIntensity.CubeRootScale(intensity) - lo) / denom, 0.0f, 1.0f);
            return float.Lerp(FloorVolume, 1.0f, t);
        }

        // Only evict a lower-intensity sound -- if everything currently tracked is
        // at least as loud as the new explosion, the new one gets dropped instead.
        private static bool TryStealQuietest(float intensity)
        {
            // An empty list never reaches this point, since Spawn only calls it when the list is
            // full.
            var quietestIdx = 0;
            for (var i = 1; i < _tracked.Count; i++)
            {
                if (_tracked[i].Intensity < _tracked[quietestIdx].Intensity)
                {
                    quietestIdx = i;
                }
            }

            // Ties count as not louder, so an equal-intensity sound never replaces a playing one.
            if (_tracked[quietestIdx].Intensity >= intensity)
            {
                return false;
            }

            _tracked[quietestIdx].Channel.Stop(true);
            _tracked.RemoveAt(quietestIdx);
            return true;
        }
    }
}
