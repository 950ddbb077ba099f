/*
 * Base for playable sound definitions loaded from XML. By default it counts as a reference, plays
 * nothing and resolves through the mod library by Id.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class SoundBehavior : SerializedId, IKeyed
{
    [XmlElement("ClusterSound")]
    public ClusterSound ClusterSound;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    public virtual void Play(SpatialAudio spatial, float volume, out IChannel iChannel, bool startPaused = false)
    {
        // Subclasses override this; the base gives a null channel, which MultiSound skips.
        iChannel = null;
    }

    public override bool IsReference() => true;

    public virtual SoundBehavior Get() => IsReference() ? ModLibrary.Get<SoundBehavior>(Id) : this;

    public override SoundBehavior Populate()
    {
        throw new System.NotImplementedException();
    }

    public override TableString.Row ToRow()
    {
        throw new System.NotImplementedException();
    }
}
