/*
 * Describes how a channel attenuates with distance. An entry with neither VolumeRange nor
 * TwoDRange is a reference resolved by Id through ModLibrary, while a full entry registers itself
 * in OnDataLoad. Apply sets the FMOD 3D min/max distance, and Apply3dLevel blends between 2D and
 * 3D by distance.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

public class SpatialSoundData : SerializedId, IKeyed
{
    [XmlAttribute("DistanceFilter")] public bool DistanceFilter = true;
    [XmlElement("VolumeRange")] public FloatRangeData? VolumeRange;
    [XmlElement("TwoDRange")] public FloatRangeData? TwoDRange;
    [XmlElement("TwoDFloor")] public FloatReference? TwoDFloor;

    [XmlIgnore] public int LookupIndex { get; set; }

    public SpatialSoundData Get() => IsReference() ? ModLibrary.Get<SpatialSoundData>(Id) : this;

    public override bool IsReference()
    {
        return VolumeRange == null && TwoDRange == null;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (!IsReference()) ModLibrary.Register(this);
    }

    public override SpatialSoundData Populate() => IsReference() ? ModLibrary.Get<SpatialSoundData>(Id) : this;

    public override TableString.Row ToRow()
    {
        throw new NotSupportedException();
    }

    public void Apply(Channel channel)
    {
        if (VolumeRange is not null) Fmod.TrySet3dMinMaxDistance(channel, VolumeRange.Min, VolumeRange.Max);
        // Without a TwoDRange the channel is held at 3D level 1.
        if (TwoDRange is null) Fmod.TrySet3dLevel(channel, 1);
    }

    public void Apply3dLevel(Channel channel, float distance)
    {
        // Example: a TwoDRange of 10 to 30 at distance 20 gives t = 0.5; a TwoDFloor of 0.7 raises
        // it to 0.7, and distances past 30 clamp to 1.
        if (TwoDRange is null) return;
        
        // Calculate interpolation factor
        var t = (distance - TwoDRange.Min) / (TwoDRange.Max - TwoDRange.Min);

        // Apply floor if defined
        if (TwoDFloor is not null) t = Math.Max(t, TwoDFloor.Value);

        // Clamp to valid range
        t = float.Clamp(t, 0, 1f);

        // Set FMOD 3D level
        Fmod.TrySet3dLevel(channel, t);
    }
}
