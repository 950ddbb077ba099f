/*
 * Root exhaust template, loaded from XML and registered by Id in a shared collection so references
 * can find it with Get. OnDataLoad completes the setting groups, supplies ease-in and ease-out
 * transients when none are given, and builds their animation data. It then registers the template
 * and stores its list position as the LUT id used for shader coordinates.
 */
using System.Numerics;
using System.Xml.Serialization;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

public class VolumetricExhaustTemplate : SerializedId, IKeyed
{
    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlElement("LengthWeights")]
    public LengthWeights LengthWeights;

    [XmlElement("Absorption")]
    public Absorption Absorption;

    [XmlElement("Emission")]
    public Emission Emission;

    [XmlElement("Noise")]
    public Noise Noise;

    [XmlElement("Quality")]
    public Quality Quality;

    [XmlElement("StartupTransient")]
    public Transient StartupTransient;

    [XmlElement("ShutdownTransient")]
    public Transient ShutdownTransient;
    
    [XmlElement("PressureModifiers")]
    public PressureModifiers PressureModifiers;

    [XmlElement("ThrottleModifiers")]
    public ThrottleModifiers ThrottleModifiers;

    internal static readonly SerializedCollection<VolumetricExhaustTemplate> References = new("exhaustTemplates");

    private int _animationLutId;
    public int AnimationLutId => _animationLutId;

    private static void Register(VolumetricExhaustTemplate exhaustTemplate) => References.Register(exhaustTemplate);

    public static VolumetricExhaustTemplate Get(string id) => References.Find(KeyHash.Make(id));

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(["exhaust", "VolumetricExhaustTemplate", Id]);
    }

    public bool IsValid() => this.LengthWeights.IsValid() && this.Absorption.IsValid() && this.Emission.IsValid() && this.Noise.IsValid();

    /// <summary>
    /// In a preload pass only the base data loads; the child groups, transients and registration
    /// wait for the full load.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (mod.Preload)
            return;

        this.LengthWeights.OnDataLoad(mod);
        this.Absorption.OnDataLoad(mod);
        this.Emission.OnDataLoad(mod);
        this.Noise.OnDataLoad(mod);

        // Default transients if not defined
        if (StartupTransient == null)
        {
            StartupTransient = Transient.EaseIn(mod);
        }

        if (ShutdownTransient == null)
        {
            ShutdownTransient = Transient.EaseOut(mod);
        }

        StartupTransient.OnDataLoad(mod);
        ShutdownTransient.OnDataLoad(mod);
        BuildAnimationData();

        Register(this);
        // Position in the registration list, so ids follow load order; BuildTemplateData turns it
        // into LUT coordinates.
        _animationLutId = References.GetList().FindIndex(x => x == this);
    }

    /// <summary>
    /// Also called from OnSettingsChanged; rebuilds the animation data of both transients.
    /// </summary>
    public void BuildAnimationData()
    {
        this.StartupTransient?.BuildAnimationData();
        this.ShutdownTransient?.BuildAnimationData();
    }
}
