using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A part's glass model: one shared <see cref="PartModelGlass"/> per template, drawn translucent
/// after the opaque part models.
/// </summary>
public class PartModelGlassModule : Module<PartModelGlassModule>, IDisposable
{
    [XmlType(TypeName = "PartModelGlass")]
    public class Template : TemplateDataBase
    {
        [XmlElement("Mesh")]
        public MeshReference Mesh = null!;

        [XmlElement("Material")]
        public PbrMaterialReference Material = null!;

        /// <summary>
        /// Traced as translucent geometry in ray-traced interiors instead of rasterized.
        /// </summary>
        [XmlElement("RayTracing")]
        public bool RayTracing;

        public override void OnDataLoad(Mod mod)
        {
            Mesh.OnDataLoad(mod);
            Material.OnDataLoad(mod);
        }

        /// <summary>
        /// Replaces the references with their resolved forms and returns this same template.
        /// </summary>
        public Template Get()
        {
            Mesh = Mesh.Get();
            Material = Material.Get();
            return this;
        }
    }

    public PartModelGlass PartModelGlass;

    public PartModelGlassModule(string templateId, PartModelGlass partModelGlass) : base(templateId)
    {
        PartModelGlass = partModelGlass;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not Template typedTemplate)
                continue;

            part.Modules.Add(new PartModelGlassModule(typedTemplate.Id, PartModelGlass.Get(typedTemplate))
            {
                Parent = part,
            });
        }
    }

    public void UpdateRenderData(in double4x4 matrixVehicleAsmb2Ego, bool isEditedVehicle, Viewport viewport, int frameIndex)
    {
        var matrixAsmb2Ego = Parent.MatrixAsmb2Ego(in matrixVehicleAsmb2Ego);
        PartModelGlass.AddInstance(new PartModelGlass.PerInstanceData
        {
            ModelMatrix = float4x4.Pack(in matrixAsmb2Ego),
            StateBitFlag = PartModelModule.ComputeStateBitFlags(Parent, isEditedVehicle, viewport),
        }, viewport, frameIndex);
    }
}
