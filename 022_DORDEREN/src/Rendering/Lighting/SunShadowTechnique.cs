/*
 * Computes and uploads the sun shadow projection for the terrain of the celestial nearest the
 * camera, and draws a debug panel and overlay for it. Positions are relative to the camera, which
 * sits at the origin. The constructor builds a SunShadowMap, which holds a depth target and two
 * dynamic-uniform descriptor sets, and a per-frame ring buffer, then points both sets at that
 * buffer. Each frame UpdateUniforms calls CalculateTerrainData, which picks either a static volume
 * around the whole planet or a patch near the camera, writes the results into the frame's slot and
 * stores the dynamic offsets on the shadow map. The ImGui methods call CalculateTerrainData again
 * and show the _debug fields it fills.
 */
using Ellatix;
using Ellatix.Collections;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Systems;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Owns the shadow map and the ring buffer; Dispose releases both.
/// </summary>
public class SunShadowTechnique : IDisposable
{
	public const VkFormat DEPTH_FORMAT = VkFormat.D32Sfloat;
	/// <summary>
	/// Holds one slot per frame in flight, each _frameStride bytes long.
	/// </summary>
	private readonly TransientVkBuffer _transientBuffer;
	/// <summary>
	/// Bytes skipped at the start of each frame slot before the terrain data is written.
	/// </summary>
	private ByteSize _terrainFrameOffset;
	private int _framesInFlight;
	private ByteSize _frameStride;
	private readonly int _samplerId;

	/// <summary>
	/// Read from the settings on every access, while TerrainShadowMap keeps the size it was built
	/// with; the debug window scales its image by this value.
	/// </summary>
	public static int TerrainShadowMapSize => GameSettings.GetTerrainShadowMapSize();

	public SunShadowMap TerrainShadowMap { get; private set; }

	public ByteSize TerrainMainDynamicOffset => TerrainShadowMap.MainSetDynamicOffset;

	/// <summary>
	/// Indexed by the EShadowFilter value, so the order must match the enum.
	/// </summary>
	public readonly string[] ShadowFilterNames = ["Hard", "PCF 3x3", "PCSS"];

	/// <summary>
	/// These three biases are copied into RenderShadowData on every CalculateTerrainData call and
	/// can be edited in the debug panel.
	/// </summary>
	public float PlanetBias = 1.0f;
	public float PlanetSlopeBias = 3.0f;
	public float PlanetNormalBias = 1.0f;

	public EShadowFilter PlanetShadowFilterType = EShadowFilter.Pcss;

	/// <summary>
	/// Gates the overlay drawn by DrawImGuiCelestialFrustum.
	/// </summary>
	protected bool _debugDrawFrustum = true;

	public unsafe SunShadowTechnique(IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem, int inSamplerId)
	{
		var device = inRenderSystem.DeviceContext.Device;
		_framesInFlight = inRenderSystem.DeviceContext.RenderContext.FramesInFlight;
		_samplerId = inSamplerId;

		TerrainShadowMap = new SunShadowMap(inRenderSystem, inTextureSystem, "TerrainShadowMap", TerrainShadowMapSize);

		// Persistent ring buffer setup
		var rawSizeVp = ByteSize.Of<RenderVpMatrix>();
		var rawSizeShadow = ByteSize.Of<RenderShadowData>();
		var align = Utils.MinUniformBufferOffsetAlignment;

		// AlignTo rounds up to a multiple of the device alignment; with an alignment of 256, both
		// structs take 256 bytes.
		var paddedSizeVp = rawSizeVp.AlignTo(align);
		var paddedSizeShadow = rawSizeShadow.AlignTo(align);
		var paddedRangeVp = rawSizeVp.AlignTo(align);
		var paddedRangeShadow = rawSizeShadow.AlignTo(align);

		// With an alignment of 256 this gives 512, so each slot is 1024 bytes and the buffer is
		// 1024 times the frames in flight.
		_terrainFrameOffset = paddedSizeVp + paddedSizeShadow;

		_frameStride = _terrainFrameOffset + paddedRangeVp + paddedRangeShadow;

		_transientBuffer = new TransientVkBuffer(
			inRenderSystem.DeviceContext,
			_frameStride * _framesInFlight,
			align,
			inRenderSystem.Globals.Allocator,
			VkBufferUsageFlags.UniformBuffer
		);

		// Offset stays zero because a dynamic uniform descriptor adds the offset given at bind
		// time; Range covers exactly one struct.
		var terrainBufferInfo = new VkDescriptorBufferInfo
		{
			Buffer = _transientBuffer.Buffer,
			Offset = ByteSize.Zero,
			Range = paddedRangeVp
		};

		var terrainDataBufferInfo = new VkDescriptorBufferInfo
		{
			Buffer = _transientBuffer.Buffer,
			Offset = ByteSize.Zero,
			Range = paddedRangeShadow
		};

		// Both writes use binding 0 but target different sets. They hold pointers to the two local
		// buffer infos, which are valid only within this constructor.
		Span<VkWriteDescriptorSet> buffers =
		[
			new VkWriteDescriptorSet
			{
				DescriptorType = VkDescriptorType.UniformBufferDynamic,
				DstBinding = 0,
				DescriptorCount = 1,
				DstSet = TerrainShadowMap.DepthSet,
				BufferInfo = &terrainBufferInfo
			},
			new VkWriteDescriptorSet
			{
				DescriptorType = VkDescriptorType.UniformBufferDynamic,
				DstBinding = 0,
				DescriptorCount = 1,
				DstSet = TerrainShadowMap.MainSet,
				BufferInfo = &terrainDataBufferInfo
			},
		];

		device.UpdateDescriptorSets(buffers, []);
	}

