using System;
using System.Runtime.CompilerServices;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Represents bodies that follow a parent.
/// </summary>
public interface IOrbiter : IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius, IPerFrameCache, ICursorHoverable, ICursorTarget
{
    public const double SOI_ALPHA = 0.75;

    /// <summary>
    /// Two left presses on this orbiter less than 0.5 s apart in GLFW time count as a double click.
    /// </summary>
    private const double DOUBLE_CLICK_TIME_SECONDS = 0.5;

    /// <summary>
    /// The parent of this orbiter.
    /// </summary>
    public IParentBody Parent => Orbit.Parent;

    /// <summary>
    /// The orbit of this orbiter.
    /// </summary>
    public Orbit Orbit { get; }

    ref bool ShowOrbit { get; }

    /// <summary>
    /// Determines how the astronomical body's orbit should be rendered on the map.
    /// </summary>
    OrbitUiMode OrbitLineMode { get; }

    /// <summary>
    /// The RGBA orbit color of this object on the map.
    /// </summary>
    byte4 OrbitColor { get; }

    /// <summary>
    /// The speed at which the body has traveled into its orbit.
    /// </summary>
    double OrbitalSpeed { get; }

    /// <summary>
    /// True if this vehicle is a target of the active vehicle.
    /// </summary>
    bool IsTarget { get; }

    /// <summary>
    /// True if this vehicle is targeting the active vehicle.
    /// </summary>
    bool TargetOfControlledVehicle { get; }

    /// <summary>
    /// Removes this vehicle as a target of .
    /// </summary>
    /// <param name="targetOf">Reference to the vehicle that was targeting this one.</param>
    void RemoveTargetOf(IOrbiter targetOf);

    /// <summary>
    /// Sets this vehicle as a target of .
    /// </summary>
    /// <param name="targetOf">Reference to the vehicle that is targeting this one.</param>
    void SetTargetOf(IOrbiter targetOf);

    /// <summary>
    /// Gets the SOI (sphere of influence, in metres) of this astronomical body.
    /// </summary>
    public double SphereOfInfluence { get; }

    /// <summary>
    /// Calculate the position of this orbiter relative to another orbiter.
    /// </summary>
    /// <param name="gameTime">The time to calculate position relative to.</param>
    /// <param name="cceFocus">The orbiter to calculate a relative position to.</param>
    /// <returns>The position, in meters, of this orbiting body in CCE relative to the specified orbiter.</returns>
    public double3 GetPositionCce(UniverseTime gameTime, IParentBody cceFocus)
    {
        // The recursion walks up the parent chain and ends here once it reaches the focus.
        if (ReferenceEquals(this, cceFocus)) return double3.Zero;
        // A parent that is not itself an orbiter is the root of the chain, so the result is
        // relative to that root even if the focus was never reached.
        if (Parent is not IOrbiter orbiter) return GetPositionCce(gameTime);
        // Offsets add up the chain, e.g. a moon relative to its star is moon-about-planet plus
        // planet-about-star.
        return orbiter.GetPositionCce(gameTime, cceFocus) + GetPositionCce(gameTime);
    }

    /// <summary>
    /// Gets the path of this orbiting body in CCE about its parent.
    /// </summary>
    /// <param name="gameTime">The amount of seconds that have passed since the J2000 epoch.</param>
    /// <returns>The position of this orbiting body in CCE about its parent.</returns>
    public StateVectors GetStateVectorsAt(UniverseTime gameTime) => Orbit.GetStateVectorsAt(gameTime);

    /// <summary>
    /// Gets the position of this orbiter in ECLIPJ2000 relative to the current Parent.
    /// </summary>
    /// <returns>The position in meters of this orbiter in ECLIPJ2000 relative to the current Parent.</returns>
    double3 GetPositionEcl(UniverseTime gameTime);

    /// <summary>
    /// Gets the position of this orbiter in CCE.
    /// </summary>
    /// <returns>The position in meters of this orbiter in CCE about the current Parent.</returns>
    double3 GetPositionCce();

    /// <summary>
    /// Gets the position of this orbiter in CCE.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The position in meters of this orbiter in CCE about the current Parent.</returns>
    double3 GetPositionCce(UniverseTime gameTime);

    /// <summary>
    /// Gets the position of this orbiter in CCI.
    /// </summary>
    /// <returns>The position in meters of this orbiter in CCI about the current Parent.</returns>
    double3 GetPositionCci();

    /// <summary>
    /// Gets the position of this orbiter in CCI.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The position in meters of this orbiter in CCI about the current Parent.</returns>
    double3 GetPositionCci(UniverseTime gameTime);

