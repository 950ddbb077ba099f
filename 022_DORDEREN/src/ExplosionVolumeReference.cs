/*
 * Holds a template Id from data and resolves it later: OnDataLoad only registers this object as a
 * loader, and if Load cannot find the Id, Template stays null and an error is logged.
 */
using System.Xml.Serialization;
using Ellatix.Logging;

namespace DORDEREN
{
    public class ExplosionVolumeReference : IDataReference, ILoader
    {
        [XmlAttribute("Id")]
        public string Id { get; set; } = string.Empty;
        private ExplosionVolumeTemplate? _template;
        public ExplosionVolumeTemplate? Template => _template;

        public bool IsValid() => _template is not null;

        public void OnDataLoad(Mod mod) => ModLibrary.RegisterLoader(this);

        public void Load()
        {
            _template = ExplosionVolumeTemplate.Get(Id);
            if (_template is null) DefaultCategory.Log.Error($"ExplosionVolumeReference: ExplosionVolumeTemplate '{Id}' not found");
        }
    }
}
