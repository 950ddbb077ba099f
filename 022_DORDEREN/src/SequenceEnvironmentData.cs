using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A saved sequence's performance environment, kept only when it differs from the default.
/// </summary>
public class SequenceEnvironmentData
{
    [XmlAttribute("Number")]
    public int Number;

    [XmlAttribute("Environment")]
    public PerformanceEnvironment Environment;
}
