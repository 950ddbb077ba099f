/*
 * Wraps one sound group behavior value read from an XML attribute.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

public class SoundGroupBehaviorData
{
    [XmlAttribute("Value")]
    public SoundGroupBehavior Value;
}
