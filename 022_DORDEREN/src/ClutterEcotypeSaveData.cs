using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Persists one celestial's player interactions with its ground clutter: excluded cells and displaced
/// objects.
/// </summary>
public class ClutterEcotypeSaveData : IDataReference {
    /// <summary>
    /// Resolution the exclusion grid was baked at.
    /// </summary>
    [XmlElement("GridResolution")]
    public int GridResolution;

    public bool IsValid() => true;

    public void OnDataLoad(Mod mod) {
    }

    [XmlElement("Celestial")]
    public string CelestialId = "Unnamed Celestial";

    [XmlElement("Ecotype")]
    public string EcotypeId = "Unnamed Ecotype";

    [XmlElement("Cell")]
    public List<Cell> Excluded = [];

    [XmlElement("DisplacedObject")]
    public List<DisplacedObject> DynamicObjects = [];

    /// <summary>
    /// One patch of the exclusion grid that differs from fully included. The save stores only these cells
    /// rather than the whole grid.
    /// </summary>
    public struct Cell : IXmlSerializable {
        public int X;
        public int Y;
        public int FaceId;

        /// <summary>8 words of 32 bits, base64 encoded.</summary>
        public GroundClutterRenderer.ExclusionData ExclusionData;
        private const int WordCount = 8;
        private const int ByteCount = WordCount * sizeof(uint);

        public XmlSchema GetSchema() => null;

        public void WriteXml(XmlWriter writer) {
            writer.WriteAttributeString("X", X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Y", Y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("F", FaceId.ToString(CultureInfo.InvariantCulture));

            // The exclusion words are viewed in place as bytes, so the stored order is the
            // machine's byte order, and ReadXml reads them back the same way.
            Span<uint> words = ExclusionData;
            var bytes = MemoryMarshal.AsBytes(words);
            // Base64 needs 4 chars per 3 bytes, rounded up: 32 bytes give (32 + 2) / 3 * 4 = 44
            // chars, so the stack buffer always fits the full encoding.
            Span<char> encoded = stackalloc char[(ByteCount + 2) / 3 * 4];
            Convert.TryToBase64Chars(bytes, encoded, out var written);
            writer.WriteElementString("Exclusions", new string(encoded[..written]));
        }

        public void ReadXml(XmlReader reader) {
            reader.MoveToContent();
            // A missing X, Y or F attribute passes null to int.Parse, which throws, so every saved
            // cell must carry all three.
            X = int.Parse(reader.GetAttribute("X")!, CultureInfo.InvariantCulture);
            Y = int.Parse(reader.GetAttribute("Y")!, CultureInfo.InvariantCulture);
            FaceId = int.Parse(reader.GetAttribute("F")!, CultureInfo.InvariantCulture);

            // Read before ReadStartElement, because after that call the reader has moved past the
            // element and an empty element has no end tag to consume.
            var empty = reader.IsEmptyElement;
            reader.ReadStartElement();

            // A missing or empty Exclusions element means the cell is fully included.
            var encoded = empty ? null : reader.ReadElementContentAsString("Exclusions", string.Empty);
            if (string.IsNullOrEmpty(encoded)) {
                ExclusionData = GroundClutterRenderer.ExclusionData.AllIncluded;
            } else {
                // Decoding writes straight into the struct's exclusion words through this span.
                Span<uint> words = ExclusionData;
                // Anything other than exactly 32 decoded bytes is treated as malformed, so a short
                // or long payload never leaves the grid half written.
                if (!Convert.TryFromBase64Chars(encoded, MemoryMarshal.AsBytes(words), out var written) || written != ByteCount) {
                    // Malformed data falls back to fully included.
                    ExclusionData = GroundClutterRenderer.ExclusionData.AllIncluded;
                }
            }

            // An empty element was consumed whole by ReadStartElement; calling ReadEndElement here
            // would fail.
            if (!empty) {
                reader.ReadEndElement();
            }
        }
    }

    /// <summary>
    /// A clutter object the player moved or dislodged. Rest pose and velocities are stored so the object is
    /// restored as it was left.
    /// </summary>
    public struct DisplacedObject {
        public int X;
        public int Y;
        public int FaceId;
        public uint SubCellId;
        public uint ObjectId;
        public uint ScaleId;
        public uint PackedColor;

        /// <summary>
        /// Current pose and velocities are saved alongside the rest pose so a moving object resumes
        /// its motion on load.
        /// </summary>
        public double3 PositionCcf;
        public doubleQuat RotationCcf;

        public double3 RestOffsetCcf;
        public doubleQuat RestRotationCcf;
        public bool Settled;

        public double3 VelocityCcf;
        public double3 AngularVelocityCcf;
    }
}
