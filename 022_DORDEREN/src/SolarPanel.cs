/*
 * Defines a solar panel's data template and the runtime module that turns sunlight into power.
 * CreateComponents builds one module per template entry, each with its rated output, mounting
 * rotation and its own PowerManager. OnFullPartCreated then links the first keyframe animation in
 * the part's subtree. Each update, UpdateModules reads deployment from that animation's state and
 * gets sun distance, angle, efficiency and occlusion from IsOccluded, writing them into the
 * panel's new state. DrawStateInfo shows that state in ImGui.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DORDEREN;

public class SolarPanelTemplate : SerializedId, IDataReference
{
    [XmlElement]
    public PowerReference Produced = new(0.0);

    [XmlElement("Transform")]
    public TransformReference Transform = new();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // The base loads first, then the power rating and transform load their own references.
        Produced.OnDataLoad(mod);
        Transform.OnDataLoad(mod);
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create("SolarPanel", Id);

    /// <summary>
    /// Validity depends only on the power rating; the transform is not checked.
    /// </summary>
    public bool IsValid() => Produced.IsValid();
}

public class SolarPanel : ModuleStateful<SolarPanel, SolarPanelState, EmptyStruct, EmptyStruct>, IFlowManagerHost
{
    public required string Id;
    public required Watts Produced;
    public required PowerManager PowerManager;
    public required double3 PositionParentAsmb;
    public required doubleQuat Asmb2ParentAsmb;
    public KeyframeAnimationModule KeyframeAnimationModule;


    public void RecreateManager(PartTree tree)
    {
        // The flow-display flag is kept across the replacement, and the old manager is disposed
        // before the new one is built on Parent.
        bool previousFlowState = PowerManager.ShowFlow;
        PowerManager.Dispose();
        PowerManager = new PowerManager(Parent);
        PowerManager.ShowFlow = previousFlowState;
    }

    public void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) =>
        PowerManager.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

    protected SolarPanel(string templateId) : base(templateId)
    {
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var solarPanel in template.SolarPanels)
        {
            var instance = new SolarPanel(template.Id)
            {
                Id = template.Id,
                Parent = part,
                Produced = new((float)solarPanel.Produced),
                PositionParentAsmb = solarPanel.Transform.PositionValue,
                Asmb2ParentAsmb = solarPanel.Transform.RotationValue,
                PowerManager = new(part)
            };
            part.Modules.Add(instance);
        }
    }

    public override void OnFullPartCreated()
    {
        var animators = Parent.FullPart.SubtreeModules.Get<KeyframeAnimationModule>();
        // Only the first animator is used; with none, the field stays null and the panel counts as
        // always deployed.
        if (animators.Length > 0) KeyframeAnimationModule = animators[0];
    }

    /// <summary>
    /// A deployed panel in sunlight produces its rating times the cosine of the sun's angle. A
    /// panel without a deploy animation counts as deployed.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        // Returns early when no updater exists or it holds no panels.
        if (!TryGetOrCreateFrom(context.Updaters, out var panels) || panels.NumModules <= 0)
            return;

        KeyframeAnimationModule.TryGetOrCreateFrom(context.Updaters, out var animations);
        var parent = context.States.Environment.ClosestParent;
        foreach (var panel in panels.Modules)
        {
            // A panel without an animator is deployed. If it has one but the animation updater is
            // missing, the comparison is against null, so the panel counts as not deployed.
            var deployed = panel.KeyframeAnimationModule is not { } animation
                || animations?.GetReadOnlyStates()[animation.StatesIdx].DeploymentState == KeyframeAnimationModule.DeploymentState.Deployed;
            var occluded = IsOccluded(parent, context.States, panel, out var distanceToSun, out var sunAoA, out var sunEfficiency);

            ref var state = ref panels.GetNewState(panel);
            state.IsOccluded = occluded;
            state.DistanceToSun = distanceToSun;
            state.SunAoA = sunAoA;
            state.SunEfficiency = sunEfficiency;
            state.Active = deployed && !occluded;
            // Output is the rating times sunEfficiency; for example, 100 W at a dot of 0.5 gives
            // 50 W, and a stowed or shadowed panel gives 0 W.
            state.Produced = state.Active ? new Watts(panel.Produced.Value() * (float)sunEfficiency) : new Watts(0f);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out SolarPanelState state, out EmptyStruct fxState)
    {
        state = default;
        fxState = default;
    }

    /// <summary>
    /// Disposes the solar panel's classes.
    /// </summary>
    public override void Dispose()
    {
        PowerManager?.Dispose();
    }

    private static bool IsOccluded(IParentBody parent, ReadOnlyPhysicsStates states, SolarPanel module, out double distanceToSun, out double sunAoA, out double sunEfficiency)
    {
        var part = module.Parent;

        var sun = Universe.CurrentSystem.GetWorldSun();

        // The vector points from the sun to the part's position, so its negated unit form points
        // toward the sun.
        var panelAsmbToEclPosition = states.VehicleAsmbToEcl(part.PositionVehicleAsmb);
        var vectorToSun = panelAsmbToEclPosition - sun.GetPositionEcl();
        distanceToSun = vectorToSun.Length();

        // The panel's facing is its local +X axis, carried through the mount rotation, then the
        // part rotation, then into the ecliptic frame.
        var combinedRotation = doubleQuat.Concatenate(module.Asmb2ParentAsmb, module.Parent.Asmb2VehicleAsmb);
        var panelAsmb2Ecl = states.VehicleAsmbToEcl(combinedRotation);
        var direction = Double3Ex.Transform(double3.UnitX, panelAsmb2Ecl);

        var dot = double3.Dot(direction, -vectorToSun / distanceToSun);
        // The clamp keeps Acos in its domain despite rounding. Efficiency drops negative dots to
        // zero, so a panel facing away with a dot of -0.3 gets 0.
        sunAoA = Math.Acos(Math.Clamp(dot, -1.0, 1.0));
        sunEfficiency = Math.Clamp(dot, 0.0, 1.0);

        // the parent body is a star
        if (parent is StellarBody)
        {
            // Around a star the panel is never shadowed; the angle and efficiency outputs are
            // already set at this point.
            return false;
        }

        // A ray cast from the sun toward the panel is tested against a sphere at the parent's mean
        // radius. A hit nearer than the panel means shadow, and only the closest parent body is
        // tested.
        var ray = new Ray(sun.GetPositionEcl(), Double3Ex.Normalized(vectorToSun));
        var bounding = new BoundingSphere3D(parent.GetPositionEcl(), parent.MeanRadius);
        if (ray.Raycast(bounding, out var distance, out _) && distance < distanceToSun)
        {
            return true;
        }

        return false;
    }

    public void DrawStateInfo(in SolarPanelState state)
    {
        // The same 128-character buffer is reused for each line, with a fresh SpanBuilder each
        // time so earlier text is overwritten.
        Span<char> scratch = stackalloc char[128];
        var sunAoA = new RadianReference(state.SunAoA);

        ImGuiHelper.DrawTextWidget("Panel Active:", state.Active ? "Yes" : "No");
        ImGuiHelper.DrawTextWidget("Occluded:", state.IsOccluded ? "Yes" : "No");

        var sb = new Core.SpanBuilder(scratch);
        DistanceReference.ToNearest(state.DistanceToSun, ref sb);
        ImGuiHelper.DrawTextWidget("Distance to Sun:", sb);
        ImGuiHelper.DrawTextWidget("Sun AoA:", sunAoA.ToStringDegrees(scratch));

        var buildSunEfficiency = new ImString(1, 1) { };
        // The fraction is shown as a percentage with one decimal; for example, 0.876 displays as
        // 87.6%.
        buildSunEfficiency.AppendFormatted(state.SunEfficiency * 100.0, format: ("0.0"));
        buildSunEfficiency.AppendLiteral("%".AsSpan());
        ImGuiHelper.DrawTextWidget("Sun Efficiency:", buildSunEfficiency);

        sb = new Core.SpanBuilder(scratch);
        PowerReference.ToNearest(state.Produced.Value(), ref sb);
        ImGuiHelper.DrawTextWidget("Produced:", sb);
        sb = new Core.SpanBuilder(scratch);
        PowerReference.ToNearest(state.Stored.Value(), ref sb);
        ImGuiHelper.DrawTextWidget("Stored:", sb);
        ImGui.Separator();
    }

    void IFlowManagerHost.OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) =>
        OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);
}
