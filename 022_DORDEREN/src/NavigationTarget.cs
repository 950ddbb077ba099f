/*
 * Builds the target's state as seen from the ship: position and velocity relative to the ship's
 * parent body in that body's CCI frame, plus a docking-frame attitude and rotation rate. When
 * target and ship have different parents, both are lifted into the ecliptic frame through their
 * parents' positions and velocities, differenced, and rotated into the ship's CCI. If a target
 * part with a docking port is given, the position is moved to that port.
 */
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Groups ralevant valiables for a navigation target. Quaternians are defined as active transforms into their first frame.
/// </summary>
public struct NavigationTarget
{
    // Orientation of the docking frame wrt CCI
    public required doubleQuat Dock2Cci;

    // Rotation rate of the dock frame
    public required double3 DockFrameRatesCci;

    // CCI vector from ship's parent body to target
    public required double3 PositionCci;

    // CCI velocity of target
    public required double3 VelocityCci;

    public static NavigationTarget? Create(IOrbiter target, Part targetPart, IParentBody myParent, UniverseTime time)
    {
        // No target gives a null result rather than a default value.
        if (target == null)
        {
            return null;
        }

        var cce2Cci = myParent.GetCce2Cci();
        var targetStateVectorsAtTime = target.Orbit.GetStateVectorsAt(time);

        double3 positionCci;
        double3 velocityCci;
        // With a shared parent the target's own CCI state vectors are already relative to the
        // right body.
        if (target.Parent == myParent)
        {
            positionCci = targetStateVectorsAtTime.PositionCci;
            velocityCci = targetStateVectorsAtTime.VelocityCci;
        }
        else
        {
            double3 myParentPositionEcl;
            double3 myParentVelocityEcl;
            // A parent that orbits is sampled at the given time; otherwise its ecliptic position
            // and velocity are read without a time.
            if (myParent is IOrbiter myParentAsOrbiter)
            {
                myParentPositionEcl = myParentAsOrbiter.GetPositionEcl(time);
                myParentVelocityEcl = myParentAsOrbiter.GetVelocityEcl(time);
            }
            else
            {
                myParentPositionEcl = myParent.GetPositionEcl();
                myParentVelocityEcl = myParent.GetVelocityEcl();
            }

            double3 targetParentPositionEcl;
            double3 targetParentVelocityEcl;
            if (target.Parent is IOrbiter targetParentAsOrbiter)
            {
                targetParentPositionEcl = targetParentAsOrbiter.GetPositionEcl(time);
                targetParentVelocityEcl = targetParentAsOrbiter.GetVelocityEcl(time);
            }
            else
            {
                targetParentPositionEcl = target.Parent.GetPositionEcl();
                targetParentVelocityEcl = target.Parent.GetVelocityEcl();
            }

            var parentCci2Cce = target.Parent.GetCci2Cce();
            // E.g. target parent at ecliptic (100,0,0), target at (5,0,0) in its CCI with identity
            // rotation, ship parent at (40,0,0): the relative position is (65,0,0) before rotation
            // into the ship's CCI.
            var targetPositionEcl = targetParentPositionEcl + Double3Ex.Transform(targetStateVectorsAtTime.PositionCci, parentCci2Cce);
            var relativePositionEcl = targetPositionEcl - myParentPositionEcl;
            positionCci = relativePositionEcl.Transform(cce2Cci);

            var targetVelocityEcl = targetParentVelocityEcl + Double3Ex.Transform(targetStateVectorsAtTime.VelocityCci, parentCci2Cce);
            var relativeVelocityEcl = targetVelocityEcl - myParentVelocityEcl;
            velocityCci = relativeVelocityEcl.Transform(cce2Cci);
        }

        var body2Cci = doubleQuat.Concatenate(target.GetBodyFixed2Ecl(), cce2Cci);
        var bodyRates = target.GetBodyRates();

        var dock2Cci = doubleQuat.Identity;
        var dockFramePositionCci = double3.Zero;

        if (targetPart != null)
        {
            var dockingPorts = targetPart.SubtreeModules.Get<DockingPort>();
            // Only the first docking port in the part's subtree is used; without one the dock
            // frame stays identity at the target's origin.
            if (dockingPorts.Length > 0)
            {
                var connector = dockingPorts[0].Connector;
                dock2Cci = connector.Asmb2VehicleAsmb;
                var owningVehicle = targetPart.Tree.OwningVehicle;
                if (owningVehicle != null)
                {
                    // The port offset is measured from the vehicle's center of mass, then rotated
                    // by body2Cci and added to the position below.
                    dockFramePositionCci = connector.PositionVehicleAsmb - owningVehicle.CenterOfMassAsmb;
                }
            }
        }

        return new NavigationTarget
        {
            PositionCci = positionCci + Double3Ex.Transform(dockFramePositionCci, body2Cci),
            VelocityCci = velocityCci,
            Dock2Cci = VehicleReferenceFrameEx.GetDock2Cci(body2Cci, dock2Cci),
            DockFrameRatesCci = VehicleReferenceFrameEx.GetDockFrameRatesCci(body2Cci, bodyRates)
        };
    }
}