	public void Dispose()
	{
		// The shadow map goes first, then the buffer its sets point into.
		TerrainShadowMap.Dispose();
		_transientBuffer.Dispose();
	}

	/// <summary>
	/// Ray–sphere test that assumes rayDir has unit length. Example: center (0,0,10), radius 2,
	/// origin zero, direction (0,0,1) gives b = -10, h = 4, d1 = 8, d2 = 12, and returns (8, 4). A
	/// miss returns (-1, -1).
	/// </summary>
	public double2 RaySphere(double3 sphereCenter, double sphereRadius, double3 rayOrigin, double3 rayDir)
	{
		var l = rayOrigin - sphereCenter;
		var b = double3.Dot(rayDir, l);

		// Removes the component of l along the ray, leaving the perpendicular offset d from the
		// center, so h = r² − d².
		l -= b * rayDir;
		var h = sphereRadius * sphereRadius - double3.Dot(l, l);
		if (h < 0)
		{
			// No intersection
			return -double2.One;
		}

		var sqrtH = Math.Sqrt(h);
		var d1 = -b - sqrtH;
		var d2 = -b + sqrtH;

		// Return (distance, thickness)
		// distance = distance to first intersection (could be negative if behind)
		// thickness = how much of the sphere ray passes through
		return new double2(d1, d2 - d1);
	}

	/// <summary>
	/// Casts a ray from the camera along inCameraForward. Returns true with the near hit point, or
	/// with the far exit point when the camera is inside the sphere. Otherwise it returns false and
	/// gives the surface point nearest the camera.
	/// </summary>
	public bool TryGetPatchCenter(
		double3 inPlanetCenter,
		double inPlanetRadius,
		double3 inCameraForward,
		out double3 outPatchCenter
	)
	{
		// Normalized because RaySphere needs a unit direction.
		inCameraForward = double3.Normalize(inCameraForward);
		var result = RaySphere(inPlanetCenter, inPlanetRadius, double3.Zero, inCameraForward);

		if (result.X >= 0)
		{
			// we hit the sphere
			outPatchCenter = inCameraForward * result.X;
			return true;
		}

		// we didn't, but we could be close to the horizon
		if (result.X + result.Y >= 0)
		{
			// we're looking at the horizon
			outPatchCenter = inCameraForward * (result.X + result.Y);
			return true;
		}
		else
		{
			// we're looking away from the planet
			var planetUp = inPlanetCenter.IsNearlyZero(NEARLY_ZERO)
				? inCameraForward
				: double3.Normalize(inPlanetCenter);
			// Steps from the center back toward the camera by one radius, giving the nearest
			// surface point.
			outPatchCenter = inPlanetCenter - planetUp * inPlanetRadius;
		}

		return false;
	}

	/// <summary>
	/// Builds an orthonormal frame from up and forward with the translation in the fourth row, so
	/// vectors multiply as rows. This is why a scale matrix goes on the left of it.
	/// </summary>
	public static double4x4 GetPatchWorldMatrix(double3 inUp, double3 inForward, double3 origin)
	{
		// remove spin around the up axis
		inUp = double3.NormalizeOrZero(inUp);
		inForward -= inUp * double3.Dot(inForward, inUp);

		// When forward is parallel to up, the axis least aligned with up seeds it. Example: up
		// (0,1,0) picks X, giving forward (0,0,1) and right (1,0,0).
		if (inForward.IsNearlyZero(NEARLY_ZERO))
		{
			var absUp = double3.Abs(inUp);
			double3 helper;
			if (absUp.X <= absUp.Y && absUp.X <= absUp.Z)
				helper = new double3(1d, 0d, 0d);
			else if (absUp.Y <= absUp.Z)
				helper = new double3(0d, 1d, 0d);
			else
				helper = new double3(0d, 0d, 1d);

			inForward = double3.NormalizeOrZero(double3.Cross(helper, inUp));
		}
		else
		{
			inForward = double3.Normalize(inForward);
		}

		// Rebuilds forward from right and up so the three axes are exactly perpendicular.
		var right = double3.NormalizeOrZero(double3.Cross(inUp, inForward));
		inForward = double3.NormalizeOrZero(double3.Cross(right, inUp));

		return new double4x4(
			right.X, right.Y, right.Z, 0d,
			inUp.X, inUp.Y, inUp.Z, 0d,
			inForward.X, inForward.Y, inForward.Z, 0d,
			origin.X, origin.Y, origin.Z, 1d
		);
	}

	/// <summary>
	/// Pack = 1 lays the fields back to back, which sets the byte sizes used for the ring buffer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RenderVpMatrix(float4x4 inVp)
	{
		public float4x4 ViewProj = inVp;
	}

