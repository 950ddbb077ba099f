/*
 * Holds a template id read from an XML attribute. On data load it registers itself as a loader,
 * and Load resolves the id through PlumeTrailTemplate.Get.
 */
using Ellatix.Numerics;
using System.Xml.Serialization;

namespace DORDEREN
{
    /// <summary>
    /// Serialized reference to a PlumeTrailTemplate, resolved during load.
    /// </summary>
    public class PlumeTrailReference : IDataReference, ILoader
    {
        PlumeTrailTemplate _template;
        [XmlAttribute("Id")] public string Id { get; set; } = string.Empty;
        [XmlIgnore] public PlumeTrailTemplate Template => _template;

        /// <summary>
        /// Stays false until Load has found a template for the id.
        /// </summary>
        public bool IsValid() => _template != null;
        public void OnDataLoad(Mod mod) => ModLibrary.RegisterLoader(this);
        public void Load() => _template = PlumeTrailTemplate.Get(Id);
    }
}
