namespace DORDEREN;

/// <summary>
/// Cursor target for a point on an orbit line.
/// </summary>
public sealed class OrbitPointTarget : ICursorTarget
{
    /// <summary>
    /// Position of the hovered orbit point.
    /// </summary>
    public CelestialPosition Point { get; internal set; }

    /// <summary>
    /// Whether the point is an actionable marker; such a marker keeps its owner body from being nominated.
    /// </summary>
    public bool IsActionable { get; internal set; }

    /// <summary>
    /// Orbiter the point belongs to.
    /// </summary>
    public IOrbiter Owner { get; internal set; } = null;
}

/// <summary>
/// Tracks what the mouse cursor is on each frame. Candidates are nominated during the frame and
/// <see cref="Resolve"/> picks the current target: a burn gizmo first, then a body, then an orbit point.
/// </summary>
public static class CursorTarget
{
    /// <summary>
    /// One shared instance is refilled by every orbit-point nomination. Only the last nomination of
    /// a frame survives, and IsCurrent always sees the same reference for orbit points.
    /// </summary>
    private static readonly OrbitPointTarget _orbitPoint = new OrbitPointTarget();

    private static Burn _nominatedBurnGizmo;
    private static Astronomical _nominatedBody;
    private static double _nominatedBodyDistance;
    private static bool _nominatedBodyIsMarker;
    private static bool _hasNominatedOrbitPoint;
    /// <summary>
    /// Starts at infinity so bodies can be nominated before the first BeginFrame.
    /// </summary>
    private static double _nominatedOrbitPointDistance = double.PositiveInfinity;

    /// <summary>
    /// Cursor target resolved for this frame.
    /// </summary>
    public static ICursorTarget Current { get; private set; }

    /// <summary>
    /// The body under the cursor this frame.
    /// </summary>
    public static Astronomical CurrentBody => Current as Astronomical;

    /// <summary>
    /// The burn gizmo under the cursor this frame.
    /// </summary>
    public static Burn CurrentBurnGizmo => Current as Burn;

    /// <summary>
    /// The orbit point under the cursor this frame.
    /// </summary>
    public static OrbitPointTarget CurrentOrbitPoint => Current as OrbitPointTarget;

    /// <summary>
    /// Whether the current cursor target is an orbit point.
    /// </summary>
    public static bool IsOnOrbitPoint => Current is OrbitPointTarget;

    /// <summary>
    /// Identity test against the current cursor target.
    /// </summary>
    public static bool IsCurrent(ICursorTarget target) => ReferenceEquals(Current, target);

    /// <summary>
    /// Clears all nominations for a new frame.
    /// </summary>
    public static void BeginFrame()
    {
        // Runs before the frame's nominations; a leftover orbit-point distance would otherwise
        // block bodies.
        _nominatedBurnGizmo = null;
        _nominatedBody = null;
        _nominatedBodyDistance = double.PositiveInfinity;
        _nominatedBodyIsMarker = false;
        _hasNominatedOrbitPoint = false;
        _nominatedOrbitPointDistance = double.PositiveInfinity;
    }

    /// <summary>
    /// A later call replaces an earlier one.
    /// </summary>
    public static void NominateBurnGizmo(Burn burn) => _nominatedBurnGizmo = burn;

    /// <summary>
    /// Overwrites any earlier orbit point of the frame regardless of distance, including the
    /// distance NominateBody compares against.
    /// </summary>
    public static void NominateOrbitPoint(in CelestialPosition point, IOrbiter owner, double cameraDistance, bool actionableMarker)
    {
        _orbitPoint.Point = point;
        _orbitPoint.Owner = owner;
        _orbitPoint.IsActionable = actionableMarker;
        _hasNominatedOrbitPoint = true;
        _nominatedOrbitPointDistance = cameraDistance;
    }

    /// <summary>
    /// Nominates a body unless an orbit point is nearer, an actionable orbit point of the same body
    /// is nominated, or the already nominated body wins: markers beat non-markers, otherwise
    /// <see cref="HoverRanking.Wins"/> decides.
    /// </summary>
    public static void NominateBody(Astronomical body, double cameraDistance, bool isMarker)
    {
        // Only an orbit point nominated before this call can block it, and a tie goes to the orbit
        // point.
        if (_nominatedOrbitPointDistance <= cameraDistance) return;
        if (_hasNominatedOrbitPoint && _orbitPoint.IsActionable && ReferenceEquals(body, _orbitPoint.Owner)) return;

        if (_nominatedBody != null)
        {
            if (isMarker != _nominatedBodyIsMarker)
            {
                // Between a marker and a non-marker, the marker wins regardless of distance.
                if (!isMarker) return;
            }
            else if (!HoverRanking.Wins(cameraDistance, body.MeanRadius, _nominatedBodyDistance, _nominatedBody.MeanRadius))
            {
                return;
            }
        }

        _nominatedBody = body;
        _nominatedBodyDistance = cameraDistance;
        _nominatedBodyIsMarker = isMarker;
    }

    public static void Resolve()
    {
        // A burn gizmo beats a body, and a body beats an orbit point.
        ICursorTarget resolved = _nominatedBurnGizmo;
        if (resolved == null) resolved = _nominatedBody;
        if (resolved == null && _hasNominatedOrbitPoint) resolved = _orbitPoint;
        Current = resolved;
    }
}
