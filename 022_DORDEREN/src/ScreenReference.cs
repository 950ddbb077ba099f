using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.GlfwApi;

namespace DORDEREN;

/// <summary>
/// Base class for gauge element references whose position/size can be expressed in either
/// normalized uv-space or raw screen pixels. Concrete authoring modes are <see cref="UvReference"/>
/// and <see cref="PixelReference"/>.
/// </summary>
public abstract class ScreenReference(float x, float y) : Vector2Reference(x, y)
{
    /// <summary>
    /// Reference aspect ratio (16:9) for the legacy uv conversion.
    /// </summary>
    public const float LEGACY_REFERENCE_ASPECT = 16f / 9f;

    public abstract float2 ToUv();

    public abstract float2 ToPixels();

    public abstract float2 ToUv(float2 screenSize);

    public abstract float2 ToPixels(float2 screenSize);

    public ScreenReference() : this(0, 0) { }

    /// <summary>
    /// Normalized conversions scale both axes by the window height. Example: on 1920×1080, uv
    /// (0.5,0.5) becomes (540,540), not (960,540).
    /// </summary>
    public static float2 UvToPixelsNormalized(float2 windowSize, float2 uv) =>
        new(windowSize.Y * uv.X, windowSize.Y * uv.Y);

    public static float2 PixelsToUvNormalized(float2 windowSize, float2 pixels) =>
        new(pixels.X / windowSize.Y, pixels.Y / windowSize.Y);

    /// <summary>
    /// Uses the current window size.
    /// </summary>
    public static float2 PixelsToUv(float2 pixels) => PixelsToUv(Program.GetWindow().Size.Unpack(), pixels);

    public static float2 PixelsToUv(float2 size, float2 pixels) => PixelsToUvNormalized(size, pixels);

    /// <summary>
    /// Scales X by width and Y by height. PixelsToUv with the same size divides both axes by
    /// height, so a round trip returns the input only for a square size.
    /// </summary>
    public static float2 UvToPixels(float2 size, float2 inUv) => new(
        size.X * inUv.X,
        size.Y * inUv.Y
    );

    public static float2 UvToPixels(float2 inUv) => UvToPixelsNormalized(Program.GetWindow().Size.Unpack(), inUv);
}

/// <summary>
/// Gauge element reference authored in raw screen pixels rather than normalized uv-space.
/// </summary>
public class PixelReference(float x, float y) : ScreenReference(x, y)
{
    [XmlAttribute("Locked")]
    [DefaultValue(false)]
    public bool Locked = false;

    public PixelReference() : this(0f, 0f) { }

    public override float2 ToUv() => PixelsToUv(new double2(X, Y).Pack());

    public override float2 ToPixels() => new double2(X, Y).Pack();

    public override float2 ToUv(float2 screenSize) => PixelsToUv(screenSize, new double2(X, Y).Pack());

    /// <summary>
    /// The size argument is ignored, and the stored pixel values are returned unchanged.
    /// </summary>
    public override float2 ToPixels(float2 screenSize) => new double2(X, Y).Pack();
}

/// <summary>
/// Gauge element reference whose values are normalized uv coordinates.
/// </summary>
public class UvReference(float x, float y) : PixelReference(x, y)
{
    /// <summary>
    /// Inherits Locked from PixelReference but treats X and Y as uv in every conversion.
    /// </summary>
    public UvReference() : this(0f, 0f) { }

    public override float2 ToUv(float2 screenSize) => new double2(X, Y).Pack();

    public override float2 ToUv() => new double2(X, Y).Pack();

    public override float2 ToPixels(float2 screenSize) => UvToPixels(screenSize, new double2(X, Y).Pack());

    public override float2 ToPixels() => UvToPixels(new double2(X, Y).Pack());

    /// <summary>
    /// Convert a window pixel count to a uv value, using the screen/canvas the caller describes
    /// either as a <see cref="GaugeCanvas"/> or as an explicit size.
    /// </summary>
    public static UvReference FromWindow(GaugeCanvas canvas, float2 value) => FromWindow(canvas.RenderResolution, value);

    public static UvReference FromWindow(float2 parentSize, float2 value)
    {
        // Divides per axis and then rounds to 4 decimals. Example: 100 px on a 1920 px parent
        // gives 0.0521.
        var result = value / parentSize;
        result = new double2(Math.Round(result.X, 4), Math.Round(result.Y, 4)).Pack();
        var uv = new UvReference(result.X, result.Y);
        uv.OnDataLoad(Mod.Empty);
        return uv;
    }

    /// <summary>
    /// Creates a uv reference from a pixel count measured on a canvas of the given size.
    /// </summary>
    public static ScreenReference FromPixels(float2 size, float2 value)
    {
        // Uses the height-normalized conversion, unlike FromWindow. Example: on 1920×1080, 540 px
        // on X becomes 0.5.
        var uv1 = PixelsToUv(size, value);
        var uv = new UvReference(uv1.X, uv1.Y);
        uv.OnDataLoad(Mod.Empty);
        return uv;
    }
}
