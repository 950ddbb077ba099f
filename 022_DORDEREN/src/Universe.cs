/*
 * Keeps the one loaded celestial system as static state and runs the simulation around it.
 * Terminal commands parse typed input, then either act on the hovered camera at once or queue
 * events in InputEvents buffers. Each tick has a submit half, ExecuteNextOrbitSolvers and
 * ExecuteNextVehicleSolvers, and an apply half, ApplyOrbitSolvers and ApplyVehicleSolvers. The
 * clock only moves when ApplyVehicleSolvers promotes the submitted step to _lastSimStep. Speed
 * steps through registered quick speeds, is scaled by a measured achieved fraction, and is steered
 * by ProcessAutoWarp during a warp. LoadSystem and DeserializeSave replace the shared state, the
 * latter only after draining both job systems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BepuUtilities;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
///     A static utility and container class for managing the simulation universe, celestial bodies, simulation
///     time, and camera transitions within the DORDEREN engine.
/// </summary>
public static partial class Universe
{
    public const int SubmenuThreshold = 10;

    /// <summary>
    /// One task object is reused every tick. ExecuteNextVehicleSolvers prepares and queues it, and
    /// ApplyVehicleSolvers pulls its results back onto the main thread. It also holds the physics
    /// bubbles used by SyncGroundClutter and DestroyAllPhysicsBubbles.
    /// </summary>
    private static readonly VehicleUpdateTask _vehicleUpdateTask = new();
    /// <summary>
    /// Step handed to the vehicle jobs by ExecuteNextVehicleSolvers. It becomes _lastSimStep only
    /// when ApplyVehicleSolvers applies the results, so the two differ while jobs run.
    /// </summary>
    private static SimStep _nextSimStep;
    /// <summary>
    /// Player seconds of the frame that produced _nextSimStep. ApplyVehicleSolvers reads it to
    /// judge how much frame time the vehicle solver had.
    /// </summary>
    private static double _nextPlayerDeltaTime;
    /// <summary>
    /// Last applied step. Its NextTime is the universe clock read by GetElapsedTime and the start
    /// of the next step built by GetJobSimStep.
    /// </summary>
    private static SimStep _lastSimStep;
    private static double _lastPlayerDeltaTime;
    /// <summary>
    /// Fraction of the requested simulation speed that the vehicle solver keeps up with, at most 1.
    /// GetJobSimStep multiplies it into every step length.
    /// </summary>
    private static double _achievedSpeedFraction = 1.0;
    /// <summary>
    /// Counter behind GetNextRunningId. Interlocked.Increment returns the new value, so the first
    /// id handed out after a reset is 2, never 1.
    /// </summary>
    private static uint _runningId = 1;
    public static bool CometsShown = false;
    public static bool PlanetsShown = true;
    public static bool MoonsShown = true;
    public static bool VesselParentTargetShown = false;
    public static bool DisplayVelocityDebugArrows = false;
    public static bool DisplayApPeMarkers = false;
    /// <summary>
    /// Scratch list of the update states taken from orphaned vehicles while preparing the
    /// vehicle workers. Passed to the vehicle update task each frame. Allocated once and
    /// reused per tick.
    /// </summary>
    private static readonly List<VehicleUpdateState> _orphanVehicles = new();
    // Reused scratch list filled by PhysicsBubble.PopulatePendingExclusions.
    // Cleared at the start of each sync; grows to peak demand and stays there.
    private static readonly List<BubbleClutterStatics.ClutterInstanceKey> _clutterExclusions = new();
    private static bool _autoWarpActive;
    /// <summary>
    /// Weight passed when each celestial's update task is queued on the orbit solver job system, so
    /// every body costs the same.
    /// </summary>
    private const int CELESTIAL_UPDATE_JOB_COST = 1;
    
    public static StellarBody WorldSun { get; private set; }
    /// <summary>
    /// Falls back to white while no sun is set, such as before the first LoadSystem.
    /// </summary>
    public static float4 SunlightColor => WorldSun?.BodyTemplate.LightColorRgb.Value ?? Color.White;

    public static CelestialSystem CurrentSystem { get; private set; }

    /// <summary>
    /// All crew known to the player: assigned + unassigned. Replaced wholesale on
    /// new-game / load-save. Null between sessions.
    /// </summary>
    public static KittenRosterData KittenRoster { get; private set; }

    public static uint GetNextRunningId()
    {
        // Callers on different threads each get a distinct value because the increment is atomic.
        return Interlocked.Increment(ref _runningId);
    }

    private static void ResetRunningId()
    {
        // Called by DeserializeSave so that ids restart from the same counter value after every
        // load.
        Interlocked.Exchange(ref _runningId, 1);
    }

    public static bool IsAllOrbitsShown()
    {
        // With no system, both this and IsNoOrbitsShown report false. A system with no orbiters
        // makes both report true, because the loop never runs.
        if (CurrentSystem == null)
            return false;

        foreach (var orbiter in CurrentSystem.All.OfType<IOrbiter>())
            if (!orbiter.ShowOrbit)
                return false;

        return true;
    }

    public static bool IsNoOrbitsShown()
    {
        if (CurrentSystem == null)
            return false;

        foreach (var orbiter in CurrentSystem.All.OfType<IOrbiter>())
            if (orbiter.ShowOrbit)
                return false;

        return true;
    }

    public static void LoadDefaultSystem()
    {
        if (SystemLibrary.Default == null)
            throw new NullReferenceException("default system template is not set");

        LoadSystem(SystemLibrary.Default.Id);
    }

    /// <summary>
    /// Load system from template Id.
    /// </summary>
    public static void LoadSystem(string id)
    {
        // An unknown id throws before any state changes, so the previous system, sun and roster
        // stay in place.
        var template = SystemLibrary.Find(id);
        if (template == null)
            throw new NullReferenceException($"system template '{id}' does not exist");

        // The order matters. GetWorldSun reads the new system, AssignStartingCrew needs both the
        // system and the fresh roster, and OnLoaded runs terminal commands that look bodies up in
        // CurrentSystem.
        CurrentSystem = new CelestialSystem(template);
        WorldSun = CurrentSystem.GetWorldSun();
        // Fresh roster for new-game / load-save.
        KittenRoster = KittenRosterData.Create();
        AssignStartingCrew();
        OnLoaded();
    }

    /// <summary>
    /// Starts the EVA mission for every free kitten that has a KittenEva of its name in the
    /// system, and seats the remaining free kittens on Gemini7 and Rocket, one each.
    /// Kittens that are already assigned are left alone.
    /// </summary>
    private static void AssignStartingCrew()
    {
        // A FIFO queue keeps roster order. The first unassigned kitten without an EVA body goes to
        // Gemini7 and the next one to Rocket.
        var freeKittens = new Queue<KittenRosterEntryData>();
        foreach (var kitten in KittenRoster.Kittens)
        {
            if (kitten.AssignedToVehicle)
                continue;

            // A KittenEva registered under the kitten's own name starts that kitten's EVA mission,
            // so it is never queued for a seat.
            if (CurrentSystem.All.TryGet<KittenEva>(kitten.Name, out var eva))
            {
                eva.MarkLaunched();
                kitten.StartMission("EVA");
                continue;
            }

            freeKittens.Enqueue(kitten);
        }

        // If Gemini7 is missing, its kitten stays queued and Rocket takes it instead, because
        // SeatCrew returns before dequeuing anything.
        SeatCrew("Gemini7", 1, freeKittens);
        SeatCrew("Rocket",  1, freeKittens);
    }

    private static void SeatCrew(string vehicleId, int count, Queue<KittenRosterEntryData> freeKittens)
    {
        if (!CurrentSystem.All.TryGet<Vehicle>(vehicleId, out var vehicle) || vehicle is null)
            return;
        // The vehicle is marked launched even when the queue is already empty and nobody gets
        // seated.
        vehicle.MarkLaunched();
        for (var i = 0; i < count && freeKittens.Count > 0; i++)
        {
            // The kitten is dequeued before the seat attempt. A kitten that does not fit is
            // neither started on a mission nor offered to a later vehicle.
            var kitten = freeKittens.Dequeue();
            if (vehicle.AddCrewToFirstAvailableSeat(kitten.NameHash))
                kitten.StartMission(vehicleId);
        }
    }

    public static void RegisterCommands(Program program)
    {
        // Each command method here carries a TerminalAction attribute naming its console command.
        // This list decides which of this class's commands the terminal is given.
        Program.TerminalInterface.RegisterCommand(GetCelestial, program);
        Program.TerminalInterface.RegisterCommand(ListCelestials, program);
        Program.TerminalInterface.RegisterCommand(ListCelestialTree, program);
        Program.TerminalInterface.RegisterCommand(MoveTo, program);
        Program.TerminalInterface.RegisterCommand(FollowBody, program);
        Program.TerminalInterface.RegisterCommand(UnfollowBody, program);
        Program.TerminalInterface.RegisterCommand(ControlVehicle, program);
        Program.TerminalInterface.RegisterCommand(GoTo, program);
        Program.TerminalInterface.RegisterCommand(SetCameraSpeed, program);
        Program.TerminalInterface.RegisterCommand(SetSimulationSpeedDirect, program);
        Program.TerminalInterface.RegisterCommand(SetDisplayNames, program);
        Program.TerminalInterface.RegisterCommand(SetShowOrbit, program);
        Program.TerminalInterface.RegisterCommand(SetAltitude, program);
        Program.TerminalInterface.RegisterCommand(LookAt, program);
        Program.TerminalInterface.RegisterCommand(Duplicate, program);
        Program.TerminalInterface.RegisterCommand(Destroy, program);
        Program.TerminalInterface.RegisterCommand(Refill, program);
        Program.TerminalInterface.RegisterCommand(Empty, program);
        Program.TerminalInterface.RegisterCommand(PrintElapsedTime, program);
        Program.TerminalInterface.RegisterCommand(OpenCelestialWindow, program);
        Program.TerminalInterface.RegisterCommand(Atmosphere, program);
        Program.TerminalInterface.RegisterCommand(OpenPatchWindow, program);
        Program.TerminalInterface.RegisterCommand(SetTargetCommand, program);
        Program.TerminalInterface.RegisterCommand(UnsetTargetCommand, program);
        Program.TerminalInterface.RegisterCommand(BurnDebug, program);
        Program.TerminalInterface.RegisterCommand(ShowAxis, program);
        Program.TerminalInterface.RegisterCommand(RenderClouds, program);
        Program.TerminalInterface.RegisterCommand(WarpToNext, program);
        Program.TerminalInterface.RegisterCommand(ToggleVelocity, program);
        Program.TerminalInterface.RegisterCommand(SetCamera, program);
    }
    
    [TerminalAction("burndebug", "turn the debug info window for burn debug on and off")]
    static void BurnDebug()
    {
        Burn.ShowDebugInfo = !Burn.ShowDebugInfo;
        DefaultCategory.Log.Info($"Burn debug window toggled to {Burn.ShowDebugInfo}");
    }
    
    [TerminalAction("showaxis", "toggle the display of axial tilt for the provided celestial")]
    static void ShowAxis(string celestialId)
    {
        var celestial = CurrentSystem?.Get(celestialId);
        if (celestial is null)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' not found");
            return;
        }
        celestial.ShowAxes = !celestial.ShowAxes;
    }
    
    [TerminalAction("togglevelocity", "toggle the display of debug velocity arrows")]
    static void ToggleVelocity()
    {
        DisplayVelocityDebugArrows = !DisplayVelocityDebugArrows;
        DefaultCategory.Log.Error($"display velocity arrows set to  '{DisplayVelocityDebugArrows}'");
    }

    [TerminalAction("renderclouds", "toggle the rendering of clouds for the provided celestial")]
    static void RenderClouds(string celestialId)
    {
        var celestial = CurrentSystem?.Get(celestialId);
        if (celestial is null)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' not found");
            return;
        }

        // A body without an atmosphere is found but ignored, and no message is logged.
        if (celestial is AtmosphericBody atmosphericBody)
        {
            atmosphericBody.RenderClouds = !atmosphericBody.RenderClouds;
            DefaultCategory.Log.Info($"toggled rendering of clouds for '{celestialId}' to {atmosphericBody.RenderClouds}");
        }
    }

    [TerminalAction("settarget", "set a target celestial to the provided celestial")]
    public static void SetTargetCommand(string celestialId, string targetId)
    {
        // The comparison is ordinal and case-sensitive. Ids that differ only in case pass this
        // check and are then looked up separately below.
        if (celestialId.Equals(targetId))
        {
            DefaultCategory.Log.Error($"cannot set target to itself celestial '{celestialId}'");
            return;
        }
        
        var celestial = CurrentSystem?.Get(celestialId);
        if (celestial is null)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' not found");
            return;
        }
        
        var target = CurrentSystem?.Get(targetId);
        if (target is null)
        {
            DefaultCategory.Log.Error($"target '{targetId}' not found");
            return;
        }

        // Both conditions share one message. The command fails if the first id is not a vehicle or
        // if the target is not an IOrbiter.
        if (celestial is not Vehicle vehicle || target is not IOrbiter orbiter)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' is not a vehicle");
            return;
        }
        
        // The change is queued into ChangeTargetBuffer rather than applied here. SetTarget below
        // is the direct call that changes the vehicle immediately.
        var data = new InputEvents.ChangeTargetData
        {
            Vehicle = vehicle,
            Target = orbiter
        };
        InputEvents.ChangeTargetBuffer.Add(data);
        DefaultCategory.Log.Info($"set target to '{targetId}' for celestial '{celestialId}'");
    }
    
    public static void SetTarget(Vehicle vehicle, IOrbiter orbiter, Part targetPart = null)
    {
        // Applies immediately on the calling thread, unlike the terminal command, which only
        // queues a ChangeTargetData event.
        vehicle.SetTarget(orbiter, targetPart);
    }

    [TerminalAction("unsettarget", "unset a target celestial")]
    public static void UnsetTargetCommand(string celestialId)
    {
        var celestial = CurrentSystem?.Get(celestialId);
        if (celestial is null)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' not found");
            return;
        }

        if (celestial is not Vehicle vehicle)
        {
            DefaultCategory.Log.Error($"celestial '{celestialId}' is not a vehicle");
            return;
        }

        // A vehicle without a target returns here, so no empty change event is queued.
        if (vehicle.Target == null)
        {
            DefaultCategory.Log.Debug($"celestial '{celestialId}' has no target");
            return;
        }
        
        // The event is queued with Target null. UnsetTarget below is the direct counterpart,
        // calling SetTarget(null) at once.
        var data = new InputEvents.ChangeTargetData
        {
            Vehicle = vehicle,
            Target = null
        };
        InputEvents.ChangeTargetBuffer.Add(data);
        DefaultCategory.Log.Info($"unset target for celestial '{celestialId}'");
    }
    
    public static void UnsetTarget(Vehicle vehicle)
    {
        vehicle.SetTarget(null);
    }

    [TerminalAction("displaynames", "set whether to display names of celestials")]
    static void SetDisplayNames(bool state)
    {
        // Only the interface setting changes and no per-body state is touched, yet a loaded system
        // is still required.
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }

        DefaultCategory.Log.Info($"set display names to {state}");
        GameSettings.Current.Interface.CelestialNames = state;
    }

    private static void ChangeDisplayOrbits(Astronomical astronomical, bool state)
    {
        if (astronomical is IOrbiter orbiter)
            orbiter.ShowOrbit = state;
    }

    private static void ResetAllShowOrbits()
    {
        // Used after loading a save. Every orbiter's line is turned on and the three category
        // flags follow, so the flags match the bodies.
        CurrentSystem?.ForEach(
            static (celestial, input) => ChangeDisplayOrbits(celestial, input),
            true
        );

        CometsShown = true;
        PlanetsShown = true;
        MoonsShown = true;
    }
    
    [TerminalAction("showorbit", "toggle the display of orbit lines for celestials, expects <all> or <celestial_id>, and <true/false>", ArgParseMode.Space)]
    internal static void SetShowOrbit(string input)
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }

        // With ArgParseMode.Space the whole argument arrives as one string. Exactly two tokens
        // separated by a single space are required, so 'all  true' with two spaces gives three
        // tokens and is rejected.
        var splitInput = input.Split(' ');
        if (splitInput.Length != 2)
        {
            DefaultCategory.Log.Error("invalid input, expected <celestial_id> <true/false>");
            return;
        }

        // Only the id is lower-cased, so 'ALL' also reaches the all branch. bool.TryParse accepts
        // true and false in any letter case.
        var id = splitInput[0].ToLowerInvariant();
        if (!bool.TryParse(splitInput[1], out var state))
        {
            DefaultCategory.Log.Error("invalid input, expected <celestial_id> <true/false>");
            return;
        }

        if (id == "all")
        {
            DefaultCategory.Log.Info($"setting show orbit to '{state}' for all celestial bodies");
            CurrentSystem.ForEach(
                static (celestial, input) => ChangeDisplayOrbits(celestial, input),
                state
            );

            // The category flags are only updated on the all path. Changing a single body leaves
            // them as they were.
            CometsShown = state;
            PlanetsShown = state;
            MoonsShown = state;
        }
        else
        {
            var celestial = CurrentSystem.Get(id);
            if (celestial is null)
            {
                DefaultCategory.Log.Error($"celestial '{id}' not found");
                return;
            }
        
            DefaultCategory.Log.Info($"setting show orbit to '{state}' for celestial '{id}'");
            ChangeDisplayOrbits(celestial, state);
        }
    }

    /// <summary>
    /// Writes the field directly with no alert, unlike the double overload further down. This is
    /// the path for a SimSpeed value.
    /// </summary>
    public static void SetSimulationSpeed(SimSpeed speed) => _simulationSpeed = speed.Value;
    
    [TerminalAction("simspeed", "set the speed of the simulation, with 1 being real speed")]
    static void SetSimulationSpeedDirect(double speed)
    {
        // NaN is rejected because every comparison with it, including the maximum-speed check
        // below, would be false.
        if (double.IsNaN(speed))
        {
            DefaultCategory.Log.Error("error speed must be a real number");
            return;
        }
        
        // Manual changes are refused during auto warp, because ProcessAutoWarp rewrites the speed
        // every frame while a warp runs.
        if (IsAutoWarpActive)
        {
            DefaultCategory.Log.Error("cannot set simulation speed while auto warp is active");
            return;
        }
        
        // Only the upper bound is checked here. The request is then queued as a SimSpeedData event
        // rather than set directly.
        if (speed > SimSpeed.MaxSpeed)
        {
            DefaultCategory.Log.Error($"cannot set simulation speed to {speed}, maximum speed is {SimSpeed.MaxSpeed}");
            return;
        }
        
        var data = new InputEvents.SimSpeedData
        {
            Speed = new SimSpeed(speed)
        };
        InputEvents.SimSpeedBuffer.Add(data);
        DefaultCategory.Log.Info($"set simulation speed to x{speed}");
    }

    public static bool CanAutoWarp()
    {
        // An active warp reports true before the vehicle checks, even when no vehicle is
        // controlled.
        if (IsAutoWarpActive)
            return true;
        
        if(Program.ControlledVehicle == null)
            return false;
        
        return Program.ControlledVehicle.FlightComputer.BurnPlan.BurnCount > 0;
    }

    [TerminalAction("warptonext", "warp to next burn time")]
    public static void WarpToNext()
    {
        if(Program.ControlledVehicle == null)
        {
            DefaultCategory.Log.Error("No controlled vehicle");
            return;
        }

        if(Program.ControlledVehicle.FlightComputer.BurnPlan.BurnCount == 0)
        {
            DefaultCategory.Log.Error($"No burns found for '{Program.ControlledVehicle.Id}'");
            return;
        }

        // Burn 0 is taken as the next burn. The warp is requested by queuing AutoWarpData with
        // StopWarp false rather than by calling AutoWarpTo here.
        if (Program.ControlledVehicle.FlightComputer.BurnPlan.TryGetBurn(0, out var firstBurn))
        {
            DefaultCategory.Log.Info($"Warping to next burn time for '{Program.ControlledVehicle.Id}'");
                
            var data = new InputEvents.AutoWarpData
            {
                StopWarp = false,
                WarpToTime = firstBurn.Time,
            };
            InputEvents.AutoWarpBuffer.Add(data);
        }
    }

    [TerminalAction("camera", "<mode>, for ORBIT also <azimuth> <elevation> <distancePower>", ArgParseMode.Space)]
    static void SetCamera(string input)
    {
        var splitInput = input.Split(' ');
        if (splitInput.Length < 1)
        {
            DefaultCategory.Log.Error("invalid input, expected at least <camera mode>");
            return;
        }

        var result = EnumCollections.CameraModes.TryGet(splitInput[0], out CameraMode mode);
        if (!result)
        {
            DefaultCategory.Log.Error("invalid camera mode, expected <camera mode>");
            return;
        }

        // Set when the input was rejected without an early return, so the mode change at the end
        // is skipped.
        var consumed = false;

        // For Orbit and Map, one token prints the current camera and returns without changing
        // mode. Four tokens, such as 'orbit 45 10 3', set azimuth 45, elevation 10 and distance
        // power 3, then switch the mode. Two or three tokens log an error and leave the mode
        // unchanged. Free takes no parameters, and extra tokens are ignored.
        switch (mode)
        {
            case CameraMode.Free:
                break;

            case CameraMode.Orbit:
                if (splitInput.Length > 1)
                {
                    if (splitInput.Length == 4)
                    {
                        if (!(double.TryParse(splitInput[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var azimuth) &&
                            double.TryParse(splitInput[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var elevation) &&
                            double.TryParse(splitInput[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var distancePower)))
                        {
                            DefaultCategory.Log.Error("invalid orbit camera format, expected <azimuth> <elevation> <distancePower>");
                            return;
                        }
                        else
                        {
                            DefaultCategory.Log.Info($"set orbit camera to azimuth {azimuth:F2}, elevation {elevation:F2}, distancePower {distancePower:F2}");
                            Program.SetOrbitCamera(azimuth, elevation, distancePower);
                        }
                    }
                    else
                    {
                        DefaultCategory.Log.Error("invalid orbit camera format, expected <azimuth> <elevation> <distancePower>");
                        consumed = true;
                    }
                }
                else
                {
                    Program.PrintOrbitCamera();
                    return;
                }

                break;

            case CameraMode.Map:
                if (splitInput.Length > 1)
                {
                    if (splitInput.Length == 4)
                    {
                        if (!(double.TryParse(splitInput[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var azimuth) &&
                            double.TryParse(splitInput[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var elevation) &&
                            double.TryParse(splitInput[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var distancePower)))
                        {
                            DefaultCategory.Log.Error("invalid map camera format, expected <azimuth> <elevation> <distancePower>");
                            return;
                        }
                        else
                        {
                            DefaultCategory.Log.Info($"set map camera to azimuth {azimuth:F2}, elevation {elevation:F2}, distancePower {distancePower:F2}");
                            Program.SetMapCamera(azimuth, elevation, distancePower);
                        }
                    }
                    else
                    {
                        DefaultCategory.Log.Error("invalid orbit camera format, expected <azimuth> <elevation> <distancePower>");
                        consumed = true;
                    }
                }
                else
                {
                    Program.PrintMapCamera();
                    return;
                }

                break;
        }

        if (consumed)
        {
            return;
        }

        DefaultCategory.Log.Info($"set camera mode to '{mode}'");
        Program.SetCameraMode(mode);
    }

    [TerminalAction("camspeed", "set the speed of the camera, can be in ms, kms, aus, or use 'light' for lightspeed", ArgParseMode.Space)]
    static void SetCameraSpeed(string speed)
    {
        if(speed == "light") speed = "299792458ms"; // Light speed
        
        // EnumCollections.TryParse reads both the number and its distance unit from one string,
        // the same form the 'light' substitution above produces.
        var success = EnumCollections.TryParse(speed, out double number, out DistanceUnit distanceUnit);
        if (!success)
        {
            DefaultCategory.Log.Error("invalid speed format, expected <number> <distance_unit>");
            return;
        }
        
        Program.SetFlyCameraSpeed(number, distanceUnit);
        DefaultCategory.Log.Info($"set speed to {number} {EnumCollections.DistanceUnits.GetName(distanceUnit)} per second");
    }

    [TerminalAction("unfollow", "stop following the current celestial in the current system")]
    static void UnfollowBody()
    {
        // Acts on the hovered viewport's camera, so the viewport under the cursor decides which
        // camera stops following.
        var camera = Program.GetHoveredCamera();
        if (camera.Following == null)
        {
            DefaultCategory.Log.Error("no celestial being followed");
            return;
        }

        DefaultCategory.Log.Info($"stopped following '{camera.Following.Id}'");
        camera.Unfollow();
    }

    [TerminalAction("follow", "set the camera to follow the provided celestial in the current system and tidally lock to the position on surface")]
    static void FollowBody(string id)
    {
        var célest = CurrentSystem?.Get(id);
        if (célest == null)
        {
            DefaultCategory.Log.Error($"celestial '{id}' not found");
            return;
        }

        var camera = Program.GetHoveredCamera();

        DefaultCategory.Log.Info($"following celestial '{id}'");
        // The second argument turns tidal locking on. The moveto command follows the same way with
        // it off.
        camera.SetFollow(célest, true);
    }

    [TerminalAction("control", "Set what vehicle you are controlling.")]
    static void ControlVehicle(string id)
    {
        var célest = CurrentSystem?.Get(id);
        if (célest == null)
        {
            DefaultCategory.Log.Error($"astronomical '{id}' not found");
            return;
        }

        if (célest is not Vehicle vehicle)
        {
            DefaultCategory.Log.Error($"'{id}' is not controllable.");
            return;
        }

        // Control shares the resource-change event with refill and empty. Only the Control flag is
        // set, so no consumables change.
        var data = new InputEvents.VehicleResourcesChangeData
        {
            Vehicle = vehicle,
            Refill = false,
            Empty = false,
            Control = true
        };
        InputEvents.VehicleResourcesChangeBuffer.Add(data);
    }
    
    [TerminalAction("goto", "set the camera to the provided location or lat/lon on the nearby celestial", ArgParseMode.Space)]
    static void GoTo(string input)
    {
        var nearby = Program.GetNearbyCelestial();
        if (nearby == null)
        {
            DefaultCategory.Log.Error("no nearby celestial found");
            return;
        }

        // The camera's place is set on the body it follows: a camera following a vehicle follows
        // its nearby body first, keeping the control.
        var camera = Program.GetHoveredCamera();
        if (camera.Following != nearby)
            camera.SetFollow(nearby, true, false);
        
        // The follow change above happens before the input is checked, so malformed input still
        // leaves the camera following the nearby body.
        var splitInput = input.Split(' ');
        if (splitInput.Length == 1)
        {
            GoToLocation(splitInput[0]);
        }
        else if (splitInput.Length == 2)
        {
            if (!(double.TryParse(splitInput[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) &&
                double.TryParse(splitInput[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)))
            {
                DefaultCategory.Log.Error("invalid position format, expected <number> <number>");
                return;
            }
            
            SetLatLon(latitude, longitude);
        }
        else DefaultCategory.Log.Error("invalid input, expected <celestial_id> or <latitude> <longitude>");
    }

    static void GoToLocation(string id)
    {
        var camera = Program.GetHoveredCamera();
        camera.SetLocation(id);
    }

    static void SetLatLon(double latitude, double longitude)
    {
        var camera = Program.GetHoveredCamera();
        // The nearby body is read from the camera again because camera.SetLatLon acts on the
        // camera's own NearbyCelestial.
        if (camera!.NearbyCelestial == null)
        {
            DefaultCategory.Log.Error("camera is not focused on a celestial body");
            return;
        }
        
        camera.SetLatLon(latitude, longitude);
        DefaultCategory.Log.Info($"set latitude to {latitude} and longitude to {longitude} on '{camera.NearbyCelestial.Id}'");
    }

    [TerminalAction("altitude", "set the camera altitude in provided units", ArgParseMode.Space)]
    static void SetAltitude(string altitudeString)
    {
        var success = EnumCollections.TryParse(altitudeString, out double number, out DistanceUnit distanceUnit);
        if (!success)
        {
            DefaultCategory.Log.Error("invalid altitude format, expected <number> <distance_unit>");
            return;
        }

        var camera = Program.GetHoveredCamera();
        camera.SetAltitude(number, distanceUnit);

        if (camera.Following == null)
        {
            DefaultCategory.Log.Info($"set altitude to {number} {EnumCollections.DistanceUnits.GetName(distanceUnit)}");
        }
        else DefaultCategory.Log.Info($"set altitude to {number} {EnumCollections.DistanceUnits.GetName(distanceUnit)} above '{camera!.Following.Id}'");
    }

    [TerminalAction("duplicate", "duplicate the provided vehicle in the current system")]
    static void Duplicate(string id, string newId)
    {
        // This check is case-insensitive, so 'Rocket' and 'rocket' count as the same id.
        if (id.Equals(newId, StringComparison.OrdinalIgnoreCase))
        {
            DefaultCategory.Log.Error("new id cannot be the same as the old id");
            return;
        }
        
        var vehicle = CurrentSystem?.Get<Vehicle>(id);
        if (vehicle == null)
        {
            DefaultCategory.Log.Error($"vehicle '{id}' not found");
            return;
        }

        var orbit = vehicle.Orbit;

        var stateVectors = orbit.StateVectors;

        // Moves the copy outward along the radial direction by one bounding-sphere radius. For
        // example, radius 5 at PositionCci (7e6, 0, 0) gives (7000005, 0, 0), with the same
        // velocity and state time. A zero position normalises to zero, so no offset is added.
        var offset = (double)vehicle.Props.BoundingSphereRadiusBody * Double3Ex.NormalizeOrZero(stateVectors.PositionCci);
        var offsetOrbit = Orbit.CreateFromStateCci(orbit.Parent, stateVectors.StateTime,
            stateVectors.PositionCci + offset, stateVectors.VelocityCci, orbit.OrbitLineColor);
        
        // Template is null and the part tree is taken from Parts.DeepCopy(). Attitude and body
        // rates are carried over as they are, and nothing is created until the event is handled.
        var data = new InputEvents.CreateVehicleData
        {
            System = vehicle.System,
            Parent =  vehicle.Parent,
            Id = newId,
            Template = null,
            Body2Cce = vehicle.Body2Cce,
            BodyRates = vehicle.BodyRates,
            Root = vehicle.Parts.DeepCopy().Root,
            Orbit = offsetOrbit
        };
        InputEvents.CreateVehicleBuffer.Add(data);
    }

    [TerminalAction("destroy", "destroy a vehicle")]
    static void Destroy(string id)
    {
        var vehicle = CurrentSystem?.Get<Vehicle>(id);
        if (vehicle == null)
        {
            DefaultCategory.Log.Error($"vehicle '{id}' not found");
            return;
        }

        // Only queues the request; nothing is disposed here.
        var data = new InputEvents.VehicleDestroyData
        {
            Vehicle = vehicle,
        };
        InputEvents.VehicleDestroyBuffer.Add(data);
    }

    [TerminalAction("refill", "refill consumables on the provided vehicle")]
    static void Refill(string id)
    {
        var vehicle = CurrentSystem?.Get<Vehicle>(id);
        if (vehicle == null)
        {
            DefaultCategory.Log.Error($"vehicle '{id}' not found");
            return;
        }

        var data = new InputEvents.VehicleResourcesChangeData
        {
            Vehicle = vehicle,
            Refill = true,
            Empty = false,
            Control = false
        };
        InputEvents.VehicleResourcesChangeBuffer.Add(data);
    }

    [TerminalAction("empty", "empty consumables on the provided vehicle")]
    static void Empty(string id)
    {
        var vehicle = CurrentSystem?.Get<Vehicle>(id);
        if (vehicle == null)
        {
            DefaultCategory.Log.Error($"vehicle '{id}' not found");
            return;
        }

        var data = new InputEvents.VehicleResourcesChangeData
        {
            Vehicle = vehicle,
            Refill = false,
            Empty = true,
            Control = false
        };
        InputEvents.VehicleResourcesChangeBuffer.Add(data);
    }

    [TerminalAction("lookat", "adjust the camera to look at the provided celestial or location")]
    static void LookAt(string id)
    {
        double3 target;

        // A celestial id wins. Only when none matches is the id tried as a named location on the
        // nearby body.
        var celestial = CurrentSystem?.Get(id);
        if (celestial == null)
        {
            var nearby = Program.GetNearbyCelestial();
            if (nearby != null)
            {
                var location = nearby.GetLocation(id);
                if (location == null)
                {
                    DefaultCategory.Log.Error($"no location or celestial '{id}' not found");
                    return;
                }
                    
                // The location's forward direction is transformed from Ccf into Cce with
                // GetCcf2Cce, then turned into an ecliptic surface position.
                target = nearby.GetSurfacePositionEclFromCce(
                    location.ForwardCcf.Transform(nearby.GetCcf2Cce()));
            }
            else
            {
                DefaultCategory.Log.Error($"celestial '{id}' not found");
                return;
            }
        }
        else
        {
            target = celestial.GetPositionEcl();
        }
        
        var camera = Program.GetHoveredCamera();
        if (camera == null)
        {
            DefaultCategory.Log.Error("no camera found");
            return;
        }

        // Keeps the camera's current up vector, so only the view direction changes.
        camera.LookAt(target, camera.GetUpEcl());
        DefaultCategory.Log.Info($"adjusting camera to look at '{id}'");
    }

    [TerminalAction("moveto", "teleport the camera to the provided position (x,y,z) or celestial (id) in the current system", ArgParseMode.Space)]
    static void MoveTo(string input)
    {
        var camera = Program.GetHoveredCamera();
        if (camera == null)
        {
            DefaultCategory.Log.Error("no camera found");
            return;
        }
        
        var splitInput = input.Split(' ');
        // Three tokens are a position and one token is a body id. Any other count does nothing and
        // logs nothing.
        if (splitInput.Length == 3)
        {
            if (!(double.TryParse(splitInput[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(splitInput[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                double.TryParse(splitInput[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)))
            {
                DefaultCategory.Log.Error("invalid position format, expected <number> <number> <number>");
                return;
            }
            MoveToPosition(x, y, z);
        }
        else if (splitInput.Length == 1)
        {
            var id = splitInput[0];

            var célest = CurrentSystem?.Get(id);
            if (célest == null)
            {
                DefaultCategory.Log.Error($"celestial '{id}' not found");
                return;
            }

            DefaultCategory.Log.Info($"following celestial '{id}'");
            // Tidal locking is off here, unlike the follow command.
            camera.SetFollow(célest, false);
        }
    }

    static void MoveToPosition(double x, double y, double z)
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }

        var camera = Program.GetHoveredCamera();
        if (camera == null)
        {
            DefaultCategory.Log.Error("no camera found");
            return;
        }

        DefaultCategory.Log.Info($"teleporting to AU({x:0.000}, {y:0.000}, {z:0.000})");
        camera.SetPosition(x, y, z);
    }

    [TerminalAction("time", "prints the elapsed universal time")]
    static void PrintElapsedTime()
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }
        
        // GetElapsedSeconds is the end of the last applied step, so this prints the time the
        // vehicles have actually reached.
        var timespan = TimeSpanReference.FromSeconds(GetElapsedSeconds());
        DefaultCategory.Log.Info($"{timespan} have elapsed");
    }

    [TerminalAction("celestialinfo", "opens the window for the provided celestial in the current system")]
    static void OpenCelestialWindow(string id)
    {
        var célest = CurrentSystem?.Get(id);
        if (célest == null)
        {
            DefaultCategory.Log.Error($"celestial '{id}' not found");
            return;
        }

        DefaultCategory.Log.Info($"opening celestial '{id}' window");
        célest.OpenWindow();
    }

    [TerminalAction("patchinfo", "opens the window for the provided vehicle in the current system")]
    static void OpenPatchWindow(string id)
    {
        var c = CurrentSystem?.Get(id);
        // A missing id and a non-vehicle both fail this pattern, hence the one combined message.
        if (c is not Vehicle vehicle)
        {
            DefaultCategory.Log.Error($"celestial '{id}' is not a vehicle or not found");
            return;
        }

        DefaultCategory.Log.Info($"opening celestial '{id}' patch window");
        vehicle.OpenPatchWindow();
    }

    [TerminalAction("celestials", "prints all celestial bodies in the current system")]
    static void ListCelestials()
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }

        CurrentSystem.ToConsole();
    }

    [TerminalAction("celestialtree", "prints all celestial bodies in the current system")]
    static void ListCelestialTree()
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }
        
        CurrentSystem.PrintCelestialTree();
    }

    [TerminalAction("celestial", "debug information for the provided celestial within the current system")]
    static void GetCelestial(string id)
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }
        
        var célest = CurrentSystem.Get(id);
        if (célest == null)
        {
            DefaultCategory.Log.Error($"celestial '{id}' not found");
            return;
        }
        
        célest.ToConsole();
    }

    [TerminalAction("atmo", "view or adjust atmosphere settings for body")]
    static void Atmosphere(string id, string setting = null, string value = null)
    {
        var astronomical = CurrentSystem?.Get(id);
        if (astronomical is null)
        {
            DefaultCategory.Log.Error($"celestial '{id}' not found");
            return;
        }
        
        var atmosphereReference = astronomical.BodyTemplate.AtmosphereReference;
        if (atmosphereReference is null)
        {
            DefaultCategory.Log.Error($"celestial '{id}' has no atmosphere");
            return;
        }

        // With no setting, the atmosphere is printed and nothing is changed or invalidated.
        if (setting is null)
        {
            atmosphereReference.ToConsole();
            return;
        }

        if (value is null)
        {
            DefaultCategory.Log.Error($"value needed for setting '{setting}'");
            return;
        }

        // double.Parse throws a FormatException on text that is not a number, so unlike other
        // commands a bad value raises instead of logging. The cases r, hr, m and hm recompute the
        // boundary height after their change.
        switch (setting)
        {
            case "scale":
                atmosphereReference.RescaleVisual(double.Parse(value, CultureInfo.InvariantCulture));
                break;
            case "thicken":
                atmosphereReference.ThickenVisual(double.Parse(value, CultureInfo.InvariantCulture));
                break;
            case "r":
                atmosphereReference.Visual.RayleighScattering.Coefficients.FromConsole(value);
                atmosphereReference.Visual.CalculateBoundaryHeight();
                break;
            case "hr":
                atmosphereReference.Visual.RayleighScattering.SetScaleHeight(
                    double.Parse(value, CultureInfo.InvariantCulture), DistanceUnit.Kilometers);
                atmosphereReference.Visual.CalculateBoundaryHeight();
                break;
            case "m":
                atmosphereReference.Visual.MieScattering.Coefficients.FromConsole(value);
                atmosphereReference.Visual.CalculateBoundaryHeight();
                break;
            case "hm":
                atmosphereReference.Visual.MieScattering.SetScaleHeight(
                    double.Parse(value, CultureInfo.InvariantCulture), DistanceUnit.Kilometers);
                atmosphereReference.Visual.CalculateBoundaryHeight();
                break;
            case "g":
                atmosphereReference.Visual.MieScattering.PhaseFunctionAsymmetry =
                    new Vector3Reference(double.Parse(value, CultureInfo.InvariantCulture));
                atmosphereReference.Visual.MieScattering.PhaseFunctionAsymmetry.OnDataLoad(Mod.Empty);
                break;
            case "ma":
                atmosphereReference.Visual.MieScattering.AbsorptionMultiplier =
                    new DoubleReference(double.Parse(value, CultureInfo.InvariantCulture));
                atmosphereReference.Visual.MieScattering.PhaseFunctionAsymmetry.OnDataLoad(Mod.Empty);
                break;
            // An unknown setting returns before the lookup tables are invalidated below.
            default:
                DefaultCategory.Log.Error($"unknown setting '{setting}', expected scale, thicken, r, hr, m, hm, g, ma");
                return;
        }

        // invalidate this body's cached atmosphere LUTs
        if (astronomical is AtmosphericBody atmosphericBody)
            Program.PlanetAtmosphereRenderer.InvalidatePlanetLuts(atmosphericBody);
    }

    /// <summary>
    /// This is an exact comparison, so any non-zero speed, however small, counts as running.
    /// </summary>
    public static bool IsPaused() => _simulationSpeed == 0.0;

    #region Update Functions

    public static void OnDrawUi(Viewport inViewport)
    {
        CurrentSystem?.OnDrawUi(inViewport);
    }

    public static void OnPreRender(Viewport inViewport)
    {
        CurrentSystem?.OnPreRender(inViewport);
    }

    public static void UpdateRenderData(Viewport viewport, int frameIndex)
    {
        CurrentSystem?.UpdateRenderData(viewport, frameIndex);
    }

    public static string GetSpeedNearest(double currentSpeedM)
    {
        var currentSpeedAU = currentSpeedM * 6.684587122268445E-12;
        if (currentSpeedAU < 1.495978707E9)
        {
            var currentSpeedKM = currentSpeedM * 0.001;
            // Formats by size. Under 100 m/s it uses two decimals (42.00 m/s), and under 1000 one
            // decimal (250.0 m/s). Up to 1000 km/s it uses kilometres with two decimals (5000
            // gives 5.00 km/s), and above that whole kilometres (2,000,000 gives 2000 km/s).
            return currentSpeedM < 1000.0
                ? currentSpeedM < 100.0 ? $"{currentSpeedM:F2} m/s" : $"{currentSpeedM:F1} m/s"
                : currentSpeedKM > 1000.0
                    ? $"{currentSpeedKM:F0} km/s"
                    : $"{currentSpeedKM:F2} km/s";
        }

        return $"{currentSpeedAU:F2} AU/s";
    }

    public static void ApplyOrbitSolvers()
    {
        if (CurrentSystem == null)
            return;
        
        // Walks the bodies in reverse of the system's order and applies only tasks whose results
        // are ready. A body whose task is not ready keeps its previous state this frame.
        foreach (var body in CurrentSystem.All.OfTypeReverse<Celestial>())
        {
            if (body.UpdateTask == null ||
                !body.UpdateTask.IsResultsReady)
                continue;

            body.UpdateFromTaskResults(body.UpdateTask);
        }
    }

    public static void ApplyVehicleSolvers()
    {
        if (CurrentSystem == null)
            return;

        // Throttling compares the slowest vehicle job of the last tick, scaled by 0.001, with the
        // frame time it may use. For example, MinTargetFrameRate 30 allows 0.0333 s and a 0.016 s
        // frame requests 0.016. A job time of 0.02 then gives 0.9 * 0.016 / 0.02 = 0.72.
        var maxCalcTime = JobSystems.VehicleSolver.GetMaxLastTickTime() * 0.001;
        var maxAllotedTimeSeconds = 1.0 / GameSettings.Current.Simulation.MinTargetFrameRate;
        var requestedTimeSeconds = double.Min(_nextPlayerDeltaTime, maxAllotedTimeSeconds);
        // A zero frame time or a near-zero job time gives nothing to measure, so full speed is
        // requested.
        var newSpeedFraction = MathEx.IsExactlyZero(_nextPlayerDeltaTime) || MathEx.IsNearlyZero(maxCalcTime)
            ? 1.0
            : double.Min(1.0, 0.9 * requestedTimeSeconds / maxCalcTime);
        
        // Drops take effect at once, while recovery is smoothed. From 0.72, a new value of 1 gives
        // 0.9 * 0.72 + 0.1 = 0.748 on the next frame.
        if (newSpeedFraction < _achievedSpeedFraction)
        {
            _achievedSpeedFraction = newSpeedFraction;
        }
        else
        {
            _achievedSpeedFraction = 0.9 * _achievedSpeedFraction + 0.1 * newSpeedFraction;
        }

        // Results are applied before the step is promoted, so _lastSimStep and the vehicles' state
        // describe the same moment. This is where GetElapsedTime moves forward.
        _vehicleUpdateTask.ApplyResultsToMainThread();
        _lastSimStep = _nextSimStep;
        _lastPlayerDeltaTime = _nextPlayerDeltaTime;
        CurrentSystem.UpdatePerFrameData();
    }

    /// <summary>
    /// Centralized vehicle destruction from event buffer. Logs the cause, moves cameras that
    /// follow the vehicle off it, kills the crew and then destroys the vehicle.
    /// </summary>
    public static void DestroyVehicleFromEvent(Vehicle vehicle, VehicleDestructionEvent destructionEvent)
    {
        // guard against a second destruction event for an already-disposed vehicle
        if (vehicle.IsDisposed)
            return;

        // pressure causes report the peak dynamic pressure; all others report the peak g load.
        string peakMsg;
        // Overpressure and Overheat report pressure, for example as a PressureReference string.
        // Every other cause reports g load with one decimal, such as '14.2 g'.
        switch (destructionEvent.Cause)
        {
            case VehicleDestructionCause.Overpressure:
            case VehicleDestructionCause.Overheat:
                peakMsg = new PressureReference(destructionEvent.PeakDynamicPressure).ToString();
                break;
            default:
                peakMsg = $"{destructionEvent.PeakGLoad:F1} g";
                break;
        }
        DefaultCategory.Log.Warning($"Vehicle '{vehicle.Id}' destroyed by {destructionEvent.Cause} ({peakMsg})");

        // Each viewport's base camera switches to the wreckage, while its map camera moves to the
        // vehicle's parent without tidal locking.
        foreach (var viewport in Program.Viewports)
        {
            if (viewport.BaseCamera.Following == vehicle)
                viewport.BaseCamera.FollowWreckage(vehicle, destructionEvent.Cause);
            if (viewport.MapCamera.Following == vehicle)
                viewport.MapCamera.SetFollow(vehicle.Parent, false, false, false);
        }

        // The crew are killed first; DestroyVehicle then ends their missions.
        vehicle.KillCrew();
        DestroyVehicle(vehicle);
    }

    /// <summary>
    /// Fully tears down a vehicle: ends its crew missions, releases player control of it,
    /// clears it as target on every other vehicle and disposes it.
    /// </summary>
    public static void DestroyVehicle(Vehicle vehicle)
    {
        // Makes repeated calls harmless: a disposed vehicle is left alone.
        if (vehicle.IsDisposed)
            return;

        // The order is: missions ended, control released, other vehicles' targets cleared, then
        // Dispose. Control and targets therefore no longer refer to the vehicle when it is
        // disposed.
        vehicle.EndAllCrewMissions();

        if (Program.ControlledVehicle == vehicle)
            Program.ControlledVehicle = null;

        var system = CurrentSystem;
        if (system != null)
        {
            foreach (var astro in system.All.AsSpan())
            {
                // Only vehicles' targets are cleared, and the vehicle being destroyed is skipped.
                if (astro is not Vehicle other || other == vehicle)
                    continue;
                if (other.Target == vehicle)
                    other.SetTarget(null);
            }
        }

        vehicle.Dispose();
    }

    public static void ExecuteNextOrbitSolvers(double dtPlayer, SimStep simStep)
    {
        if (CurrentSystem == null)
            return;

        // Every celestial is prepared with the same step and queued before ExecuteJobs starts
        // them. ApplyOrbitSolvers later picks up each result once its task reports ready.
        foreach (var body in CurrentSystem.All.OfType<Celestial>())
        {
            body.PrepareWorker(simStep, body.UpdateTask);
            JobSystems.OrbitSolvers.Queue(body.UpdateTask, CELESTIAL_UPDATE_JOB_COST);
        }

        JobSystems.OrbitSolvers.ExecuteJobs();
        
    }

    public static void ExecuteNextVehicleSolvers(double dtPlayer, SimStep simStep)
    {
        if (CurrentSystem == null)
            return;

        // The order matters: bubbles are pruned, workers are prepared and orphans collected,
        // clutter is synced, then the task is prepared. The span over _orphanVehicles views the
        // list's own array, so the list must not grow until the next PrepareVehicleWorkers clears
        // it.
        _vehicleUpdateTask.RemoveEligibleVehicles();

        PrepareVehicleWorkers(simStep);
        SyncGroundClutter();

        _vehicleUpdateTask.PrepareFrame(
            CollectionsMarshal.AsSpan(_orphanVehicles),
            simStep);

        JobSystems.VehicleSolver.Queue(_vehicleUpdateTask, 1);

        // The frame time and step are kept so that ApplyVehicleSolvers can measure throttling and
        // promote the step once the job finishes.
        _nextPlayerDeltaTime = dtPlayer;

        _nextSimStep = simStep;

        JobSystems.VehicleSolver.ExecuteJobs();
    }

    // Prepares every vehicle's worker for the step and collects the update states of
    // orphaned vehicles into _orphanVehicles for the vehicle update task.
    public static void PrepareVehicleWorkers(SimStep simStep)
    {
        // Reuse a single static scratch list across frames; cleared at the start of each call.
        _orphanVehicles.Clear();

        foreach (var vehicle in CurrentSystem.All.OfType<Vehicle>())
        {
            // PrepareWorker runs for every vehicle, orphaned or not. Only orphaned vehicles hand
            // over an update state.
            vehicle.PrepareWorker(simStep);

            var state = vehicle.TakeUpdateStateIfOrphaned();
            if (state != null) _orphanVehicles.Add(state);
        }
    }

    // Collects the pending clutter exclusions of every bubble, excludes them from the ground
    // clutter renderer and from every bubble, syncs each bubble's clutter statics and draws
    // the clutter collider wireframes when the toggle is on.
    private static void SyncGroundClutter()
    {
        var bubbles = _vehicleUpdateTask.SyncWindowBubbles;

        // Exclusions from all bubbles are gathered first, so each one is removed from every bubble
        // and not only from the one that produced it.
        _clutterExclusions.Clear();
        foreach (var bubble in bubbles)
            bubble.PopulatePendingExclusions(_clutterExclusions);

        if (_clutterExclusions.Count > 0)
        {
            // With no planet renderer, the gathered exclusions reach neither the renderer nor the
            // bubbles, and the next call clears the list.
            var clutterRenderer = Program.GetPlanetRenderer()?.GroundClutterRenderer;
            if (clutterRenderer is not null)
            {
                var excluded = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_clutterExclusions);
                for (int i = 0; i < excluded.Length; i++)
                {
                    ref var exclusion = ref excluded[i];
                    clutterRenderer.ExcludeInstance(
                        exclusion.CelestialHash,
                        exclusion.EcotypeIndex,
                        exclusion.Cell,
                        exclusion.SubCellId);

                    foreach (var bubble in bubbles)
                        bubble.RemoveExcludedClutterInstance(in exclusion);
                }
            }
        }

        // Runs only after the exclusions have been removed from every bubble.
        foreach (var bubble in bubbles)
            bubble.SyncGroundClutterStatics();
        
        if(ClutterEcotypePhysicalData.DebugDrawColliders)
            foreach (var bubble in bubbles)
                if (bubble.Parent is Celestial celestial)
                    bubble.GroundClutterStatics.DebugDrawColliders(celestial);
    }

    // Destroys every physics bubble held by the vehicle update task.
    public static void DestroyAllPhysicsBubbles()
    {
        _vehicleUpdateTask.DestroyAllBubbles();
    }

    #endregion

    #region Simulation

    /// <summary>
    /// State of one auto warp. SimTimeSpan is the sim seconds still to cover and shrinks while the
    /// curve is held at its middle. PlayerTimeSpan is the planned player seconds, and
    /// PlayerTimeLeft counts them down each frame. The warp ends at SimTimeAutoWarpEnd, which is
    /// the target minus the margin.
    /// </summary>
    public class AutoWarpParams
    {
        public UniverseTime SimTimeAutoWarpEnd => SimTimeTarget - SimTimeMargin;
        
        public required UniverseTime SimTimeTarget;
        public required double SimTimeSpan;
        public required double SimTimeMargin;
        
        public required double PlayerTimeSpan;
        public required double PlayerTimeLeft;
    }
    
    /// <summary>
    /// Drives the auto-warp progression: 
    /// it slowly moves speed up while simtime is greater than a set slowdown period,
    /// and then slowly interpolates back down to x1.
    /// </summary>
    public static void ProcessAutoWarp(double dtPlayer)
    {
        // Nothing happens without a warp or on a zero or negative frame time, which would divide
        // by zero in the gradient below.
        if (_autoWarp == null || dtPlayer <= 0) return;
        
        var currentSimTime = GetElapsedTime();
        var autoWarpEndSimTime = _autoWarp.SimTimeAutoWarpEnd;
        var simTimeLeft = autoWarpEndSimTime - currentSimTime;

        // Reaching or passing the end stops the warp and resets the speed to x1.
        if (simTimeLeft <= 0)
        {
            AutoWarpStop(true);
            return;
        }
        
        // The highest quick speed is the warp cap. This relies on OnDataLoaded having sorted the
        // list.
        var maxWarpFactor = _simulationQuickSpeeds.Last();
        
        // warp ratio reachable with the smootherstep slope at its middle
        var quickTimeSpan = (maxWarpFactor - 1) / MathEx.SmootherstepDerivative(0.5);
        
        // The wanted average ratio of sim seconds per player second, capped so the curve's middle
        // slope stays within the cap. For example, 1000 sim seconds over 10 player seconds gives
        // 100.
        var remainingSimTimeRatio = Math.Min(_autoWarp.SimTimeSpan / _autoWarp.PlayerTimeSpan, quickTimeSpan);
                                                    
        // period auto warped at max speed
        var maxWarpPlayerDuration = _autoWarp.PlayerTimeSpan * remainingSimTimeRatio;
                                    
        // half of the player time span
        var minPlayerDuration = _autoWarp.PlayerTimeSpan * 0.5;
        
        // player time left after the next physics dt
        var remainingPlayerTime = Math.Clamp((_autoWarp.PlayerTimeLeft - dtPlayer) / _autoWarp.PlayerTimeSpan, 0d, 1d);
        
        // [0, 1]
        var coordinate = 1 - remainingPlayerTime;
        
        var smoothers = MathEx.Smootherstep(coordinate);
        
        // (what's left of the s-curve)
        var remaining = 1 - smoothers;
        
        // When the ratio is not capped, maxWarpPlayerDuration equals SimTimeSpan and this start
        // equals the end time. A capped ratio moves it earlier by the sim time the cap cannot
        // cover.
        var maxWarpPeriodSimTimeStart = autoWarpEndSimTime - (_autoWarp.SimTimeSpan - maxWarpPlayerDuration);
        
        // Sim time to reach after this frame. The s-curve moves it from maxWarpPlayerDuration
        // before the start, at coordinate 0, to the start itself at coordinate 1.
        var fullWarpWorldTimeLeft = maxWarpPeriodSimTimeStart.Seconds() - remaining * maxWarpPlayerDuration;
        
        // The speed is whatever reaches that target within dtPlayer. For example, 20 sim seconds
        // to go over a 0.1 s frame asks for x200, which is then kept between x1 and the cap.
        var actual = (fullWarpWorldTimeLeft - currentSimTime).Seconds();
        // speed needed to reach that point within this frame, at least x1
        var gradient = Math.Max(actual / dtPlayer, 1.0);
        // conservatively clamped to max speed
        var conservative = Math.Min(gradient, maxWarpFactor);
        
        // Auto-warp speed changes pass false, so no speed alert fires on each frame.
        SetSimulationSpeed(conservative, false);
        
        _autoWarp.PlayerTimeLeft -= dtPlayer;

        // Past the midpoint, if more sim time remains than the capped curve covers, the clock is
        // held at the middle. SimTimeSpan is then worn down by the sim seconds just covered, never
        // below maxWarpPlayerDuration, after which the descent resumes.
        if (_autoWarp.PlayerTimeLeft <= minPlayerDuration && _autoWarp.SimTimeSpan > maxWarpPlayerDuration)
        {
            _autoWarp.PlayerTimeLeft = minPlayerDuration;
            _autoWarp.SimTimeSpan -= conservative * dtPlayer;
            _autoWarp.SimTimeSpan = Math.Max(_autoWarp.SimTimeSpan, maxWarpPlayerDuration);
        }
    }

    public static void AutoWarpStop(bool resetSimulationSpeed)
    {
        if (!IsAutoWarpActive)
            return;

        _autoWarp = null;
        // Passing false leaves the current speed in place; the manual speed controls call it that
        // way before setting their own value.
        if (resetSimulationSpeed) SetSimulationSpeed(1, false);
        
        TimedAlert.Create("Auto Warp Stopped", Color.Red, 2.0);
    }

    private const double AUTO_WARP_MIN_PLAYER_TIME = 3.0;
    private const double AUTO_WARP_MIN_SIM_TIME = 5400; // min warp length
    private const double AUTO_WARP_REF_PLAYER_TIME = 30;
    private const double AUTO_WARP_REF_SIM_TIME = 31_536_000;
    /// <summary>
    /// For example, 27 / ln(31,536,000 / 5400) = 27 / ln(5840), about 3.113 player seconds per
    /// natural-log unit of sim time.
    /// </summary>
    private static readonly double AUTO_WARP_LOG_SCALE =
        (AUTO_WARP_REF_PLAYER_TIME - AUTO_WARP_MIN_PLAYER_TIME) / Math.Log(AUTO_WARP_REF_SIM_TIME / AUTO_WARP_MIN_SIM_TIME);
    
    /// <summary>
    /// Starts an auto warp to the given time. The player seconds the warp takes grow
    /// logarithmically with the sim time to cover, from AUTO_WARP_MIN_PLAYER_TIME at
    /// AUTO_WARP_MIN_SIM_TIME to AUTO_WARP_REF_PLAYER_TIME at AUTO_WARP_REF_SIM_TIME.
    /// </summary>
    /// <param name="endTime">universe time target</param>
    /// <param name="simTimeMargin">seconds before the target at which the warp ends</param>
    public static void AutoWarpTo(UniverseTime endTime, double simTimeMargin = 0)
    {
        // For example, a timeDelta of 540,000 gives 3.113 * ln(100) + 3, about 17.3 player
        // seconds. Any delta up to 5400 gives 3 seconds. A 2 s delta is clamped to 2 player
        // seconds, so the average rate never falls below x1.
        var targetTime = endTime - simTimeMargin;
        var timeDelta = (targetTime - GetElapsedTime()).Seconds();
        
        // calculate at a base of at least 5400 sim seconds
        var adjustedTimeDelta = Math.Max(timeDelta, AUTO_WARP_MIN_SIM_TIME);

        // log scale conversion
        var calculatedPlayerSeconds = AUTO_WARP_LOG_SCALE * Math.Log(adjustedTimeDelta / AUTO_WARP_MIN_SIM_TIME) + AUTO_WARP_MIN_PLAYER_TIME;
        var clampDelta = Math.Min(calculatedPlayerSeconds, timeDelta);

        // A target in the past, at the present moment or not finite stops any running warp instead
        // of starting one.
        if (!double.IsFinite(timeDelta) || !double.IsFinite(clampDelta) || timeDelta <= 0 || clampDelta <= 0)
            AutoWarpStop(true);
        else
            _autoWarp = new AutoWarpParams
            {
                PlayerTimeSpan = clampDelta,
                PlayerTimeLeft = clampDelta,
                SimTimeSpan = timeDelta,
                SimTimeTarget = endTime,
                SimTimeMargin = simTimeMargin,
            };
    }

    public static bool IsWorldSun(IFollowable following)
    {
        if (CurrentSystem == null || following == null) return false;

        // Matches any star by hash, not only WorldSun. Stars builds a new array on each call.
        return Stars.Any(star => star.Hash == following.Hash);
    }

    /// <summary>
    /// Requested speed, where 0 means paused. The step actually taken is also scaled by
    /// _achievedSpeedFraction.
    /// </summary>
    private static double _simulationSpeed;
    /// <summary>
    /// Non-null exactly while a warp runs; IsAutoWarpActive and AutoWarpTime read it.
    /// </summary>
    private static AutoWarpParams _autoWarp;
    public static bool IsAutoWarpActive => _autoWarp != null;
    public static UniverseTime? AutoWarpTime => _autoWarp?.SimTimeTarget;

    public static double SimulationSpeed
           {
               get => _simulationSpeed;
               // The private setter always goes through the alerting overload.
               private set => SetSimulationSpeed(value, true);
           }
 
    public static void SetNearestSimulationSpeed(double simulationSpeed)
    {
        // Snaps to the closest quick speed before setting it. With quick speeds 0, 1, 10 and 100,
        // a value of 12 becomes 10.
        var speed = GetNearestQuickSpeed(simulationSpeed);
        SetSimulationSpeed(speed);
    }

    public static void SetSimulationSpeed(double simulationSpeed, bool alert = true)
    {
        // The change is measured before the field is overwritten, so a move of 0.001 or less
        // raises no alert.
        var alertOut = Math.Abs(_simulationSpeed - simulationSpeed) > 0.001;
        _simulationSpeed = simulationSpeed;
        
        // Pausing never raises the speed alert.
        if(_simulationSpeed == 0) return;
        
        if (alertOut && alert)
        {
            TimedAlert.Create(GetSimSpeedString(simulationSpeed), Color.Yellow, 2.0);
        }
    }

    public static double GetNearestQuickSpeed(double speed)
    {
        // Starts from the first entry and replaces it only on a strictly smaller distance, so ties
        // keep the earlier value. For example, 5.5 with neighbours 1 and 10 stays 1.
        var nearest = _simulationQuickSpeeds[0];
        foreach (var other in _simulationQuickSpeeds)
        {
            if(Math.Abs(other - speed) < Math.Abs(nearest - speed)) nearest = other;
        }
        return nearest;
    }

    // Simulation Speed
    public static double GetSimulationSpeed() => SimulationSpeed;

    // Achieved Speed Fraction
    public static double GetAchivedSpeedFraction() => _achievedSpeedFraction;

    public const double DEFAULT_SIM_SPEED = 1.0;
    
    public static void ResetSimulationSpeed()
    {
        AutoWarpStop(false);
        // The warp is stopped without resetting speed, then the property setter sets x1 with an
        // alert.
        SimulationSpeed = 1.0;
    }

    public static void IncreaseSimulationSpeed()
    {
        AutoWarpStop(false);

        // With quick speeds 0, 1, 10 and 100 and a current speed of 5, the index lands on 10.
        // Increasing then gives 100 and decreasing gives 1, and at either end the index stays put.
        var index = GetCurrentQuickSpeedIndex();
        if (index + 1 < _simulationQuickSpeeds.Count) index++;
        SimulationSpeed = _simulationQuickSpeeds[index];
    }

    public static void DecreaseSimulationSpeed()
    {
        AutoWarpStop(false);

        var index = GetCurrentQuickSpeedIndex();
        if (index > 0) index--;
        SimulationSpeed = _simulationQuickSpeeds[index];
    }

    private static int GetCurrentQuickSpeedIndex()
    {
        // Returns the first index whose speed is not below the current one, or the last index when
        // all are below. This needs the list sorted.
        var index = 0;
        while (index + 1 < _simulationQuickSpeeds.Count &&
               _simulationQuickSpeeds[index] < SimulationSpeed)
            index++;
        return index;
    }

    /// <summary>
    /// Starts with 0 and 1 so that pause and real time are always present; other speeds join
    /// through RegisterSimulationSpeed.
    /// </summary>
    private static List<double> _simulationQuickSpeeds = new()
    {
        0,
        1
    };

    private static int GetMaxWarpRateForTravel(UniverseTime deltaTime, double minTime, double maxTime)
    {
        // Doubles the rate until the travel time divided by it fits under maxTime or the rate
        // reaches four times the top quick speed, then halves once if that went below minTime. For
        // example, deltaTime 1000, minTime 10, maxTime 100 and top speed 1000 try 2, 4, 8 and then
        // 16, which leaves 62.5, so 16 is returned.
        var max = _simulationQuickSpeeds[^1] * 4.0;
        var current = deltaTime;
        var fastForwardRate = 1;
        
        // Travel shorter than minTime is not sped up.
        if(deltaTime < minTime) return fastForwardRate;
        
        while (current > maxTime && fastForwardRate < max)
        {
            fastForwardRate *= 2;
            current = deltaTime / fastForwardRate;
        }

        if (current < minTime) fastForwardRate /= 2;
        return fastForwardRate;
    }
    
    public static void RegisterSimulationSpeed(double simSpeed)
    {
        // Duplicates are ignored. New speeds are appended unsorted and only sorted by
        // OnDataLoaded.
        if (_simulationQuickSpeeds.Contains(simSpeed)) return;
        _simulationQuickSpeeds.Add(simSpeed);
    }

    /// <summary>
    /// One SimSpeed per quick speed, filled in sorted order by OnDataLoaded.
    /// </summary>
    private static List<SimSpeed> _simulationSpeeds = [];

    public static void OnDataLoaded()
    {
        // Sorts the quick speeds that the index searches rely on, then builds a SimSpeed for each
        // for GetSimSpeedString. A speed registered afterwards gets no SimSpeed entry.
        _simulationQuickSpeeds.Sort();
        foreach (var simSpeed in _simulationQuickSpeeds) _simulationSpeeds.Add(new SimSpeed(simSpeed));
    }

    public static string GetSimSpeedString(double input)
    {
        // A value within 0.0001 of a known speed uses that speed's title. Any other value falls
        // back to 'Simulation x' with two decimals.
        foreach (var simSpeed in _simulationSpeeds)
            if (Math.Abs(simSpeed.Value - input) < 0.0001)
                return simSpeed.AlertTitle;
    
        return $"Simulation x{input:F2}";
    }

    public static List<SimSpeed> GetSimulationSpeeds() => _simulationSpeeds;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SimStep GetLastSimStep() => _lastSimStep;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SimStep GetNextSimStep() => _nextSimStep;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double GetElapsedSeconds() => GetElapsedTime().Seconds();
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static UniverseTime GetElapsedTime() => _lastSimStep.NextTime;
    
    #endregion

    /// <summary>
    /// The current system's bodies of one kind, in registration order; empty with no system.
    /// </summary>
    public static T[] GetAll<T>() where T : Astronomical
    {
        var all = new List<T>();
        if (CurrentSystem != null)
            foreach (var body in CurrentSystem.All.OfType<T>())
                all.Add(body);
        return all.ToArray();
    }

    /// <summary>
    /// Builds a new array on every access.
    /// </summary>
    public static StellarBody[] Stars => GetAll<StellarBody>();

    /// <summary>
    /// The bodies at the top of their own trees (stars, barycenters).
    /// </summary>
    public static List<IIndependentRoot> Roots
    {
        get
        {
            var roots = new List<IIndependentRoot>();
            if (CurrentSystem != null)
                foreach (var root in CurrentSystem.All.OfType<IIndependentRoot>())
                    roots.Add(root);
            return roots;
        }
    }

    /// <summary>
    /// The root nearest to an ecliptic position, or null when the system has none.
    /// </summary>
    public static IIndependentRoot NearestRoot(double3 positionEcl)
    {
        // Compares squared distances, which keep the same order without a square root. Ties keep
        // the earlier root, and Roots builds a fresh list on each access.
        IIndependentRoot nearest = null;
        var nearestDistance = double.PositiveInfinity;
        foreach (var root in Roots)
        {
            var distance = (root.GetPositionEcl() - positionEcl).LengthSquared();
            if (distance >= nearestDistance)
                continue;
            nearestDistance = distance;
            nearest = root;
        }

        return nearest;
    }

    public static void MoveCameraTo(Astronomical obj)
    {
        var camera = Program.GetHoveredCamera();
        // Keeps whatever tidal locking the camera already has.
        camera.SetFollow(obj, camera.TidalLocking);
    }

    public static void OnLoaded()
    {
        // In testing games, the start vehicle is followed and controlled through the same terminal
        // commands a player would type; otherwise the home body is followed. The mod OnLoad
        // commands then run, followed by the user's console OnLoad commands.
        if(GameSettings.Current.System.StartGameType == GameSettings.GameType.Testing)
        {
            Program.TerminalInterface.Execute("follow " + GameSettings.Current.System.StartVehicle);
            Program.TerminalInterface.Execute("control " + GameSettings.Current.System.StartVehicle);
        }
        else
        {
            Program.TerminalInterface.Execute("follow " + CurrentSystem.HomeBody.Id);
        }

        Program.TerminalInterface.Execute(ModLibrary.OnLoad.AsSpan());
        Program.TerminalInterface.Execute(GameSettings.Current.Console.OnLoad.AsSpan());
    }

    public static void SeekNextVehicle(SeekDirection direction) => SeekNext<Vehicle>(CurrentSystem.All.AsSpan(), direction);
    public static void SeekNextCelestial(SeekDirection direction) => SeekNext(CurrentSystem.All.AsSpan(), direction);

    private static void SeekNext(ReadOnlySpan<Astronomical> objects, SeekDirection direction) => SeekNext<Astronomical>(objects, direction);

    private static void SeekNext<T>(ReadOnlySpan<Astronomical> objects, SeekDirection direction) where T : Astronomical
    {
        if (CurrentSystem == null)
        {
            DefaultCategory.Log.Error("no system loaded");
            return;
        }

        var viewport = Program.HoveredViewport;
        var camera = viewport.BaseCamera;

        if (objects.Length == 0)
        {
            DefaultCategory.Log.Error("no objects found in system");
            return;
        }

        var currentIndex = -1;
        // The current index is found by hash. If the followed object is not of type T, the search
        // starts from 0, so a forward step lands first on index 1.
        if (camera.Following is T targeted)
        {
            for (var o = 0; o < objects.Length; o++)
            {
                if (objects[o].Hash != targeted.Hash)
                    continue;

                currentIndex = o;
                break;
            }
        }

        var step = direction == SeekDirection.Forward ? 1 : -1;
        var start = currentIndex >= 0 ? currentIndex : 0;

        for (var attempts = 0; attempts < objects.Length; attempts++)
        {
            // Adding objects.Length keeps a backward step non-negative before the modulo: from 0
            // with five objects, (0 - 1 + 5) % 5 = 4. With Length attempts, the loop can come back
            // to the current object when it is the only one of type T.
            start = (start + step + objects.Length) % objects.Length;
            if (objects[start] is not T)
                continue;

            var nextCelestial = objects[start];
            // A map camera following the same object as the base camera moves along with it.
            if (camera.Following != null && viewport.MapCamera.Following == camera.Following)
                viewport.MapCamera.SetFollow(nextCelestial, false, true, false);
            camera.SetFollow(nextCelestial, false);
            return;
        }

        DefaultCategory.Log.Error("no objects of requested type found in system");
    }
    
    public static SimStep GetJobSimStep(double dtPlayer)
    {
        // For example, dtPlayer 0.016 at x100 with an achieved fraction of 0.72 gives a 1.152 s
        // step, starting at the end of the last applied step.
        var simSpeed = _achievedSpeedFraction * GetSimulationSpeed();
        var startSeconds = _lastSimStep.NextTime;
        var deltaTime = dtPlayer * simSpeed;
        var endSeconds = startSeconds + deltaTime;
        return new SimStep
        {
            PreviousTime = startSeconds,
            NextTime = endSeconds,
            DeltaTime = deltaTime
        };
    }

    public static void DrawCelestialWindows(Viewport mainViewport)
    {
        if (Program.EditorFlag)
            return;

        CurrentSystem?.DrawCelestialWindows(mainViewport);
    }

    public static void SetupRenderData()
    {
        if (CurrentSystem == null)
            throw new NullReferenceException("Current system is null");

        var celestials = CurrentSystem.All.UnsafeAsList();
        // Only billboarded bodies get their material and modifier data set up here. Each runs in
        // parallel under its own loading task entry.
        Parallel.ForEach(celestials, astronomical =>
        {
            if (!astronomical.IsBillboarded())
                return;

            using var _ = Loading.Task(astronomical.Id);
            astronomical.SetPbrMaterial();
            astronomical.SetupModifierRenderData();
        });

        // Polls every 10 ms, ticking the loading screen, until every billboarded body reports
        // RenderDataLoaded.
        while (celestials.Any(astronomical => astronomical.IsBillboarded() && !astronomical.RenderDataLoaded))
        {
            Loading.Current?.OnFrame();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Begins the load of the universe data by setting up all celestials
    /// </summary>
    /// <param name="universeData"></param>
    /// <exception cref="NullReferenceException"></exception>
    public static void DeserializeSave(UniverseData universeData)
    {
        if (CurrentSystem == null)
            throw new NullReferenceException("Current system is null");

        // Pauses first through the property; a speed of 0 shows no alert.
        SimulationSpeed = 0.0;
        
        // Both job systems are drained before anything is torn down, so no solver job is still
        // running while vehicles and bubbles are destroyed.
        JobSystems.OrbitSolvers.Wait();
        JobSystems.VehicleSolver.Wait();

        Program.Instance.ParticleSystem.EmitterPool.ResetAll();
        Program.Instance.ClearPlumeTrails();

        Program.EditorFlag = false;
        CurrentSystem.DestroyAllVehicles();
        DestroyAllPhysicsBubbles();
        BurnContextMenu.Reset();

        foreach (var viewport in Program.Viewports)
        {
            viewport.BaseCamera.Unfollow();
            viewport.MapCamera.Unfollow();
        }

        // The restored step has zero length and starts and ends at the saved time. GetElapsedTime
        // therefore returns the saved game time and the next GetJobSimStep starts there.
        // _nextSimStep is set to match, so no stale step gets promoted.
        var start = (UniverseTime)universeData.GameTime;
        _lastSimStep = new SimStep
        {
            PreviousTime = start,
            NextTime = start,
            DeltaTime = 0.0
        };
        _nextSimStep = _lastSimStep;
        
        ResetRunningId();

        var elapsedTime = GetElapsedTime();
        // Celestials are moved to their positions at the saved time before the system's own save
        // data is loaded.
        foreach (var body in CurrentSystem.All.OfType<Celestial>())
        {
            var solution = body.Orbit.GetStateVectorsAt(elapsedTime);
            body.Orbit.UpdatePosition(solution);
        }

        // single save slot now; load the first (and only) celestial system the file carries
        CurrentSystem.DeserializeSave(universeData.CelestialSystems[0]);
        // The roster is replaced wholesale by the one stored in the save.
        KittenRoster = universeData.KittenRoster;
        Program.RefreshVehiclesInFrame();
        Program.MainViewport.BaseCamera.DeserializeSave(universeData.Camera);
        ResetAllShowOrbits();

        // Resumes at x1 through the alerting setter.
        SimulationSpeed = 1.0;
    }

    public static List<CelestialSystemData> SerializeSystems()
    {
        if (CurrentSystem == null)
            throw new NullReferenceException("Current system is null");

        // Creates a one-element list by setting its count and writing slot 0 through a span, one
        // entry for the single system this class holds.
        var span = new List<CelestialSystemData>(1);
        CollectionsMarshal.SetCount(span, 1);
        span.AsSpan()[0] = CurrentSystem.SerializeSave();
        return span;
    }
}
