using System;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Copy/paste of gauge rects in the gauge editor, carried as XML on the clipboard.
/// </summary>
public static class GaugeClipboard
{
    /// <summary>
    /// Canvas-pixel geometry of the copied rect, captured at copy time so a paste can reapply
    /// just the transform to a component with a different canvas.
    /// </summary>
    static float2 _copiedPixelSize;
    static float2 _copiedPixelOffset;
    static bool _hasCopiedTransform;

    public static bool HasCopiedTransform => _hasCopiedTransform;

    public static void CopyRect(GaugeRectReference rect, GaugeComponent component)
    {
        var ser = new XmlSerializer(rect.GetType());
        using var ms = new MemoryStream();
        var data = XmlHelper.SerializeWithoutNaN(ser, rect, ms, true).ToArray();
        ImGui.SetClipboardText(Encoding.UTF8.GetString(data));

        var size = new CanvasRect(component).Size;
        // Captured in pixels of the source canvas so the paste can rescale to another canvas.
        // Example: an 800×600 canvas with X=0.1 and Z=0.3 gives a width of 160 px and an X offset
        // of 80 px.
        _copiedPixelSize = size * new float2((float)(rect.Z - rect.X), (float)(rect.W - rect.Y));
        _copiedPixelOffset = size * new float2((float)rect.X, (float)rect.Y);
        _hasCopiedTransform = true;

        Log.Info($"copied {rect.GetType().Name} to clipboard");
    }

    /// <summary>
    /// Reapplies the copied rect's transform to an existing target rect: <see cref="TransformPasteMode.SizeAndPosition"/>
    /// sets anchor/offset plus size; <see cref="TransformPasteMode.PositionOnly"/> preserves the
    /// target's existing size. Returns false if nothing has been copied.
    /// </summary>
    public static bool TryPasteTransform(GaugeRectReference target, GaugeComponent targetComponent, TransformPasteMode mode)
    {
        if (!_hasCopiedTransform)
            return false;

        var componentSize = new CanvasRect(targetComponent).Size;
        // A zero or negative canvas size would make the uv division produce infinity or NaN, so
        // nothing is changed.
        if (componentSize.X <= 0f || componentSize.Y <= 0f)
            return false;

        // Dividing by the target canvas size turns the pixels back into fractions of the new
        // canvas. Example: 160 px on a 400 px wide canvas becomes 0.4.
        var sizeUv = _copiedPixelSize / componentSize;
        var offsetUv = _copiedPixelOffset / componentSize;

        // Position-only preserves the target's existing extents.
        var targetSize = new float2((float)(target.Z - target.X), (float)(target.W - target.Y));

        // Any other mode leaves X and Y unchanged.
        if (mode is TransformPasteMode.SizeAndPosition or TransformPasteMode.PositionOnly)
        {
            target.X = offsetUv.X;
            target.Y = offsetUv.Y;
        }

        var sizeToApply = mode is TransformPasteMode.PositionOnly ? targetSize : sizeUv;
        target.Z = target.X + sizeToApply.X;
        target.W = target.Y + sizeToApply.Y;
        target.Width = double.NaN;
        target.Height = double.NaN;
        target.UpdateCache();

        // IndexOf gives -1 when the target is not in this component's Rects, and the instance
        // update is then skipped.
        var index = targetComponent.Rects.IndexOf(target);
        if (index >= 0)
            targetComponent.UpdateRectInstance(target, index);

        return true;
    }

    /// <summary>
    /// Creates a deep-copied rect on <paramref name="target"/> from the clipboard's XML and
    /// selects it.
    /// </summary>
    public static bool TryPasteRect(GaugeComponent target)
    {
        var text = ImGui.GetClipboardText();
        if (string.IsNullOrEmpty(text))
            return false;

        // XmlSerializer needs the concrete type before it reads, so the root element name picks
        // it. Unknown names return false without attempting to deserialize.
        var rootName = SniffRootElementName(text);
        if (rootName is null)
            return false;

        var type = ResolveRectType(rootName);
        if (type is null)
            return false;

        try
        {
            var ser = new XmlSerializer(type);
            using var sr = new StringReader(text);
            if (ser.Deserialize(sr) is not GaugeRectReference rect)
                return false;

            target.Rects.Add(rect);
            rect.OnDataLoad(Mod.Empty);
            rect.UpdateCache();
            GaugeEditor.Select(target.Canvas, target, rect);

            Log.Info($"pasted {rect.GetType().Name} into '{target.Name}'");
            return true;
        }
        catch (Exception ex)
        {
            // Malformed or mismatched XML is logged and reported as false rather than rethrown.
            Log.Info($"clipboard XML did not deserialize as a gauge rect: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps the root element name of the clipboard XML back to a concrete rect type.
    /// </summary>
    static Type? ResolveRectType(string rootName) => rootName switch
    {
        "GaugeBoxReference" => typeof(GaugeBoxReference),
        "GaugeButtonReference" => typeof(GaugeButtonReference),
        "GaugeCharacterReference" => typeof(GaugeCharacterReference),
        "GaugeLabelReference" => typeof(GaugeLabelReference),
        "GaugeDigitReference" => typeof(GaugeDigitReference),
        "GaugeRectReference" => typeof(GaugeRectReference),
        _ => null,
    };

    /// <summary>
    /// Reads the root element's name. Returns null for empty/invalid input.
    /// </summary>
    static string? SniffRootElementName(string xml)
    {
        try
        {
            using var sr = new StringReader(xml);
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
            };
            using var reader = XmlReader.Create(sr, settings);

            // The XML declaration, whitespace and comments are skipped, so the first element read
            // is the root. Malformed input throws here and ends up as null.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                    return reader.Name;
            }
        }
        catch
        {
            // fall through to null
        }

        return null;
    }
}
