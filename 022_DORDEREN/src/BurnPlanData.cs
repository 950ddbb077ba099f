using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The saved burn plan of a flight computer. Invalid burns are skipped when the plan is restored,
/// so they do not make the plan invalid.
/// </summary>
public class BurnPlanData : IDataReference
{
    [XmlElement("Burn")]
    public List<BurnData> Burns = [];

    public bool IsValid() => Burns != null;

    public void OnDataLoad(Mod mod)
    {
        foreach (var burn in Burns)
            burn.OnDataLoad(mod);
    }
}
