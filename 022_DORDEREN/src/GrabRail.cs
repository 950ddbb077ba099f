using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// XML template entry for a single body-local grab slot.
/// </summary>
public class GrabTemplate
{
    [XmlAttribute("Id")]
    public string Id = string.Empty;

    [XmlAttribute("Hidden")]
    public bool Hidden = false;

    [XmlElement("Position")]
    public Vector3Reference _positionRaw;

    [XmlElement("Normal")]
    public Vector3Reference _normalRaw;

    /// <summary>
    /// A missing position puts the grab at the origin.
    /// </summary>
    [XmlIgnore]
    public double3 PositionValue => _positionRaw?.ToDouble3() ?? double3.Zero;

    [XmlIgnore]
    public double3 NormalValue
    {
        get
        {
            var value = _normalRaw?.ToDouble3() ?? new double3(0, 0, 1);
            // A missing or zero-length normal becomes +Z; any other normal is normalized.
            return value.LengthSquared() > 0 ? value.Normalized() : new double3(0, 0, 1);
        }
    }

    public void OnDataLoad(Mod mod)
    {
        // Both elements are optional.
        _positionRaw?.OnDataLoad(mod);
        _normalRaw?.OnDataLoad(mod);
    }
}

/// <summary>
/// Ordered list of grab nodes authored on a part.
/// </summary>
public class GrabRail :
    Module<GrabRail>,
    IDisposable
{
    public const int MAX_NODES = 64;

    /// <summary>
    /// Builds a GrabRail on the given part if any GrabTemplate entries are authored.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        // Parts with no grab entries get no GrabRail module at all.
        if (template.Grabs.Count == 0)
        {
            return;
        }

        var grabRail = new GrabRail { Parent = part };
        // Nodes refers to the template's own list, not a copy, so changes to one show in the
        // other.
        grabRail.Nodes = template.Grabs;
        part.Modules.Add(grabRail);
    }

    public List<GrabTemplate> Nodes = new();
}
