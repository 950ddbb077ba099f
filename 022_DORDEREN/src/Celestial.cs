using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

/// <summary>
/// A body built from a CelestialTemplate: it orbits its parent, spins about its own axis and can
/// hold children of its own. Frames: CCI is inertial with Z along the spin axis, CCF turns with the
/// body, CCE keeps the ecliptic axes; positions in all three are relative to the body's centre.
/// </summary>
public abstract class Celestial : Astronomical, IParentBody, IOrbitSolved
{
    private readonly CelestialTemplate _template;
    private readonly string _infoBoxId;
    private readonly double _meanRadius;
    private readonly double _sphereOfInfluence;
    private readonly double _angularVelocity;
    private readonly double _initialRotation;
    private readonly doubleQuat _orb2Cci;
    private readonly doubleQuat _cci2Cce;
    private readonly doubleQuat _cci2ParentCci;

    private bool _showOrbit = true;
    /// <summary>
    /// Each orbiter is listed at most once; SetTargetOf skips duplicates.
    /// </summary>
    private readonly List<IOrbiter> _targetOf = [];
    private readonly List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle> _emitters = [];

    private double3 _positionCce;
    private double3 _velocityCce;
    private double3 _positionEcl;
    private double3 _velocityEcl;
    /// <summary>
    /// The spin at the time of the last UpdatePerFrameData; the time-less frame getters read it.
    /// </summary>
    private doubleQuat _ccf2Cci = doubleQuat.Identity;

    protected Celestial(CelestialSystem system, CelestialTemplate template, IParentBody parent, string id = "")
        : base(system, template, id)
    {
        _template = template;
        _infoBoxId = "###CelestialInfobox" + id;
        _meanRadius = template.MeanRadius;
        Mass = template.Mass;
        OrbitColor = template.OrbitColor;
        var soiColor = OrbitColor;
        // Alpha 0x33 is 51/255, so the sphere of influence is drawn at about 20% opacity.
        soiColor.A = 0x33;
        SoiColor = soiColor;

        Orbit = Orbit.Create(parent, template.Orbit.Create(parent), OrbitColor);
        // One rank below the parent, so a planet around a star has rank 1.
        Rank = parent.Rank + 1;
        // With no sphere of influence in the template, it is derived from the orbit: 0.9431 · a ·
        // (m/M)^0.4.
        _sphereOfInfluence = double.IsNaN((double)template.SphereOfInfluence)
            ? 0.943100d * Orbit.SemiMajorAxis * Math.Pow(Mass / parent.Mass, 0.40d)
            : (double)template.SphereOfInfluence;

        var rotation = template.Rotation;
        // A tidally locked body turns once per orbit; otherwise once per sidereal period. No
        // usable period means no spin.
        var period = rotation.IsTidallyLocked ? Orbit.Period : (double)rotation.SiderealPeriod;
        _angularVelocity = double.IsFinite(period) && period != 0.0 ? double.Tau / period : 0.0;
        if (rotation.IsRetrograde)
            _angularVelocity = -_angularVelocity;

        // The spin axis leans by Tilt, toward the direction Azimuth gives, from the orbit normal
        // (Perifocal) or from the ecliptic pole (Ecliptic).
        var tilted = doubleQuat.Concatenate(
            doubleQuat.CreateFromAxisAngle(double3.UnitX, (double)rotation.Tilt),
            doubleQuat.CreateFromAxisAngle(double3.UnitZ, (double)rotation.Azimuth));
        _orb2Cci = rotation.DefinitionFrame == AxisDefinitionFrame.Ecliptic
            ? doubleQuat.Concatenate(Orbit.GetOrb2ParentCce(), tilted.Inverse())
            : tilted.Inverse();
        _cci2Cce = CelestialFrameMath.ComposeCci2Cce(Orbit.GetParentCce2Orb(), _orb2Cci);
        _cci2ParentCci = CelestialFrameMath.ComposeCci2ParentCci(_orb2Cci.Inverse(), Orbit.Orb2ParentCci);

        // The spin starts so that InitialParentFacingLongitude faces the parent at time zero.
        var parentDirectionCci = (-Orbit.GetStateVectorsAt(UniverseTime.Zero).PositionCci).Transform(_cci2ParentCci.Inverse());
        var parentAzimuth = Math.Atan2(parentDirectionCci.Y, parentDirectionCci.X);
        _initialRotation = MathEx.ToCompassAngle(parentAzimuth - (double)rotation.InitialParentFacingLongitude);

        UpdateTask = new CelestialUpdateTask(this);
    }

