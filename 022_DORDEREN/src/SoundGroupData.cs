using System.Xml.Serialization;
using Ellatix.FmodApi;
using Ellatix.Logging;

namespace DORDEREN;

public class SoundGroupData : SerializedId, IKeyed
{
    [XmlAttribute("MuteFadeSpeed")]
    public float MuteFadeSpeed = 0f;

    /// <summary>
    /// An entry is a definition only when it has both Behavior and MaxChannels. Missing either
    /// makes it a reference by Id.
    /// </summary>
    public override bool IsReference() => BehaviorData == null || MaxChannels == null;

    /// <summary>
    /// DO NOT USE FOR REFERENCES UNLESS YOU ARE CERTAIN WHAT YOU ARE LOOKING FOR EXISTS;
    /// </summary>
    public SoundGroupData Get() => IsReference() ? ModLibrary.Get<SoundGroupData>(Id) : this;

    [XmlIgnore]
    public int LookupIndex { get; set; }
    
    /// <summary>
    /// Interface to SoundGroup function for establishing data.
    /// </summary>
    [XmlIgnore]
    public SoundGroup SoundGroup { get;
        private set; }

    [XmlElement("Behavior")]
    public SoundGroupBehaviorData BehaviorData;

    [XmlElement("MaxChannels")]
    public IntegerReference MaxChannels;

    /// <summary>
    /// Function will load sound group data onto game audio.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // References create no FMOD group and are not registered.
        if (IsReference() == true) return;

        if (GameAudio.CreateFmodSoundGroup(this, out var soundGroup, out var fmodResult))
        {
            SoundGroup = soundGroup;

            // Limits apply only after the group exists. MuteFadeSpeed defaults to 0 when not
            // given.
            Fmod.SetMaxAudibleBehavior(SoundGroup, BehaviorData.Value);
            Fmod.SetMaxAudible(SoundGroup, MaxChannels.Value);
            Fmod.SetMuteFadeSpeed(SoundGroup, MuteFadeSpeed);

            // Registered only on success, so a group that failed is logged and cannot be found by
            // Id.
            ModLibrary.Register(this);
        }
        else
        {
            Log.Error($"{fmodResult}. Failed to load SoundGoup {Id}");
        }
    }

    public override SoundGroupData Populate() => IsReference() ? ModLibrary.Get<SoundGroupData>(Id) : this;

    public override TableString.Row ToRow()
    {
        throw new System.NotImplementedException();
    }
}