	/// <summary>
	/// The field order defines the byte layout written to the main-pass uniform.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RenderShadowData
	{
		public float4x4 ViewProj;
		public float4x4 View;
		public float Bias;
		public float SlopeBias;
		public float NormalBias;
		public int TextureHandle;
		public int SamplerHandle;
		public float TexelSize;
		public float OrthoWidth;
		public int FilterType;
		/// <summary>
		/// X and Y carry the ortho min and max Z; Z and W are zero.
		/// </summary>
		public float4 ClipPlanes;
	}

	/// <summary>
	/// Values are cast to int into RenderShadowData.FilterType and used as indices into
	/// ShadowFilterNames.
	/// </summary>
	public enum EShadowFilter : uint
	{
		Hard = 0,
		Pcf3X3 = 1,
		Pcss = 2,
	}

	public const double NEARLY_ZERO = 1e-12;
	public const float NEARLY_ZERO_F = 1e-06f;

	// Terrain shadow volume tuning (see CalculateTerrainData).
	private const double TERRAIN_STATIC_VOLUME_SCALE = 1.1;
	/// <summary>
	/// With the 1.1 scale the band is 1% of longestSide. Example: radius 6,000,000 m and max height
	/// 10,000 m give a coverage radius of 6,611,000 m and a band of 60,100 m.
	/// </summary>
	private const double TERRAIN_STATIC_HYSTERESIS_FRACTION = 0.1;
	private const double TERRAIN_DOWN_FOOTPRINT_SCALE = 2.0;
	private const double TERRAIN_HORIZON_COVERAGE = 0.6;
	private const double TERRAIN_MIN_SHADOW_FRACTION = 0.003;

	// Latched between frames for the static-volume threshold (CalculateTerrainData).
	private bool _useStaticTerrainShadowVolume;

	// Debug-window readouts, captured fresh on every CalculateTerrainData call so the
	// ImGui panel reflects what the current frame's matrices were built from rather than
	// a stale snapshot.
	private double _debugAltitude;
	private double _debugRadius;
	private double _debugMinHeight;
	private double _debugMaxHeight;
	private float3 _debugMin;
	private float3 _debugMax;
	private float3 _debugLightDir;
	private double3 _debugPosition;
	private double3 _debugForward;

	// Texel footprint (world metres per shadow-map texel) of the current frame's projection,
	// for the terrain debug window.
	private double _debugApproxTexelWorld;

