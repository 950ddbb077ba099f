using System;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public class MagneticScoopTemplate : SerializedId, IDataReference
{
    /// <summary>
    /// The radius about the scoop's position over which it intercepts incoming gas: its entrance
    /// aperture.
    /// </summary>
    [XmlElement] public DistanceReference CaptureRadius = new DistanceReference(1000000.0); // 1000 km

    /// <summary>
    /// The chemical species of the propellant scooped.
    /// </summary>
    [XmlElement] public SerializedReference Collects = new SerializedReference("H2(l)");

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        CaptureRadius.OnDataLoad(mod);
        Collects.OnDataLoad(mod);
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create(["MagneticScoop", Id]);

    /// <summary>
    /// The scoop is valid only if both the radius and the collected species resolve.
    /// </summary>
    public new bool IsValid() => CaptureRadius.IsValid() && Collects.IsValid();
}

/// <summary>
/// A magnetic scoop that captures gas it passes through as propellant.
/// The scoop's field can be switched off.
/// </summary>
public class MagneticScoop : ModuleStateful<MagneticScoop, MagneticScoopState, EmptyStruct, EmptyStruct>
{
    /// <summary>
    /// The propellant mass delivered per batch.
    /// </summary>
    private const double DELIVERY_MASS = 1.0;

    /// <summary>The entrance radius about the scoop, in meters.</summary>
    public required double CaptureRadius;

    /// <summary>The propellant the scoop collects.</summary>
    public required SubstancePhase Collects;

    /// <summary>The scoop's entrance area, in square meters: the disc swept by its capture radius.</summary>
    public double CaptureArea => System.Math.PI * CaptureRadius * CaptureRadius;

    public bool IsOn = true;

    protected MagneticScoop(string templateId) : base(templateId)
    {
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var scoopTemplate in template.MagneticScoops)
        {
            part.Modules.Add(new MagneticScoop(template.Id)
            {
                Parent = part,
                CaptureRadius = (double)scoopTemplate.CaptureRadius,
                Collects = SubstanceLibrary.GetSubstancePhaseOrThrow(
                    scoopTemplate.Collects.Hash, scoopTemplate.Collects.Id),
            });
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out MagneticScoopState state, out EmptyStruct fxState)
    {
        state = default;
        fxState = default;
    }

    /// <summary>
    /// The mass captured per second: gas density times the entrance area times the speed
    /// through it.
    /// </summary>
    public static double CollectionRate(double gasDensity, double captureArea, double speed)
        => gasDensity * captureArea * speed;

    /// <summary>
    /// True when the parent is a star or an independent root.
    /// </summary>
    public static bool IsInInterstellarGas(IParentBody parent)
#pragma warning disable CS0618
        => parent is StellarBody or IIndependentRoot;
#pragma warning restore CS0618

    /// <summary>
    /// Draws the scoop's field switch, capture radius and collection rate.
    /// </summary>
    public void DrawStateInfo(in MagneticScoopState state)
    {
        // A 128-char stack buffer is reused for both values, so each formatted text must fit
        // within it.
        Span<char> vb = stackalloc char[128];

        ImGuiHelper.BeginColumns(2);
        ImGuiHelper.DrawCheckbox("Scoop Field"u8, ref IsOn);
        ImGuiHelper.EndColumns();

        var value = new Core.SpanBuilder(vb);
        DistanceReference.ToNearest(CaptureRadius, ref value);
        ImGuiHelper.DrawTextWidget("Capture Radius:"u8, value);

        // A new builder resets the buffer; otherwise the rate would be appended after the radius.
        value = new Core.SpanBuilder(vb);
        MassRateReference.ToNearest(state.CollectionRate, ref value);
        ImGuiHelper.DrawTextWidget("Collecting:"u8, value);
    }
}
