/*
 * Serializable save record for a vehicle that extends VehicleSaveData with its parent body,
 * analytic and kinematic states, measurements, flight computer, resources, camera view, targeting,
 * control, engine, lighting, ladder and glint settings. Validation and load initialization chain
 * from the base class through each nested data object and reference wrapper in a fixed order.
 * Plain scalars, strings, enums and the spline fields are stored as read, and IsValid does not
 * check them.
 */
using Ellatix.Numerics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
namespace DORDEREN;

public class VehicleData : VehicleSaveData
{
    [XmlElement("ParentBody")]
    public AstronomicalData ParentBody = new AstronomicalData();

    [XmlAttribute("HasLaunched")]
    public bool HasLaunched;

    [XmlElement("AnalyticState")]
    public AnalyticStateData AnalyticState = new AnalyticStateData();

    [XmlElement("KinematicState")]
    public KinematicStateData KinematicState = new KinematicStateData();

    [XmlElement("KinematicMeasurements")]
    public KinematicMeasurementData KinematicMeasurements = new KinematicMeasurementData();

    [XmlElement("FlightComputer")]
    public FlightComputerData FlightComputerData = new FlightComputerData();

    [XmlElement("ResourceManager")]
    public VehicleResourceData ResourceManagerData = new VehicleResourceData();

    [XmlElement("OrbitCameraView")]
    public OrbitCameraViewData OrbitCameraViewData = new OrbitCameraViewData();

    [XmlElement("Region")]
    public VehicleRegion VehicleRegion = VehicleRegion.Surface;

    /// <summary>
    /// Stays an empty string when the element is absent from the XML.
    /// </summary>
    [XmlElement("TargetId")]
    public string TargetId = string.Empty;

    [XmlElement("TargetPartId")]
    public uint TargetPartId = 0;

    [XmlElement("ControlPartId")]
    public uint ControlPartId = 0;

    [XmlElement("ControlConnectorId")]
    public string ControlConnectorId = string.Empty;

    /// <summary>
    /// These wrappers start with the engine off, full throttle (1.0) and lights on unless the XML
    /// supplies other values.
    /// </summary>
    [XmlElement("EngineOn")]
    public BoolReference EngineOn = new BoolReference(false);

    [XmlElement("EngineThrottle")]
    public DoubleReference EngineThrottle = new DoubleReference(1.0);

    /// <summary>
    /// Uses the same EclBody default as NavBallData.Frame.
    /// </summary>
    [XmlElement("NavBallFrame")]
    public VehicleReferenceFrame NavBallFrame = VehicleReferenceFrame.EclBody;

    [XmlElement("LightsOn")]
    public BoolReference LightsOn = new BoolReference(true);

    [XmlAttribute("OnLadder")]
    public bool OnLadder;

    [XmlElement("LadderHostId")]
    public string LadderHostId = string.Empty;

    [XmlElement("LadderPartLocalId")]
    public uint LadderPartLocalId;

    [XmlElement("LadderRailT")]
    public float LadderRailT;

    /// <summary>
    /// XmlSerializer calls ShouldSerialize methods named after members, so while OnLadder is false
    /// none of the four ladder members is written. Loading such XML leaves them at their defaults:
    /// false, empty, 0 and 0.
    /// </summary>
    public bool ShouldSerializeOnLadder() => this.OnLadder;
    public bool ShouldSerializeLadderHostId() => this.OnLadder;
    public bool ShouldSerializeLadderPartLocalId() => this.OnLadder;
    public bool ShouldSerializeLadderRailT() => this.OnLadder;

    [XmlAttribute("DistantGlintUseAutoIrregularity")]
    public bool DistantGlintUseAutoIrregularity = true;

    /// <summary>
    /// The spline fields have no initializer and stay null unless their elements are present in the
    /// XML.
    /// </summary>
    [XmlElement("DistantGlintShapeIrregularity")]
    public CubicHermiteSpline DistantGlintShapeIrregularity;

    [XmlAttribute("DistantGlintUsePresetSpecular")]
    public bool DistantGlintUsePresetSpecular = true;

    [XmlElement("DistantGlintAutoIrregularity")]
    public CubicHermiteSpline DistantGlintAutoIrregularity;

    [XmlElement("DistantGlintSpecular")]
    public CubicHermiteSpline DistantGlintSpecular;

    /// <summary>
    /// The base checks run first and short-circuit the rest; only the nested objects and wrappers
    /// are checked here.
    /// </summary>
    public override bool IsValid()
        => base.IsValid()
        && ParentBody.IsValid()
        && AnalyticState.IsValid()
        && KinematicState.IsValid()
        && KinematicMeasurements.IsValid()
        && FlightComputerData.IsValid()
        && ResourceManagerData.IsValid()
        && OrbitCameraViewData.IsValid()
        && EngineOn.IsValid()
        && EngineThrottle.IsValid()
        && LightsOn.IsValid();

    public override void OnDataLoad(Mod mod)
    {
        // The base load runs before the members, which then load in the same order that IsValid
        // checks them.
        base.OnDataLoad(mod);
        ParentBody.OnDataLoad(mod);
        AnalyticState.OnDataLoad(mod);
        KinematicState.OnDataLoad(mod);
        KinematicMeasurements.OnDataLoad(mod);
        FlightComputerData.OnDataLoad(mod);
        ResourceManagerData.OnDataLoad(mod);
        OrbitCameraViewData.OnDataLoad(mod);
        EngineOn.OnDataLoad(mod);
        EngineThrottle.OnDataLoad(mod);
        LightsOn.OnDataLoad(mod);
    }
}
