/*
 * Data references notified on load from a Mod; IRadianReference adds an angle readable in radians
 * or degrees.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IDataReference
{
    bool IsValid();
    void OnDataLoad(Mod mod);
}

public interface IRadianReference : IDataReference
{
    double GetRadians();
    double ToDegrees();
    string ToStringDegrees();
}
