/*
 * XML data for a sound's loop: optional start and end sync points plus a random-start flag,
 * applied to a loaded sound as PCM loop points.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;
using Ellatix.Logging;

namespace DORDEREN;

public class LoopData
{
    [XmlElement("Start")]
    public AudioSyncPointData LoopStart;

    [XmlElement("End")]
    public AudioSyncPointData LoopEnd;
    
    public LoopBounds LoopBounds;

    public void Apply(Sound sound)
    {
        // The bounds are kept on the instance, so the converted PCM range stays available after
        // Apply.
        LoopBounds = new LoopBounds(this, sound);
            
        Fmod.SetLoopPoints(
            sound,
            LoopBounds.LoopStartPcm,
            Ellatix.FmodApi.TimeUnit.Pcm,
            LoopBounds.LoopEndPcm,
            Ellatix.FmodApi.TimeUnit.Pcm);
    }

    
    [XmlAttribute("RandomStartTime")]
    public bool RandomStartTime = false;
}
