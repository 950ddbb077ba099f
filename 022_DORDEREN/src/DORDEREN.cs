/*
 * Declares the viewport contracts and the shared value types around them. IViewport exposes a
 * viewport's identity, flags, camera, render targets, size and position, and is driven per frame
 * through OnFrame. IViewportLifecycle attaches a shared offscreen target and applies a new size
 * with a sample count, and IViewportFactory builds viewports from a creation context. The rest are
 * enums and structs. Several use sequential Pack = 1 layouts, so their fields sit in declaration
 * order with no inserted padding, which the GLSL-matching constant block relies on.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Represents a viewport displayed in the game window and all the shared data it needs to render into.
/// Each viewport can have its own rendering, UI, and input handling logic.
/// </summary>
public interface IViewport : IDisposable
{
    ViewportId Id { get; }
    int ShaderSlot { get; }
    Ellatix.ImGuiApi.ImTextureRef ImGuiTexture { get; }
    string Name { get; }
    ViewportType Type { get; }
    ViewportStateFlags State { get; }
    ViewportOptionFlags OptionFlags { get; }
    ViewportLightMode LightMode { get; }
    bool Visible { get; }
    void SetVisible(bool inValue);
    void SetInsideVehicle(bool inValue);
    CameraMode Mode { get; }
    Camera GetCamera();
    DORDEREN.Rendering.RenderTarget OffscreenTarget { get; }
    DORDEREN.Rendering.RenderTarget MainTarget { get; }
    /// <summary>
    /// Render pass info for compositing the viewport's final rendered output.
    /// </summary>
    RenderCore.IRenderPassInfo CompositeTarget { get; }
    int Width { get; }
    int Height { get; }
    Ellatix.Numerics.int2 Size { get; }
    /// <summary>
    /// Size and PendingSize are separate values: RequestResize only asks for a size and returns a
    /// bool, while the size change itself goes through IViewportLifecycle.ApplyResize.
    /// </summary>
    Ellatix.Numerics.int2 PendingSize { get; }
    /// <summary>
    /// Requests a resize of the viewport.
    /// </summary>
    /// <param name="inNewSize">The new requested size for the viewport.</param>
    bool RequestResize(Ellatix.Numerics.int2 inNewSize);
    bool AllowResize { get; }
    void SetResizeAllowed(bool inValue);
    Ellatix.Numerics.float2 Position { get; }
    void SetPosition(Ellatix.Numerics.float2 inPosition);
    void OnFrame(double inDeltaTime);
}

public interface IViewportLifecycle
{
    /// <summary>
    /// Takes a render target of the same type as IViewport.OffscreenTarget; ApplyResize below also
    /// receives a Vulkan multisample count alongside the new size.
    /// </summary>
    void AttachSharedTargets(DORDEREN.Rendering.RenderTarget inOffscreenTarget);
    void ApplyResize(Ellatix.Numerics.int2 inNewSize, VkSampleCountFlags inSamples);
}
public interface IViewportFactory
{
    /// <summary>
    /// Returns the concrete ViewportBase rather than the IViewport interface.
    /// </summary>
    ViewportBase CreateViewport(ViewportCreationContext inContext);
}
public enum InterstellarBurnEnd : byte { Speed = 0, Antimatter, Hydrogen, Distance, Vessel }
public struct RigidBodyRates
{
    public double3 Velocity;
    public double3 Acceleration;
    public doubleQuat Body2PhysRate;
    public double3 BodyAngularAcceleration;
}

public struct RigidBodyState
{
    public double3 Position;
    public double3 Velocity;
    public doubleQuat Body2Phys;
    public double3 BodyRates;
}
/// <summary>
/// Bit 0 is left unused, since values start at 1 &lt;&lt; 1. Flags combine with bitwise OR, so
/// HasUi | HasInput is 2 | 4 = 6.
/// </summary>
[Flags]
public enum ViewportOptionFlags
{
    None                = 0,

    // Stateful flags

    /// <summary>Whether the viewport has a UI pass. If not set, the UI pass will be skipped for this viewport.</summary>
    HasUi               = 1 << 1,
    HasInput            = 1 << 2,
    HasAudio            = 1 << 3,

    // Render flags

    RenderGizmos        = 1 << 4,
    RenderOrbitLines    = 1 << 5,
    RenderWorldUi       = 1 << 6,
    UseShadows          = 1 << 7,
    UseRaytracing       = 1 << 8,
    RenderStars         = 1 << 9,
    RenderAtmosphere    = 1 << 10,
    RenderVehicles      = 1 << 11,
    RenderPartModels    = 1 << 12,
    AllowSelection      = 1 << 13,
    RenderTerrain       = 1 << 14,
    RenderClouds        = 1 << 15,
}
public enum ViewportLightMode
{
    None,
    Forward,
    Clustered
}

/// <summary>
/// Visible takes bit 0, so Visible | InsideVehicle is 1 | 8 = 9.
/// </summary>
[Flags]
public enum ViewportStateFlags
{
    None          = 0,
    Visible       = 1 << 0,
    Hovered       = 1 << 1,
    MenuBarInUse  = 1 << 2,
    InsideVehicle = 1 << 3
}
public enum ViewportType
{
    Main,
    Secondary,
    PartThumbnail,
    CharacterPortrait
}
/// <summary>
/// Ten handle ints plus the two pad ints give twelve 4-byte ints, 48 bytes, a multiple of 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct UboGlobalConstants
{
    public int BrdfHandle;
    public int StarsPreFilteredHandle;
    public int ThinFilmLutHandle;
    public int TemperatureLutHandle;
    public int FrostAlbedoHandle;
    public int FrostOrmHandle;
    public int FrostNormalHandle;
    public int ClampSamplerHandle;
    public int RepeatSamplerHandle;
    public int PointClampSamplerHandle;
    // Keep bindless UBO contents 16-byte aligned across C# and the GLSL std140 uniform.
    int pad0;
    int pad1;
}
/// <summary>
/// InlineArray(8) turns the single field into eight consecutive float4 elements that can be indexed
/// like a fixed array; the int4 variant below works the same way.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(8)]
public struct ShadowCascadeVectors
{
    public float4 Vector;
}
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(8)]
public struct ShadowCascadeIntVectors
{
    public int4 Vector;
}
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RadiationBeltVolumeData
{
    public float4 CenterEgoBoundRadius;
    public float4 MagXBodyRadius;
    public float4 MagYDipoleOffset;
    public float4 LossBandDecades;
    public float4 BeltL;
    public float4 BeltWidth;
    public float4 BeltPeak;
    public float4 SolarWind;
}

public enum MagneticPolarity
{
    Normal,
    Reversed,
}
public struct MagneticScoopState
{
    public double UndeliveredMass;
    public float CollectionRate;
}
/// <summary>
/// Size = 64 fixes the struct at 64 bytes even though its two ints fill only 8; the remaining bytes
/// stay padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
public struct VolumetricExhaustOitData
{
    public int VolumetricsRendered;
    public int VolumetricHistoryInFlip;
}
public struct TvcTrackGains
{
    /// <summary>
    /// Each field is required, so an object initializer must set all three.
    /// </summary>
    public required double Angle;
    public required double AngleIntegral;
    public required double Rate;
}
public enum ProfilerTreeSort
{
    Default,
    TimeAscending,
    TimeDescending,
    AllocAscending,
    AllocDescending,
}
internal struct ZoneEntry
{
    public int TagIndex;
    public double Total;
    public double Min;
    public double Max;
    public ulong TotalBytes;
    public int Frames;
    public int Calls;
}
public struct WeightedExhaustTemplate
{
    public VolumetricExhaustTemplate Template;
    public float Weight;   // Relative importance.
}