	/// <summary>
	/// Builds the terrain shadow matrices and shader data for the camera's nearby celestial.
	/// Returns false when there is no nearby celestial.
	/// </summary>
	bool CalculateTerrainData(
		Camera inCamera,
		float3 inSunPosition,
		out RenderVpMatrix outVp,
		out RenderShadowData outShadowData,
		out float3 outCenter,
		out float outRadius
	)
	{
		// With no nearby celestial all outputs are zeroed, and callers skip the upload or the
		// drawing.
		if (inCamera.NearbyCelestial == null)
		{
			outVp = default;
			outShadowData = default;
			outCenter = float3.Zero;
			outRadius = 0.0f;
			return false;
		}

		var closestCelestial = inCamera.NearbyCelestial;
		var planetCenterWorld = inCamera.GetPositionEgo(closestCelestial);
		var planetCenter = float3.Pack(planetCenterWorld);
		var planetRadius = closestCelestial.MeanRadius;
		// Without a height reference the range defaults to 0 to 1 m.
		var planetMinHeight = closestCelestial.BodyTemplate.HeightReference?.Minimum.InMeters() ?? 0.0;
		var planetMaxHeight = closestCelestial.BodyTemplate.HeightReference?.Maximum.InMeters() ?? 1.0;
		// Floors the size at 1% of the radius, which only matters when the max height is strongly
		// negative.
		var longestSide = Math.Max(
			planetRadius + planetMaxHeight,
			planetRadius * 0.01
		);
		var cameraAltitude = DistanceReference.ToMeters(inCamera.CurrentAltitudeKm, DistanceUnit.Kilometers);
		// Non-finite or sub-metre altitudes become 1, which keeps the horizon and field-of-view
		// terms positive.
		var shadowCameraAltitude = double.IsFinite(cameraAltitude) ? Math.Max(1d, cameraAltitude) : 1d;

		_debugRadius = planetRadius;
		_debugMinHeight = planetMinHeight;
		_debugMaxHeight = planetMaxHeight;
		_debugAltitude = shadowCameraAltitude;
		_debugPosition = planetCenterWorld;

		var cameraForward = double3.Normalize(inCamera.GetForwardEcl());

		// Light Direction
		var lightDirectionPlanet = inSunPosition.Equals(planetCenter)
			? inSunPosition
			: inSunPosition - planetCenter;

		// Negated so the direction points from the sun toward the planet; a zero-length vector
		// falls back to UnitZ.
		lightDirectionPlanet = lightDirectionPlanet.IsNearlyZero(NEARLY_ZERO_F)
			? float3.UnitZ
			: -float3.Normalize(lightDirectionPlanet);

		_debugForward = cameraForward;
		_debugLightDir = lightDirectionPlanet;

		var staticCoverageRadius = longestSide * TERRAIN_STATIC_VOLUME_SCALE;
		var staticHysteresis = (staticCoverageRadius - longestSide) * TERRAIN_STATIC_HYSTERESIS_FRACTION;
		// The switch happens at a different altitude in each direction. With the numbers above,
		// the static volume turns on above 6,060,100 m and off below 5,939,900 m.
		if (_useStaticTerrainShadowVolume)
			_useStaticTerrainShadowVolume = shadowCameraAltitude > planetRadius - staticHysteresis;
		else
			_useStaticTerrainShadowVolume = shadowCameraAltitude > planetRadius + staticHysteresis;

		// Ortho depth range (minZ/maxZ) and ortho width in world meters of the shadow projection

		float orthoMinZ;
		float orthoMaxZ;
		float orthoWidth;

		if (_useStaticTerrainShadowVolume)
		{
			// High above the surface: one volume covering the whole planet.
			ShadowUtils.CalculateStaticShadowMatrices(
				planetCenter,
				lightDirectionPlanet,
				(float)staticCoverageRadius,
				TerrainShadowMap.Size,
				out var vMatrix,
				out var pMatrix,
				out orthoMinZ,
				out orthoMaxZ,
				out orthoWidth
			);

			_debugMin = new float3(-(float)staticCoverageRadius, -(float)staticCoverageRadius, orthoMinZ);
			_debugMax = new float3((float)staticCoverageRadius, (float)staticCoverageRadius, orthoMaxZ);
			_debugApproxTexelWorld = orthoWidth / TerrainShadowMap.Size;

			outCenter = planetCenter;
			outRadius = (float)planetRadius;
			outVp = new RenderVpMatrix(vMatrix * pMatrix);
			outShadowData = new RenderShadowData
			{
				ViewProj = outVp.ViewProj,
				View = vMatrix,
				Bias = PlanetBias,
				SlopeBias = PlanetSlopeBias,
				NormalBias = PlanetNormalBias,
				TextureHandle = TerrainShadowMap.TextureHandle,
				SamplerHandle = _samplerId,
				FilterType = (int)PlanetShadowFilterType,
				TexelSize = 1.0f / TerrainShadowMap.Size,
				OrthoWidth = orthoWidth,
				ClipPlanes = new float4(orthoMinZ, orthoMaxZ, 0.0f, 0.0f),
			};
			return true;
		}

		// The return value is ignored, because every branch sets a usable point.
		TryGetPatchCenter(
			planetCenterWorld,
			planetRadius,
			cameraForward,
			out var dynamicPatchCenter
		);

		// Direction from the camera towards the planet center (or opposite the camera forward
		// if the camera sits on the planet's center).
		var baseUp = planetCenterWorld.IsNearlyZero(NEARLY_ZERO)
			? -cameraForward
			: double3.Normalize(planetCenterWorld);

		// Surface below camera
		var surfaceUnderCamera = planetCenterWorld - baseUp * planetRadius;

		// Fall back to the surface below the camera when the patch center coincides with the planet center
		var patchDelta = dynamicPatchCenter - planetCenterWorld;

		// A patch on the planet center falls back to the surface point below the camera.
		if (patchDelta.IsNearlyZero(NEARLY_ZERO))
		{
			dynamicPatchCenter = surfaceUnderCamera;
			patchDelta = surfaceUnderCamera - planetCenterWorld;
		}

		var patchUp = patchDelta.IsNearlyZero(NEARLY_ZERO)
			? -baseUp
			: double3.Normalize(patchDelta);

		// 0 = looking at or below the horizon, 1 = looking straight up. smoothstep so the transition rate eases in/out.
		var downNessRaw = Math.Clamp(double3.Dot(cameraForward, -baseUp), 0.0, 1.0);
		// Smoothstep 3t² − 2t³. Example: 0.25 gives 0.15625 and 0.5 gives 0.5.
		var downNess = downNessRaw * downNessRaw * (3.0 - 2.0 * downNessRaw);

		// Horizon distance from camera h = sqrt(h * (h + 2R)) — geometric tangent length along the surface.
		var horizonDistance = Math.Sqrt(shadowCameraAltitude * (shadowCameraAltitude + planetRadius * 2.0));

		// Horizon distance of the highest terrain
		var maxHeight = planetMaxHeight * (planetMaxHeight + planetRadius * 2.0) > 0.0
			? Math.Sqrt(planetMaxHeight * (planetMaxHeight + planetRadius * 2.0))
			: 0.0;

		var maxFootprintSpan = horizonDistance + maxHeight;

		var heightDifference = planetMaxHeight - planetMinHeight;
		var maxFootprint = Math.Max(staticCoverageRadius * 0.5, 1.0);
		// The smallest footprint allowed. Example: a 20,000 m height range gives 30,000 m, which
		// beats 0.3% of a 6,000,000 m radius (18,000 m); the result is then capped at
		// maxFootprint.
		var downHorizonCap = Math.Min(Math.Max(heightDifference * 1.5, planetRadius * TERRAIN_MIN_SHADOW_FRACTION), maxFootprint);

		// Ground width of the view at the current altitude, widened by the aspect ratio when it is
		// above 1.
		var upFovAlongView = Math.Tan(inCamera.GetFieldOfView() * 0.5) * shadowCameraAltitude * 2.0 *
							 Math.Max(1.0, inCamera.AspectRatio);

		upFovAlongView = Math.Max(upFovAlongView, downHorizonCap);

		var upFootprint = upFovAlongView;
		var downFootprint = maxFootprintSpan * TERRAIN_HORIZON_COVERAGE;
		downFootprint = Math.Max(downFootprint, downHorizonCap);

		// Volume blend
		var footprint = double.Lerp(downFootprint, upFootprint, downNess);
		// The blended footprint is kept between the smallest footprint and half the static
		// coverage radius.
		footprint = Math.Clamp(footprint, downHorizonCap, maxFootprint);

		// Pull the patch towards the surface below the camera
		var surfaceBlend = (1.0 - downNess) * 0.3;
		// Looking at the horizon pulls the patch up to 30% of the way toward the surface below the
		// camera; looking straight up pulls it none of the way.
		dynamicPatchCenter = double3.Lerp(dynamicPatchCenter, surfaceUnderCamera, surfaceBlend);

		// Snap the footprint to whole texel steps
		const double TWO_SIDES = 2.0d;
		// Size of one texel when the map spans twice the footprint; the quantizing step is four of
		// these.
		var footprintTexelWorld = footprint * TWO_SIDES / TerrainShadowMap.Size;

		footprint = QuantizeDistance(footprint, footprintTexelWorld * 4.0);
		footprint = Math.Max(footprint, 1.0);

		// Recomputed because the blend moved the patch center.
		patchDelta = dynamicPatchCenter - planetCenterWorld;
		if (!patchDelta.IsNearlyZero(NEARLY_ZERO))
			patchUp = double3.Normalize(patchDelta);

		// Box height is the largest of twice the height range, 30% of the altitude and 0.1% of the
		// radius, capped at the footprint.
		var depth = Math.Max(heightDifference * 2.0, shadowCameraAltitude * 0.3);
		depth = Math.Max(depth, planetRadius * 0.001);
		depth = Math.Min(depth, footprint);

		// Projects the camera forward onto the patch tangent plane, so the patch faces the view
		// direction; UnitX is used when the camera looks along the normal.
		var upSeed = cameraForward - patchUp * double3.Dot(cameraForward, patchUp);
		upSeed = upSeed.IsNearlyZero(NEARLY_ZERO) ? double3.UnitX : double3.Normalize(upSeed);

		var surfaceWorld = GetPatchWorldMatrix(patchUp, upSeed, dynamicPatchCenter);

		// The patch box is footprint wide on X and Z and depth tall along the patch up axis.
		var patchScale = float4x4.CreateScale(
			(float)footprint,
			(float)depth,
			(float)footprint
		);

		var patchWorld = patchScale * float4x4.Pack(surfaceWorld);

		// Far distance is twice the footprint, capped by the horizon span and kept at least four
		// near planes.
		var far = (float)Math.Max(Math.Min(footprint * 2.0, maxFootprintSpan), inCamera.NearPlane * 4.0);

		ShadowUtils.CalculateShadowMatrices(
			inCamera,
			lightDirectionPlanet,
			far,
			TerrainShadowMap.Size,
			patchWorld,
			out var shadowView,
			out var shadowProj,
			out var proj,
			out var trueMin,
			out var trueMax
		);

		// The bounds returned by CalculateShadowMatrices, not the patch box, set the depth clip
		// range and width.
		orthoMinZ = trueMin.Z;
		orthoMaxZ = trueMax.Z;

		orthoWidth = trueMax.X - trueMin.X;

		_debugMin = trueMin;
		_debugMax = trueMax;
		_debugApproxTexelWorld = orthoWidth / TerrainShadowMap.Size;

		outCenter = planetCenter;
		outRadius = (float)planetRadius;
		outVp = new RenderVpMatrix(shadowView * shadowProj);
		outShadowData = new RenderShadowData
		{
			ViewProj = outVp.ViewProj,
			View = shadowView,
			Bias = PlanetBias,
			SlopeBias = PlanetSlopeBias,
			NormalBias = PlanetNormalBias,
			TextureHandle = TerrainShadowMap.TextureHandle,
			SamplerHandle = _samplerId,
			FilterType = (int)PlanetShadowFilterType,
			TexelSize = 1.0f / TerrainShadowMap.Size,
			OrthoWidth = orthoWidth,
			ClipPlanes = new float4(orthoMinZ, orthoMaxZ, 0.0f, 0.0f)
		};

		return true;
	}

