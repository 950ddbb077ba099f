/*
 * Maps an input value from an XML-defined input range onto an output range, optionally reversed,
 * for a named parameter whose Id is hashed on load.
 */
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Used to define sample-accurate parameter-based audio transitions/changes.
/// Data class for <see cref="CachedParameterState"/>
/// </summary>
public class SoundParameterData
{
    [XmlAttribute("Type")]
    public SoundParameterType Type = SoundParameterType.None;

    [XmlAttribute("Index")]
    public int Index = -1;

    [XmlAttribute("Mode")]
    public SoundParameterInputMode Mode = SoundParameterInputMode.Direct;

    [XmlAttribute("Rule")]
    public CachedSingleState.SetRule Rule = CachedSingleState.SetRule.Mul;

    [XmlAttribute("Id")]
    public string Id = "";

    [XmlAttribute("InMin")]
    public float InputMin = float.NaN;

    [XmlAttribute("InMax")]
    public float InputMax = float.NaN;
    
    [XmlAttribute("OutMin")]
    public float OutputMin = float.NaN;
    
    [XmlAttribute("OutMax")]
    public float OutputMax = float.NaN;

    [XmlIgnore]
    public KeyHash IdHash;

    /// <summary>
    /// All four range bounds default to NaN, so any bound left unset in XML makes this false.
    /// </summary>
    public bool IsValid()
    {
        return
            !float.IsNaN(InputMin) &&
            !float.IsNaN(InputMax) &&
            !float.IsNaN(OutputMin) &&
            !float.IsNaN(OutputMax) &&
            !string.IsNullOrEmpty(Id);
    }

    public float MapValue(float input)
    {
        // Example: input 7 with In 0 to 10 and Out 100 to 200 gives 100 + 7 * 100 / 10 = 170, or
        // 130 when reversed. float.Clamp requires InputMin to be no greater than InputMax.
        float enumSpan = InputMax - InputMin;
        input = float.Clamp(input, InputMin, InputMax);
        var positionInSpan = input - InputMin;
        if (Mode == SoundParameterInputMode.Reverse)
            positionInSpan = enumSpan - positionInSpan;
        var outputSpan = OutputMax - OutputMin;
        var output = positionInSpan * outputSpan / enumSpan + OutputMin;
        return output;
    }

    public void OnDataLoad(Mod mod)
    {
        // IdHash stays at its default until this runs, so this must be called before the hash is
        // used.
        IdHash = KeyHash.Make(Id.AsSpan());;
    }
}
