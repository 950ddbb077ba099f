/*
 * Draws an ImGui window each frame for inspecting and tuning the parachutes of the controlled
 * vehicle. The window keeps one selected chute across frames and re-checks it against the
 * vehicle's current Parachute modules before anything reads it. Per-chute tuning is edited by ref
 * straight into the selected chute's Tuning, and global cloth-solver tuning is edited by ref into
 * ChuteClothTuning.Current, so every drag changes live values with no apply step. Some values only
 * matter after the cloth is rebuilt, which the Reapply Cloth button forces. The global tuning can
 * be exported to the clipboard as C# source.
 */
using System.Diagnostics.CodeAnalysis;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class ChuteTuningWindow : ImGuiWindow, IStaticWindow
{
    /// <summary>
    /// The default size is 480 by 800.
    /// </summary>
    private static readonly float2 DefaultWindowSize = new(480f, 800f);
    
    /// <summary>
    /// Persists between frames and is reconciled with the vehicle's chute list at the start of each
    /// DrawContent.
    /// </summary>
    private Parachute? _selected;
    
    public ChuteTuningWindow() : base(DefaultWindowSize, false, false)
    {
        SetWindowTitle("Parachute Tuning");
    }

    public override void DrawContent(Viewport viewport)
    {
        var vehicle = Program.ControlledVehicle;
        // With no controlled vehicle the span is default and therefore empty, which makes
        // EnsureSelectionValid clear the selection.
        var chutes = vehicle != null ? vehicle.Parts.Modules.Get<Parachute>() : default;
        
        // Must run before the draw calls below, since they all act on _selected and would
        // otherwise keep editing a chute no longer in the list.
        EnsureSelectionValid(chutes);
        
        DrawLiveState(chutes);
        ImGui.Separator();
        DrawCommands();
        ImGui.Separator();
        DrawPhysicsTuning();
        ImGui.Separator();
        DrawClothTuning();
    }

    /// <summary>
    /// Keeps the current selection only if the same instance, compared by reference, is still in
    /// the list. Otherwise it falls back to the first chute, or to null when the list is empty. For
    /// example, if the selected chute leaves the module list, selection moves to chutes[0].
    /// </summary>
    private void EnsureSelectionValid(Span<Parachute> chutes)
    {
        if (_selected != null)
        {
            var found = false;
            for (var i = 0; i < chutes.Length; i++)
            {
                if (!ReferenceEquals(chutes[i], _selected))
                {
                    continue;
                }

                found = true;
                break;
            }

            if (found)
            {
                return;
            }
        }

        _selected = chutes.Length > 0 ? chutes[0] : null;
    }

    private void DrawCommands()
    {
        ImGui.TextDisabled("Commands (selected chute)");
        
        var chute = _selected;
        if (chute == null)
        {
            ImGui.TextWrapped("Select a chute above.");
            return;
        }

        if (ImGui.Button("Deploy"))
        {
            chute.Deploy();
        }

        ImGui.SameLine();
        if (ImGui.Button("Cut"))
        {
            chute.CutAway();
        }

        // The rip and line-break buttons are only drawn while the chute still has a canopy to
        // lose.
        if (chute.HasCanopy)
        {
            ImGui.SameLine();
            if (ImGui.Button("Force Rip"))
            {
                chute.LoseCanopy(ChuteState.Ripped);
            }

            ImGui.SameLine();
            if (ImGui.Button("Force Line-Break"))
            {
                chute.LoseCanopy(ChuteState.SeveredLines);
            }
        }

        ImGui.SameLine();
        // ImGui.Button is evaluated first so the button is drawn every frame, whatever the state.
        // The click only acts while Reefed, and it works by advancing the elapsed reef time to the
        // configured duration rather than by setting the state directly.
        if (ImGui.Button("Disreef Now") && chute.State == ChuteState.Reefed)
        {
            chute.ReefElapsedS = chute.Tuning.ReefDurationS;
        }
    }

    private void DrawPhysicsTuning()
    {
        ImGui.TextDisabled("Physics Tuning (selected chute)");
        
        var chute = _selected;
        if (chute == null)
        {
            ImGui.TextWrapped("Select a chute above.");
            return;
        }

        // Taken as a ref so that every DragFloat below writes straight into the chute's own Tuning
        // storage.
        ref var t = ref chute!.Tuning;
        
        // Diameter is edited on a local copy instead of by ref, so a new value reaches the chute
        // only through SetDiameter, and only when DragFloat reports a change.
        var diameter = t.DiameterM;
        if (ImGui.DragFloat("Diameter (m)", ref diameter, 0.05f, t.MinDiameterM, t.MaxDiameterM))
        {
            // Auto-derives Area/RefMass/PinMass. Rest lengths and canopy node
            // placement are baked at acquire time, so this change only lands on
            // the next acquire - use Reapply Cloth to force one now.
            chute.SetDiameter(diameter);
        }

        // Builds the summary line in a 256-char stack buffer, avoiding a string allocation every
        // frame. For example, a canopy mass of 12.34 and a range of 5 to 30 gives "Canopy mass
        // 12.3 kg   Range 5 - 30 m".
        Span<char> summaryBuf = stackalloc char[256];
        var builder = new Core.SpanBuilder(summaryBuf);
        builder.Append("Canopy mass ".AsSpan());
        builder.Append(chute.CanopyMassKg, "F1".AsSpan());
        builder.Append(" kg   Range ".AsSpan());
        builder.Append(t.MinDiameterM, "F0".AsSpan());
        builder.Append(" - ".AsSpan());
        builder.Append(t.MaxDiameterM, "F0".AsSpan());
        builder.Append(" m".AsSpan());
        ImGui.TextDisabled(builder);

        // The last two arguments of each DragFloat are the drag bounds. Here the reef ratio is
        // kept between 0.05 and 1.
        ImGui.DragFloat("Reef Ratio", ref t.ReefRatio, 0.005f, 0.05f, 1f);
        Tooltip("Weak point: canopy surface area presented to the air while reefed, as a fraction of full."u8);

        ImGui.DragFloat("Reef Duration (s)", ref t.ReefDurationS, 0.05f, 0f, 30f);
        ImGui.DragFloat("Deploy Altitude (m)", ref t.DeployAltitudeM, 1.0f, 0f, 10000f);
        ImGui.DragFloat("G Limit", ref t.GLimit, 1.0f, 1f, 50f);

        ImGui.DragFloat("Cd Full", ref t.CdFull, 0.005f, 0f, 2f);
        Tooltip("Aerodynamic drag coefficient once fully inflated."u8);

        ImGui.DragFloat("Fill Rate K", ref t.FillRateK, 0.01f, 0.1f, 5f);
        Tooltip("Inflation speed; higher fills faster on entering the airstream."u8);

        ImGui.DragFloat("Leak Fraction", ref t.LeakFraction, 0.005f, 0f, 0.5f);
        Tooltip("Rate at which a deflating canopy bleeds its pressure (Fill) away."u8);

        ImGui.DragFloat("Burst Pressure (Pa)", ref t.BurstPressurePa, 50f, 0f, 100000f);
        ImGui.DragFloat("Line Rating (N)", ref t.LineRatingN, 500f, 0f, 2_000_000f);
        ImGui.DragFloat("Line Length (m)", ref t.RiserLengthM, 0.1f, 1f, 100f);

        ImGui.DragFloat("Angular Damping (Nms)", ref t.AngularDampingNms, 500f, 0f, 1_000_000f);
        Tooltip("Rotational drag coefficient applied across the canopy surface; 0 disables."u8);

        ImGui.DragFloat("Q Sustain (Pa)", ref t.QSustainPa, 0.5f, 1f, 200f);
        Tooltip("Dynamic pressure below which the canopy can't sustain fill; a landed/becalmed chute deflates toward this equilibrium."u8);

        ImGui.DragFloat("Mortar Velocity (m/s)", ref t.MortarVelocityMps, 0.25f, 0f, 60f);
        Tooltip("Initial cloth velocity along the mount's outward normal when the chute fires, throwing the packed bundle clear of the vehicle."u8);

        if (chute.HasCanopy)
        {
            // The cloth is released before a new acquire is requested, so the next acquire builds
            // from the chute's current tuning.
            if (ImGui.Button("Reapply Cloth"))
            {
                ChuteClothSystem.ReleaseImmediate(chute);
                ChuteClothSystem.RequestAcquire(chute);
            }
            Tooltip("Diameter/Line Length changes only bake in on the next acquire (rest lengths are baked at acquire time) - use this to force one."u8);
        }
    }

    private void DrawClothTuning()
    {
        ImGui.TextDisabled("Cloth Solver Tuning (global)");

        // Reset and the copy run before the ref at t is taken further down, so the sliders drawn
        // in the same frame already show the reset values.
        if (ImGui.Button("Reset to Defaults"))
        {
            ChuteClothTuning.Current = ChuteClothTuning.Default;
        }

        ImGui.SameLine();
        if (ImGui.Button("Copy as C#"))
        {
            CopyAsCSharp(in ChuteClothTuning.Current);
        }

        ImGui.Separator();
        ImGui.Text("Debug Rendering");
        // These debug toggles are static fields edited by ref, so they apply to every chute rather
        // than just the selected one.
        ImGui.Checkbox("Debug Draw Cloth", ref Parachute.DebugDrawCloth);
        ImGui.SameLine();
        ImGui.DragFloat("Arrow Scale", ref ChuteClothDebugRender.ArrowScale, 0.05f, 0.1f, 5f);
        ImGui.SameLine();
        ImGui.Checkbox("Draw Terrain Grid", ref ChuteClothDebugRender.DrawTerrainGrid);
        Tooltip("Draws the terrain patch the cloth actually collides against, in green. If it doesn't sit on the visible ground, the Ccf -> chute-local snapshot is off."u8);

        ImGui.Separator();
        // A ref to the shared global tuning, so edits below affect every chute's cloth, not only
        // the selected one.
        ref var t = ref ChuteClothTuning.Current;

        ImGui.DragFloat("Attractor Gain", ref t.AttractorGain, 0.5f, 0f, 200f);
        Tooltip("Spring gain pulling cloth nodes toward the analytic (attractor) inflated pose."u8);

        ImGui.DragFloat("Attractor Damping", ref t.AttractorDamping, 0.1f, 0f, 50f);
        Tooltip("Damping on the attractor spring. Default keeps the critically-damped 2*sqrt(gain) ratio but is tunable independently."u8);

        ImGui.DragFloat("Pressure Gain", ref t.PressureGain, 1f, 0f, 500f);
        Tooltip("Scales canopy internal pressure accel with dynamic pressure (QLocal / ReferenceQ)."u8);

        ImGui.DragFloat("Min Inflated Accel", ref t.MinInflatedAccel, 1f, 0f, 200f);
        Tooltip("Floor on pressure accel so a fully-filled canopy stays inflated even at low descent q."u8);

        ImGui.DragFloat("Aero Gain", ref t.AeroGain, 0.001f, 0f, 1f);
        Tooltip("Scales the aerodynamic drag accel applied to canopy-facing nodes."u8);

        ImGui.DragFloat("Damping Rate (1/s)", ref t.DampingRate, 0.05f, 0f, 10f);
        Tooltip("Velocity decay rate, applied as exp(-rate*dt): substep-size invariant, unlike a per-substep constant factor. Keep low - it's a numerical-hygiene floor, not the primary damping (see Air Drag Rate)."u8);

        ImGui.DragFloat("Air Drag Rate (1/s)", ref t.AirDragRate, 0.1f, 0f, 20f);
        Tooltip("Exact-exponential relaxation of node velocity toward the local air velocity. The primary physical damping - cloth in air is overwhelmingly air-damped. Ramps to this full rate by Reference Q For Drag and stays there above it; 0 at vacuum, independent of Aero Gain."u8);

        ImGui.DragFloat("Reference Q For Drag", ref t.ReferenceQForDrag, 5f, 50f, 2000f);
        Tooltip("The QLocal at which Air Drag Rate reaches full strength (linear ramp from 0 at vacuum). Lower this to restore low-q damping without touching high-q behavior."u8);

        ImGui.DragFloat("Substep Displacement Fraction", ref t.SubstepDisplacementFraction, 0.005f, 0.01f, 1f);
        Tooltip("Trust-region cap on a single substep's displacement, as a fraction of canopy diameter. Guards against a single dynamic substep flinging a node."u8);

        ImGui.DragFloat("Pin Distance Factor", ref t.PinDistanceFactor, 0.01f, 1f, 5f);
        Tooltip("Multiplies (line length + diameter) for the max distance any node may sit from the pin. Guards against runaway line stretch."u8);

        ImGui.DragFloat("Min Attractor Fill Scale", ref t.MinAttractorFillScale, 0.005f, 0.01f, 1f);
        Tooltip("Floor on the canopy attractor scale at low Fill, so the lattice never collapses to a point."u8);

        ImGui.DragFloat("Ground Shrug Accel (m/s^2)", ref t.GroundShrugAccel, 0.05f, 0f, 10f);
        Tooltip("Sideways nudge on a grounded deflating canopy so it drapes beside the vessel instead of on top. 0 disables."u8);

        ImGui.DragFloat("Neighbor Canopy Proxy Scale", ref t.NeighborCanopyProxyScale, 0.01f, 0.1f, 1f);
        Tooltip("Collision sphere size for clustered neighbor canopies as a fraction of their radius. Under 1 lets hems press together and merge; 1 keeps whole canopies apart and churns contacts."u8);

        ImGui.Separator();
        ImGui.TextDisabled("Bepu Backend");

        // The Bepu settings below are written into the same global tuning as the sliders above.
        ImGui.DragFloat("Bepu Structural Hz", ref t.BepuStructuralHz, 0.25f, 1f, 30f);
        Tooltip("Spring frequency for structural (direct neighbor) constraints. Higher = stiffer, less stretch."u8);

        ImGui.DragFloat("Bepu Shear Hz", ref t.BepuShearHz, 0.25f, 0.5f, 30f);
        Tooltip("Spring frequency for diagonal shear constraints. Controls how much the canopy resists skewing."u8);

        ImGui.DragFloat("Bepu Bend Hz", ref t.BepuBendHz, 0.25f, 0.5f, 30f);
        Tooltip("Spring frequency for bend (skip-neighbor) constraints. Controls canopy stiffness against folding."u8);

        ImGui.DragFloat("Bepu Damping Ratio", ref t.BepuDampingRatio, 0.1f, 0f, 100f);
        Tooltip("Spring damping ratio shared by the structural/shear/bend constraints. 1 = critically damped; raise this if a settled canopy hums instead of sleeping. Heavy damping (default 40) is intentional for canopy cloth - values below ~10 read as jelly."u8);

        ImGui.Checkbox("Bepu Self Collision", ref t.BepuSelfCollision);
        Tooltip("Lets canopy nodes collide with each other, stopping the cloth folding through itself. Costs extra broadphase pairs."u8);

        ImGui.DragFloat("Bepu Contact Friction", ref t.BepuContactFriction, 0.01f, 0f, 2f);
        Tooltip("Bepu's Coulomb friction coefficient (0 = frictionless, unbounded above)."u8);

        ImGui.DragFloat("Bepu Node Radius (reapply)", ref t.BepuNodeRadius, 0.002f, 0.002f, 0.1f);
        Tooltip("Canopy node collision sphere radius, as a FRACTION OF CANOPY DIAMETER. Must stay under pi*ReefRatio/(2*Spokes) (~0.039 at ReefRatio 0.4) or the reefed hem's own nodes overlap and hold the canopy open. Baked into the bepu sim at build time - only takes effect on Reapply Cloth / redeploy, not live."u8);

        ImGui.DragFloat("Bepu Line Node Radius (reapply)", ref t.BepuLineNodeRadius, 0.001f, 0.001f, 0.05f);
        Tooltip("Suspension line / riser node collision radius, as a FRACTION OF CANOPY DIAMETER. Kept well below the canopy's because the line chains converge on the confluence - too large and they shove each other apart, bowing the lines outward when reefed. Baked into the bepu sim at build time - only takes effect on Reapply Cloth / redeploy, not live."u8);

        // Stored as a float so DragFloat can edit it. The step of 1 keeps drags moving in whole
        // iterations.
        ImGui.DragFloat("Bepu Velocity Iterations (reapply)", ref t.BepuVelocityIterations, 1f, 1f, 16f);
        Tooltip("Solver velocity iterations per substep; rounds down to an int at sim build time. Baked into the bepu sim at build time - only takes effect on Reapply Cloth / redeploy, not live."u8);

        ImGui.TextDisabled("(reapply) knobs only take effect once Reapply Cloth (or a redeploy) rebuilds the bepu sim with these values."u8);
    }

    /// <summary>
    /// Attaches the text to whichever widget was drawn last, so it must be called directly after
    /// the control it describes.
    /// </summary>
    private static void Tooltip(ReadOnlySpan<byte> text)
    {
        if (ImGuiDorderenEx.IsItemHovered())
        {
            ImGui.SetTooltip(text);
        }
    }

    /// <summary>
    /// Maps the two known modes to labels, and any other enum value to "Unknown".
    /// </summary>
    private static ReadOnlySpan<char> ClothModeLabel(ChuteClothMode mode) => mode switch
    {
        ChuteClothMode.Dynamic => "Dynamic",
        ChuteClothMode.Off => "Off",
        _ => "Unknown",
    };

    /// <summary>
    /// The "R" format with invariant culture keeps a '.' decimal separator under any locale and
    /// round-trips the value exactly. The "f" suffix turns it into a float literal, so 0.4 becomes
    /// "0.4f" and 1 becomes "1f".
    /// </summary>
    private static string FormatField(float value) =>
        value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f";

    /// <summary>
    /// Uses a $$ raw string so single braces in the generated initializer stay literal and only
    /// double braces interpolate. The bool is written out by hand because bool.ToString would
    /// produce "True", which is not a valid C# literal. The output is a full Default property that
    /// can be pasted back into source.
    /// </summary>
    private static void CopyAsCSharp(in ChuteClothTuning t)
    {
        var text =
$$"""
public static ChuteClothTuning Default => new()
{
    AttractorGain = {{FormatField(t.AttractorGain)}},
    AttractorDamping = {{FormatField(t.AttractorDamping)}},
    PressureGain = {{FormatField(t.PressureGain)}},
    MinInflatedAccel = {{FormatField(t.MinInflatedAccel)}},
    AeroGain = {{FormatField(t.AeroGain)}},
    DampingRate = {{FormatField(t.DampingRate)}},
    AirDragRate = {{FormatField(t.AirDragRate)}},
    ReferenceQForDrag = {{FormatField(t.ReferenceQForDrag)}},
    SubstepDisplacementFraction = {{FormatField(t.SubstepDisplacementFraction)}},
    PinDistanceFactor = {{FormatField(t.PinDistanceFactor)}},
    MinAttractorFillScale = {{FormatField(t.MinAttractorFillScale)}},
    GroundShrugAccel = {{FormatField(t.GroundShrugAccel)}},
    NeighborCanopyProxyScale = {{FormatField(t.NeighborCanopyProxyScale)}},
    BepuStructuralHz = {{FormatField(t.BepuStructuralHz)}},
    BepuShearHz = {{FormatField(t.BepuShearHz)}},
    BepuBendHz = {{FormatField(t.BepuBendHz)}},
    BepuDampingRatio = {{FormatField(t.BepuDampingRatio)}},
    BepuNodeRadius = {{FormatField(t.BepuNodeRadius)}},
    BepuLineNodeRadius = {{FormatField(t.BepuLineNodeRadius)}},
    BepuVelocityIterations = {{FormatField(t.BepuVelocityIterations)}},
    BepuSelfCollision = {{(t.BepuSelfCollision ? "true" : "false")}},
    BepuContactFriction = {{FormatField(t.BepuContactFriction)}},
};
""";
        ImGui.SetClipboardText(text);
    }
}
