using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Barycenter definition.
/// </summary>
public class BarycenterTemplate : AstronomicalTemplate
{
    /// <summary>
    /// Fixed ICRF/ECI position relative to SSB. The XML should use ECI by default.
    /// </summary>
    [XmlElement("Position")]
    public PositionReference Position = new();

    /// <summary>
    /// OnDataLoad function.
    /// </summary>
    /// <param name="mod">The mod we're loading from.</param>
    public override void OnDataLoad(Mod mod)
    {
        // The base template loads before the position reference, so the position resolves after
        // shared template data is in place.
        base.OnDataLoad(mod);
        Position.OnDataLoad(mod);
    }

    /// <summary>
    /// Print data to the console.
    /// </summary>
    public override void ToConsole()
    {
        TreeString.Node($"{nameof(BarycenterTemplate)} {Id}", null).ToConsole();
    }

    public override Barycenter CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id = ""
    )
    {
        // A barycenter is always a root of its system; any parent is a data error and fails
        // loading instead of being silently dropped.
        if (parent != null)
        {
            throw new Exception(
                $"Barycenter '{Id}' is parented to '{parent.Id}' but a barycenter is always a root"
            );
        }

        return new Barycenter(celestialSystem, this, id);
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create([nameof(Barycenter), Id]);
    }
}
