/*
 * XML-mapped sound parameter settings: input mode Direct or Reverse, and type Volume, Pitch, Lpf
 * or Hpf; None is each enum's zero default.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public enum SoundParameterInputMode
{
    None,
    [XmlEnum("Direct")] Direct,
    [XmlEnum("Reverse")] Reverse
}

public enum SoundParameterType
{
    None,
    [XmlEnum("Volume")] Volume,
    [XmlEnum("Pitch")] Pitch,
    [XmlEnum("Lpf")] Lpf,
    [XmlEnum("Hpf")] Hpf
}
