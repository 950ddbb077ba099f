/*
 * Defines three procedural terrain height modifiers (mountain erosion, a heightmap decal placed on
 * a disk, and directional dunes) and a point-of-interest location type that the decal uses for its
 * centre. Each modifier keeps XML-serialized reference parameters, resolves them in OnDataLoad,
 * checks them in IsValid, shows them as ImGui widgets in DrawParameters, and packs them into one
 * ModifierRenderParams slot in ToRenderData. Evaluate changes a height in kilometres on the CPU,
 * and the mountain modifier also changes a gradient. The decal caches a rotation frame built from
 * its location and rotation. BuildFrame must run after those references are loaded, and both
 * OnDataLoad and every editor draw call it, so Evaluate and ToRenderData read a current frame.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Logging.Internal;
using Ellatix.Localization;
using Ellatix.Numerics;
using Microsoft.Extensions.Logging;

namespace DORDEREN
{
    /// <summary>
    /// Layers a few octaves of derivative noise into a base height field, then adds erosion noise
    /// whose flow direction is steered by that field's slope. Value and derivatives are kept
    /// together so that the erosion octaves can read the slope.
    /// </summary>
    public class MountainErosionModifierReference : ModifierReference
    {
        // --- Erosion/Geology constants ---
        private const float EROSION_TILES = 4.0f;
        private const float EROSION_GAIN = 0.5f;
        /// <summary>
        /// Scales the cross product of the height gradient and the surface normal, which seeds the
        /// direction of every erosion octave.
        /// </summary>
        private const float EROSION_SLOPE_STRENGTH = 3.0f;
        /// <summary>
        /// Starting amplitude of the first height octave; each later octave multiplies it by
        /// Persistence.
        /// </summary>
        private const float HEIGHT_AMP = 0.25f;
        /// <summary>
        /// Frequency ratio between successive height octaves, separate from the editable
        /// ErosionLacunarity.
        /// </summary>
        private const float HEIGHT_LACUNARITY = 2.0f;

        [XmlElement("Persistence")]
        public DoubleReference Persistence = new DoubleReference(0.7);

        [XmlElement("ErosionLacunarity")]
        public DoubleReference ErosionLacunarity = new DoubleReference(2.0);

        [XmlElement("ErosionStrength")]
        public DoubleReference ErosionStrength = new DoubleReference(0.15);

        [XmlElement("ErosionFalloffStrength")]
        public DoubleReference ErosionFalloffStrength = new DoubleReference(2.0);

        /// <summary>
        /// Centre of the height band in which erosion fades in; see the mask in Evaluate.
        /// </summary>
        [XmlElement("ErosionBasinStrength")]
        public DoubleReference ErosionBasinStrength = new DoubleReference(0.35);

        [XmlElement("SimplexOctaves")]
        public IntegerReference SimplexOctaves = new IntegerReference(2);

        [XmlElement("ErosionOctaves")]
        public IntegerReference ErosionOctaves = new IntegerReference(3);


        public MountainErosionModifierReference()
        {
            Type = ProceduralModifiersRenderData.ModifierType.MountainErosion;
            Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
        }

        /// <summary>
        /// The float slots hold Persistence, ErosionStrength, ErosionLacunarity, FalloffStrength
        /// and BasinStrength, in that order, which differs from the field order. The int slots hold
        /// the simplex and erosion octave counts.
        /// </summary>
        public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
        {
            var paramsData = base.ToRenderData(modifierIndex, modifierTextureIndex);
            paramsData.FloatParam1 = (float)Persistence.Value;
            paramsData.FloatParam2 = (float)ErosionStrength.Value;
            paramsData.FloatParam3 = (float)ErosionLacunarity.Value;
            paramsData.FloatParam4 = (float)ErosionFalloffStrength.Value;
            paramsData.FloatParam5 = (float)ErosionBasinStrength.Value;
            paramsData.IntParam1 = SimplexOctaves.Value;
            paramsData.IntParam2 = ErosionOctaves.Value;
            paramsData.NoiseType = Type;
            return paramsData;
        }

        protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
        {
            base.DrawParameters(celestial, ref needsUpdate);

            // Doubles are copied to float locals because the slider helper edits floats by ref,
            // and they are written back only after all widgets have run. The octave counts are
            // bound directly through their ref Value instead.
            var persistence = (float)Persistence.Value;
            var erosionStrength = (float)ErosionStrength.Value;
            var erosionLacunarity = (float)ErosionLacunarity.Value;
            var erosionFalloffStrength = (float)ErosionFalloffStrength.Value;
            var erosionBasinStrength = (float)ErosionBasinStrength.Value;

            // needsUpdate is OR-accumulated, so a change in any widget marks the modifier dirty
            // and an earlier true from the caller is kept.
            needsUpdate |= ImGuiHelper.DrawFloat("Persistence", ref persistence, min: 0, max: 1);
            needsUpdate |= ImGuiHelper.DrawFloat("Erosion Lacunarity", ref erosionLacunarity, min: 0.001f, max: 8f);
            needsUpdate |= ImGuiHelper.DrawFloat("Erosion Strength", ref erosionStrength, min: 0f, max: 1f);
            needsUpdate |= ImGuiHelper.DrawFloat("Erosion Falloff Strength", ref erosionFalloffStrength, min: 0f, max: 5f);
            needsUpdate |= ImGuiHelper.DrawFloat("Erosion Basin Strength", ref erosionBasinStrength, min: 0f, max: 5f);
            needsUpdate |= ImGuiHelper.DrawInt("Simplex Octaves", ref SimplexOctaves.Value, min: 1, max: 4);
            needsUpdate |= ImGuiHelper.DrawInt("Erosion Octaves", ref ErosionOctaves.Value, min: 1, max: 8);

            Persistence.Value = persistence;
            ErosionStrength.Value = erosionStrength;
            ErosionLacunarity.Value = erosionLacunarity;
            ErosionFalloffStrength.Value = erosionFalloffStrength;
            ErosionBasinStrength.Value = erosionBasinStrength;
        }

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            Persistence.OnDataLoad(mod);
            ErosionLacunarity.OnDataLoad(mod);
            ErosionStrength.OnDataLoad(mod);
            ErosionFalloffStrength.OnDataLoad(mod);
            ErosionBasinStrength.OnDataLoad(mod);
        }

        public override bool IsValid()
        {
            // Short-circuits on the first invalid reference, checking the base first.
            return base.IsValid() && Persistence.IsValid()
                   && ErosionStrength.IsValid() && ErosionFalloffStrength.IsValid()
                    && ErosionBasinStrength.IsValid() && ErosionLacunarity.IsValid()
                   && ErosionOctaves.IsValid() && SimplexOctaves.IsValid();
        }

        public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
        {
            // Each reference converts to double and then to float, so all noise below is computed
            // in single precision.
            float inFreq = (float)((double)Frequency);
            float inAmp = (float)((double)Amplitude);
            float persistence = (float)((double)Persistence);
            float erosionBasinStrength = (float)((double)ErosionBasinStrength);
            float erosionFalloffStrength = (float)((double)ErosionFalloffStrength);
            float erosionLacunarity = (float)((double)ErosionLacunarity);
            float erosionStrength = (float)((double)ErosionStrength);

            // Every noise sample below is taken at the position scaled by Frequency.
            float3 inputPos = modData.Position * inFreq;

            // --- Build height noise & gradient ---
            float4 heightNoise = new float4(0.0f);
            float amp = HEIGHT_AMP;
            float freq = 1.0f;
            for (int i = 0; i < (int)SimplexOctaves; ++i)
            {
                // X is treated as the noise value and YZW as its derivatives. The value is
                // weighted by 1.5*amp and the derivatives by amp*freq, because sampling at
                // pos*freq multiplies the slope by freq. With persistence 0.7, octave 0 gives
                // weights 0.375 and 0.25, and octave 1 (freq 2, amp 0.175) gives 0.2625 and 0.35.
                float4 sample = NoiseFunctions.DerivateNoise(inputPos * freq);
                sample *= amp * new float4(1.5f, freq, freq, freq);
                heightNoise += sample;
                amp *= persistence;
                freq *= HEIGHT_LACUNARITY;
            }
            // The value is remapped by *0.5+0.5, while the derivatives are only halved because the
            // +0.5 offset has no slope; this keeps YZW the gradient of X.
            heightNoise.X = heightNoise.X * 0.5f + 0.5f;
            heightNoise.Y *= 0.5f;
            heightNoise.Z *= 0.5f;
            heightNoise.W *= 0.5f;
            // Crossing the gradient with the surface normal gives a vector perpendicular to both,
            // running along the slope's contour. Flat areas give zero.
            float3 erosionTOD = float3.Cross(new float3(heightNoise.Y, heightNoise.Z, heightNoise.W), modData.TextureNormal) * EROSION_SLOPE_STRENGTH;

            // --- Erosion noise (geology, rivers, layering) ---
            var erosionSample = new float4(0f);
            // Erosion appears only above a height threshold. With the default basin strength 0.35,
            // the mask ramps from 0 at height 0.25 to its full 0.5 at height 0.55, and each octave
            // then halves it.
            float erosionMask = 0.5f * NoiseFunctions.Smoothstep(erosionBasinStrength - 0.1f, erosionBasinStrength + 0.2f, heightNoise.X);
            float erosionFreq = 1.0f;
            for (int i = 0; i < (int)ErosionOctaves; ++i)
            {
                // Each octave's direction adds the contour direction of the erosion gradient
                // accumulated so far, scaled by falloff strength, so earlier octaves bend later
                // ones. The first octave sees only erosionTOD, because the sample starts at zero.
                float3 direction = erosionTOD + float3.Cross(new float3(erosionSample.Y, erosionSample.Z, erosionSample.W), modData.TextureNormal) * erosionFalloffStrength;
                float3 samplePos = inputPos * EROSION_TILES * erosionFreq;

                // The derivative lanes are scaled by erosionFreq and the value lane is not,
                // matching the height loop.
                erosionSample += NoiseFunctions.Erosion(in samplePos, in direction) * erosionMask * new float4(1f, erosionFreq, erosionFreq, erosionFreq);
                erosionMask *= 0.5f;
                // For example, lacunarity 2 gives erosion frequencies 1, 2 and 4 over three
                // octaves.
                erosionFreq *= erosionLacunarity;
            }

            // Combine heights and gradients
            heightKm += (heightNoise.X + (erosionSample.X - 0.5f) * erosionStrength) * inAmp * modData.ModifierWeight;
            // The erosion value is centred by subtracting 0.5 before strength is applied to the
            // height. The gradient receives the matching derivatives and is additionally scaled by
            // GradientWeight.
            gradient += (heightNoise.YZW + erosionSample.YZW * erosionStrength) * inAmp * modData.ModifierWeight * modData.GradientWeight;
        }
    }

    /// <summary>
    /// Location reference that reports a fixed class name; the decal uses it as its centre.
    /// </summary>
    public class PoiReference : LocationReference
    {
        private const string TYPE_NAME = "Point of Interest";
        public override string Class => TYPE_NAME;
    }

    /// <summary>
    /// Stamps a heightmap texture onto the planet surface, centred on a latitude and longitude and
    /// turned by Rotation. Each surface point is moved into the decal's frame with a cached
    /// quaternion and mapped to texture UVs over a square of half-width Radius. The result is then
    /// blended in with a feathered radial falloff.
    /// </summary>
    public class DecalModifierReference : ModifierReference
    {
        // These values don't depend on input data, they only need updating when something changes
        [XmlElement("HeightMap")]
        public TextureReference HeightMap;


        // Cached Values
        [XmlIgnore] private double3 _cachedForwardCcf;
        /// <summary>
        /// Rotation into decal space, read by ToRenderData; only BuildFrame rebuilds it.
        /// </summary>
        [XmlIgnore] private doubleQuat _rotationQuat;
        /// <summary>
        /// Single-precision copies of the frame, which Evaluate reads for every sample.
        /// </summary>
        [XmlIgnore] private float3 _forwardCcfPacked;
        [XmlIgnore] private float4 _rotationQuatPacked;

        // Public properties that will be fast to access for GPU
        public float3 ForwardCcfPacked => _forwardCcfPacked;
        public float4 RotationQuatPacked => _rotationQuatPacked;

        /// <summary>
        /// Combines the rotation that takes the disk normal onto +Z with a spin about +Z by the
        /// corrected rotation, then refreshes the packed float copies. It reads Location.ForwardCcf
        /// and Rotation, so those must already be loaded.
        /// </summary>
        private void BuildFrame()
        {
            var diskNormal = Location.ForwardCcf;
            var diskRotation = Rotation.Radians;

            _rotationQuat = (doubleQuat.CreateFromAxisAngle(double3.UnitZ, CorrectRotation(diskRotation)) * FromToRotation(diskNormal, double3.UnitZ));
            _forwardCcfPacked  = float3.Pack(ref diskNormal);
            _rotationQuatPacked = new float4((float)_rotationQuat.X, (float)_rotationQuat.Y, (float)_rotationQuat.Z, (float)_rotationQuat.W);
            _cachedForwardCcf = diskNormal;
        }

        /// <summary>
        /// Adds a quarter turn and subtracts the longitude. For example, rotation 0 at longitude 0
        /// gives π/2, and rotation 0 at longitude π/2 gives 0.
        /// </summary>
        private double CorrectRotation(double rotationRadians)
        {
            return rotationRadians + Math.PI / 2.0 - Location.Longitude.Radians;
        }

        [XmlElement("Location")]
        public PoiReference Location = new PoiReference { Latitude = new RadianReference(0), Longitude = new RadianReference(0) };

        [XmlElement("Rotation")]
        public RadianReference Rotation = new RadianReference(0);

        /// <summary>
        /// Half-width of the decal square, in kilometres as used in Evaluate, since the sample
        /// positions there are scaled by CelestialRadiusKm.
        /// </summary>
        [XmlElement("Radius")]
        public DoubleReference Radius = new DoubleReference(100);

        [XmlElement("AltitudeOffset")]
        public DistanceReference AltitudeOffset = new DistanceReference(0, DistanceUnit.Kilometers);

        /// <summary>
        /// Fraction of the disk radius used as the feather band in Evaluate.
        /// </summary>
        [XmlElement("SmoothFactor")]
        public DoubleReference SmoothFactor = new DoubleReference(0.5);

        /// <summary>
        /// When set, the texture detail is added to the terrain instead of pulling the terrain
        /// toward AltitudeOffset.
        /// </summary>
        [XmlElement("Additive")]
        public BoolReference Additive = new BoolReference(false);

        [XmlElement("NoCurvature")]
        public BoolReference NoCurvature = new BoolReference(false);

        /// <summary>
        /// Editor-only preview helper, excluded from XML.
        /// </summary>
        [XmlIgnore]
        private readonly PlanetMapPoiDisplay _planetMap = new PlanetMapPoiDisplay();


        /// <summary>
        /// Requirements is Texture because Evaluate samples HeightMap.
        /// </summary>
        public DecalModifierReference()
        {
            Type = ProceduralModifiersRenderData.ModifierType.Decal;
            Requirements = ProceduralModifiersRenderData.ModifierRequirements.Texture;
        }

        /// <summary>
        /// Sends the current Location normal, the radius, the cached quaternion XYZW, the altitude
        /// offset and the feather as floats 1 to 10. The texture index and the two flags go to the
        /// int slots, with each flag as 0 or 1.
        /// </summary>
        public override ProceduralModifiersRenderData.ModifierRenderParams
            ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
        {
            var paramsData = base.ToRenderData(modifierIndex, modifierTextureIndex);

            paramsData.FloatParam1 = (float)Location.ForwardCcf.X;
            paramsData.FloatParam2 = (float)Location.ForwardCcf.Y;
            paramsData.FloatParam3 = (float)Location.ForwardCcf.Z;
            paramsData.FloatParam4 = (float)Radius.Value;

            var rotQuat = _rotationQuat;
            paramsData.FloatParam5 = (float)rotQuat.X;
            paramsData.FloatParam6 = (float)rotQuat.Y;
            paramsData.FloatParam7 = (float)rotQuat.Z;
            paramsData.FloatParam8 = (float)rotQuat.W;

            paramsData.FloatParam9 = (float)AltitudeOffset.Km;
            paramsData.FloatParam10 = (float)SmoothFactor.Value;
            paramsData.IntParam1 = modifierTextureIndex;
            paramsData.IntParam2 = Additive.Value ? 1 : 0;
            paramsData.IntParam3 = NoCurvature.Value ? 1 : 0;
            paramsData.NoiseType = Type;
            return paramsData;
        }

        protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
        {
            base.DrawParameters(celestial, ref needsUpdate);

            // Angles are shown in degrees and altitude in km, and the edited values are written
            // back after all widgets have run.
            var latitude = (float)Location.Latitude.ToDegrees();
            var longitude = (float)Location.Longitude.ToDegrees();
            var radius = (float)Radius.Value;
            var rotation = (float)Rotation.ToDegrees();
            var altitude = (float)AltitudeOffset.Km;
            var smoothFactor = (float)SmoothFactor.Value;

            needsUpdate |= ImGuiHelper.DrawFloat("Latitude (Deg)", ref latitude, min: -89.99f, max: 89.99f);
            needsUpdate |= ImGuiHelper.DrawFloat("Longitude (Deg)", ref longitude, min: -180f, max: 180f);
            needsUpdate |= ImGuiHelper.DrawFloat("Radius", ref radius, min: 0.01f, max: 250000f);
            needsUpdate |= ImGuiHelper.DrawFloat("Rotation (Deg)", ref rotation, min: 0, max: 360f);
            needsUpdate |= ImGuiHelper.DrawFloat("Altitude Offset (Km)", ref altitude, min: -50f, max: 50f);
            needsUpdate |= ImGuiHelper.DrawFloat("Feather", ref smoothFactor, min: 0f, max: 1f);
            needsUpdate |= ImGuiHelper.DrawCheckbox("Additive", ref Additive.Value);
            needsUpdate |= ImGuiHelper.DrawCheckbox("No Curvature", ref NoCurvature.Value);

            // Location angles use the shared DEGREES_TO_RADIANS constant, while Rotation converts
            // with π/180 inline; both are stored as float.
            Location.Latitude.Radians = (float)(latitude * Constants.DEGREES_TO_RADIANS);
            Location.Longitude.Radians = (float)(longitude * Constants.DEGREES_TO_RADIANS);
            Radius.Value = radius;
            Rotation.Radians = (float)(rotation * (Math.PI / 180.0));
            AltitudeOffset.Km = altitude;
            SmoothFactor.Value = smoothFactor;
            Location.OnDataLoad(Mod.Empty);
            Rotation.OnDataLoad(Mod.Empty);
            // This runs on every editor draw, after Location reloads its normal, so the cached
            // frame follows the sliders.
            BuildFrame();
        }

        protected override void DrawPlanetMaps(Celestial celestial, ref bool needsUpdate)
        {
            ImGui.Text("Decal Editor");
            // The preview draws over the body's diffuse texture, or over a plain white texture
            // when the body has none.
            _planetMap.DrawPlanetTexturePreview(celestial, celestial.BodyTemplate.DiffuseReference ?? TextureReference.EmptyWhite, Location, Radius, ref needsUpdate);
        }

        /// <summary>
        /// Shortest-arc rotation taking from onto to. Inputs are normalized first, so their lengths
        /// don't matter. Here to is +Z, so the two special cases are a disk centred at either end
        /// of the Z axis.
        /// </summary>
        private doubleQuat FromToRotation(double3 from, double3 to)
        {
            var fromNorm = double3.Normalize(from);
            var toNorm = double3.Normalize(to);

            var dot = double3.Dot(fromNorm, toNorm);

            // Check if vectors are nearly parallel or anti parallel
            if (dot > 0.999999)
            {
                // Vectors are aligned, no rotation needed
                return doubleQuat.Identity;
            }
            // For a normal of (0,0,-1), X is 0, so the axis is the cross product with +X, which
            // gives (0,-1,0); a 180 degree turn about that axis maps -Z to +Z. Choosing between
            // the X and Y axes keeps the cross product away from zero length.
            if (dot < -0.999999)
            {
                // Vectors are anti-parallel
                // Find orthogonal vector to rotate 180 degrees around
                var orthogonal = Math.Abs(fromNorm.X) < 0.1
                    ? double3.Cross(fromNorm, new double3(1, 0, 0))
                    : double3.Cross(fromNorm, new double3(0, 1, 0));

                orthogonal = double3.Normalize(orthogonal);
                return doubleQuat.CreateFromAxisAngle(orthogonal, Math.PI);
            }

            // General case
            var cross = double3.Cross(fromNorm, toNorm);
            // dot lies strictly inside ±0.999999 here, so Acos gets a valid argument and the cross
            // product is non-zero when normalized.
            var angle = Math.Acos(dot);
            var axis = double3.Normalize(cross);

            return doubleQuat.CreateFromAxisAngle(axis, angle);
        }

        /// <summary>
        /// Loads every reference, substitutes a black texture for a missing heightmap and registers
        /// it in TextureReferences. The frame is built last because BuildFrame reads the loaded
        /// Location and Rotation.
        /// </summary>
        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            Location.OnDataLoad(mod);
            Rotation.OnDataLoad(mod);
            Radius.OnDataLoad(mod);
            AltitudeOffset.OnDataLoad(mod);
            SmoothFactor.OnDataLoad(mod);
            Additive.OnDataLoad(mod);
            NoCurvature.OnDataLoad(mod);
            HeightMap?.OnDataLoad(mod);
            if (HeightMap == null)
            {
                // Logged as an error, but loading continues with the fallback texture.
                DefaultCategory.Log.Error((LogString<Error>)(TypeString + ": HeightMap is null, defaulting to black."));
                HeightMap = TextureReference.EmptyBlack;
            }
            TextureReferences.Add(HeightMap);

            BuildFrame();
        }

        public override bool IsValid()
        {
            // AltitudeOffset is only checked for NaN. The HeightMap check fails only while
            // OnDataLoad has not yet supplied a texture.
            return base.IsValid() && Rotation.IsValid() && Radius.IsValid()
                     && Location.Latitude.IsValid() && Location.Longitude.IsValid()
                     && !AltitudeOffset.IsNaN() && SmoothFactor.IsValid() && Additive.IsValid()
                     && NoCurvature.IsValid() && HeightMap != null;
        }

        /// <summary>
        /// Rotates v by the unit quaternion q as v + 2w(q×v) + q×(2 q×v); q is taken to be
        /// normalized.
        /// </summary>
        private float3 RotateVectorByQuaternion(float4 q, float3 v)
        {
            var uv = 2f * float3.Cross(q.XYZ, v);
            return v + q.W * uv + float3.Cross(q.XYZ, uv);
        }

        public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm,
            ref float3 gradient)
        {
            // Check if we are facing the right way to the modifier
            var diskNormal = ForwardCcfPacked;
            var rotation = RotationQuatPacked;
            // Samples whose normal has a negative dot with the disk normal lie on the far
            // hemisphere and are left unchanged. Without this check, the flat projection would
            // also stamp the decal on the opposite side.
            if (float3.Dot(diskNormal, modData.TextureNormal) < 0)
                return;


            float inRadius = (float)((double)Radius);
            float inAmp = (float)((double)Amplitude);
            float smoothFactor = (float)((double)SmoothFactor);
            // Both points lie on the sphere of radius CelestialRadiusKm, so delta is the chord
            // from the decal centre to the sample, in km.
            float3 diskRadiusCenter = diskNormal * modData.CelestialRadiusKm;
            float3 offsetCenter = modData.TextureNormal * modData.CelestialRadiusKm;
            float3 delta = offsetCenter - diskRadiusCenter;

            var rotatedDistance = RotateVectorByQuaternion(rotation, delta);

            // Maps the rotated X and Y from [-Radius, Radius] to [0,1]; for example, Radius 100
            // and X 50 give u 0.75. Rotated Z is not used, and points outside the unit square
            // return unchanged.
            float u = (rotatedDistance.X / inRadius + 1) * 0.5f;
            float v = (rotatedDistance.Y / inRadius + 1) * 0.5f;

            // Check if in bounds
            if (u < 0f || u > 1f || v < 0 || v > 1f)
                return;

            // Calc dist to center
            float2 uv = new(u, v);
            float2 centered = uv - 0.5f * float2.One;
            // r is 0 at the centre, 1 where the inscribed circle touches the edges of the square,
            // and up to √2 in the corners.
            float r = centered.Length() * 2.0f;

            // Scale and soft-fade falloff by disk radius
            float falloffWeight = 1.0f - NoiseFunctions.Smoothstep(1 - smoothFactor, 1, r);

            // Sample height, centered around zero
            float height = (float)Celestial.SampleHeightMapBilinear(HeightMap, (double2)uv) - 0.5f;
            // The weight is 1 inside radius 1-SmoothFactor and falls to 0 at r=1; with
            // SmoothFactor 0.5, a point at r=0.75 gets weight 0.5. Subtracting 0.5 from the sample
            // beforehand makes mid-grey texels neutral.
            height *= inAmp * modData.ModifierWeight * falloffWeight;

            if (Additive)
            {
                // Additive mode skips the altitude blend, so the terrain keeps its height and only
                // the scaled, feathered texture detail is added.
                heightKm += height;
                return;
            }

            // Target altitude that the terrain is pulled toward before the detail is added.
            float decalAltitude = (float)AltitudeOffset.Km;
            if (NoCurvature)
            {
                var radius = modData.CelestialRadiusKm;
                var dist2 = rotatedDistance.X * rotatedDistance.X + rotatedDistance.Y * rotatedDistance.Y;
                // d²/(R+√(R²-d²)) equals R-√(R²-d²), the sagitta (how far the sphere drops below
                // its tangent plane at in-plane distance d), written in a form that avoids
                // cancellation. Max clamps the root at 0 when d exceeds R. For example, with R
                // 1000 and d 600, the root is 800 and x is 360000/1800 = 200.
                var x = dist2 / (radius + MathF.Sqrt(MathF.Max(radius * radius - dist2, 0)));
                // Continuing the example with offset 0, the target becomes 1000*200/800 = 250 km,
                // so it rises with distance from the centre instead of following the curved
                // surface.
                decalAltitude = radius * (decalAltitude + x) / (radius - x);
            }

            // At full weight the terrain height is replaced by the target altitude plus the
            // detail; at zero weight it stays as it was.
            heightKm = float.Lerp(heightKm,decalAltitude, falloffWeight) + height;
        }
    }

    /// <summary>
    /// Builds parallel dune ridges. Distance from a plane through the origin is distorted by fBm,
    /// wrapped into a repeating period and shaped by an asymmetric profile, then masked by simplex
    /// noise. Only the height changes; the gradient is left untouched.
    /// </summary>
    public class DunesModifierReference : ModifierReference
    {
        [XmlElement("Lacunarity")]
        public DoubleReference Lacunarity = new DoubleReference(2.0);

        [XmlElement("Persistence")]
        public DoubleReference Persistence = new DoubleReference(0.7);

        /// <summary>
        /// Crest position within each period, passed to Dune as xm.
        /// </summary>
        [XmlElement("Shear")]
        public DoubleReference Shear = new DoubleReference(0.68);

        [XmlElement("DistortionScale")]
        public DoubleReference DistortionScale = new DoubleReference(0.5);

        [XmlElement("DistortionAmp")]
        public DoubleReference DistortionAmp = new DoubleReference(0.5);

        /// <summary>
        /// Exponent applied to the dune mask in Evaluate.
        /// </summary>
        [XmlElement("FalloffPower")]
        public DoubleReference FalloffPower = new DoubleReference(2.0);

        [XmlElement("Octaves")]
        public IntegerReference Octaves = new IntegerReference(4);

        public DunesModifierReference()
        {
            Type = ProceduralModifiersRenderData.ModifierType.Dunes;
            Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
        }

        /// <summary>
        /// The float slots hold Lacunarity, Persistence, Shear, DistortionScale, DistortionAmp and
        /// FalloffPower, and the first int slot holds Octaves.
        /// </summary>
        public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
        {
            var paramsData = base.ToRenderData(modifierIndex, modifierTextureIndex);
            paramsData.FloatParam1 = (float)Lacunarity.Value;
            paramsData.FloatParam2 = (float)Persistence.Value;
            paramsData.FloatParam3 = (float)Shear.Value;
            paramsData.FloatParam4 = (float)DistortionScale.Value;
            paramsData.FloatParam5 = (float)DistortionAmp.Value;
            paramsData.FloatParam6 = (float)FalloffPower.Value;
            paramsData.IntParam1 = Octaves.Value;
            paramsData.NoiseType = Type;
            return paramsData;
        }

        protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
        {
            base.DrawParameters(celestial, ref needsUpdate);

            // Same pattern as the other modifiers: float copies are edited, then written back, and
            // Octaves is bound by ref.
            var lacunarity = (float)Lacunarity.Value;
            var persistence = (float)Persistence.Value;
            var shear = (float)Shear.Value;
            var distortionScale = (float)DistortionScale.Value;
            var distortionAmp = (float)DistortionAmp.Value;
            var falloffPower = (float)FalloffPower.Value;

            needsUpdate |= ImGuiHelper.DrawFloat("Lacunarity", ref lacunarity, min: 0.001f, max: 10f);
            needsUpdate |= ImGuiHelper.DrawFloat("Persistence", ref persistence, min: 0, max: 1);
            needsUpdate |= ImGuiHelper.DrawFloat("Shear", ref shear, min: 0, max: 1);
            needsUpdate |= ImGuiHelper.DrawFloat("Distortion Scale", ref distortionScale, min: 0f, max: 500f);
            needsUpdate |= ImGuiHelper.DrawFloat("Distortion Amplitude", ref distortionAmp, min: 0f, max: 100f);
            needsUpdate |= ImGuiHelper.DrawFloat("Falloff Power", ref falloffPower, min: 0f, max: 10f);
            needsUpdate |= ImGuiHelper.DrawInt("Octaves", ref Octaves.Value, min: 1, max: 8);

            Lacunarity.Value = lacunarity;
            Persistence.Value = persistence;
            Shear.Value = shear;
            DistortionScale.Value = distortionScale;
            DistortionAmp.Value = distortionAmp;
            FalloffPower.Value = falloffPower;
        }

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            Lacunarity.OnDataLoad(mod);
            Persistence.OnDataLoad(mod);
            Shear.OnDataLoad(mod);
            DistortionScale.OnDataLoad(mod);
            DistortionAmp.OnDataLoad(mod);
            FalloffPower.OnDataLoad(mod);
        }

        public override bool IsValid()
        {
            return base.IsValid() && Lacunarity.IsValid() && Persistence.IsValid()
                   && Shear.IsValid() && DistortionScale.IsValid() && DistortionAmp.IsValid()
                   && FalloffPower.IsValid() && Octaves.IsValid();
        }

        // dune function fx(x, 1, 0.68) on WolframAlpha 
        private float Dune(float x, float p, float xm)
        {
            // u is 0 for x between 1e-12 and xm (the rising side) and 1 otherwise. With p 1, the
            // rising side is a half cosine from -1 at x 0 up to 0 at xm. The falling side (psi 2,
            // phi 1) is a quarter cosine from 0 at xm down to -1 at x 1. For example, with xm 0.68
            // and x 0.84: (0.84-1)/(0.68-1) = 0.5 and cos(π/4) ≈ 0.707, which gives about -0.707.
            float u = x > 1e-12f && x < xm ? 0.0f : 1.0f;
            float psi = p * u + 1.0f;
            float phi = psi * 0.5f;
            float val = 1.0f - float.Cos(3.1415926535897932f / psi * ((x - u) / (xm - u)));
            return phi * val - 1.0f;
        }

        public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
        {
            float inFreq = (float)((double)Frequency);
            float inAmp = (float)((double)Amplitude);
            float inLacunarity = (float)((double)Lacunarity);
            float inPersistence = (float)((double)Persistence);
            float distortionScale = (float)((double)DistortionScale);
            float distortionAmp = (float)((double)DistortionAmp);
            float falloffPower = (float)((double)FalloffPower);
            float inShear = (float)((double)Shear);

            // Fixed shaping values: scale sets how many ridges fit per unit of distance, rotation
            // is the ridge heading in radians, and flow widens the period to w = 1 + flow.
            float scale = 10.0f;
            float rotation = -0.7853982f;
            float amp = inAmp;
            float flow = 0.4f;

            float3 inputPos = modData.Position * inFreq;
            float angle = rotation;
            float3 direction = float3.Normalize(new float3(float.Cos(angle), float.Sin(angle), 0.0f));

            // Absolute distance from the plane through the origin whose unit normal is direction,
            // which lies in XY. The ridges therefore form straight bands, mirrored about that
            // plane.
            float distToCenter = float.Abs(float3.Dot(inputPos, direction));
            // fBm of the scaled position shifts the band coordinate and bends the ridges;
            // DistortionAmp sets how far.
            float offset = NoiseFunctions.Fbm(inputPos * distortionScale, (int)Octaves, inLacunarity, inPersistence) * distortionAmp;

            float w = 1f + flow;
            float t = scale * distToCenter + offset;
            // Floored modulo keeps z in [0, w) even for negative t, and x in [0,1) is the phase
            // within a period. For example, t 3.0 and w 1.4 give floor(2.14) = 2, z 0.2 and x ≈
            // 0.143.
            float z = t - w * float.Floor(t / w);
            float x = z / w;

            // Generate soft sand/big dune mask
            float v = float.Clamp(NoiseFunctions.NoiseSimplex(inputPos * 2f) * .5f + .5f, 0f, 1f);
            // Simplex noise is remapped to [0,1] and clamped, then raised to FalloffPower, which
            // thins out the dune areas; power 2 turns 0.5 into 0.25.
            v = float.Pow(v, falloffPower);

            // Apply dune profile
            float dune = Dune(x, 1.0f, inShear) * .5f + .5f;
            // Dune returns -1..0, so *0.5+0.5 gives 0 in troughs and 0.5 at crests before
            // Amplitude, the mask and the modifier weight are applied.
            heightKm += amp * dune * v * modData.ModifierWeight;
        }
    }
}
