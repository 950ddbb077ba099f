/*
 * Defines a sun-tracking module that turns toward the sun's angle at a limited rate.
 * CreateComponents makes one tracker per template entry, plus one more when the part instance
 * carries its own tracker template. Each update, IsOccluded measures the angle between the part's
 * +X axis and the sun and tests shadow by the closest parent body. When the part is lit,
 * UpdateModules moves CurrentAngle toward that angle by at most one rate step, and DrawStateInfo
 * shows the result in ImGui.
 */
using CommunityToolkit.HighPerformance;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace DORDEREN;

public class SolarTrackerTemplate : SerializedId, IDataReference
{
    [XmlAttribute("RotationDegreesPerSecond")]
    public float RotationDegreesPerSecond = 0.0f;

    [XmlElement("ExcludeSubPart")]
    public List<string> ExcludeSubPartIds = new();

    public override SerializedId Populate() => this;
    public override TableString.Row ToRow() => TableString.Row.Create("SolarTracker", Id);
    public bool IsValid() => true;
}

public class SolarTracker : ModuleStateful<SolarTracker, SolarTrackerState, EmptyStruct, EmptyStruct>
{
    public required string Id;
    public required Degrees RotationPerSecond;
    public HashSet<string> ExcludeSubPartIds = new();

    protected SolarTracker(string templateId) : base(templateId)
    {
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var solarTracker in template.SolarTrackers)
            CreateModule(part, solarTracker);

        // The instance can be null; when it carries a tracker, that module is added after the
        // template ones.
        if (instance is not null && instance.SolarTracker is not null)
            CreateModule(part, instance.SolarTracker);
    }

    private static void CreateModule(Part part, SolarTrackerTemplate template)
    {
        var tracker = new SolarTracker(template.Id)
        {
            Id = template.Id,
            Parent = part,
            RotationPerSecond = new(template.RotationDegreesPerSecond),
        };

        // The HashSet drops repeated ids.
        foreach (var id in template.ExcludeSubPartIds)
            tracker.ExcludeSubPartIds.Add(id);

        part.Modules.Add(tracker);
    }

    /// <summary>
    /// In sunlight a tracker turns its angle toward the sun's angle of attack, at most its rate per
    /// second.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        if (!TryGetOrCreateFrom(context.Updaters, out var trackers) || trackers.NumModules <= 0)
            return;

        var parent = context.States.Environment.ClosestParent;
        foreach (var tracker in trackers.Modules)
        {
            var occluded = IsOccluded(parent, context.States, tracker, out var sunAoA);
            ref var state = ref trackers.GetNewState(tracker);
            state.IsOccluded = occluded;
            state.SunAoA = sunAoA;
            state.Active = !occluded;
            if (!occluded)
            {
                // The step is the rate in radians times the frame time; at 10°/s and 0.5 s that is
                // about 0.0873 rad. A gap of 0.5 rad closes by 0.0873, while a gap of 0.05 rad is
                // reached exactly. While shadowed, the angle holds.
                var step = tracker.RotationPerSecond.ToRadians.Value() * context.DeltaTime;
                state.CurrentAngle += Math.Clamp(sunAoA - state.CurrentAngle, -step, step);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out SolarTrackerState state, out EmptyStruct fxState)
    {
        state = default;
        fxState = default;
    }

    private static bool IsOccluded(IParentBody parent, ReadOnlyPhysicsStates states, SolarTracker module, out double sunAoA)
    {
        var part = module.Parent;

        var sun = Universe.CurrentSystem.GetWorldSun();

        var panelAsmbToEclPosition = states.VehicleAsmbToEcl(part.PositionVehicleAsmb);
        var vectorToSun = panelAsmbToEclPosition - sun.GetPositionEcl();
        double distanceToSun = vectorToSun.Length();

        // Uses only the part's own rotation, with no separate mount rotation as the panel module
        // has.
        var combinedRotation = part.Asmb2VehicleAsmb;
        var panelAsmb2Ecl = states.VehicleAsmbToEcl(combinedRotation);
        var direction = Double3Ex.Transform(double3.UnitX, panelAsmb2Ecl);

        var dot = double3.Dot(direction, -vectorToSun / distanceToSun);
        // Acos returns 0 to π, so the target angle is never negative; CurrentAngle starts from the
        // default 0.
        sunAoA = Math.Acos(Math.Clamp(dot, -1.0, 1.0));

        // the parent body is a star
        if (parent is StellarBody)
        {
            // Around a star the tracker is never shadowed; sunAoA is already set.
            return false;
        }

        // A ray cast from the sun toward the part is tested against the parent's mean-radius
        // sphere. A hit closer than the part means shadow.
        var ray = new Ray(sun.GetPositionEcl(), Double3Ex.Normalized(vectorToSun));
        var bounding = new BoundingSphere3D(parent.GetPositionEcl(), parent.MeanRadius);
        if (ray.Raycast(bounding, out var distance, out _) && distance < distanceToSun)
        {
            return true;
        }

        return false;
    }

    public void DrawStateInfo(in SolarTrackerState state)
    {
        Span<char> scratch = stackalloc char[128];
        var sunAoA = new RadianReference(state.SunAoA);

        ImGuiHelper.DrawTextWidget("Panel Active:", state.Active ? "Yes" : "No");
        ImGuiHelper.DrawTextWidget("Occluded:", state.IsOccluded ? "Yes" : "No");

        ImGuiHelper.DrawTextWidget("Sun AoA:", sunAoA.ToStringDegrees(scratch));
        var currentAngle = new RadianReference(state.CurrentAngle);
        ImGuiHelper.DrawTextWidget("CurrentAngle:", currentAngle.ToStringDegrees(scratch));
    }
}