    /// <summary>
    /// Gets the position of this orbiter in ORB.
    /// </summary>
    /// <returns>The position in meters of this orbiter in ORB about the current Parent.</returns>
    double3 GetPositionOrb();

    /// <summary>
    /// Gets the position of this orbiter in ORB.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The position in meters of this orbiter in ORB about the current Parent.</returns>
    double3 GetPositionOrb(UniverseTime gameTime);

    /// <summary>
    /// Gets the velocity of this orbiter in ECLIPJ2000.
    /// </summary>
    /// <returns>The velocity in meters per second of this orbiter in ECLIPJ2000.</returns>
    double3 GetVelocityEcl(UniverseTime gameTime);

    /// <summary>
    /// Gets the velocity of this orbiter in CCE.
    /// </summary>
    /// <returns>The velocity in meters per second of this orbiter in CCE.</returns>
    double3 GetVelocityCce();

    /// <summary>
    /// Gets the velocity of this orbiter in CCE.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The velocity in meters per second of this orbiter in CCE.</returns>
    double3 GetVelocityCce(UniverseTime gameTime);

    /// <summary>
    /// Gets the velocity of this orbiter in CCI.
    /// </summary>
    /// <returns>The oribitng velocity in meters per second of this orbiter in CCI.</returns>
    double3 GetVelocityCci();

    /// <summary>
    /// Gets the velocity of this orbiter in CCI.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The orbiting velocity in meters per second of this orbiter in CCI.</returns>
    double3 GetVelocityCci(UniverseTime gameTime);

    /// <summary>
    /// Gets the velocity of this orbiter in ORB.
    /// </summary>
    /// <returns>The velocity in meters per second of this orbiter in ORB.</returns>
    double3 GetVelocityOrb();

    /// <summary>
    /// Gets the velocity of this orbiter in ORB.
    /// </summary>
    /// <param name="gameTime">The time, in the game world, that we want.</param>
    /// <returns>The velocity in meters per second of this orbiter in ORB.</returns>
    double3 GetVelocityOrb(UniverseTime gameTime);

    bool ShowDebugVelocityArrow { get; set; }

    /// <summary>
    /// The time of the last click on this orbiter, used to detect double clicks.
    /// </summary>
    double OrbitingUiClickTime { get; set; }

    public bool OnMouseButtonOrbit(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        // Only the orbiter currently under the cursor handles the click.
        if (!CursorTarget.IsCurrent(this)) return false;

        // Ctrl+click skips targeting and goes straight to the double-click check.
        if (button == GlfwMouseButton.Left && action == GlfwButtonAction.Press)
        {
            // maintain a vehicle target and click into something
            if ((mods & GlfwModifier.Control) != GlfwModifier.Control)
            {
                Vehicle? controlledVehicle = Program.ControlledVehicle;

                // In map mode with no controlled vehicle, the target change is applied to the
                // vehicle controlled before map mode.
                if (controlledVehicle == null && Program.GetCameraMode() == CameraMode.Map)
                {
                    // controlled vehicle is null when clicking into a non vehicle astronomical body from map mode
                    // we should maintain the controlled vehicle's target if we had once had one though
                    MapController mapController = Program.GetMapController();
                    controlledVehicle = mapController.PreviouslyControlledVehicle;
                }

                if (controlledVehicle != null)
                {
                    // Clicking the controlled vehicle itself never targets it and falls through to
                    // the double-click check.
                    if (!ReferenceEquals(controlledVehicle, this))
                    {
                        // we dont want to target ourselves
                        if (ReferenceEquals(controlledVehicle.Target, this))
                        {
                            // toggle target
                            InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData()
                            {
                                Vehicle = controlledVehicle,
                                Target = null
                            });
                        }
                        else
                        {
                            // set target
                            InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData()
                            {
                                Vehicle = controlledVehicle,
                                Target = this
                            });
                        }

                        // A press used for targeting returns before the click time is recorded, so
                        // it never counts as the first half of a double click.
                        return true;
                    }
                }
            }

