using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A fuel port on a part: the point where a fuel line attaches, and the maximum length of that line.
/// </summary>
public class FuelPort :
    Module<FuelPort>,
    IDisposable
{
    /// <summary>
    /// Maximum length of a fuel line attached to this port.
    /// </summary>
    public required float MaxLength;

    /// <summary>
    /// Anchor location in the part's asmb frame. Zero if not authored.
    /// </summary>
    public float3 AnchorPartAsmb;

    /// <summary>
    /// Private, so ports are only built through CreateComponents.
    /// </summary>
    private FuelPort(string templateId)
        : base(templateId)
    {
    }

    /// <summary>XML template for a FuelPort module declared on a port part.</summary>
    [XmlType(TypeName = "FuelPort")]
    public class TemplateData :
        ModuleBase.TemplateDataBase
    {
        /// <summary>
        /// 100 applies when the attribute is absent.
        /// </summary>
        [XmlAttribute("MaxLength")]
        public float MaxLength = 100f;

        [XmlElement("AnchorAsmb")]
        public Vector3Reference AnchorAsmb;

        public override void OnDataLoad(Mod mod)
        {
            // The anchor element is optional.
            AnchorAsmb?.OnDataLoad(mod);
        }
    }

    /// <summary>
    /// Adds one port for each FuelPort entry in the template, so a part may carry several.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        var list = part.Modules;
        foreach (var cmp in template.Components)
        {
            if (cmp is not TemplateData data)
            {
                continue;
            }

            // A missing anchor puts the attach point at the part's origin.
            list.Add(new FuelPort(data.Id)
            {
                Parent = part,
                MaxLength = data.MaxLength,
                AnchorPartAsmb = data.AnchorAsmb ?? float3.Zero
            });
        }
    }

    /// <summary>
    /// Returns the first FuelPort in the given part's subtree, or null.
    /// </summary>
    public static FuelPort GetForPart(Part part)
    {
        // Several ports in the subtree yield only the first, in the subtree's module order.
        var ports = part.SubtreeModules.Get<FuelPort>();
        return ports.IsEmpty ? null : ports[0];
    }

    /// <summary>
    /// Vehicle asmb position of the port's anchor, where a fuel line attaches.
    /// </summary>
    public double3 GetAnchorVehicleAsmb()
    {
        var host = Parent.FullPart;
        // The anchor is rotated and offset by the full part, not by the module's own part.
        return host.PositionVehicleAsmb + Double3Ex.Transform(double3.Unpack(AnchorPartAsmb), host.Asmb2VehicleAsmb);
    }
}
