/*
 * Places a named child part inside its parent at an authored offset and rotation. CreateComponents
 * adds one module for each template entry whose InstanceOf is not blank, copying the transform's
 * position and rotation. ResyncTransforms later walks every part's modules and rewrites the
 * placement of the matching direct child from that stored transform and the parent's own
 * placement.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class AttachedInternal : Module<AttachedInternal>, IDisposable
{
    [XmlType(TypeName = "AttachedInternal")]
    public new class Template : ModuleBase.TemplateDataBase
    {
        [XmlAttribute("InstanceOf")]
        public string InstanceOf = string.Empty;
        [XmlElement("Transform")]
        public TransformReference Transform = new();

        public override void OnDataLoad(Mod mod)
        {
            Transform.OnDataLoad(mod);
        }
    }

    public required string InstanceOf;
    public required double3 PositionParentAsmb;
    public required doubleQuat Asmb2ParentAsmb;

    protected AttachedInternal(string templateId) : base(templateId) { }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var c in template.Components)
        {
            // Component templates of other kinds are skipped, and so are entries that name no
            // child.
            if (c is not Template data) continue;
            if (string.IsNullOrWhiteSpace(data.InstanceOf)) continue;
            var m = new AttachedInternal(data.Id)
            {
                Parent = part,
                InstanceOf = data.InstanceOf,
                PositionParentAsmb = data.Transform.PositionValue,
                Asmb2ParentAsmb = data.Transform.RotationValue
            };
            part.Modules.Add(m);
        }
    }

    public static void ResyncTransforms(PartTree tree)
    {
        foreach (var part in tree.Parts)
        {
            foreach (var internalComponent in part.Modules.Get<AttachedInternal>())
            {
                foreach (var child in part.TreeChildren)
                {
                    if (child.Template.Id != internalComponent.InstanceOf) continue;
                    // The stored offset is rotated by the parent's orientation and then added to
                    // the parent's position, so the child moves with its parent.
                    child.PositionParentAsmb = part.PositionParentAsmb + (internalComponent.PositionParentAsmb.Transform(part.Asmb2ParentAsmb));
                    child.Asmb2ParentAsmb = internalComponent.Asmb2ParentAsmb * part.Asmb2ParentAsmb;
                    // Only the first child whose template id matches is placed.
                    break;
                }
            }
        }
    }
}
