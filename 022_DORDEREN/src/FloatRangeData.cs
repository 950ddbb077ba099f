/*
 * Holds an XML-loaded float with an optional Min to Max range for random picks.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class FloatRangeData
{
    [XmlAttribute("Value")]
    public float Value = 1;

    [XmlAttribute("Min")]
    public float Min = 1;

    [XmlAttribute("Max")]
    public float Max = 1;

    public float GenerateValue(System.Random random)
    {
        // An empty or inverted range, such as the default 1 to 1, returns Value unchanged.
        if (Min >= Max) return Value;
        return (float) (Min + (Max - Min) * random.NextDouble());
    }
}
