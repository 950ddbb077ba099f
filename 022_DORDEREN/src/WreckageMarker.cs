using System.Numerics;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Marks a vehicle that has broken up.
/// </summary>
public sealed class WreckageMarker : IFollowable
{
    /// <summary>
    /// Only values copied from the vehicle are kept, so the marker does not depend on the vehicle
    /// after breakup.
    /// </summary>
    private readonly string _id;
    private readonly IParentBody _parent;
    private readonly double _meanRadius;
    private readonly OrbitView _orbitView;
    private readonly bool _surfaceRelative;

    // Position of the vehicle at the time of breakup
    private readonly double3 _fixedCcf;
    private readonly Orbit _orbit;

    /// <summary>
    /// Gets the reason for breakup.
    /// </summary>
    public VehicleDestructionCause Cause { get; }

    /// <summary>
    /// Returns true if the camera is active and following a <see cref="WreckageMarker"/>
    /// whose <see cref="VehicleDestructionCause"/> is <paramref name="cause"/>.
    /// </summary>
    public static bool IsFollowedWithCause(VehicleDestructionCause cause)
    {
        // False whenever the camera follows anything other than a WreckageMarker, even if a cause
        // matches.
        return Program.GetCamera().Following is WreckageMarker wreckage
               && wreckage.Cause == cause;
    }

    /// <summary>
    /// Records the state of a vehicle at breakup.
    /// </summary>
    public WreckageMarker(
        Vehicle vehicle,
        VehicleDestructionCause cause
    )
    {
        _id = vehicle.Id;
        _parent = vehicle.Parent;
        _meanRadius = vehicle.MeanRadius;

        Cause = cause;
        // The vehicle's bubble frame at breakup decides how the marker moves: either fixed to the
        // rotating parent or along its captured orbit.
        _surfaceRelative = BubbleFrameEx.IsCcf(vehicle.BubbleOrigin.BubFrame);
        // Stored in the parent's fixed frame so that a surface marker turns with the body; every
        // query rotates it back into CCE.
        _fixedCcf = Double3Ex.Transform(vehicle.GetPositionCce(), _parent.GetCce2Ccf());
        _orbit = vehicle.Orbit;

        // We use our own OrbitView rather than that of the vehicle. This is to ensure
        // that the vehicle does not follow us and drag the follow marker around.
        _orbitView = new OrbitView(vehicle.OrbitView.ReferenceFrame);
        _orbitView.Copy(vehicle.OrbitView);
        _orbitView.OffsetPart = null;
        // The camera frame matches how the position is tracked: Surface for a fixed point, Orbit
        // otherwise.
        _orbitView.ReferenceFrame = _surfaceRelative ? CameraReferenceFrame.Surface : CameraReferenceFrame.Orbit;
    }

    /// <summary>
    /// Gets the transform from EastNorthUp to Cce coordinates.
    /// </summary>
    public doubleQuat? GetEnu2Cce()
    {
        var cci2Cce = _parent.GetCci2Cce();
        // The fixed breakup point is rotated by the parent's current orientation, so the result
        // changes as the body spins.
        var positionCce = Double3Ex.Transform(_fixedCcf, _parent.GetCcf2Cce());

        return Vehicle.ComputeEnu2Cce(positionCce, cci2Cce);
    }

    /// <summary>
    /// Gets the transform from LocalVerticalLocalHorizontal to Cce coordinates.
    /// </summary>
    public doubleQuat? GetLvlh2Cce()
    {
        var cci2Cce = _parent.GetCci2Cce();

        // The orbit is propagated to the current simulation time on every call.
        var state = _orbit.GetStateVectorsAt(Universe.GetElapsedTime());
        var positionCci = state.PositionCci;
        var velocityCci = state.VelocityCci;

        var positionCce = Double3Ex.Transform(positionCci, cci2Cce);
        var velocityCce = Double3Ex.Transform(velocityCci, cci2Cce);

        return Vehicle.ComputeLvlh2Cce(positionCce, velocityCce);
    }

    /// <summary>
    /// Gets the id of the associated vehicle. This is expected to be unique.
    /// </summary>
    public string Id => _id;

    /// <summary>
    /// Gets the hash.
    /// </summary>
    public KeyHash Hash => KeyHash.Make(_id);

    public string Class => nameof(WreckageMarker);

    public bool IsMoon() => false;

    public bool IsStar() => false;

    /// <summary>
    /// A surface-fixed marker reports no orbit even though one was captured.
    /// </summary>
    public bool HasOrbit() => !_surfaceRelative;

    // position of self centre in ECL
    public double3 GetPositionEcl()
    {
        // A surface marker is the fixed point turned by the current rotation; otherwise the
        // position comes from the orbit at the current time.
        if (_surfaceRelative)
        {
            return Double3Ex.Transform(_fixedCcf, _parent.GetCcf2Cce()) + _parent.GetPositionEcl();
        }
        else
        {
            var currentCci = _orbit.GetStateVectorsAt(Universe.GetElapsedTime()).PositionCci;
            var currentCce = Double3Ex.Transform(currentCci, _parent.GetCci2Cce());

            return currentCce + _parent.GetPositionEcl();
        }
    }

    public double3 GetPositionEclFromCce(double3 positionCce) => GetPositionEcl() + positionCce;

    public double3 GetPositionCceFromEcl(double3 positionEcl) => positionEcl - GetPositionEcl();

    /// <summary>
    /// Reports the parent's velocity; the marker adds no velocity of its own.
    /// </summary>
    public double3 GetVelocityEcl() => _parent.GetVelocityEcl();

    /// <inheritdoc />
    public double MeanRadius => _meanRadius;

    /// <inheritdoc />
    public OrbitView OrbitView => _orbitView;

    /// <summary>
    /// The body-fixed frame is the parent's rotating frame for surface markers and its inertial
    /// frame otherwise.
    /// </summary>
    public doubleQuat GetBodyFixed2Ecl() => _surfaceRelative ? _parent.GetCcf2Cce() : _parent.GetCci2Cce();

    /// <summary>
    /// Gets the angular rates of <see cref="Id"/>.
    /// </summary>
    /// <remarks>
    /// To get the angular rates in body frame use the equations:
    /// <code>
    /// x_cce = q_c2b * x_b
    /// Mul(inverse(q_c2b), x_cce) = x_b;
    /// inverse(q_c2b) = q_b2c;
    /// </code>
    /// </remarks>
    public double3 GetBodyRates() => _surfaceRelative ? _parent.GetAngularVelocityCce() : double3.Zero;

    /// <inheritdoc />
    public bool ShowAxes { get; set; }

    public void DrawAxes(Viewport viewport)
    {
    }
}