            // double click to center camera on astro obj
            if (this is Astronomical astro && OrbitingUiClickTime + DOUBLE_CLICK_TIME_SECONDS > Glfw.Time)
            {
                switch (Program.GetCameraMode())
                {
                    // vehicle following
                    case CameraMode.Orbit:
                        OrbitController orbitController = Program.GetOrbitController();
                        Camera camera = orbitController.Camera;
                        IFollowable? baseFollowing = camera.Following;

                        if (baseFollowing != null)
                        {
                            // we are currently following something, get the zoom based on it
                            astro.OrbitView.Copy(baseFollowing.OrbitView);

                            // fix zoom based on the planet's size
                            double cameraFocusRadius = astro.MeanRadius;
                            // The zoom is rescaled by the size ratio so the new body looks about
                            // as large as the old focus did. For example, going from a 10 m focus
                            // to a 1e6 m body multiplies DistancePower by 1e-5, and the Max below
                            // then lifts it back to at least 0.5.
                            double priorFocusRadius = baseFollowing.MeanRadius;
                            astro.OrbitView.DistancePower *= priorFocusRadius / cameraFocusRadius;
                            astro.OrbitView.DistancePower = Math.Max(astro.OrbitView.DistancePower, Universe.IsWorldSun(baseFollowing) ? Rendering.Sun.SunRenderer.OrbitCamDistPow : 0.5);
                        }

                        // Holding Shift follows the body tidally locked.
                        camera.SetFollow(astro, (mods & GlfwModifier.Shift) != 0);
                        orbitController.AnimateFocusChange = true;

                        return true;

                    // map following
                    case CameraMode.Map:
                        MapController map = Program.GetMapController();
                        Camera mapCamera = map.Camera;

                        // Map mode keeps its current view distance instead of loading or
                        // re-evaluating the orbit view.
                        mapCamera.SetFollow(astro, (mods & GlfwModifier.Shift) != 0);
                        TimedAlert.Create("Viewing " + astro.Id.ToString(), Color.Cyan, 3.0);
                        map.AnimateFocusChange = true;
                        return true;
                }
            }

            // prepare for another click
            OrbitingUiClickTime = Glfw.Time;
        }

        // False leaves the click to other handlers.
        return false;
    }

    /// <summary>
    /// The name box beside the orbiter, drawn while its name should show. Reports whether the
    /// UI took the mouse, which a name box never does.
    /// </summary>
    public static bool OnDrawUi(IOrbiter orbiter, Viewport inViewport, string infoBoxId, ImGuiWindowFlags flags = Astronomical.INFOBOX_FLAGS)
    {
        if (!Astronomical.ShouldDrawNames(orbiter, inViewport, orbiter.Orbit))
            return false;

        var camera = inViewport.GetCamera();
        var screenPosition = camera.EgoToScreen(camera.GetPositionEgo(orbiter));
        // A NaN coordinate means the orbiter has no place on screen.
        if (float.IsNaN(screenPosition.X) || float.IsNaN(screenPosition.Y))
            return false;

        // The box starts 15 px right of the body's centre, clear of its marker.
        ImGui.SetNextWindowPos(inViewport.Position + screenPosition + new float2(15f, 0f));
        if (ImGui.Begin(infoBoxId, flags))
            ImGui.Text(orbiter.Id);
        ImGui.End();
        return false;
    }

    /// <summary>
    /// The orbit readouts of the celestial window.
    /// </summary>
    public static void DrawCelestialWindowData(IOrbiter orbiter)
    {
        Span<char> buf = stackalloc char[128];
        var orbit = orbiter.Orbit;
        ConsoleWidgets.Readout("PARENT", orbiter.Parent.Id);
        ConsoleWidgets.Readout("PERIAPSIS", DistanceReference.ToNearest(orbit.Periapsis, buf));
        // Open orbits have no apoapsis.
        if (orbit.IsBound())
            ConsoleWidgets.Readout("APOAPSIS", DistanceReference.ToNearest(orbit.Apoapsis, buf));
        ConsoleWidgets.Readout("ECCENTRICITY", orbit.Eccentricity.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
        ConsoleWidgets.Readout("INCLINATION", RadianReference.FromRadians(orbit.Inclination).ToStringDegrees());
        if (orbit.IsBound())
            ConsoleWidgets.Readout("PERIOD", TimeSpanReference.ToNearest(orbit.Period, buf));
        ConsoleWidgets.Readout("ORBITAL SPEED", DistanceReference.ToNearestPerSecond(orbiter.OrbitalSpeed, buf));
    }

    void AppendOrbitTo(TreeString tree)
    {
        Orbit.AppendOrbitTo(this, tree);
        double distanceSelfToParent = (GetPositionEcl() - Parent.GetPositionEcl()).Length();
        // The column width is the length of "LongitudeOfAscendingNode" plus one (25), so this row
        // is padded to match that label.
        tree.Add("DistanceToParent", DistanceReference.FromMeters(distanceSelfToParent), "LongitudeOfAscendingNode".Length + 1);
    }
}