    public override CelestialTemplate BodyTemplate => _template;

    public override double MeanRadius => _meanRadius;

    public Orbit Orbit { get; }

    public IParentBody Parent => Orbit.Parent;

    public CelestialUpdateTask UpdateTask { get; }

    public List<IOrbiter> Children { get; } = new();

    public bool HasChildren() => Children.Count > 0;

    public double Mass { get; }

    public uint Rank { get; }

    public byte4 OrbitColor { get; }

    public byte4 SoiColor { get; }

    public bool ShowSphereOfInfluence { get; set; }

    public double SphereOfInfluence => _sphereOfInfluence;

    /// <summary>
    /// The highest the terrain reaches above the mean radius, from the height map's range.
    /// </summary>
    public double MaxTerrainHeightApprox => MaxTerrainRadius - MeanRadius;

    public ref bool ShowOrbit => ref _showOrbit;

    public bool ShowDebugVelocityArrow { get; set; }

    public double OrbitingUiClickTime { get; set; }

    public bool TargetOfControlledVehicle => Program.ControlledVehicle?.Target == this;

    /// <summary>
    /// True while any orbiter still targets this body.
    /// </summary>
    public bool IsTarget => _targetOf.Count > 0;

    public double OrbitalSpeed => GetVelocityCci().Length();

    /// <summary>
    /// A body circling another celestial rather than a star.
    /// </summary>
    public override bool IsMoon() => Parent is Celestial;

    public void RemoveTargetOf(IOrbiter targetOf) => _targetOf.Remove(targetOf);

    public void SetTargetOf(IOrbiter targetOf)
    {
        if (!_targetOf.Contains(targetOf))
            _targetOf.Add(targetOf);
    }

    public LocationReference? GetLocation(string id) => _template.GetLocation(id);

    #region Frames

    /// <summary>
    /// Radians per second about the CCI Z axis; negative for a retrograde spin.
    /// </summary>
    public double GetAngularVelocity() => _angularVelocity;

    public doubleQuat GetOrb2Cci() => _orb2Cci;
    public doubleQuat GetCci2Orb() => _orb2Cci.Inverse();
    public doubleQuat GetCci2Cce() => _cci2Cce;
    public doubleQuat GetCce2Cci() => _cci2Cce.Inverse();

    /// <summary>
    /// Rotation from this body's CCI into its parent's CCI; it does not change with time.
    /// </summary>
    public doubleQuat GetCci2ParentCci() => _cci2ParentCci;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetCcf2Cci(UniverseTime gameTime)
        => CelestialFrameMath.ComputeCcf2Cci(gameTime.Seconds(), _angularVelocity, _initialRotation);

    public doubleQuat GetCci2Ccf(UniverseTime gameTime) => GetCcf2Cci(gameTime).Inverse();
    public doubleQuat GetCcf2Cce(UniverseTime gameTime) => CelestialFrameMath.ComposeCcf2Cce(GetCcf2Cci(gameTime), _cci2Cce);
    public doubleQuat GetCce2Ccf(UniverseTime gameTime) => GetCcf2Cce(gameTime).Inverse();

    public doubleQuat GetCcf2Cci() => _ccf2Cci;
    public doubleQuat GetCci2Ccf() => _ccf2Cci.Inverse();
    public doubleQuat GetCcf2Cce() => CelestialFrameMath.ComposeCcf2Cce(_ccf2Cci, _cci2Cce);
    public doubleQuat GetCce2Ccf() => GetCcf2Cce().Inverse();

    public override doubleQuat GetBodyFixed2Ecl() => GetCcf2Cce();

    /// <summary>
    /// The spin in the body-fixed frame.
    /// </summary>
    public override double3 GetBodyRates() => new(0.0, 0.0, _angularVelocity);

    #endregion

    #region Positions

