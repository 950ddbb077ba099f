/*
 * Describes one placed part for XML save data. XmlSerializer reads and writes the attributes and
 * elements, while the XmlIgnore fields (global id, Parent link, lookup index) exist only at
 * runtime and are never read from the file. Children nest further instances into a tree, and
 * OnDataLoad passes the mod down through every nested object.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN
{
    public class PartInstance : SerializedId, IKeyed
    {
        [XmlIgnore]
        public uint GlobalInstanceId;
        [XmlIgnore]
        public PartInstance Parent;
        [XmlIgnore]
        public int LookupIndex
        {
            get; set;
        }

        [XmlAttribute("LocalInstanceId")]
        public uint LocalInstanceId;
        [XmlAttribute]
        public string InstanceOf = string.Empty;
        [XmlAttribute("Stage")]
        public int Stage;
        [XmlAttribute("Sequence")]
        public int Sequence;
        [XmlAttribute("SequenceGroup")]
        public int SequenceGroup;
        [XmlAttribute("SequenceOrder")]
        public int SequenceOrder;

        [XmlElement("Transform")]
        public TransformReference Transform;
        [XmlElement("PartConnectorRef")]
        public List<PartConnectorInstance> Connectors;
        [XmlElement("SymmetryRef")]
        public PartSymmetryInstance Symmetry;
        [XmlElement("PartRef")]
        public List<PartInstance> Children;
        [XmlElement("SubPartRef")]
        public List<PartInstance> SubPartInstances;
        [XmlElement("Gimbal")]
        public GimbalReference Gimbal;
        [XmlElement("SolarTracker")]
        public SolarTrackerTemplate SolarTracker;

        public List<ModuleBase.SaveDataBase> Components = new();

        /// <summary>
        /// XmlSerializer calls these per member: Sequence is never written, and SequenceGroup and
        /// SequenceOrder are written only when non-zero, so a zero value is left out and reads back
        /// as the default 0.
        /// </summary>
        public bool ShouldSerializeSequence() => false;
        public bool ShouldSerializeSequenceGroup() => SequenceGroup != 0;
        public bool ShouldSerializeSequenceOrder() => SequenceOrder != 0;

        /// <summary>
        /// Base data is loaded first, then each nested object; a null Transform, Gimbal,
        /// SolarTracker or child list is skipped.
        /// </summary>
        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);

            Transform?.OnDataLoad(mod);

            if (Children is not null)
                for (int i = 0; i < Children.Count; i++)
                    Children[i].OnDataLoad(mod);

            if (SubPartInstances is not null)
                for (int i = 0; i < SubPartInstances.Count; i++)
                    SubPartInstances[i].OnDataLoad(mod);

            Gimbal?.OnDataLoad(mod);
            SolarTracker?.OnDataLoad(mod);

            foreach (var component in Components)
                component.OnDataLoad(mod);
        }

        public PartTemplate GetTemplate()
        {
            return ModLibrary.Get<PartTemplate>(InstanceOf);
        }

        public string RuntimeId
        {
            get
            {
                // A non-empty Id is returned as-is. Resolution runs only when Id is null or empty,
                // and any exception from the template lookup or Part.ResolveRuntimeId falls back
                // to InstanceOf.
                if (!string.IsNullOrEmpty(Id)) return Id;

                try
                {
                    return Part.ResolveRuntimeId(Id, GetTemplate());
                }
                catch
                {
                    return InstanceOf;
                }
            }
        }

        public override bool IsReference() => true;

        /// <summary>
        /// Transform and Gimbal are updated in place only when both this instance and gameData have
        /// one. A solar tracker is taken by reference from gameData only if this instance has none,
        /// so an existing one is kept.
        /// </summary>
        public void ApplyGameData(PartInstance gameData)
        {
            if (gameData.Transform != null)
                Transform?.Apply(gameData.Transform);
            if (gameData.Gimbal != null)
                Gimbal?.Apply(gameData.Gimbal);
            if (gameData.SolarTracker != null)
            {
                SolarTracker ??= gameData.SolarTracker;
            }
        }
    }
}
