namespace DORDEREN;

using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ellatix.Logging;

/// <summary>
/// Source-preserving writer for Gauges.xml. Walks the source document,
/// identifies each <c>GaugeCanvas</c> by its unique <c>Id</c> attribute, and
/// replaces it with a fresh serialization from the in-memory instances. All
/// other content survives: <c>&lt;GaugeCollection&gt;</c>
/// wrapper, sibling nodes, comments, indentation outside the replaced subtree.
/// </summary>
public static class GaugeXmlWriter
{
    public const string DefaultRelativePath = "Content/Core/Gauges.xml";

    public static string ResolvePath()
    {
        // Content/ root lives in the active project (or runtime fallback).
        try { return Core.Files.Paths.Content.GetFileInProject(Core.Files.Project.DORDEREN, DefaultRelativePath); }
        catch { return Core.Files.Paths.Content.GetPathInRuntime(DefaultRelativePath); }
    }

    public static bool SaveAll(IEnumerable<GaugeCanvas> canvases, out string path, out int replaced)
    {
        // Both out values are set before any return, so callers always get the path.
        path = ResolvePath();
        replaced = 0;

        if (!File.Exists(path))
        {
            DefaultCategory.Log.Info($"{nameof(GaugeXmlWriter)}: source file not found at '{path}'");
            return false;
        }

        // Load as a Document DOM — keeps comments and non-element nodes in place.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(path);

        var serializer = new XmlSerializer(typeof(GaugeCanvas));
        var emptyNs = new XmlSerializerNamespaces();
        // An empty prefix mapping stops XmlSerializer from adding xsi and xsd namespace
        // declarations to the root element.
        emptyNs.Add("", "");

        foreach (var canvas in canvases)
        {
            // A canvas without an Id cannot be matched in the file, so it is skipped.
            if (string.IsNullOrEmpty(canvas.Id)) continue;

            // The Id is unique, so the lookup is unambiguous. Nested canvases
            // live inside their parent's document subtree — replacing the parent
            // doesn't conflict with a child being replaced later.
            XmlNode src = null;
            // The document is searched again for each canvas. A child written after its parent is
            // therefore found inside the freshly imported subtree when that subtree contains it.
            foreach (XmlNode node in doc.SelectNodes("//GaugeCanvas"))
            {
                if (node is XmlElement element && element.GetAttribute("Id") == canvas.Id) { src = node; break; }
            }
            if (src?.ParentNode == null)
            {
                DefaultCategory.Log.Info($"{nameof(GaugeXmlWriter)}: no <GaugeCanvas Id='{canvas.Id}'> in source file, skipping");
                continue;
            }

            foreach (var c in canvas.Components) c.OnSerialized();

            var xml = SerializeCanvas(serializer, canvas, emptyNs);
            var fragment = new XmlDocument();
            fragment.LoadXml(xml);

            // The serialized canvas is the root element, so
            // DocumentElement is the <GaugeCanvas> node.
            if (fragment.DocumentElement == null) continue;

            // Nodes from another XmlDocument cannot be inserted directly. They must be imported
            // into this document first.
            var imported = doc.ImportNode(fragment.DocumentElement, true);
            src.ParentNode.ReplaceChild(imported, src);
            replaced++;
        }

        // When nothing matched, the file is not rewritten at all.
        if (replaced == 0)
        {
            DefaultCategory.Log.Info($"{nameof(GaugeXmlWriter)}: no matching canvases to write");
            return false;
        }

        // Save the document — the non-element nodes around our replaced
        // subtrees survive because we never touch their text.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "\t",
            OmitXmlDeclaration = true,
            Encoding = new UTF8Encoding(false),
        };
        using (var w = XmlWriter.Create(path, settings))
            doc.Save(w);

        DefaultCategory.Log.Info($"{nameof(GaugeXmlWriter)}: wrote {replaced} canvas(es) to '{path}'");
        return true;
    }

    private static string SerializeCanvas(XmlSerializer serializer, GaugeCanvas canvas, XmlSerializerNamespaces ns)
    {
        using var ms = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "\t",
            OmitXmlDeclaration = true,
            Encoding = new UTF8Encoding(false),
        };
        // Both writers are disposed before ToArray, so all output is flushed into the stream
        // first.
        using (var raw = XmlWriter.Create(ms, settings))
        using (var filtered = new NaNFilteringXmlWriter(raw))
        {
            serializer.Serialize(filtered, canvas, ns);
        }
        // The encoding has no BOM, so the string starts directly at the root element for LoadXml.
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