    /// <summary>
    /// Must run after the parent's own per-frame update, because it reads the parent's ecliptic
    /// position and velocity.
    /// </summary>
    public override void UpdatePerFrameData()
    {
        _ccf2Cci = GetCcf2Cci(Universe.GetElapsedTime());
        var cci2Cce = Parent.GetCci2Cce();
        _positionCce = Orbit.StateVectors.PositionCci.Transform(cci2Cce);
        _velocityCce = Orbit.StateVectors.VelocityCci.Transform(cci2Cce);
        _positionEcl = Parent.GetPositionEcl() + _positionCce;
        _velocityEcl = Parent.GetVelocityEcl() + _velocityCce;
    }

    public void PrepareWorker(SimStep simStep, CelestialUpdateTask updateTask) => updateTask.Prepare(simStep);

    public void UpdateFromTaskResults(CelestialUpdateTask updateTask)
    {
        // Either result may be missing from a task; each is applied only when present.
        if (updateTask.NewStateVectors.HasValue)
            Orbit.UpdatePosition(updateTask.NewStateVectors.Value);

        if (updateTask.HasOrbitPoints)
            Orbit.UpdateCachedPoints(updateTask.ReleaseOrbitPoints());
    }

    public void RegenerateOrbitLines() => Orbit.UpdateCachedPoints(UpdateTaskUtils.GenerateSpacedPoints(Orbit));

    public override double3 GetPositionEcl() => _positionEcl;

    public override double3 GetVelocityEcl() => _velocityEcl;

    /// <summary>
    /// Walks up the parent chain at the given time instead of using the per-frame cached values.
    /// </summary>
    public double3 GetPositionEcl(UniverseTime gameTime)
    {
        var cce = GetPositionCce(gameTime);
        return Parent is IOrbiter orbiter ? orbiter.GetPositionEcl(gameTime) + cce : Parent.GetPositionEclFromCce(cce);
    }

    public double3 GetVelocityEcl(UniverseTime gameTime)
    {
        var cce = GetVelocityCce(gameTime);
        // A parent that is not an orbiter adds no velocity.
        return Parent is IOrbiter orbiter ? orbiter.GetVelocityEcl(gameTime) + cce : cce;
    }

    public double3 GetPositionCce() => _positionCce;
    public double3 GetPositionCce(UniverseTime gameTime) => Orbit.GetPositionCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    /// <summary>
    /// An ecliptic position seen from this body's centre, with the ecliptic axes.
    /// </summary>
    public double3 GetPositionCce(double3 positionEcl) => positionEcl - GetPositionEcl();
    public double3 GetPositionCce(Transform3D transform) => GetPositionCce(transform.PositionEcl);