	/// <summary>
	/// Writes the terrain shadow uniforms for the given frame into the ring buffer
	/// and stores their dynamic offsets on the shadow map.
	/// </summary>
	void UpdateTerrainUniforms(
		Camera inCamera,
		float3 inSunPosition,
		int inFrameIndex
	)
	{
		// On false, the offsets stored on the shadow map keep their previous values.
		if (!CalculateTerrainData(
				inCamera,
				inSunPosition,
				out var vpShadow,
				out var shadowData,
				out _,
				out _
			))
			return;

		// Transfer data over to the descriptor set
		_transientBuffer.ResetForSwapchain(inFrameIndex, _framesInFlight);
		// Moves the write cursor past the reserved bytes at the start of the frame slot.
		_transientBuffer.CurrentOffset += _terrainFrameOffset;

		ByteSize terrainOffsetVp = default;
		ByteSize terrainOffsetShadow = default;
		// Writes the VP matrix and then the shadow data; each out parameter receives the offset
		// used for that struct.
		_transientBuffer.Write(in vpShadow, out terrainOffsetVp);
		_transientBuffer.Write(in shadowData, out terrainOffsetShadow);

		// These become the dynamic offsets applied when DepthSet and MainSet are bound.
		TerrainShadowMap.DepthSetDynamicOffset = terrainOffsetVp;
		TerrainShadowMap.MainSetDynamicOffset = terrainOffsetShadow;
	}

