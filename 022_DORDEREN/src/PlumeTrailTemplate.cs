/*
 * Describes a trail template with a configurable end radius. Outside preload, the template is
 * registered in a shared collection that Get searches by a hash of the id.
 */
using Ellatix.Numerics;
using System.Xml.Serialization;

namespace DORDEREN
{
    /// <summary>
    /// A blueprint for how long-lived plume breadcrumb/trail segments persist.
    /// </summary>
    public class PlumeTrailTemplate : SerializedId, IKeyed
    {
        internal static readonly SerializedCollection<PlumeTrailTemplate> References = new("plumeTrailTemplates");
        [XmlElement] public DistanceReference EndRadius = new(80);
        [XmlIgnore] public int LookupIndex { get; set; }
        public static PlumeTrailTemplate Get(string id) => References.Find(KeyHash.Make(id));

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            EndRadius.OnDataLoad(mod);
            // Preload skips registration, which leaves LookupIndex unset.
            if (!mod.Preload)
            {
                References.Register(this);
                // LookupIndex is this template's position in the collection's list, found by
                // reference once it is registered.
                LookupIndex = References.GetList().FindIndex(template => template == this);
            }
        }

        public override SerializedId Populate() => this;
        public override TableString.Row ToRow() => TableString.Row.Create(["plume trail", nameof(PlumeTrailTemplate), Id]);
    }
}
