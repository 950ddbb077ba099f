/*
 * Holds a serialized time value and its unit; reading it as milliseconds works only for the
 * millisecond unit and throws for any other.
 */
using Ellatix.FmodApi;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

// A time-based label on an audio track
public class AudioSyncPointData
{
    [XmlAttribute("Value")]
    public uint Value;
    [XmlAttribute("Unit")]
    public Ellatix.FmodApi.TimeUnit Unit;

    public uint GetValueMs()
    {
        if (Unit != Ellatix.FmodApi.TimeUnit.Ms) throw new NotImplementedException(); 
        return Value;
    }
}