	public void UpdateUniforms(Viewport inViewport, float3 inSunPosition, int inFrameIndex)
	{
		var camera = inViewport.GetCamera();

		UpdateTerrainUniforms(camera, inSunPosition, inFrameIndex);
	}

	protected ImTextureRef ImGuiTexTerrain;

	/// <summary>
	/// Registers the depth view with the ImGui Vulkan backend only while no texture is registered.
	/// </summary>
	void CreateImGuiTextures()
	{
		if (ImGuiTexTerrain._TexID == ImTextureID.Invalid)
			ImGuiTexTerrain = ImGuiBackend.Vulkan.AddTexture(
				Program.LinearClampedSampler,
				TerrainShadowMap.DepthMap.DepthImageView.Value.VkImageView,
				VkImageLayout.DepthStencilReadOnlyOptimal
			);
	}

	void DestroyImGuiTextures()
	{
		// Resetting the ID lets CreateImGuiTextures register the view again later.
		if (ImGuiTexTerrain._TexID != ImTextureID.Invalid)
		{
			ImGuiBackend.Vulkan.RemoveTexture(ImGuiTexTerrain);
			ImGuiTexTerrain._TexID = ImTextureID.Invalid;
		}
	}

	void ImGuiDrawFilterDropdown(ImString inLabel, ref EShadowFilter inShadowFilterType)
	{
		// The preview label is the name at the current filter's index.
		if (ImGui.BeginCombo(inLabel, ShadowFilterNames[(int)inShadowFilterType]))
		{
			for (var i = 0; i < ShadowFilterNames.Length; i++)
			{
				var isSelected = (int)inShadowFilterType == i;
				if (ImGui.Selectable(ShadowFilterNames[i], isSelected))
					inShadowFilterType = (EShadowFilter)i;

				// Set the initial focus when opening the combo
				if (isSelected)
					ImGui.SetItemDefaultFocus();
			}

			ImGui.EndCombo();
		}
	}

	public bool DebugWindowEnabled = false;

	public void DrawImGuiDebugWindow()
	{
		// The ImGui texture exists only while the window is enabled.
		if (DebugWindowEnabled)
			CreateImGuiTextures();
		else
			DestroyImGuiTextures();

		var mainViewport = ImGui.GetMainViewport();

		// Position and size are applied each time the window appears, with saved settings
		// disabled.
		ImGui.SetNextWindowPos(mainViewport.Pos + new float2(mainViewport.Size.X - 650, 100), ImGuiCond.Appearing);
		ImGui.SetNextWindowSize(new float2(600, mainViewport.Size.Y - 150), ImGuiCond.Appearing);

		if (ImGui.Begin("Sun Shadow Debug", ref DebugWindowEnabled, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings))
		{
			// TabBar
			if (ImGui.BeginTabBar("ShadowMapsTabBar"))
			{
				if (ImGui.BeginTabItem("Terrain"))
				{
					// The fields are float and InputDouble edits doubles, so each value is copied
					// out and written back only when the input reports a change.
					var originalPlanetBias = (double)PlanetBias;
					var originalPlanetSlopeBias = (double)PlanetSlopeBias;
					var originalPlanetNormalBias = (double)PlanetNormalBias;

					// The text after ### forms the widget ID, so the labels stay unique within the
					// tab.
					ImGui.Checkbox("Enabled?###Planet", ref GameSettings.Current.Graphics.TerrainShadows);

					ImGui.Checkbox("Draw Frustum###PlanetFrustum", ref _debugDrawFrustum);

					if (ImGui.InputDouble("Bias###PlanetBias", ref originalPlanetBias, 0.0001f, 0.0f))
						PlanetBias = (float)originalPlanetBias;

					if (ImGui.InputDouble("Slope Bias###PlanetSlopeBias", ref originalPlanetSlopeBias, 0.0001f, 0.0f))
						PlanetSlopeBias = (float)originalPlanetSlopeBias;

					if (ImGui.InputDouble("Normal Bias###PlanetNormalBias", ref originalPlanetNormalBias, 0.0001f, 0.0f))
						PlanetNormalBias = (float)originalPlanetNormalBias;

					ImGuiDrawFilterDropdown("Filter Type###PlanetShadowFilter", ref PlanetShadowFilterType);

					ImGui.Text($"Size: {TerrainShadowMapSize}");

					ImGui.Separator();

					ImGui.Text($"Is using Static Volume: {_useStaticTerrainShadowVolume}");
					ImGui.Text($"Altitude: {_debugAltitude}");
					ImGui.Text($"Min: {_debugMin}");
					ImGui.Text($"Max: {_debugMax}");
					ImGui.Text($"ApproxTexelWorld: {_debugApproxTexelWorld}");
					ImGui.Text($"Position: {_debugPosition}");
					ImGui.Text($"Forward: {_debugForward}");
					ImGui.Text($"LightDir: {_debugLightDir}");
					ImGui.Text($"Radius: {_debugRadius}");
					ImGui.Text($"MinHeight: {_debugMinHeight}");
					ImGui.Text($"MaxHeight: {_debugMaxHeight}");

					if (ImGui.Button("Log Data"))
					{
						DefaultCategory.Log.Debug($"Position: {_debugPosition}\n" +
												  $"Forward: {_debugForward}\n" +
												  $"LightDir: {_debugLightDir}\n" +
												  $"Radius: {_debugRadius}\n" +
												  $"MinHeight: {_debugMinHeight}\n" +
												  $"MaxHeight: {_debugMaxHeight}\n" +
												  $"Altitude: {_debugAltitude}\n" +
												  $"Static: {_useStaticTerrainShadowVolume}\n" +
												  $"ApproxTexelWorld: {_debugApproxTexelWorld}\n" +
												  $"Min: {_debugMin}\n" +
												  $"Max: {_debugMax}"
						);
					}

					// Maintain aspect ratio
					var available = ImGui.GetContentRegionAvail();
					// Uses the smaller of the two ratios so the square map fits the panel.
					var scale = Math.Min(available.X / TerrainShadowMapSize, available.Y / TerrainShadowMapSize);

					ImGui.ImageWithBg(ImGuiTexTerrain, new float2(TerrainShadowMapSize) * scale);

					ImGui.EndTabItem();
				}

				ImGui.EndTabBar();
			}
		}

		ImGui.End();
	}

