/*
 * Spawns a set of debug lights around a followed vehicle, animates them each frame, and exposes
 * their settings through an ImGui panel. DrawDebugImGui edits the static settings, and its spawn
 * button sets Target and calls SpawnOnTargetVehicle. That method builds unit-scale offsets for the
 * chosen pattern, creates point or spot lights, and appends their random factors to parallel
 * lists. MovePointLights then rebuilds every light from those stored values and the current
 * settings, so most edits take effect without respawning. AddToLightSystem hands the current
 * lights to a light system, and Clear empties every list together.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN.Rendering.Lighting
{
    /// <summary>
    /// Debug utility for spawning and managing pseudo lights around vehicles for testing.
    /// Provides various spawn patterns, animations, and color modes.
    /// </summary>
    public static class LightDebug
    {
        /// <summary>
        /// Index-aligned with BasePositions, RangeFactors, IntensityFactors, ColorIndices and
        /// RandomColors; MovePointLights reads all six lists by the same index, so they must grow
        /// and clear together.
        /// </summary>
        public static readonly List<Light> Lights = new();
        /// <summary>
        /// Set by the spawn button; while null, both spawning and per-frame movement return without
        /// doing anything.
        /// </summary>
        public static Vehicle? Target;

        public static int SpawnCount = 100;
        /// <summary>
        /// X is the minimum and Y the maximum; each light picks a value between them from its
        /// stored factor.
        /// </summary>
        public static float2 Ranges = new(2f, 2f);
        public static float2 IntensityRange = new(1f, 1f);
        public static ESpawnPattern SpawnPattern = ESpawnPattern.Sphere;
        public static EColorMode ColorMode = EColorMode.Random;
        public static ELightType LightType = ELightType.Point;
        public static float Size = 1f;
        /// <summary>
        /// Given in the vehicle's body frame and mapped through Body2Ego before it is added to
        /// light positions.
        /// </summary>
        public static double3 TargetOffset = new(0, 0, 0);
        public static float3 UniformColor = new(1, 1, 1);

        // Shadow settings
        public static ELightFlags ShadowFlags = ELightFlags.CastsShadows | ELightFlags.SoftShadows;

        // Spot light settings
        public static float SpotOuterAngle = 0.5f;
        public static float SpotInnerAngle = 0.3f;
        public static ESpotDirection SpotDirection = ESpotDirection.Inward;
        public static float3 SpotCustomRotation;

        // Pattern-specific settings
        public static int3 GridSize = new(10, 0, 10);
        public static float GridSpacing = 1f;
        public static float3 PatternRotation;

        // Animation settings
        public static EAnimationMode AnimationMode = EAnimationMode.None;
        public static double TimeScale = 1.0;
        public static float AnimationAmplitude = 0.5f;
        /// <summary>
        /// Accumulated animation time, wrapped at 1e6 in MovePointLights so the value stays
        /// bounded.
        /// </summary>
        private static double _elapsedTime;

        // Storage for spawn position and variation factors (deterministic spawn)
        public static readonly List<double3> BasePositions = new();
        private static readonly List<float> RangeFactors = new();
        private static readonly List<float> IntensityFactors = new();
        private static readonly List<int> ColorIndices = new();
        private static readonly List<float3> RandomColors = new();

        /// <summary>
        /// Appends validCount new lights without removing existing ones; inEnableShadows only
        /// affects the flags at creation, because MovePointLights later reapplies ShadowFlags.
        /// </summary>
        public static void SpawnOnTargetVehicle(Camera inCamera, int inSpawnCount, bool inEnableShadows = true)
        {
            // A missing target leaves every list untouched.
            if (Target == null)
                return;

            var egoPos = inCamera.GetPositionEgo(Target);
            // For example, a TargetOffset of (0,0,1) is turned from body axes into the ego frame
            // before it is added to each light position.
            var bodyOffset = Target.Body2Ego * TargetOffset;
            var random = Random.Shared;
            var flags = inEnableShadows ? ShadowFlags : ELightFlags.None;

            // Grid ignores inSpawnCount and spawns one light per cell; the UI clamps each GridSize
            // component to at least 1 before the spawn button is drawn, so (10,1,10) gives 100
            // lights.
            int count = SpawnPattern == ESpawnPattern.Grid
                ? GridSize.X * GridSize.Y * GridSize.Z
                : inSpawnCount;

            // Up to 512 positions fit on the stack; larger counts use a pooled buffer.
            Span<double3> positions = count <= 512
                ? stackalloc double3[count]
                : SpanOwner<double3>.Allocate(count).Span;

            int validCount = GeneratePositions(random, positions);

            // Only the first validCount entries were filled, which can be fewer than the buffer
            // length for grids.
            for (int i = 0; i < validCount; i++)
            {
                var pos = positions[i];
                // Factors are kept in 0..1 rather than as final values, so a later change to
                // Ranges rescales existing lights: with Ranges (2,6) and factor 0.25 the range is
                // 2 + 0.25 * 4 = 3.
                float rangeFactor = (float)random.NextDouble();
                float intensityFactor = (float)random.NextDouble();
                float range = Ranges.X + rangeFactor * (Ranges.Y - Ranges.X);
                float intensity = IntensityRange.X + intensityFactor * (IntensityRange.Y - IntensityRange.X);

                // Counts lights already spawned, so the colour ramp position continues from
                // earlier spawns.
                int lightIndex = Lights.Count;

                // A random colour is drawn and stored even when another colour mode is active, so
                // switching back to Random later shows it.
                var randomColor = random.RandomColor().XYZ.Unpack();
                var color = GetColor(randomColor, lightIndex, validCount);

                // Compute outward direction for spot lights (must be unit length)
                double posLen = pos.X * pos.X + pos.Y * pos.Y + pos.Z * pos.Z;
                // Ring and sphere offsets are unit length, but a grid cell at the centre can be
                // exactly zero (GridSize 3, spacing 1 puts x = 1 at 0), which has no direction, so
                // it falls back to pointing down.
                double3 outDir = posLen > 1e-12 ? double3.Normalize(pos) : new(0, -1, 0);

                if (LightType == ELightType.Spot)
                {
                    var direction = ResolveSpotDirection(outDir, PatternRotationQuaternion());
                    // The spawn position is pos plus the ego and body offsets, without Size or
                    // pattern rotation; MovePointLights applies both on its next call.
                    var light = Light.CreateSpotLight(
                        pos + egoPos + bodyOffset,
                        direction,
                        range,
                        SpotOuterAngle,
                        SpotInnerAngle,
                        color,
                        intensity,
                        flags
                    );
                    Lights.Add(light);
                }
                else
                {
                    var light = Light.CreatePointLight(
                        pos + egoPos + bodyOffset,
                        range,
                        color,
                        intensity,
                        flags
                    );
                    Lights.Add(light);
                }

                BasePositions.Add(pos);
                RangeFactors.Add(rangeFactor);
                IntensityFactors.Add(intensityFactor);
                // Stores the index within this spawn batch, which MovePointLights later uses to
                // place the light on the colour ramp.
                ColorIndices.Add(i);
                RandomColors.Add(randomColor);
            }
        }

        /// <summary>
        /// Inward and Outward use the point's own radial direction, negated for Inward; Custom
        /// ignores it and rotates the fixed -Z axis first by SpotCustomRotation and then by the
        /// pattern rotation.
        /// </summary>
        private static double3 ResolveSpotDirection(double3 outwardDir, doubleQuat patternRot)
        {
            if (SpotDirection == ESpotDirection.Custom)
            {
                // SpotCustomRotation is held in degrees and converted to radians here.
                var customRot = QuaternionEx.CreateFromXyzRadians(SpotCustomRotation.Unpack() * double.Pi / 180.0);
                return new double3(0, 0, -1).Transform(customRot).Transform(patternRot);
            }

            return SpotDirection == ESpotDirection.Outward ? outwardDir : -outwardDir;
        }

        /// <summary>
        /// Fills the span for the current pattern and returns how many entries were written;
        /// unknown values fall back to Sphere.
        /// </summary>
        private static int GeneratePositions(Random rand, Span<double3> positions)
        {
            return SpawnPattern switch
            {
                ESpawnPattern.Sphere => GenerateSpherePositions(rand, positions),
                ESpawnPattern.Hemisphere => GenerateHemispherePositions(rand, positions),
                ESpawnPattern.Ring => GenerateRingPositions(positions),
                ESpawnPattern.Grid => GenerateGridPositions(positions),
                _ => GenerateSpherePositions(rand, positions)
            };
        }

        private static int GenerateSpherePositions(Random rand, Span<double3> positions)
        {
            for (int i = 0; i < positions.Length; i++)
            {
                // Each component is drawn from -0.5..0.5 and the vector is then normalised, so
                // every position lies on the unit sphere.
                var randomDirection = double3.Normalize(new double3(rand.NextDouble() - 0.5, rand.NextDouble() - 0.5, rand.NextDouble() - 0.5));
                positions[i] = randomDirection;
            }
            return positions.Length;
        }

        private static int GenerateHemispherePositions(Random rand, Span<double3> positions)
        {
            for (int i = 0; i < positions.Length; i++)
            {
                // Taking the absolute value of Y keeps every point on the upper half of the unit
                // sphere.
                var randomDirection = double3.Normalize(new double3(rand.NextDouble() - 0.5, Math.Abs(rand.NextDouble() - 0.5), rand.NextDouble() - 0.5));
                positions[i] = randomDirection;
            }
            return positions.Length;
        }

        private static int GenerateRingPositions(Span<double3> positions)
        {
            int count = positions.Length;
            for (int i = 0; i < count; i++)
            {
                // Points are evenly spaced on a unit circle in the XZ plane: a count of 4 gives
                // angles 0, π/2, π and 3π/2.
                double angle = 2.0 * Math.PI * i / count;
                positions[i] = new double3(Math.Cos(angle), 0, Math.Sin(angle));
            }
            return count;
        }

        private static int GenerateGridPositions(Span<double3> positions)
        {
            // Half the grid's extent, subtracted so the grid is centred on the origin: GridSize
            // (3,1,3) with spacing 1 gives an offset of (1,0,1), so x runs from -1 to 1.
            var offset = double3.Unpack(GridSize - int3.One) * GridSpacing * 0.5;
            int idx = 0;

            for (int x = 0; x < GridSize.X; x++)
            {
                for (int y = 0; y < GridSize.Y; y++)
                {
                    for (int z = 0; z < GridSize.Z; z++)
                    {
                        // Stops early if the span is shorter than the number of cells, and reports
                        // how many were filled.
                        if (idx >= positions.Length)
                            return idx;
                        positions[idx++] = new double3(x, y, z) * GridSpacing - offset;
                    }
                }
            }
            return idx;
        }

        /// <summary>
        /// PatternRotation is held in degrees and converted to radians for the quaternion.
        /// </summary>
        private static doubleQuat PatternRotationQuaternion() => QuaternionEx.CreateFromXyzRadians(PatternRotation.Unpack() * double.Pi / 180.0);

        /// <summary>
        /// Rainbow and Temperature map the index onto 0..1 as index / (total - 1): with total 5,
        /// index 2 gives 0.5; Max(1, …) avoids dividing by zero when total is 1.
        /// </summary>
        private static float3 GetColor(float3 randomColor, int index, int total)
        {
            return ColorMode switch
            {
                EColorMode.Random => randomColor,
                EColorMode.Uniform => UniformColor,
                EColorMode.Rainbow => HueToRgb((float)index / Math.Max(1, total - 1)),
                EColorMode.Temperature => TemperatureToRgb((float)index / Math.Max(1, total - 1)),
                _ => new float3(1, 1, 1)
            };
        }

        /// <summary>
        /// Same mapping as GetColor, used when MovePointLights recolours lights from stored indices
        /// and colours.
        /// </summary>
        private static float3 GetColorDeterministic(float3 randomColor, int index, int total)
        {
            return ColorMode switch
            {
                EColorMode.Random => randomColor,
                EColorMode.Uniform => UniformColor,
                EColorMode.Rainbow => HueToRgb((float)index / Math.Max(1, total - 1)),
                EColorMode.Temperature => TemperatureToRgb((float)index / Math.Max(1, total - 1)),
                _ => new float3(1, 1, 1)
            };
        }

        /// <summary>
        /// Meant to be called once per frame; rebuilds every light from its stored base data and
        /// the current settings, so edits to ranges, colours, shadows, spot angles, Size or offset
        /// apply to existing lights.
        /// </summary>
        public static void MovePointLights(Camera inCamera, double inDeltaTime)
        {
            if (Target == null)
                return;

            _elapsedTime = (_elapsedTime + inDeltaTime) % 1e6;
            var egoPos = inCamera.GetPositionEgo(Target);
            var bodyOffset = Target.Body2Ego * TargetOffset;
            var flags = ShadowFlags;
            // The colour ramp here spans all lights, while at spawn it spanned one batch, so
            // Rainbow and Temperature can shift after the first update.
            int colorTotal = Lights.Count;
            var patternRot = PatternRotationQuaternion();

            for (int i = 0; i < Lights.Count; i++)
            {
                var light = Lights[i];
                // Sphere positions skip the pattern rotation; the UI also hides the rotation field
                // for Sphere.
                var basePos = BasePositions[i];

                // Rotation is baked into the position for non-sphere patterns so that positions, lights, and rings all move together.
                if (SpawnPattern != ESpawnPattern.Sphere)
                    basePos = basePos.Transform(patternRot);

                var animOffset = AnimatePosition(basePos, i, _elapsedTime);

                // Range never drops below 0.01 even if the configured minimum and maximum are zero
                // or negative.
                light.Range = Math.Max(0.01f, Ranges.X + RangeFactors[i] * (Ranges.Y - Ranges.X));
                // The near plane is 1% of range, so a range of 3 gives 0.03.
                light.NearPlane = light.Range * 0.01f;
                light.Intensity = IntensityRange.X + IntensityFactors[i] * (IntensityRange.Y - IntensityRange.X);
                light.Color = GetColorDeterministic(RandomColors[i], ColorIndices[i], colorTotal);
                light.Flags = flags;

                if (light.Type == ELightType.Spot)
                {
                    light.OuterAngle = SpotOuterAngle;
                    light.InnerAngle = SpotInnerAngle;

                    // Choose which local-space vector defines the spot direction for this animation.
                    // Custom overrides animation entirely — always derive from the configured rotation.
                    var dirPos = SpotDirection == ESpotDirection.Custom || AnimationMode == EAnimationMode.None
                        ? basePos
                        : animOffset;

                    // If the chosen vector is nearly zero, the previous direction is kept instead
                    // of normalising a zero vector.
                    double dirLen = dirPos.X * dirPos.X + dirPos.Y * dirPos.Y + dirPos.Z * dirPos.Z;
                    if (dirLen > 1e-12)
                    {
                        double3 outDir = double3.Normalize(dirPos);
                        light.Direction = ResolveSpotDirection(outDir, patternRot).Normalized();
                    }
                }

                // Size scales only the animated offset; the ego position and body offset are added
                // unscaled.
                light.Position = egoPos + animOffset * Size + bodyOffset;

                // Writes the modified light back into the list; if Light is a struct, the edits
                // would otherwise be lost.
                Lights[i] = light;
            }
        }

        /// <summary>
        /// Returns the animated offset in the same unit-scale space as the base position; None
        /// returns it unchanged.
        /// </summary>
        private static double3 AnimatePosition(double3 basePos, int index, double time)
        {
            double t = time * TimeScale;

            return AnimationMode switch
            {
                EAnimationMode.Orbit => AnimateOrbit(basePos, t),
                EAnimationMode.Scatter => AnimateScatter(basePos, index, t),
                EAnimationMode.Pulse => AnimatePulse(basePos, index, t),
                EAnimationMode.Wave => AnimateWave(basePos, t),
                _ => basePos
            };
        }

        /// <summary>
        /// Orbital motion: rotates positions around the pattern's up axis with a time-based angle.
        /// </summary>
        private static double3 AnimateOrbit(double3 basePos, double t)
        {
            // Orbit around the pattern's up axis
            var orbitAxis = GetPatternUpAxis();
            // The rotation angle grows linearly with the scaled time, so the whole pattern turns
            // at a constant rate.
            var rotation = QuaternionEx.AngleAxis(t, orbitAxis);
            return basePos.Transform(rotation);
        }

        /// <summary>
        /// Scatter motion: positions rotate individually around their own axis.
        /// For sphere patterns: each point rotates around its own pseudo-random axis at its own speed.
        /// </summary>
        private static double3 AnimateScatter(double3 basePos, int index, double t)
        {
            switch (SpawnPattern)
            {
                case ESpawnPattern.Ring:
                    // Ring: rotate each point around the pattern's Y axis (circular orbit within the ring plane)
                    double ringSpeed = 0.3 + 0.2 * Math.Sin(index * 1.618);
                    double ringAngle = ringSpeed * t;
                    var ringAxis = GetPatternUpAxis();
                    var ringRot = QuaternionEx.AngleAxis(ringAngle, ringAxis);
                    return basePos.Transform(ringRot);
                case ESpawnPattern.Grid:
                    // Grid: individual deterministic oscillation along each axis (bounded)
                    {
                        double seed = index * 2.39996; // golden angle in radians for good spatial distribution
                        // The offset stays within ±amp on each axis: spacing 1 and amplitude 0.5
                        // give ±0.15.
                        double amp = GridSpacing * 0.3 * AnimationAmplitude;
                        double offsetX = amp * Math.Sin(t * 1.5 + seed);
                        double offsetY = amp * Math.Sin(t * 0.9 + seed * 1.3);
                        double offsetZ = amp * Math.Cos(t * 1.1 + seed * 0.7);
                        var gridOffset = new double3(offsetX, offsetY, offsetZ);
                        // Rotate offset into pattern orientation, then apply absolutely
                        var gridRot = PatternRotationQuaternion();
                        // The offset is added to the base position rather than rotating it, so
                        // each point stays near its cell.
                        return basePos + gridOffset.Transform(gridRot);
                    }
            }

            // Sphere: rotate each point around its own pseudo-random axis.
            var dir = double3.Normalize(new double3(Math.Sin(index * 2.39996), Math.Cos(index * 1.17), Math.Sin(index * 0.73)));
            // The angular speed lies between 0.2 and 0.8 depending on the index.
            double angle = (0.5 + 0.3 * Math.Sin(index)) * t;
            var rotation = QuaternionEx.AngleAxis(angle, dir);
            return basePos.Transform(rotation);
        }

        /// <summary>
        /// Pulse motion: pulsate radially (scale) for spheres, vertically for rings/grids.
        /// </summary>
        private static double3 AnimatePulse(double3 basePos, int index, double t)
        {
            // Small phase offset: 0.1 rad (~5.7°) spreads pulses across points so they don't expand in unison.
            double phase = index * 0.1;
            switch (SpawnPattern)
            {
                case ESpawnPattern.Ring:
                case ESpawnPattern.Grid:
                    // The offset moves along the pattern's up axis between -AnimationAmplitude and
                    // +AnimationAmplitude.
                    double offsetAmount = AnimationAmplitude * Math.Sin(t + phase);
                    var offsetAxis = GetPatternUpAxis();
                    return basePos + offsetAxis * offsetAmount;
            }

            // For spheres (positions): pulsate radially outward/inward
            double scale = 1.0 + AnimationAmplitude * Math.Sin(t + phase);
            return basePos * scale;
        }

        /// <summary>
        /// Wave motion: vertical sinusoidal offset, phase varies by position.
        /// For rings/grids: wave varies with angle around the ring or distance from center.
        /// </summary>
        private static double3 AnimateWave(double3 basePos, double t)
        {
            switch (SpawnPattern)
            {
                case ESpawnPattern.Ring:
                    // Wave varies with angle around the ring
                    double angle = Math.Atan2(basePos.Z, basePos.X);
                    var waveAxis1 = GetPatternUpAxis();
                    double verticalOffset1 = AnimationAmplitude * Math.Sin(t * 2.0 - angle * 3.0);
                    return basePos + waveAxis1 * verticalOffset1;

                case ESpawnPattern.Grid:
                    // Wave varies with distance from center in the pattern's local plane
                    var waveAxis2 = GetPatternUpAxis();
                    // The distance is measured from the pattern centre, so crests spread outward
                    // in rings.
                    double dist = basePos.Length();
                    double verticalOffset2 = AnimationAmplitude * Math.Sin(t * 2.0 - dist * 3.0);
                    return basePos + waveAxis2 * verticalOffset2;
            }

            // For spheres: vertical offset whose phase varies with horizontal distance from the Y axis
            double radius = Math.Sqrt(basePos.X * basePos.X + basePos.Z * basePos.Z);
            double verticalOffset = AnimationAmplitude * Math.Sin(t * 2.0 - radius * 3.0);
            return new double3(basePos.X, basePos.Y + verticalOffset, basePos.Z);
        }

        /// <summary>
        /// Returns the Y axis transformed by the pattern rotation.
        /// </summary>
        private static double3 GetPatternUpAxis()
        {
            return new double3(0, 1, 0).Transform(PatternRotationQuaternion());
        }

        /// <summary>
        /// Maps t in 0..1 around the hue wheel in six sectors: t = 0.25 gives h = 1.5, x = 0.5 and
        /// sector 1, giving (0.5, 1, 0); t = 1 reaches the default sector and returns pure red, the
        /// same as t = 0.
        /// </summary>
        private static float3 HueToRgb(float t)
        {
            float r, g, b;
            float h = t * 6f;
            float x = 1f - Math.Abs(h % 2f - 1f);

            switch ((int)h)
            {
                case 0: r = 1; g = x; b = 0; break;
                case 1: r = x; g = 1; b = 0; break;
                case 2: r = 0; g = 1; b = x; break;
                case 3: r = 0; g = x; b = 1; break;
                case 4: r = x; g = 0; b = 1; break;
                default: r = 1; g = 0; b = x; break;
            }

            return new float3(r, g, b);
        }

        /// <summary>
        /// Blends red through green to blue: t = 0 gives (1,0,0), t = 0.5 gives (0.75,1,0.25) and t
        /// = 1 gives (0,0,1).
        /// </summary>
        private static float3 TemperatureToRgb(float t)
        {
            float r = Math.Clamp(1.5f - t * 1.5f, 0f, 1f);
            float g = Math.Clamp(t < 0.5f ? t * 2f : 2f - t * 2f, 0f, 1f);
            float b = Math.Clamp(t * 1.5f - 0.5f, 0f, 1f);
            return new float3(r, g, b);
        }

        /// <summary>
        /// Registers every current debug light with the given light system for the viewport.
        /// </summary>
        public static void AddToLightSystem(ILightSystem inLightSystem, Viewport inViewport)
        {
            foreach (var light in Lights)
            {
                inLightSystem.CreateLightInstance(light, inViewport);
            }
        }

        /// <summary>
        /// Empties all six parallel lists together so their indices stay aligned; Target is left
        /// set.
        /// </summary>
        public static void Clear()
        {
            BasePositions.Clear();
            Lights.Clear();
            RangeFactors.Clear();
            IntensityFactors.Clear();
            ColorIndices.Clear();
            RandomColors.Clear();
        }

        public static void DrawDebugImGui(Camera inCamera)
        {
            // The "###" part of a label sets a fixed ImGui ID, so the visible text can change
            // without changing the widget's identity.
            if (!ImGui.CollapsingHeader("Debug Spawner###LightDebug", ImGuiTreeNodeFlags.DefaultOpen))
                return;

            // The followed vehicle is passed on so the spawn button can make it the target.
            if (inCamera.Following is not Vehicle vehicle)
            {
                ImGui.Text("Follow a vehicle to enable debug spawner");
                return;
            }

            DrawSpawnSettings();
            DrawColorSettings();
            DrawShadowSettings();
            DrawAnimationSettings();
            DrawActions(inCamera, vehicle);
        }

        /// <summary>
        /// ImGui combos edit an int by reference, so these hold the enum values as indices and are
        /// refreshed from the enums each frame.
        /// </summary>
        private static int _patternIndex;
        private static int _colorModeIndex;
        private static int _lightTypeIndex;
        private static int _spotDirIndex;
        private static int _animModeIndex;
        private static int _shadowFlagsIndex;

        private static void DrawSpawnSettings()
        {
            ImGui.Separator();

            // Refreshed from the enum each frame so changes made elsewhere appear in the combo.
            _patternIndex = (int)SpawnPattern;
            if (ImGui.Combo("Pattern###LightDebug_Pattern", ref _patternIndex, "Sphere\0Hemisphere\0Ring\0Grid\0"))
                SpawnPattern = (ESpawnPattern)_patternIndex;

            DrawPatternSpecificSettings();

            ImGui.InputFloat("Size###LightDebug_Size", ref Size, 0.0001f, 5f);
            // Keeps Size positive so lights never collapse onto the target.
            Size = Math.Max(0.00001f, Size);

            // The offset is converted to the form the widget edits and is only written back when
            // the widget reports a change.
            var offsetPacked = TargetOffset.Pack();
            if (ImGui.InputFloat3("Offset###LightDebug_Offset", ref offsetPacked))
                TargetOffset = offsetPacked.Unpack();

            ImGui.Separator();

            // The light type is converted through byte in both directions when used as a combo
            // index.
            _lightTypeIndex = (byte)LightType;
            if (ImGui.Combo("Light Type###LightDebug_LightType", ref _lightTypeIndex, "Point\0Spot\0"))
                LightType = (ELightType)(byte)_lightTypeIndex;

            ImGui.InputFloat2("Range Min/Max###LightDebug_Range", ref Ranges);
            ImGui.InputFloat2("Intensity Min/Max###LightDebug_Intensity", ref IntensityRange);

            if (LightType == ELightType.Spot)
            {
                ImGui.SliderFloat("Outer Angle###LightDebug_OuterAngle", ref SpotOuterAngle, 0.01f, float.Pi * 0.5f - 0.001f);
                // Keeps the outer cone between 0.01 rad and just under 90 degrees.
                SpotOuterAngle = Math.Clamp(SpotOuterAngle, 0.01f, float.Pi * 0.5f - 0.001f);

                // The slider's upper bound follows the outer angle, and the clamp below enforces
                // it, so the inner angle never exceeds the outer one.
                ImGui.SliderFloat("Inner Angle###LightDebug_InnerAngle", ref SpotInnerAngle, 0.01f, SpotOuterAngle);
                SpotInnerAngle = Math.Clamp(SpotInnerAngle, 0f, SpotOuterAngle);

                _spotDirIndex = (int)SpotDirection;
                if (ImGui.Combo("Direction###LightDebug_SpotDir", ref _spotDirIndex, "Inward\0Outward\0Custom\0"))
                    SpotDirection = (ESpotDirection)_spotDirIndex;

                if (SpotDirection == ESpotDirection.Custom)
                {
                    ImGui.InputFloat3("Custom Rot (deg)###LightDebug_SpotCustomRot", ref SpotCustomRotation);
                }
            }

            ImGui.Separator();
        }

        private static void DrawPatternSpecificSettings()
        {
            if (SpawnPattern != ESpawnPattern.Grid)
            {
                ImGui.InputInt("Spawn Count###LightDebug_SpawnCount", ref SpawnCount);
                // At least one light is spawned for non-grid patterns.
                SpawnCount = Math.Max(1, SpawnCount);
            }

            if (SpawnPattern == ESpawnPattern.Grid)
            {
                ImGui.InputInt3("Grid###LightDebug_GridSize", ref GridSize);
                ImGui.InputFloat("Grid Spacing###LightDebug_GridSpacing", ref GridSpacing);
                // Every grid dimension is at least 1 and spacing at least 0.01, so a Grid spawn
                // always produces cells.
                GridSize = int3.Max(GridSize, int3.One);
                GridSpacing = Math.Max(0.01f, GridSpacing);
            }

            if (SpawnPattern != ESpawnPattern.Sphere)
            {
                // Rotation is offered only for patterns that MovePointLights actually rotates.
                ImGui.InputFloat3("Rotation (deg)###LightDebug_PatternRot", ref PatternRotation);
            }
        }

        private static void DrawColorSettings()
        {
            _colorModeIndex = (int)ColorMode;
            if (ImGui.Combo("Color Mode###LightDebug_ColorMode", ref _colorModeIndex, "Random\0Uniform\0Rainbow\0Temperature\0"))
                ColorMode = (EColorMode)_colorModeIndex;

            // The colour picker appears only when it affects the result.
            if (ColorMode == EColorMode.Uniform)
                ImGui.ColorEdit3("Color###LightDebug_UniformColor", ref UniformColor);
        }

        private static void DrawShadowSettings()
        {
            // Hardcoded indices avoid fragile cast-based index logic tied to enum underlying values.
            // When the enum is extended this still compiles and doesn't silently break.
            _shadowFlagsIndex = ShadowFlags switch
            {
                ELightFlags.None => 0,
                ELightFlags.CastsShadows => 1,
                ELightFlags.CastsShadows | ELightFlags.SoftShadows => 2,
                _ => 0,
            };
            // Combo positions map back to flag sets here; any position other than 1 or 2 turns
            // shadows off.
            if (ImGui.Combo("Shadow Mode###LightDebug_ShadowMode", ref _shadowFlagsIndex, "None\0Hard Shadows\0Soft Shadows\0"))
            {
                ShadowFlags = _shadowFlagsIndex switch
                {
                    1 => ELightFlags.CastsShadows,
                    2 => ELightFlags.CastsShadows | ELightFlags.SoftShadows,
                    _ => ELightFlags.None,
                };
            }
        }

        private static void DrawAnimationSettings()
        {
            ImGui.Separator();

            _animModeIndex = (int)AnimationMode;
            if (ImGui.Combo("Animation###LightDebug_AnimMode", ref _animModeIndex, "None\0Orbit\0Scatter\0Pulse\0Wave\0"))
                AnimationMode = (EAnimationMode)_animModeIndex;

            // Time scale and amplitude are only shown when an animation is active, and amplitude
            // only for Pulse and Wave.
            if (AnimationMode != EAnimationMode.None)
            {
                ImGui.InputDouble("Time Scale###LightDebug_TimeScale", ref TimeScale);
                if (AnimationMode is EAnimationMode.Pulse or EAnimationMode.Wave)
                    ImGui.SliderFloat("Amplitude###LightDebug_AnimAmp", ref AnimationAmplitude, 0.01f, 5.0f);
            }
        }

        private static void DrawActions(Camera inCamera, Vehicle vehicle)
        {
            ImGui.Separator();
            if (ImGui.Button("Spawn Lights###LightDebug_Spawn"))
            {
                // The target must be set before spawning, because SpawnOnTargetVehicle returns
                // early when it is null.
                Target = vehicle;
                SpawnOnTargetVehicle(inCamera, SpawnCount);
            }

            ImGui.SameLine();
            // Clear removes lights only; the target stays set, so MovePointLights keeps running
            // over an empty list.
            if (ImGui.Button("Clear Lights###LightDebug_Clear"))
                Clear();
        }
    }
}