    public double3 GetPositionCci() => Orbit.GetPositionCci();
    public double3 GetPositionCci(UniverseTime gameTime) => Orbit.GetPositionCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    public double3 GetPositionOrb() => Orbit.GetPositionOrb();
    public double3 GetPositionOrb(UniverseTime gameTime) => Orbit.GetPositionOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    public double3 GetVelocityCce() => _velocityCce;
    public double3 GetVelocityCce(UniverseTime gameTime) => Orbit.GetVelocityCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    public double3 GetVelocityCci() => Orbit.GetVelocityCci();
    public double3 GetVelocityCci(UniverseTime gameTime) => Orbit.GetVelocityCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));
    public double3 GetVelocityOrb() => Orbit.GetVelocityOrb();
    public double3 GetVelocityOrb(UniverseTime gameTime) => Orbit.GetVelocityOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    #endregion

    #region Surface

    /// <summary>
    /// Unit CCF direction of a latitude and longitude in degrees: latitude 90 is +Z and longitude
    /// 0 lies toward +X.
    /// </summary>
    public double3 GetDirCcfFromLatLon(double latitude, double longitude)
    {
        var (sinLat, cosLat) = Math.SinCos(MathEx.Radians(latitude));
        var (sinLon, cosLon) = Math.SinCos(MathEx.Radians(longitude));
        return new double3(cosLat * cosLon, cosLat * sinLon, sinLat);
    }

    /// <summary>
    /// The point at mean radius under a latitude and longitude in degrees, at the current spin.
    /// </summary>
    public double3 GetPositionEclFromLatLon(double latitude, double longitude)
        => GetPositionEcl() + GetDirCcfFromLatLon(latitude, longitude).Transform(GetCcf2Cce()) * MeanRadius;

    /// <summary>
    /// The terrain surface point along a CCE direction (of any length).
    /// </summary>
    public double3 GetSurfacePositionEclFromCce(double3 directionCce, bool includeModifiers = true)
    {
        var dirCce = directionCce.Normalized();
        return GetPositionEcl() + dirCce * (MeanRadius + GetTerrainHeightFromDirCce(dirCce, includeModifiers));
    }

    public double3 GetSurfacePositionEclFromDirCce(double3 directionCce) => GetSurfacePositionEclFromCce(directionCce, true);

    public double GetTerrainHeightFromDirCce(double3 dirCce, bool includeModifiers)
        => GetTerrainHeightFromDirCcf(dirCce.Transform(GetCce2Ccf()), includeModifiers);

    public double GetTerrainHeightFromDirCci(double3 dirCci, bool includeModifiers)
        => GetTerrainHeightFromDirCcf(dirCci.Transform(GetCci2Ccf()), includeModifiers);

    /// <summary>
    /// Height in meters above the mean radius along a unit CCF direction: the height map scaled
    /// into its Minimum..Maximum range, plus, when asked and built, the procedural modifiers.
    /// Without a height map the surface is the mean-radius sphere.
    /// </summary>
    public double GetTerrainHeightFromDirCcf(double3 dirCcf, bool includeModifiers)
    {
        var heightReference = BodyTemplate.HeightReference;
        if (!HasTerrainHeightmap || heightReference is null)
            return 0.0;

        var uv = DirectionToCubemap(dirCcf, out var face);
        var minimum = (double)heightReference.Minimum;
        var maximum = (double)heightReference.Maximum;
        var normalized = SampleBilinear(heightReference, face, uv, wrap: false).X;
        var height = minimum + normalized * (maximum - minimum);

        if (includeModifiers && TerrainModifiersRenderData is { } renderData && BodyTemplate.TerrainReference is { } terrain)
            height += EvaluateModifiersKm(renderData, terrain, dirCcf, (float)normalized) * 1000.0;

        return height;
    }

    /// <summary>
    /// Runs the valid modifiers in order, each weighted by its amplitude curve at the normalized
    /// base height, the way the modifier curve table lays them out (four columns per modifier).
    /// </summary>
    private float EvaluateModifiersKm(ProceduralModifiersRenderData renderData, TerrainReference terrain, double3 dirCcf, float normalizedHeight)
    {
        var normal = float3.Pack(dirCcf);
        var tangent = float3.Normalize(float3.Cross(MathF.Abs(normal.Z) < 0.999f ? float3.UnitZ : float3.UnitX, normal));
        var bitangent = float3.Cross(normal, tangent);
        var radiusKm = (float)(MeanRadius * 0.001);
        var heightKm = 0f;
        var gradient = float3.Zero;
        var textureIndex = 0;
        for (var i = 0; i < terrain.TerrainModifiers.Count; i++)
        {
            var modifier = terrain.TerrainModifiers[i];
            if (!modifier.IsValid())
                continue;

            var curveStart = i * 4;
            var weight = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, curveStart, normalizedHeight, 0f, 1f).X;
            var input = new ProceduralModifiersRenderData.ModifierInputData(normal, normal, tangent, bitangent, normal, weight, float3.One, radiusKm, textureIndex, curveStart);
            modifier.Evaluate(renderData, ref input, ref heightKm, ref gradient);
            if ((modifier.Requirements & ProceduralModifiersRenderData.ModifierRequirements.Texture) != 0)
                textureIndex += modifier.TextureReferences.Count;
        }

        return heightKm;
    }

    /// <summary>
    /// The four biome ids stored at a CCF direction (nearest texel), or zeros without an id map.
    /// </summary>
    public int4 SampleBiomeIdMap(double3 dirCcf)
    {
        if (BodyTemplate.BiomesReference?.BiomeIdMap?.Get() is not { } idMap)
            return default;
        var uv = DirectionToCubemap(dirCcf, out var face);
        var ids = SampleNearest(idMap, face, uv, asIntegers: true);
        return new int4((int)ids.X, (int)ids.Y, (int)ids.Z, (int)ids.W);
    }

    /// <summary>
    /// The four biome weights at a CCF direction, or zeros without a control map.
    /// </summary>
    public float4 SampleBiomeControlMap(double3 dirCcf)
    {
        if (BodyTemplate.BiomesReference?.BiomeControlMap?.Get() is not { } controlMap)
            return float4.Zero;
        var uv = DirectionToCubemap(dirCcf, out var face);
        var weights = SampleBilinear(controlMap, face, uv, wrap: false);
        return new float4((float)weights.X, (float)weights.Y, (float)weights.Z, (float)weights.W);
    }

    /// <summary>
    /// Bilinear sample (0..1) of the first channel of a 2D texture, repeating outside 0..1.
    /// </summary>
    public static double SampleHeightMapBilinear(TextureReference texture, double2 uv)
        => SampleBilinear(texture, 0, uv, wrap: true).X;

    /// <summary>
    /// Cube face (Vulkan order +X, -X, +Y, -Y, +Z, -Z) and its 0..1 coordinates for a direction.
    /// </summary>
    public static double2 DirectionToCubemap(double3 direction, out int cubeFace)
    {
        var ax = Math.Abs(direction.X);
        var ay = Math.Abs(direction.Y);
        var az = Math.Abs(direction.Z);
        double sc, tc, ma;
        if (ax >= ay && ax >= az)
        {
            cubeFace = direction.X >= 0.0 ? 0 : 1;
            ma = ax;
            sc = direction.X >= 0.0 ? -direction.Z : direction.Z;
            tc = -direction.Y;
        }
        else if (ay >= az)
        {
            cubeFace = direction.Y >= 0.0 ? 2 : 3;
            ma = ay;
            sc = direction.X;
            tc = direction.Y >= 0.0 ? direction.Z : -direction.Z;
        }
        else
        {
            cubeFace = direction.Z >= 0.0 ? 4 : 5;
            ma = az;
            sc = direction.Z >= 0.0 ? direction.X : -direction.X;
            tc = -direction.Y;
        }

        return new double2(0.5 * (sc / ma + 1.0), 0.5 * (tc / ma + 1.0));
    }

    /// <summary>
    /// Equirectangular coordinates of a CCF direction: u runs east from longitude -180°, v runs
    /// south from the north pole.
    /// </summary>
    public static float2 GetUvAtPositionCcf(double3 directionCcf)
    {
        var dir = directionCcf.Normalized();
        var longitude = Math.Atan2(dir.Y, dir.X);
        var latitude = MathEx.SafeAsin(dir.Z);
        return new float2((float)(longitude / double.Tau + 0.5), (float)(0.5 - latitude / double.Pi));
    }


    /// <summary>
    /// Bilinear sample of level 0 of one face (0 for a plain 2D texture), edges clamped or
    /// repeated. Channels come back as stored: normalized formats in 0..1, floats as they are.
    /// </summary>
    private static double4 SampleBilinear(TextureReference reference, int face, double2 uv, bool wrap)
    {
        if (reference.Get<TextureReference>().TextureAsset?.Texture is not Ellatix.TextureApi.ITexture texture)
            return double4.Zero;
        var width = texture.Extent.X;
        var height = texture.Extent.Y;
        var x = uv.X * width - 0.5;
        var y = uv.Y * height - 0.5;
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        var top = double4.Lerp(ReadTexel(texture, face, x0, y0, wrap, false), ReadTexel(texture, face, x0 + 1, y0, wrap, false), fx);
        var bottom = double4.Lerp(ReadTexel(texture, face, x0, y0 + 1, wrap, false), ReadTexel(texture, face, x0 + 1, y0 + 1, wrap, false), fx);
        return double4.Lerp(top, bottom, fy);
    }

    private static double4 SampleNearest(TextureReference reference, int face, double2 uv, bool asIntegers)
    {
        if (reference.Get<TextureReference>().TextureAsset?.Texture is not Ellatix.TextureApi.ITexture texture)
            return double4.Zero;
        return ReadTexel(texture, face, (int)(uv.X * texture.Extent.X), (int)(uv.Y * texture.Extent.Y), false, asIntegers);
    }

    /// <summary>
    /// One texel of level 0. Normalized channels read as 0..1, or as their stored integers when
    /// asked; formats that cannot be read per texel (block-compressed ones) read as zero.
    /// </summary>
    private static double4 ReadTexel(Ellatix.TextureApi.ITexture texture, int face, int x, int y, bool wrap, bool asIntegers)
    {
        var width = texture.Extent.X;
        var height = texture.Extent.Y;
        x = wrap ? ((x % width) + width) % width : Math.Clamp(x, 0, width - 1);
        y = wrap ? ((y % height) + height) % height : Math.Clamp(y, 0, height - 1);
        var data = texture.ImageData(0, 0, texture.IsCubemap ? face : 0);
        var row = (int)texture.RowPitch(0).Bytes * y;

        (int channels, int size, bool isFloat) layout = texture.Format switch
        {
            Ellatix.TextureApi.TextureFormat.R8_UNorm or Ellatix.TextureApi.TextureFormat.R8_UInt => (1, 1, false),
            Ellatix.TextureApi.TextureFormat.R8G8_UNorm => (2, 1, false),
            Ellatix.TextureApi.TextureFormat.R8G8B8A8_UNorm or Ellatix.TextureApi.TextureFormat.R8G8B8A8_SRGB
                or Ellatix.TextureApi.TextureFormat.R8G8B8A8_UInt => (4, 1, false),
            Ellatix.TextureApi.TextureFormat.R16_UNorm => (1, 2, false),
            Ellatix.TextureApi.TextureFormat.R16G16B16A16_UNorm => (4, 2, false),
            Ellatix.TextureApi.TextureFormat.R16_SFloat => (1, 2, true),
            Ellatix.TextureApi.TextureFormat.R16G16B16A16_SFloat => (4, 2, true),
            Ellatix.TextureApi.TextureFormat.R32_SFloat => (1, 4, true),
            Ellatix.TextureApi.TextureFormat.R32G32B32A32_SFloat => (4, 4, true),
            _ => (0, 0, false)
        };
        // R8_UInt and R8G8B8A8_UInt hold plain integers.
        asIntegers |= texture.Format is Ellatix.TextureApi.TextureFormat.R8_UInt or Ellatix.TextureApi.TextureFormat.R8G8B8A8_UInt;

        Span<double> values = stackalloc double[4];
        values.Clear();
        for (var c = 0; c < layout.channels; c++)
        {
            var at = row + (x * layout.channels + c) * layout.size;
            values[c] = (layout.size, layout.isFloat) switch
            {
                (1, _) => data[at],
                (2, false) => BitConverter.ToUInt16(data.Slice(at, 2)),
                (2, true) => (double)BitConverter.ToHalf(data.Slice(at, 2)),
                _ => BitConverter.ToSingle(data.Slice(at, 4)),
            };
            if (!layout.isFloat && !asIntegers)
                values[c] /= layout.size == 1 ? byte.MaxValue : ushort.MaxValue;
        }

        return new double4(values[0], values[1], values[2], values[3]);
    }

    #endregion

    #region Effects

    public void AddEmitter(ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle emitter) => _emitters.Add(emitter);

    /// <summary>
    /// Dust where a vehicle struck the ground, anchored to the turning surface. False when the
    /// particle system has no "GroundImpact" emitters to give.
    /// </summary>
    public bool TrySpawnGroundImpact(GroundImpactEvent impact)
    {
        // The impact direction points from the contact toward the centre.
        var upCcf = (-impact.ImpactDirCcf).NormalizeOrZero();
        if (upCcf == double3.Zero)
            return false;
        var positionCcf = upCcf * (MeanRadius + GetTerrainHeightFromDirCcf(upCcf, true));
        return TrySpawnSurfaceEffect("GroundImpact", positionCcf);
    }

    /// <summary>
    /// Spray where a vehicle hit the ocean, at the ocean radius under the vehicle.
    /// </summary>
    public bool TrySpawnWaterSplash(WaterSplashEvent splash)
    {
        var upCcf = splash.Vehicle.GetPositionCce().Transform(GetCce2Ccf()).NormalizeOrZero();
        if (upCcf == double3.Zero)
            return false;
        return TrySpawnSurfaceEffect("WaterSplash", upCcf * splash.OceanRadius);
    }

    private bool TrySpawnSurfaceEffect(string emitterId, double3 positionCcf)
    {
        if (!Program.Instance.ParticleSystem.GetAndInitializeEmitters(emitterId, out var handles) || handles is null)
            return false;

        var anchor = new BubbleOrigin
        {
            Time = Universe.GetElapsedTime(),
            Parent = this,
            BubFrame = BubbleFrame.Ccf,
            PositionBub = positionCcf,
            VelocityBub = double3.Zero
        };
        foreach (var handle in handles)
        {
            var emitter = handle.TryGet();
            if (emitter == null)
                continue;
            emitter.Context.Astronomical = this;
            emitter.Origin = anchor;
            AddEmitter(handle);
        }

        return true;
    }

    /// <summary>
    /// Drops finished emitters and places the ground markers of this body's locations.
    /// </summary>
    public void UpdateRenderData(Viewport viewport, int frameIndex)
    {
        _emitters.RemoveAll(handle => handle.TryGet() == null);
        foreach (var location in _template.Locations)
            location.UpdateStaticObjectRenderData(viewport, this, frameIndex);
    }

    #endregion

    #region Ui

    public override void OnPreRender(Viewport inViewport)
    {
        PrepareTechniques(inViewport);
        AddLineInstances(inViewport);
        DrawAxes(inViewport);
    }

    public override void AddLineInstances(Viewport inViewport)
    {
        // The orbit line of the controlled vehicle's target is drawn even when ShowOrbit is off.
        if ((ShowOrbit || TargetOfControlledVehicle) && ShouldDrawLines((Astronomical)this, inViewport, null))
            Orbit.DrawLines(inViewport, inViewport.GetCamera().GetPositionEgo(this), Universe.GetElapsedTime());
    }

    public override void DrawAxes(Viewport viewport)
    {
        if (!ShowAxes)
            return;

        var originEgo = float3.Pack(viewport.GetCamera().GetPositionEgo(this));
        var length = (float)(MeanRadius * 1.5);
        var rotation = floatQuat.Pack(GetCcf2Cce());

        // red, green, blue -> x, y, z of the body-fixed frame
        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Red);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitX, rotation), Color.Red);
        OrbitLinePass.AddLineEnd(viewport);

        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Green);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitY, rotation), Color.Green);
        OrbitLinePass.AddLineEnd(viewport);

        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Blue);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitZ, rotation), Color.Blue);
        OrbitLinePass.AddLineEnd(viewport);
    }

    protected override bool DrawUi(Viewport inViewport) => IOrbiter.OnDrawUi(this, inViewport, _infoBoxId);

    public override void DrawCelestialWindowData()
    {
        base.DrawCelestialWindowData();
        IOrbiter.DrawCelestialWindowData(this);
    }

    public override void DrawOrbitView()
    {
        ImGui.MenuItem(Id);

        // Middle-clicking the hovered entry makes the hovered camera follow the body.
        if (ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Middle))
        {
            DefaultCategory.Log.Info($"following celestial '{Id}'");
            Program.GetHoveredCamera()?.SetFollow(this, ImGui.GetIO().KeyCtrl, true);
        }

        ImGui.Indent(0);
        foreach (var child in Children)
        {
            if (child is Astronomical a)
                a.DrawOrbitView();
        }
        ImGui.Unindent(0);
    }

    public override void ToConsole()
    {
        var bodyNode = TreeString.Node($"{Class} '{Id}'");
        var parentNode = TreeString.Node($"Orbiting '{Parent.Id}'", bodyNode);
        AppendAttributesTo(bodyNode);
        ((IOrbiter)this).AppendOrbitTo(parentNode);
        bodyNode.ToConsole();
    }

    protected override void AppendAttributesTo(TreeString tree)
    {
        var width = "LongitudeOfAscendingNode".Length + 1;
        tree.Add("MeanRadius", DistanceReference.FromMeters(MeanRadius), width);
        tree.Add("SphereOfInfluence", DistanceReference.FromMeters(SphereOfInfluence), width);
    }

    public override TableString.Row ToRow() => TableString.Row.Create([Id, Class, Parent.Id]);

    public override TreeString AppendTo(TreeString tree)
    {
        var root = base.AppendTo(tree);
        foreach (var child in Children)
        {
            if (child is Astronomical a)
                a.AppendTo(root);
        }
        return root;
    }

    #endregion
}
