using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Root document for a GUI layout file, containing one entry per <see cref="GaugeCanvas"/>.
/// Lifecycle: capture via <see cref="CaptureCurrent"/>, serialize with <see cref="WriteTo"/>,
/// reload via <see cref="LoadFrom"/>, re-apply via <see cref="Apply"/>.
/// </summary>
[XmlRoot("Layout")]
public class SerializedLayout
{
    public const string LAYOUT_XML = "layout.xml";

    [XmlAttribute("Normalized")]
    public bool Normalized = false;

    [XmlElement("Canvas")]
    public List<SerializedCanvas> Canvases = new();

    public SerializedLayout()
    {
    }

    /// <summary>Returns a new layout containing one entry per <see cref="GaugeCanvas"/>.</summary>
    public static SerializedLayout CaptureCurrent()
    {
        var layout = new SerializedLayout();
        // Captured values are already normalized, so Apply will not rescale them.
        layout.Normalized = true;

        foreach (var canvas in GaugeCanvas.AllCanvases)
        {
            if (canvas.IsCodeOnly) continue; // code-only canvases are never persisted
            layout.Canvases.Add(canvas.ExportLayout());
        }

        return layout;
    }

    /// <summary>Serializes this layout to <c>layout.xml</c> inside <paramref name="directory"/>.</summary>
    public void WriteTo(DirectoryInfo directory)
    {
        var filePath = Path.Combine(directory.FullName, LAYOUT_XML);
        XmlHelper.SerializeWithoutNaN(Serializer, this, filePath);
    }

    /// <summary>
    /// Loads a layout from <c>layout.xml</c> inside <paramref name="directory"/>.
    /// </summary>
    public static SerializedLayout LoadFrom(DirectoryInfo directory)
    {
        var filePath = Path.Combine(directory.FullName, LAYOUT_XML);

        using var stream = new StreamReader(filePath);
        // A missing file throws from StreamReader. A null result becomes an empty layout, which
        // makes Apply restore defaults on every canvas.
        return Serializer.Deserialize(stream) as SerializedLayout ?? new SerializedLayout();
    }

    /// <summary>
    /// Applies entries onto matching <see cref="GaugeCanvas"/> instances found via
    /// <see cref="GaugeCanvas.AllCanvases"/>. Canvases without a stored layout entry fall back
    /// to <see cref="GaugeCanvas.RestoreDefaults"/>.
    /// </summary>
    public void Apply()
    {
        // Files without the attribute read as false. Their UVs are scaled by 16/9 once, for
        // example 0.45 becomes 0.8. The flag stops a second Apply from scaling again.
        if (Normalized == false)
        {
            foreach (var canvas in Canvases)
            {
                canvas.Offset.X *= (16f / 9f);
                canvas.Offset.Y *= (16f / 9f);
                canvas.Offset.OnDataLoad(Mod.Empty);

                canvas.Size.X *= (16f / 9f);
                canvas.Size.Y *= (16f / 9f);
                canvas.Size.OnDataLoad(Mod.Empty);
            }

            Normalized = true;
        }

        foreach (var canvas in GaugeCanvas.AllCanvases)
        {
            if (canvas.IsCodeOnly) continue; // code-owned, never present in a layout entry
            SerializedCanvas? stored = null;
            // The first entry with a matching Id wins. Later duplicates are ignored.
            foreach (var s in Canvases)
            {
                if (s.Id == canvas.Id)
                {
                    stored = s;
                    break;
                }
            }


            // A canvas with no stored entry is reset to defaults rather than left as it was.
            if (stored == null)
            {
                canvas.RestoreDefaults();
                continue;
            }

            canvas.ApplyLayout(stored);
        }
    }

    private static readonly XmlSerializer Serializer = new(typeof(SerializedLayout));
}