	/// <summary>
	/// Draws the sun-facing point, the planet outline and the shadow frustum over the main
	/// viewport.
	/// </summary>
	public void DrawImGuiCelestialFrustum()
	{
		if (_debugDrawFrustum == false)
			return;

		var camera = Program.GetCamera();

		// Without a world sun, the sun position falls back to the camera origin.
		var sunPosition = Universe.WorldSun != null ? camera.GetPositionEgo(Universe.WorldSun) : double3.Zero;
		var sunPosWorld = float3.Pack(sunPosition);

		// This second call also re-evaluates the static-volume latch and overwrites the debug
		// readouts.
		if (!CalculateTerrainData(
				camera,
				sunPosWorld,
				out var vp,
				out _,
				out var terrainCenterWorld,
				out var terrainRadius
			))
			return;

		var celestialPosLocal = sunPosWorld.Equals(terrainCenterWorld)
			? sunPosWorld
			: sunPosWorld - terrainCenterWorld;

		// Repeats the light direction rule from CalculateTerrainData.
		var lightDir = celestialPosLocal.IsNearlyZero(NEARLY_ZERO_F) ? float3.UnitZ : -float3.Normalize(celestialPosLocal);

		// Add elements to the main overlay
		var dl = ImGuiHelper.GetMainOverlayDrawList();

		// Calculate ImGui main viewport offset
		var mainViewport = ImGui.GetMainViewport();
		var vpOffset = mainViewport.Pos;

		// Draw shadow frustum
		var lightWorldStart = terrainCenterWorld - lightDir * terrainRadius;
		var lightScreen0 = vpOffset + camera.EgoToScreen(lightWorldStart);
		dl.AddCircleFilled(lightScreen0, 5.0f, Color.Yellow.AsByte4);

		dl.AddCircleFilled(lightScreen0, 5.0f, Color.Yellow.AsByte4);

		// Draw line to planet center
		var terrainCenterScreenOffset = vpOffset + camera.EgoToScreen(terrainCenterWorld);
		// Projected size of the planet at its distance from the camera, for the outline circle.
		var diameter = camera.GetObjectDiameterWholePixels(
			terrainRadius,
			terrainCenterWorld.Length()
		);

		dl.AddCircle(terrainCenterScreenOffset, diameter, Color.Cyan.AsByte4);
		dl.AddCircle(terrainCenterScreenOffset, 1f, Color.Cyan.AsByte4);

		dl.AddLine(lightScreen0, terrainCenterScreenOffset, Color.Yellow.AsByte4, 2.0f);

		// Outlines the volume described by the same view-projection that is uploaded for the depth
		// pass.
		ShadowUtils.DrawFrustumScreenSpace(vp.ViewProj, camera, vpOffset, dl, Color.Cyan.AsByte4, 2f);
	}

	public void DrawImGui()
	{
		// Both the window and the overlay are drawn only while DebugWindowEnabled is set.
		if (DebugWindowEnabled)
		{
			DrawImGuiDebugWindow();
			DrawImGuiCelestialFrustum();
		}
	}

