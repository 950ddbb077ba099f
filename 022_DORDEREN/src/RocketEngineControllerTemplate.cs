using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// An engine controller over the cores of the rockets it names, found by id on the part or one of
/// its sub-parts.
/// </summary>
public class RocketEngineControllerTemplate : SerializedId
{
    [XmlElement("Rocket")]
    public List<SubPartIdReference> Rockets = new();

    /// <summary>
    /// Each core is linked back to the controller. The minimum throttle is the smallest of the
    /// cores', or 1 with no cores.
    /// </summary>
    public EngineController Create(Part part)
    {
        var cores = new RocketCore[Rockets.Count];
        var minimumThrottle = 1f;
        for (var i = 0; i < cores.Length; i++)
        {
            cores[i] = Rockets[i].FindModuleById<Rocket>(part).Core;
            minimumThrottle = Math.Min(minimumThrottle, cores[i].MinimumThrottle);
        }

        var controller = new EngineController(Id)
        {
            Parent = part,
            Cores = cores,
            MinimumThrottle = minimumThrottle,
        };

        foreach (var core in cores)
            core.Controller = controller;

        return controller;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        foreach (var rocket in Rockets)
            rocket.OnDataLoad(mod);
    }
}
