/*
 * Turns a tracking sub-part about the assembly's X axis toward the world sun while the module is
 * deployed, and back to zero while it is retracted or retracting. Update runs each step with
 * deltaTime and limits each change of CurrentAngle to RotationPerSecond times deltaTime, taking
 * the shorter way round the circle. Rotation is rebuilt from CurrentAngle and is null when the
 * angle rests at zero. OnSave and OnLoad persist only the angle, and IsAnimating reports movement
 * of at least 2 degrees.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class SolarTrackingExtension : IKeyframeAnimationExtension
{
    public readonly Degrees RotationPerSecond;
    public readonly string  TrackingSubPartId;

    public double CurrentAngle;
    public bool   IsOccluded;
    public double SunAoA;

    public doubleQuat? Rotation { get; private set; }
    public bool IsAnimating { get; private set; }

    /// <summary>
    /// Two degrees in radians, about 0.0349.
    /// </summary>
    private static readonly double AnimatingAngleThreshold = new Degrees(2.0).ToRadians.Value();
    /// <summary>
    /// Angle at which IsAnimating last fired; small steps accumulate against it until their total
    /// reaches the threshold.
    /// </summary>
    private double                _lastAnimatingAngle;

    public SolarTrackingExtension(Degrees rotationPerSecond, string trackingSubPartId)
    {
        RotationPerSecond  = rotationPerSecond;
        TrackingSubPartId  = trackingSubPartId;
    }

    public void Update(
        KeyframeAnimationModule module,
        float                   timeCurrent,
        IParentBody             parentBody,
        ReadOnlyPhysicsStates   states,
        double                  deltaTime)
    {
        var state = KeyframeAnimationModule.DeriveDeploymentState(module.TimeGoal, timeCurrent);

        // Cleared on every call, so it stays true only for the step that crosses the threshold.
        IsAnimating = false;
        if (state == KeyframeAnimationModule.DeploymentState.Deployed)
        {
            // SunAoA is written even when occluded; an occluded panel holds its angle, but
            // Rotation is still rebuilt below.
            IsOccluded = CheckOcclusion(parentBody, states, module, out SunAoA);
            if (!IsOccluded)
            {
                var subPart = FindTrackingSubPart(module);
                if (subPart is not null)
                {
                    var stellarBody = Universe.CurrentSystem.GetWorldSun();
                    var subPartEcl   = states.VehicleAsmbToEcl(subPart.PositionVehicleAsmb);
                    var sunDirEcl    = (stellarBody.GetPositionEcl() - subPartEcl).Normalized();

                    var asmbFromVehicle = states.VehicleAsmbToEcl(module.Parent.Asmb2VehicleAsmb);
                    // Inverse of the parent's assembly orientation brings the sun direction into
                    // the assembly frame, where the rotation axis is X.
                    var sunDirAsmb      = sunDirEcl.Transform(doubleQuat.Inverse(asmbFromVehicle));

                    // Angle in the Y-Z plane: a sun along +Z gives 0, and along -Y gives +π/2.
                    var targetAngle = Math.Atan2(-sunDirAsmb.Y, sunDirAsmb.Z);
                    var maxStep     = RotationPerSecond.ToRadians.Value() * deltaTime;
                    var delta       = targetAngle - CurrentAngle;
                    // Wraps delta into [-π, π]: target 3.0, current -3.0 gives delta 6.0,
                    // Round(6.0/6.283) = 1, so delta becomes -0.283 and the panel turns the short
                    // way.
                    delta           = delta - (2.0 * Math.PI) * Math.Round(delta / (2.0 * Math.PI));
                    // At 10°/s and deltaTime 0.1, a step moves at most 1°.
                    CurrentAngle   += Math.Clamp(delta, -maxStep, maxStep);
                }
            }
            Rotation = doubleQuat.CreateFromAxisAngle(double3.UnitX, CurrentAngle);
        }
        else if (state is KeyframeAnimationModule.DeploymentState.Retracted
                       or KeyframeAnimationModule.DeploymentState.Retracting)
        {
            var maxStep = RotationPerSecond.ToRadians.Value() * deltaTime;
            var delta   = 0.0 - CurrentAngle;
            delta       = delta - (2.0 * Math.PI) * Math.Round(delta / (2.0 * Math.PI));
            CurrentAngle += Math.Clamp(delta, -maxStep, maxStep);

            // Snapping to exactly zero and clearing Rotation marks the panel as fully stowed.
            if (Math.Abs(CurrentAngle) < 1e-6)
            {
                CurrentAngle = 0.0;
                Rotation     = null;
            }
            else
            {
                Rotation = doubleQuat.CreateFromAxisAngle(double3.UnitX, CurrentAngle);
            }
        }

        if (Math.Abs(CurrentAngle - _lastAnimatingAngle) >= AnimatingAngleThreshold)
        {
            IsAnimating          = true;
            _lastAnimatingAngle  = CurrentAngle;
        }
    }

    public void OnSave(KeyframeAnimationModule.SaveData data)
    {
        data.SolarCurrentAngle = CurrentAngle;
    }

    public void OnLoad(KeyframeAnimationModule.SaveData data, KeyframeAnimationModule module)
    {
        // _lastAnimatingAngle is not restored, so a loaded angle 2° or more from it flags
        // IsAnimating on the next Update.
        CurrentAngle = data.SolarCurrentAngle;
        if (Math.Abs(CurrentAngle) > 1e-6)
            Rotation = doubleQuat.CreateFromAxisAngle(double3.UnitX, CurrentAngle);
        else
            Rotation = null;
    }

    public void DrawMenuInfo()
    {
        Ellatix.ImGuiApi.ImGui.Text($"SolarAngle: {Math.Round(CurrentAngle * 180.0 / Math.PI, 2)}° Occluded: {IsOccluded}");
    }

    /// <summary>
    /// Returns null when the id is null or no sub-part matches.
    /// </summary>
    private Part FindTrackingSubPart(KeyframeAnimationModule module)
    {
        if (TrackingSubPartId is null)
            return null;

        foreach (var sp in module.Parent.SubParts)
            if (sp.Id == TrackingSubPartId)
                return sp;

        return null;
    }

    private bool CheckOcclusion(
        IParentBody           parent,
        ReadOnlyPhysicsStates states,
        KeyframeAnimationModule module,
        out double            sunAoA)
    {
        var subPart = FindTrackingSubPart(module);
        // Without a matching sub-part, the module's parent part is tested instead.
        var target  = subPart ?? module.Parent;

        var stellarBody       = Universe.CurrentSystem.GetWorldSun();
        var originEcl         = states.VehicleAsmbToEcl(target.PositionVehicleAsmb);
        var toTargetFromSunEcl = originEcl - stellarBody.GetPositionEcl();
        var distToSun         = toTargetFromSunEcl.Length();

        var targetEcl  = states.VehicleAsmbToEcl(target.Asmb2VehicleAsmb);
        var normalEcl  = double3.UnitX.Transform(targetEcl);
        // The clamp keeps Acos defined when rounding pushes the dot product just outside ±1.
        sunAoA         = Math.Acos(Math.Clamp(double3.Dot(normalEcl, -toTargetFromSunEcl / distToSun), -1.0, 1.0));

        // A parent that is itself a star has no surface to block sunlight.
        if (parent is StellarBody)
            return false;

        // Occluded when the ray from the sun hits the parent's sphere at a t shorter than the
        // sun-to-target distance.
        var limbRay = new Ray(stellarBody.GetPositionEcl(), toTargetFromSunEcl.Normalized());
        var planet  = new BoundingSphere3D(parent.GetPositionEcl(), parent.MeanRadius);
        if (limbRay.Raycast(planet, out var t, out _) && t < distToSun)
            return true;

        return false;
    }
}
