using System.Xml;
using Ellatix.Logging;

namespace DORDEREN;

/// <summary>
/// Dat for <see cref="FlightComputer"/> serialized to database and backup serialized saved game.
/// </summary>
public class FlightComputerData : IDataReference
{
    /// <inheritdoc/>
    public virtual bool IsValid()
    {
        // A null Burn counts as valid, while every other part must pass. The && chain stops at the
        // first failure.
        return (Burn?.IsValid() ?? true)
               && CustomAttitudeTarget.IsValid()
               && AttitudeTarget2Cci.IsValid()
               && AttitudeTargetRatesCci.IsValid()
               && LastThrusterPulseTime.IsValid()
               && BurnPlanData.IsValid();
    }


    /// <inheritdoc/>
    public virtual void OnDataLoad(Mod mod)
    {
        // Only Burn may be null here. The other members are called without a null check, so they
        // must be present after loading.
        Burn?.OnDataLoad(mod);
        CustomAttitudeTarget.OnDataLoad(mod);
        AttitudeTarget2Cci.OnDataLoad(mod);
        AttitudeTargetRatesCci.OnDataLoad(mod);
        LastThrusterPulseTime.OnDataLoad(mod);
        BurnPlanData.OnDataLoad(mod);
    }


    /// <summary>
    /// Data associated with the FlightComputer burn mode.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerBurnMode BurnMode = FlightComputerBurnMode.Manual;
    /// <summary>
    /// Unlike the other references, this one is nullable. IsValid and OnDataLoad both skip it when
    /// null.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public BurnTargetData? Burn = new BurnTargetData();


    /// <summary>
    /// Data associated with the FlightComputer attitude mode.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerAttitudeMode AttitudeMode = FlightComputerAttitudeMode.Manual;
    [System.Xml.Serialization.XmlElement] public VehicleReferenceFrame AttitudeFrame = VehicleReferenceFrame.EclBody;
    /// <summary>
    /// With the default None, GetTarget returns null and the navball shows EclBody, the same frame
    /// AttitudeFrame defaults to.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerAttitudeTrackTarget AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.None;
    [System.Xml.Serialization.XmlElement] public Vector3Reference CustomAttitudeTarget = new Vector3Reference();


    /// <summary>
    /// How the flight computer interacts with thrusters.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerManualThrustMode ManualThrustMode = FlightComputerManualThrustMode.Direct;


    /// <summary>
    /// Deadband tolerated by flight computer before applying thruster commands.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public float AngleDeadband = 0f;


    /// <summary>
    /// Blended rate limit applied to <see cref="FlightComputer"/> target.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public float RateLimit = 0f;


    /// <summary>
    /// Rolling target requested during lock switching. None is not included.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerRollMode RollMode = FlightComputerRollMode.Decoupled;


    /// <summary>
    /// How the flight computer interacts with RCS.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public FlightComputerRCSMode RCSMode = FlightComputerRCSMode.Enabled;


    /// <summary>
    /// Currently engaged target body2cci euler in ax (rad).
    /// </summary>
    [System.Xml.Serialization.XmlElement] public Vector3Reference AttitudeTarget2Cci = new Vector3Reference();


    /// <summary>
    /// Currently engaged target angular rates in cci (rad/s).
    /// </summary>
    [System.Xml.Serialization.XmlElement] public Vector3Reference AttitudeTargetRatesCci = new Vector3Reference();


    /// <summary>
    /// Last universe time which pulse commands were sent to a thruster. Used to throttle thruster pulse frequency.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public UniverseTimeReference LastThrusterPulseTime = new UniverseTimeReference(UniverseTime.BeginningOfTime);


    /// <summary>
    /// Remembers the inner/outer deadzone state from last update as a starting state for blending.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public DeadbandState DeadbandStateX = DeadbandState.Above;


    /// <summary>
    /// Remembers the inner/outer deadzone state from last update as a starting state for blending.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public DeadbandState DeadbandStateY = DeadbandState.Above;


    /// <summary>
    /// Remembers the inner/outer deadzone state from last update as a starting state for blending.
    /// </summary>
    [System.Xml.Serialization.XmlElement] public DeadbandState DeadbandStateZ = DeadbandState.Above;
    [System.Xml.Serialization.XmlElement] public float TotalAcceleration = 0f;


    /// <summary>
    /// Attached to <see cref="FlightComputer"/> as <see cref="FlightComputer.Burn"/>.
    /// </summary>
    [System.Xml.Serialization.XmlElement("ManueverPlan")] public BurnPlanData BurnPlanData = new BurnPlanData();
}
