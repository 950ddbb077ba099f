/*
 * Gives parts mesh-library references: CreateComponents scans the part template's components and,
 * for each MeshView template, builds a MeshViewModule holding the result of that template's
 * MeshView.Get(), then adds it to the part's modules.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;


namespace DORDEREN;

/// <summary>
/// Represents a module which references a mesh from a library and does not handle rendering.
/// </summary>
public class MeshViewModule : Module<MeshViewModule>, IDisposable
{
    [XmlType(TypeName = "MeshView")]
    public class Template : TemplateDataBase
    {
        [XmlElement("Mesh")]
        public MeshReference MeshView = null!;

        public override void OnDataLoad(Mod mod)
        {
            MeshView.OnDataLoad(mod);
        }

        /// <summary>
        /// Mutates this template in place, replacing MeshView with MeshView.Get(), and returns the
        /// same instance.
        /// </summary>
        public Template Get()
        {
            // Persist resolved mesh for runtime
            MeshView = MeshView.Get();
            return this;
        }
    }

    public MeshReference MeshView;

    public MeshViewModule(string templateId, MeshReference meshView) : base(templateId)
    {
        MeshView = meshView;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var componentData in template.Components)
        {
            if (componentData is not Template typedTemplate)
            {
                continue;
            }

            // Each MeshView component yields its own module; other component types are skipped, so
            // a template without any adds nothing.
            var module = new MeshViewModule(
              typedTemplate.Id,
                typedTemplate.MeshView.Get())
            {
                Parent = part,
            };

            part.Modules.Add(module);
        }
    }
}
