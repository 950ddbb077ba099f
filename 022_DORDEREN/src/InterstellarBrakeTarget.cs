using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>Serializable form of an interstellar brake scheduled for a burn leg.</summary>
public class InterstellarBrakeData : IDataReference
{
    [XmlElement("Destination")]
    public string DestinationId = "";

    [XmlElement("FinalSpeed")]
    public double FinalSpeed;

    [XmlElement("Antimatter")]
    public double Antimatter;

    /// <summary>Creates serialized brake data from a direct-insertion target.</summary>
    /// <param name="target">Target to serialize.</param>
    /// <returns>Serializable brake data for <paramref name="target"/>.</returns>
    public static InterstellarBrakeData From(InterstellarBrakeTarget target)
    {
        return new InterstellarBrakeData
        {
            DestinationId = target.DestinationId,
            FinalSpeed = target.FinalSpeed,
            Antimatter = target.Antimatter,
        };
    }

    
    /// <summary>Creates a runtime brake target from this serialized data.</summary>
    /// <returns>The runtime target described by this data.</returns>
    public InterstellarBrakeTarget Create()
    {
        return new InterstellarBrakeTarget(DestinationId, FinalSpeed, Antimatter);
    }

    /// <inheritdoc/>
    public bool IsValid()
    {
        // The destination must be non-empty and both amounts finite and non-negative. NaN and
        // infinity fail the finite checks.
        return !string.IsNullOrEmpty(DestinationId)
            && FinalSpeed >= 0.0
            && double.IsFinite(FinalSpeed)
            && Antimatter >= 0.0
            && double.IsFinite(Antimatter);
    }

    /// <inheritdoc/>
    public void OnDataLoad(Mod mod) { }
}

/// <summary>Runtime target used when a burn leg schedules direct interstellar brake insertion.</summary>
/// <param name="DestinationId">Target body ID.</param>
/// <param name="FinalSpeed">Required final hyperbolic excess speed in m/s.</param>
/// <param name="Antimatter">Desired maximum antimatter deposit in kilograms.</param>
public sealed record InterstellarBrakeTarget(
    string DestinationId,
    double FinalSpeed,
    double Antimatter
)
{
    /// <summary>
    /// This is recomputed on each read from the current system. It is null when no system is
    /// loaded, the id is unknown, or the body is not a parent body.
    /// </summary>
    public FiniteBurnStop? Stop =>
        Universe.CurrentSystem?.Get(DestinationId) is IParentBody destination
            ? new FiniteBurnStop(destination, FinalSpeed)
            : null;
}
