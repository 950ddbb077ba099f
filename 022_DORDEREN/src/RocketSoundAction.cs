/*
 * Rocket sound action read from XML as Off or On; None is the zero default.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public enum RocketSoundAction
{
    None,
    [XmlEnum("Off")] Off,
    [XmlEnum("On")] On
}
