using System;

namespace DORDEREN;

/// <summary>
/// Refers to an astronomical template in the mod library by its id.
/// </summary>
public class AstronomicalReference : AstronomicalTemplate
{
    private const string TYPE_NAME = "AstronomicalReference";

    public override TableString.Row ToRow() => TableString.Row.Create([TYPE_NAME, Id]);

    /// <summary>
    /// Resolves Id in the mod library only at creation. The instance id passes through, so one
    /// library template can be created under several ids.
    /// </summary>
    public override Astronomical CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id)
    {
        var body = ModLibrary.Get<AstronomicalTemplate>(Id);
        // A missing library entry throws rather than returning null.
        if (body == null) throw new NullReferenceException($"no astronomical with '{Id} found in library");
        return body.CreateInto(celestialSystem, parent, id);
    }
}
