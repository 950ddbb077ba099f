using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Ties a core to the nozzles it drives. Both are found by id on the part or one of its
/// sub-parts, so they must be built before the rocket.
/// </summary>
public class RocketTemplate : SerializedId
{
    [XmlElement]
    public SubPartIdReference Core = new();

    [XmlElement("Nozzle")]
    public List<RocketNozzleReference> Nozzles = new();

    /// <summary>
    /// Links the core and each nozzle back to the new rocket. A solid-motor nozzle takes its
    /// reference's area ratio multiplier as the authored one.
    /// </summary>
    public Rocket Create(Part part)
    {
        var core = Core.FindModuleById<RocketCore>(part);
        var nozzles = new RocketNozzle[Nozzles.Count];
        for (var i = 0; i < nozzles.Length; i++)
        {
            nozzles[i] = Nozzles[i].FindModuleById<RocketNozzle>(part);
            if (nozzles[i] is SolidMotorNozzle solidNozzle)
                solidNozzle.SetAuthoredAreaRatioMultiplier((float)Nozzles[i].AreaRatioMultiplier);
        }

        var rocket = new Rocket(Id)
        {
            Parent = part,
            Core = core,
            Nozzles = nozzles,
        };

        core.Rocket = rocket;
        foreach (var nozzle in nozzles)
            nozzle.Rocket = rocket;

        return rocket;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Core.OnDataLoad(mod);
        foreach (var nozzle in Nozzles)
            nozzle.OnDataLoad(mod);
    }
}
