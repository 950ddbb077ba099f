/*
 * Sim speed rule read from XML as Ignore, All, OnlyLower or OnlyHigher; None is the zero default.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public enum SimSpeedRule
{
    None,
    [XmlEnum("Ignore")] Ignore,
    [XmlEnum("All")] All,
    [XmlEnum("OnlyLower")] OnlyLower,
    [XmlEnum("OnlyHigher")] OnlyHigher
}
