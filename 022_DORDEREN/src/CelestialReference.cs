/*
 * Concrete surface-location kinds for celestial templates (City, Landmark, Crater, Mountain); each
 * names its kind through Class.
 */
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class CityReference : LocationReference
{
    private const string TYPE_NAME = "City";
    public override string Class => TYPE_NAME;
}

public class LandmarkReference : LocationReference
{
    private const string TYPE_NAME = "Landmark";
    public override string Class => TYPE_NAME;
    /// <summary>
    /// Landmarks show a ground marker only when their IsLaunchPad XML attribute is true; it
    /// defaults to false.
    /// </summary>
    public override bool ShowGroundMarker => IsLaunchPad;

    [XmlAttribute]
    public bool IsLaunchPad = false;
}

public class CraterReference : LocationReference
{
    private const string TYPE_NAME = "Crater";
    public override string Class => TYPE_NAME;
}

public class MountainReference : LocationReference
{
    private const string TYPE_NAME = "Mountain";
    public override string Class => TYPE_NAME;
}
