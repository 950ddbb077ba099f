using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
///     A part's entry for a door between a vehicle cabin and the outside, naming the seat it serves.
/// </summary>
public class EVADoorTemplate : IDataReference
{
    /// <summary>
    ///     The id of the seat on the door's vehicle that the door serves.
    /// </summary>
    [XmlAttribute("SeatId")] public string SeatId = string.Empty;

    /// <summary>
    /// Nothing to resolve after loading.
    /// </summary>
    public virtual void OnDataLoad(Mod mod)
    {
    }

    /// <summary>
    /// Every entry counts as valid, including one with an empty SeatId.
    /// </summary>
    public bool IsValid() => true;
}
