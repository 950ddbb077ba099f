/*
 * Declares three arities of a generic hook delegate in the global namespace, then a set of
 * DORDEREN enums and plain data structs with no behavior. Several enums are byte-backed or marked
 * [Flags] for bitwise combination, and several map to XML through XmlEnum names. The structs
 * marked Sequential with Pack = 1 keep declared field order with no automatic padding. For them,
 * explicit padding fields or a Size value set the final byte layout. CelestialBody24 is a
 * fixed-length buffer stored inline.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// These delegates are declared outside DORDEREN, so they live in the global namespace. The allows ref
/// struct anti-constraint lets span-like types be type arguments. [Optional] lets C# callers omit
/// an argument, which then arrives as default.
/// </summary>
internal delegate void MissionStateHook<T1>([Optional] T1 arg) where T1 : allows ref struct;
/// <summary>
/// Both parameters are optional, so the hook can be invoked with zero, one or two arguments; any
/// argument left out arrives as default(T).
/// </summary>
internal delegate void MissionStateHook<T1, T2>([Optional] T1 arg1, [Optional] T2 arg2) where T1 : allows ref struct where T2 : allows ref struct;
/// <summary>
/// Unlike the smaller arities, arg1 has no [Optional], so callers must pass it, while arg2 and arg3
/// may still be omitted.
/// </summary>
internal delegate void MissionStateHook<T1, T2, T3>(T1 arg1, [Optional] T2 arg2, [Optional] T3 arg3) where T1 : allows ref struct where T2 : allows ref struct where T3 : allows ref struct;
namespace DORDEREN
{
	/// <summary>
	/// Byte-backed values: None 0, Rcs 1, Tvc 2; default(AttitudeControlSystem) is None.
	/// </summary>
	public enum AttitudeControlSystem : byte
	{
		None,
		Rcs,
		Tvc
	}

	public enum AxisDefinitionFrame
	{
		Perifocal,
		Ecliptic
	}

	/// <summary>
	/// Size = 64 fixes the struct at 64 bytes although its five 4-byte fields fill only the first
	/// 20; the other 44 bytes are trailing space after BlurView.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
	public struct BloomRendererData
	{
		public float BlurSize;

		public float BlurScalar;

		public float BlurOriginalScalar;

		public float BlurThreshold;

		public int BlurView;
	}

	public enum BubbleFrame
	{
		Cci,
		Ccf
	}

	public enum BurnEditAction
	{
		/// <summary>
		/// Each XmlEnum name equals its member name, so XML text matches the C# names; renaming a
		/// member while keeping its XmlEnum string still reads old XML.
		/// </summary>
		[global::System.Xml.Serialization.XmlEnum("DeleteBurn")]
		DeleteBurn,
		[global::System.Xml.Serialization.XmlEnum("MakeTransfer")]
		MakeTransfer,
		[global::System.Xml.Serialization.XmlEnum("Close")]
		Close,
		[global::System.Xml.Serialization.XmlEnum("PeriodMinus")]
		PeriodMinus,
		[global::System.Xml.Serialization.XmlEnum("PeriodPlus")]
		PeriodPlus,
		[global::System.Xml.Serialization.XmlEnum("MultiplierMinus")]
		MultiplierMinus,
		[global::System.Xml.Serialization.XmlEnum("MultiplierPlus")]
		MultiplierPlus,
		[global::System.Xml.Serialization.XmlEnum("ProgradeMinus")]
		ProgradeMinus,
		[global::System.Xml.Serialization.XmlEnum("ProgradePlus")]
		ProgradePlus,
		[global::System.Xml.Serialization.XmlEnum("NormalMinus")]
		NormalMinus,
		[global::System.Xml.Serialization.XmlEnum("NormalPlus")]
		NormalPlus,
		[global::System.Xml.Serialization.XmlEnum("OutwardMinus")]
		OutwardMinus,
		[global::System.Xml.Serialization.XmlEnum("OutwardPlus")]
		OutwardPlus,
		[global::System.Xml.Serialization.XmlEnum("TimeMinus")]
		TimeMinus,
		[global::System.Xml.Serialization.XmlEnum("TimePlus")]
		TimePlus
	}

	public enum ButtonState
	{
		[global::System.Xml.Serialization.XmlEnum("None")]
		None,
		[global::System.Xml.Serialization.XmlEnum("Pressed")]
		Pressed,
		[global::System.Xml.Serialization.XmlEnum("Released")]
		Released,
		[global::System.Xml.Serialization.XmlEnum("Hovered")]
		Hovered
	}

	public enum CameraMode
	{
		[global::System.Xml.Serialization.XmlEnum("Orbit")]
		Orbit,
		[global::System.Xml.Serialization.XmlEnum("Free")]
		Free,
		[global::System.Xml.Serialization.XmlEnum("Map")]
		Map,
		[global::System.Xml.Serialization.XmlEnum("IVA")]
		IVA,
		[global::System.Xml.Serialization.XmlEnum("Fixed")]
		Fixed
	}

	public enum CameraReferenceFrame
	{
		Surface,
		Orbit,
		Parent,
		Poles,
		Stars,
		Chase,
		Editor
	}

	public enum CanvasEditorMode
	{
		None,
		Canvas,
		Component,
		Rect
	}

	/// <summary>
	/// InlineArray stores MAX copies of Body back to back inside the struct; indexing runs from 0
	/// to 23, and a C# index outside that range throws IndexOutOfRangeException.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	[InlineArray(CelestialBody24.MAX)]
	public struct CelestialBody24
	{
		/// <summary>
		/// The attribute above reads this constant, so changing it changes the buffer length.
		/// </summary>
		public const int MAX = 24;

		public CelestialBody Body;
	}

	public enum ChannelGroupType
	{
		None,
		Master,
		Sfx,
		Ui,
		Music
	}

	public enum CharacterAttachmentType
	{
		Helmet,
		Visor,
		MMU,
		Cosmetic
	}

	public struct CharacterControlInputs
	{
		public Ellatix.Numerics.float3 CameraForwardCce;

		public Ellatix.Numerics.float3 CameraRightCce;

		public Ellatix.Numerics.float3 CameraUpCce;

		public bool DirectControl;
	}

	public enum ClutterViewType
	{
		Camera,
		SunShadow,
		/// <summary>
		/// Num has the value 2, equal to the number of members before it, so it can serve as a
		/// count.
		/// </summary>
		Num
	}

	public enum CollectionSelectionRule
	{
		None,
		[global::System.Xml.Serialization.XmlEnum("Sequential")]
		Sequential,
		[global::System.Xml.Serialization.XmlEnum("Random")]
		Random,
		[global::System.Xml.Serialization.XmlEnum("Shuffle")]
		Shuffle
	}

	/// <summary>
	/// Size = 128 fixes the total at 128 bytes whatever the tone map uniform block leaves unused.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
	public struct CompositeData
	{
		public Rendering.PostProcessing.HableFilmicToneCurve.HableToneMapUniforms HableToneMapUniforms;

		public uint TonemapperIndex;

		public float TonemapExposure;

		public float TonemapGamma;

		/// <summary>
		/// Makes the four scalars after the uniform block total 16 bytes: 4 fields of 4 bytes each.
		/// </summary>
		public float Padding;
	}

	/// <summary>
	/// Each capability is one bit, so values combine, e.g. Electricity | BulkFluid = 3; byte
	/// backing allows at most eight such bits.
	/// </summary>
	[Flags]
	public enum ConnectorCapability : byte
	{
		None = 0,
		Electricity = 1,
		BulkFluid = 2,
		ServiceFluid = 4,
		SolidMotorCase = 8,
		DecouplerJoint = 0x10
	}

	/// <summary>
	/// The bit values differ from ConnectorCapability: raw value 2 is BulkFluid there but
	/// SolidMotorCase here, so values must not be cast between the two enums.
	/// </summary>
	[Flags]
	public enum ConnectorCapabilityFlags : byte
	{
		None = 0,
		BulkFluid = 1,
		SolidMotorCase = 2,
		NoElectricity = 4,
		NoServiceFluid = 8,
		DecouplerJoint = 0x10
	}

	/// <summary>
	/// Engine | Thruster gives 3, a consumer acting in both roles.
	/// </summary>
	[Flags]
	public enum ConsumerRole : byte
	{
		None = 0,
		Engine = 1,
		Thruster = 2
	}

	public enum DeadbandState : byte
	{
		Above,
		Inside,
		Below
	}

	public enum DistanceUnit
	{
		Undefined,
		Millimeters,
		Centimeters,
		Meters,
		Kilometers,
		AstronomicalUnits,
		LightYears
	}

	public enum EViewportLightMode
	{
		None,
		Forward,
		Clustered
	}

	public struct EngineControllerGlobalState
	{
		public bool IsAnyActive;

		public bool IsAnyPropellantAvailable;
	}

	/// <summary>
	/// ThrottleUp | ThrottleDown gives 6; the value 1 has no named member.
	/// </summary>
	[Flags]
	public enum EngineFlags
	{
		None = 0,
		ThrottleUp = 2,
		ThrottleDown = 4
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ExhaustBlurMipData
	{
		public Ellatix.Numerics.float2 BlurDir;
	}

	/// <summary>
	/// After the float4 fields come 28 floats and 4 ints, 128 bytes in all, a multiple of 16.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ExhaustInstance
	{
		public Ellatix.Numerics.float4 volumeTopAndLength;

		public Ellatix.Numerics.float4 axisAndBoundingRadius;

		public Ellatix.Numerics.float4 pulseStartupStartTimes;

		public Ellatix.Numerics.float4 pulseStartupScrolls;

		public Ellatix.Numerics.float4 pulseShutdownStartTimes;

		public Ellatix.Numerics.float4 pulseShutdownScrolls;

		public float exhaustSpeed;

		public float invExhaustSpeed;

		public float absorptionDensity;

		public float instanceRandomValue;

		public float startupSequencePhysicalLength;

		public float shutdownSequencePhysicalLength;

		public float nozzleRadius;

		public float coreExpansionLength;

		public float coreExpansionRadius;

		public float coreExpansionSlope;

		public float coreLength;

		public float corePhysicalDensity;

		public float curveCoeff;

		public float coreMachAngle;

		public float gamma;

		public float coreStartMach;

		public float boundingShapeStartRadius;

		public float boundingShapeMiddleRadius;

		public float visualExpansionRadius;

		public float visualExpansionLength;

		public float shockCellLength;

		public float machDiamondStartRadius;

		public float shockCellVisibility;

		public float shockCellAtmosphereVisibility;

		public float refractionIntensity;

		public float nozzleThroatRadius;

		public float nozzleBellInvLength;

		public float nozzleThroatDensityRatio;

		public int templateIndex;

		public int transientLutSlice;

		/// <summary>
		/// padding0 and padding1 raise the scalar tail from 30 to 32 four-byte fields.
		/// </summary>
		public int padding0;

		public int padding1;
	}

	/// <summary>
	/// After packedEmissiveColors come 24 four-byte fields, 96 bytes, which is a multiple of 16.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ExhaustTemplateData
	{
		public Ellatix.Numerics.uint4 packedEmissiveColors;

		public int sampleCount;

		public int selfShadowingSampleCount;

		public float scatteringBrightness;

		public float scatteringPhaseEccentricity;

		public float densityNoiseSize;

		public float densityNoiseStrength;

		public float animationNoiseSize;

		public float animationNoiseStrength;

		public float radialAnimationNoiseSize;

		public float radialAnimationNoiseSpeed;

		public float radialAnimationNoiseStrength;

		public float radialAnimationNoiseBarrelShockStrength;

		public float emissiveBrightness;

		/// <summary>
		/// Stored as int rather than bool, so this flag stays 4 bytes wide like the fields around
		/// it, keeping offsets 4-aligned.
		/// </summary>
		public int useVolumetricVesselShadows;

		public float startupLutCoord;

		public float shutDownLutCoord;

		public float startupSequenceDuration;

		public float shutdownSequenceDuration;

		public float machDiamondLeadIn;

		public float machDiamondLeadOut;

		public float machDiamondMiddleRadius;

		public int fakeCleanBurnInAtmosphere;

		public int padding0;

		public int padding1;
	}

	/// <summary>
	/// Both members are required, so an object initializer that omits either one fails to compile.
	/// </summary>
	public struct ExpansionProperties
	{
		public required float ExhaustVelocity;

		public required float AreaRatio;
	}

	public enum FadeState
	{
		None,
		FadingIn,
		FadingOut
	}

	public enum FlightComputerAction : byte
	{
		[global::System.Xml.Serialization.XmlEnum("None")]
		None,
		[global::System.Xml.Serialization.XmlEnum("DeleteNextBurn")]
		DeleteNextBurn,
		[global::System.Xml.Serialization.XmlEnum("WarpToNextBurn")]
		WarpToNextBurn
	}

	public enum FlightComputerAttitudeMode : byte
	{
		Manual,
		Auto
	}

	public enum FlightComputerAttitudeProfile : byte
	{
		Strict,
		Balanced,
		Relaxed
	}

	/// <summary>
	/// Byte-backed with 22 members, valued 0 through 21; default is None.
	/// </summary>
	public enum FlightComputerAttitudeTrackTarget : byte
	{
		None,
		Custom,
		Forward,
		Backward,
		Up,
		Down,
		Ahead,
		Behind,
		RadialOut,
		RadialIn,
		Prograde,
		Retrograde,
		Normal,
		AntiNormal,
		Outward,
		Inward,
		PositiveDv,
		NegativeDv,
		Toward,
		Away,
		Antivel,
		Align
	}

	public enum FlightComputerBurnMode : byte
	{
		Manual,
		Auto
	}

	public enum FlightComputerManualThrustMode : byte
	{
		Direct,
		Pulse
	}

	public enum FlightComputerRCSMode : byte
	{
		Enabled,
		Disabled
	}

	public enum FlightComputerRollMode : byte
	{
		Decoupled,
		Up,
		Down
	}

	/// <summary>
	/// FurtherestToNearest is 0, so default(FlowRule) and any unset field select it.
	/// </summary>
	public enum FlowRule
	{
		FurtherestToNearest,
		NearestToFurtherest,
		FurtherestToNearestSameStage,
		NearestToFurtherestSameStage
	}

	/// <summary>
	/// Byte-backed; AToB is 0, so an unset FuelLinkFlow means AToB rather than Both.
	/// </summary>
	public enum FuelLinkFlow : byte
	{
		AToB,
		BToA,
		Both
	}
}
