/*
 * Holds an XML-serializable burn target as six reference fields plus an optional throttle, and
 * converts it into a BurnTarget. Callers can pass the owning mod to OnDataLoad, check IsValid,
 * then call Create.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class BurnTargetData : IDataReference
{
    [XmlElement]
    public UniverseTimeReference ImpulsiveInstant = new();

    [XmlElement]
    public UniverseTimeReference IgnitionTime = new();

    [XmlElement]
    public Vector3Reference BurnBody2Cci = new();

    [XmlElement]
    public Vector3Reference BurnPositionCci = new();

    [XmlElement]
    public Vector3Reference DeltaVTargetCci = new();

    [XmlElement]
    public Vector3Reference DeltaVAccumCci = new();

    /// <summary>
    /// Nullable, so it stays null when the element is absent; IsValid ignores it and Create passes
    /// it through unchanged.
    /// </summary>
    [XmlElement]
    public float? Throttle;

    /// <summary>
    /// BurnBody2Cci's three components are treated as XYZ rotation angles in radians and built into
    /// a quaternion; both delta-v vectors are narrowed to float3.
    /// </summary>
    public BurnTarget Create() =>
        new BurnTarget
        {
            ImpulsiveInstant = (UniverseTime)ImpulsiveInstant,
            IgnitionTime = (UniverseTime)IgnitionTime,
            BurnBody2Cci = QuaternionEx.CreateFromXyzRadians((double3)BurnBody2Cci),
            BurnPositionCci = (double3)BurnPositionCci,
            DeltaVTargetCci = (float3)DeltaVTargetCci,
            DeltaVAccumCci = (float3)DeltaVAccumCci,
            Throttle = Throttle
        };

    public virtual bool IsValid() =>
        ImpulsiveInstant.IsValid() && IgnitionTime.IsValid() &&
        BurnBody2Cci.IsValid() && BurnPositionCci.IsValid() &&
        DeltaVTargetCci.IsValid() && DeltaVAccumCci.IsValid();

    /// <summary>
    /// Throttle has no load hook, so only the six references receive the mod.
    /// </summary>
    public virtual void OnDataLoad(Mod mod)
    {
        ImpulsiveInstant.OnDataLoad(mod);
        IgnitionTime.OnDataLoad(mod);
        BurnBody2Cci.OnDataLoad(mod);
        BurnPositionCci.OnDataLoad(mod);
        DeltaVTargetCci.OnDataLoad(mod);
        DeltaVAccumCci.OnDataLoad(mod);
    }
}
