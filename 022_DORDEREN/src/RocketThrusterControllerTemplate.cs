using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A thruster controller over the cores of the rockets it names, found by id on the part or one of
/// its sub-parts. Without a control map the controller derives one from the nozzle geometry.
/// </summary>
public class RocketThrusterControllerTemplate : SerializedId
{
    [XmlElement("Rocket")]
    public List<SubPartIdReference> Rockets = new();

    [XmlElement("ControlMap")]
    public ThrusterMapFlagsReference? ControlMap;

    public ThrusterController Create(Part part)
    {
        var cores = new RocketCore[Rockets.Count];
        for (var i = 0; i < cores.Length; i++)
            cores[i] = Rockets[i].FindModuleById<Rocket>(part).Core;

        var controller = new ThrusterController(Id)
        {
            Parent = part,
            Cores = cores,
            ManualControlMap = ControlMap?.Flags,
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
        ControlMap?.OnDataLoad(mod);
    }
}
