using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Orbital elements read from XML. Either Periapsis or SemiMajorAxis is given, and OnDataLoad
/// derives the other.
/// </summary>
public class OrbitTemplate : IDataReference
{
    [XmlAttribute]
    public OrbitDefinitionFrame DefinitionFrame = OrbitDefinitionFrame.Equatorial;

    /// <summary>
    /// Orientation of the orbit about the celestial body.
    /// </summary>
    [XmlElement(nameof(ArgumentOfPeriapsis))] 
    public RadianReference ArgumentOfPeriapsis = new ();

    /// <summary>
    /// Shape of the orbit.
    /// </summary>
    [XmlElement(nameof(Eccentricity))] 
    public DoubleReference Eccentricity = new ();

    /// <summary>
    /// Vertical orientation of the orbit about the central body.
    /// </summary>
    [XmlElement(nameof(Inclination))] 
    public RadianReference Inclination = new ();

    /// <summary>
    /// Horizontal orientation of the orbit about the central body.
    /// </summary>
    [XmlElement(nameof(LongitudeOfAscendingNode))] 
    public RadianReference LongitudeOfAscendingNode = new ();

    /// <summary>
    /// Closest approach to the central body.
    /// Optional: SemiMajorAxis may be used instead.
    /// </summary>
    [XmlElement(nameof(Periapsis))] 
    public DistanceReference Periapsis = new (double.NaN);

    /// <summary>
    /// Size of the orbit ellipse.
    /// Optional: Periapsis may be used instead.
    /// </summary>
    [XmlElement(nameof(SemiMajorAxis))] 
    public DistanceReference SemiMajorAxis = new ();

    /// <summary>
    /// Reference to the time at which the orbiting body is at periapsis.
    /// </summary>
    [XmlElement(nameof(TimeAtPeriapsis))] 
    public UniverseTimeReference TimeAtPeriapsis = new (new (0));

    /// <summary>
    /// Every element must load before the conversions below read its value.
    /// </summary>
    public virtual void OnDataLoad(Mod mod)
    {
        ArgumentOfPeriapsis.OnDataLoad(mod);
        Eccentricity.OnDataLoad(mod);
        Inclination.OnDataLoad(mod);
        LongitudeOfAscendingNode.OnDataLoad(mod);
        Periapsis.OnDataLoad(mod);
        SemiMajorAxis.OnDataLoad(mod);
        TimeAtPeriapsis.OnDataLoad(mod);

        // Convert angles if valid
        if (Inclination.IsValid())
        {
            // The converted angle replaces the reference, so later reads see only the converted
            // value.
            Inclination = new RadianReference(mod, MathEx.ToOrbitInclinationAngle((double)Inclination));
        }

        if (ArgumentOfPeriapsis.IsValid())
        {
            ArgumentOfPeriapsis = new RadianReference(mod, MathEx.ToArgumentOfPeriapsisAngle((double)ArgumentOfPeriapsis));
        }

        if (LongitudeOfAscendingNode.IsValid())
        {
            LongitudeOfAscendingNode = new RadianReference(mod, MathEx.ToLongitudeOfAscendingNodeAngle((double)LongitudeOfAscendingNode));
        }

        // If both distances are given, Periapsis wins and SemiMajorAxis is overwritten.
        if (Periapsis.IsValid())
        {
            // a = q/(1 - e): positive for elliptic and negative for hyperbolic eccentricity.
            double mult = (double)Periapsis / (1.0 - (double)Eccentricity);
            // At parabolic eccentricity the denominator 1 - e is zero, so the result is set to
            // infinity explicitly.
            if (Orbit.IsParabolic((double)Eccentricity))
                mult = double.PositiveInfinity;

            SemiMajorAxis = new DistanceReference(mod, mult);
        }
        else
        {
            // For example, SemiMajorAxis 1000 with Eccentricity 0.2 gives Periapsis 800.
            Periapsis = new DistanceReference(mod, (double)SemiMajorAxis * (1.0 - (double)Eccentricity));
        }
    }

    /// <summary>
    /// Periapsis is not checked here because OnDataLoad derives it. SemiMajorAxis is only
    /// meaningful after OnDataLoad when just Periapsis was given.
    /// </summary>
    public virtual bool IsValid()
    {
        return ArgumentOfPeriapsis.IsValid() &&
               Eccentricity.IsValid() &&
               Inclination.IsValid() &&
               LongitudeOfAscendingNode.IsValid() &&
               SemiMajorAxis.IsValid() &&
               TimeAtPeriapsis.IsValid();
    }

    /// <summary>
    /// Equatorial uses the angles as read. Ecliptic first re-expresses them through the parent's
    /// frame rotation. Any other frame throws.
    /// </summary>
    public OrbitData Create(IParentBody parent)
    {
        return DefinitionFrame switch
        {
            OrbitDefinitionFrame.Equatorial => CreateEquatorial(parent.Mass),
            OrbitDefinitionFrame.Ecliptic => CreateEcliptic(parent),
            _ => throw new Exception($"Unknown orbit definition frame: {DefinitionFrame}"),
        };
    }

    public OrbitData CreateEcliptic(IParentBody parent)
    {
        var ascending = Orbit.CreateOrb2ParentCci(LongitudeOfAscendingNode, Inclination, ArgumentOfPeriapsis);
        // Quaternion concatenation is order-sensitive, so swapping the arguments gives a different
        // orientation.
        var inertial = doubleQuat.Concatenate(ascending, parent.GetCce2Cci());
        Orbit.GetPlaneAnglesFromOrb2Reference(inertial, out var lan, out var inc, out var aop);
        return new OrbitData(TimeAtPeriapsis, parent.Mass, Periapsis, Eccentricity, inc, lan, aop);
    }

    public OrbitData CreateEquatorial(double parentMass) => new (TimeAtPeriapsis, parentMass, Periapsis, Eccentricity, Inclination, LongitudeOfAscendingNode, ArgumentOfPeriapsis);

    public void AppendTo(TreeString tree)
    {
        // Width is the longest label plus one, so all values line up in a column.
        var width = nameof(LongitudeOfAscendingNode).Length + 1;
        TreeString.Variable(nameof(SemiMajorAxis), SemiMajorAxis, tree, width);
        TreeString.Variable(nameof(Inclination), Inclination.ToStringDegrees(), tree, width);
        TreeString.Variable(nameof(Eccentricity), Eccentricity.ToStringValue(), tree, width);
        TreeString.Variable(nameof(LongitudeOfAscendingNode), LongitudeOfAscendingNode.ToStringDegrees(), tree, width);
        TreeString.Variable(nameof(ArgumentOfPeriapsis), ArgumentOfPeriapsis.ToStringDegrees(), tree, width);
        TreeString.Variable(nameof(Periapsis), Periapsis, tree, width);

        var tpl = nameof(TimeAtPeriapsis);
        TreeString.Variable(tpl, $"{((UniverseTime)TimeAtPeriapsis).Seconds():F2} seconds", tree, width);
    }
}