	/// <summary>
	/// Rounds to the nearest multiple of inStep using the default ToEven midpoint rule. Example:
	/// 103 with step 10 gives 100, and 25 gives 20. A step that is not positive, or is NaN or
	/// infinite, returns the value unchanged.
	/// </summary>
	private static double QuantizeDistance(double inValue, double inStep)
	{
		if (inStep <= 0.0 || double.IsNaN(inStep) || double.IsInfinity(inStep))
			return inValue;

		return Math.Round(inValue / inStep) * inStep;
	}

	/// <summary>
	/// Holds the depth render target, its texture handle, and the two descriptor sets: DepthSet for
	/// the depth pass and MainSet for shading, which the interfaces expose.
	/// </summary>
	public class SunShadowMap : IDisposable, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper
	{
		public string Name { get; set; }
		public int Size { get; private set; }
		public ShadowRenderTarget DepthMap { get; private set; }
		public DescriptorSetLayoutEx DepthSetLayout { get; private set; }
		public DescriptorSetLayoutEx MainSetLayout { get; private set; }
		public VkDescriptorSet DepthSet { get; private set; }
		public VkDescriptorSet MainSet { get; private set; }
		
		/// <summary>
		/// Handle from GpuTextureSystem, passed to shaders in RenderShadowData and freed in
		/// Dispose.
		/// </summary>
		public readonly int TextureHandle;
		
		private readonly IGlobalRenderSystem _renderSystem;
		private readonly GpuTextureSystem _textureSystem;
		
		public NativeList<VkViewport> Viewports => DepthMap.Viewports;
		public NativeList<VkRect2D> Scissors => DepthMap.Scissors;

		/// <summary>
		/// Written each frame by UpdateTerrainUniforms; MainSetDynamicOffset is also exposed as the
		/// descriptor dynamic offset.
		/// </summary>
		public ByteSize DepthSetDynamicOffset;
		public ByteSize MainSetDynamicOffset;

		private DeviceEx _device => _renderSystem.DeviceContext.Device;

		/// <summary>
		/// The returned struct holds raw pointers into the DepthMap lists, so it must be used while
		/// those lists are alive and unchanged.
		/// </summary>
		public unsafe VkPipelineViewportStateCreateInfo CreateViewportStateCreateInfo()
			=> new VkPipelineViewportStateCreateInfo
			{
				ViewportCount = (int)Viewports.Count,
				Viewports = (VkViewport*)Viewports.Ptr,
				ScissorCount = (int)Scissors.Count,
				Scissors = (VkRect2D*)Scissors.Ptr
			};

		public SunShadowMap(
			IGlobalRenderSystem inContext,
			GpuTextureSystem inTextureSystem,
			string inName,
			int inMapSize
		)
		{
			_renderSystem = inContext;
			_textureSystem = inTextureSystem;
			Name = inName;
			Size = inMapSize;

			// One layer of depth-compare target in DEPTH_FORMAT, Size texels on each side.
			DepthMap = new ShadowRenderTarget(
				_renderSystem,
				inName,
				Size,
				1,
				ShadowRenderTarget.TextureMode.SingleLayer,
				new DepthCompareShadowConfig
				{
					DepthFormat = DEPTH_FORMAT
				}
			);
			
			TextureHandle = _textureSystem.BindTexture(DepthMap.Depth.Texture);
			
			// binding used in the depth pass for uniform buffer
			DepthSetLayout = _device.CreateDescriptorSetLayout(
				new DescriptorSetLayoutEx.CreateInfo
				{
					Bindings =
					[
						new VkDescriptorSetLayoutBinding
						{
							Binding = 0,
							DescriptorType = VkDescriptorType.UniformBufferDynamic,
							DescriptorCount = 1,
							StageFlags = VkShaderStageFlags.Vertex,
						},
					],
				}
			);

			DepthSet = _device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, DepthSetLayout);

			// binding used in the main pass
			MainSetLayout = _device.CreateDescriptorSetLayout(
				new DescriptorSetLayoutEx.CreateInfo
				{
					Bindings =
					[
						new VkDescriptorSetLayoutBinding
						{
							Binding = 0,
							DescriptorType = VkDescriptorType.UniformBufferDynamic,
							DescriptorCount = 1,
							StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Compute,
						},
					],
				}
			);
				
			MainSet = _device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, MainSetLayout);
		}
		
		public void Dispose()
		{
			// Destroys both layouts, releases the texture handle, then disposes the depth target.
			_device.DestroyDescriptorSetLayout(DepthSetLayout);
			_device.DestroyDescriptorSetLayout(MainSetLayout);
			_textureSystem.Free(TextureHandle);
			DepthMap.Dispose();
		}

		public void BeginDepthPass(CommandBuffer inCmdBuffer, int inLayer = 0)
		{
			// Layer defaults to 0, the only layer this map creates.
			DepthMap.BeginRendering(inCmdBuffer, inLayer, true);
		}

		public void EndDepthPass(CommandBuffer inCmdBuffer)
		{
			DepthMap.EndRendering(inCmdBuffer);
		}
		
		VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => MainSetLayout;
		VkDescriptorSet IDescriptorSetWrapper.DescriptorSet => MainSet;
		ByteSize? IDescriptorSetWrapper.DescriptorDynamicOffset => MainSetDynamicOffset;
	}
}
