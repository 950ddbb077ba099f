/*
 * Holds a body's spin settings read from XML: axis tilt and azimuth, sidereal period, the
 * longitude that first faces the parent, and tidal-lock and retrograde flags. OnDataLoad resolves
 * each value against the mod and then converts the facing longitude with MathEx.ToCompassAngle.
 * IsValid passes only when every one of the six values is valid.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class RotationTemplate : IDataReference
{
    [XmlAttribute]
    public AxisDefinitionFrame DefinitionFrame = AxisDefinitionFrame.Perifocal;

    [XmlElement(nameof(Tilt))]
    public RadianReference Tilt = new (0);

    [XmlElement(nameof(Azimuth))]
    public RadianReference Azimuth = new (0);

    [XmlElement(nameof(SiderealPeriod))] 
    public TimeSpanReference SiderealPeriod = new ();

    [XmlElement(nameof(InitialParentFacingLongitude))]
    public RadianReference InitialParentFacingLongitude = new (0);

    [XmlElement(nameof (IsTidallyLocked))]
    public BoolReference IsTidallyLocked = new (false);

    /// <summary>
    /// Specifies whether the spin axis spins forward with its orbit or retrograde, which impacts the sun's apparent movement across the sky.
    /// </summary>
    [XmlElement(nameof(IsRetrograde))]
    public BoolReference IsRetrograde = new (false);

    public virtual void OnDataLoad(Mod mod)
    {
        Tilt.OnDataLoad(mod);
        Azimuth.OnDataLoad(mod);
        SiderealPeriod.OnDataLoad(mod);
        InitialParentFacingLongitude.OnDataLoad(mod);
        IsTidallyLocked.OnDataLoad(mod);
        IsRetrograde.OnDataLoad(mod);

        // The conversion reads the value resolved just above, so it must follow those OnDataLoad
        // calls. It runs only on a valid longitude and replaces the reference with a new one built
        // from the converted angle.
        if (InitialParentFacingLongitude.IsValid())
        {
            InitialParentFacingLongitude = new RadianReference(mod, MathEx.ToCompassAngle((double)InitialParentFacingLongitude));
        }
    }

    public virtual bool IsValid()
    {
        return Tilt.IsValid() && 
               Azimuth.IsValid() &&
               SiderealPeriod.IsValid() && 
               InitialParentFacingLongitude.IsValid() && 
               IsTidallyLocked.IsValid() && 
               IsRetrograde.IsValid();
    }
}
