/*
 * A sound file entry that also carries any number of XML sync points.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class MusicFileReference : SoundFileReference
{
    [XmlElement("SyncPoint")]
    public List<AudioSyncPointData> SyncPoints = [];
}
