/*
 * Defines the XML form of a fuel link: part ids, flow and enabled flag as attributes, and the
 * route nodes as repeated Node elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class FuelLinkData
{
    [XmlAttribute("PartA")]
    public uint PartALocalId;

    [XmlAttribute("PartB")]
    public uint PartBLocalId;

    [XmlAttribute("Flow")]
    public FuelLinkFlow Flow;

    [XmlAttribute("Enabled")]
    public bool Enabled = true;

    [XmlElement("Node")]
    public List<FuelLinkNodeData> Nodes = [];

    /// <summary>
    /// XmlSerializer calls these methods, so Enabled is written only when false and Nodes only when
    /// the list is not empty.
    /// </summary>
    public bool ShouldSerializeEnabled() => !Enabled;
    public bool ShouldSerializeNodes() => Nodes.Count > 0;
}

public class FuelLinkNodeData
{
    [XmlAttribute("X")]
    public double X;

    [XmlAttribute("Y")]
    public double Y;

    [XmlAttribute("Z")]
    public double Z;
}
