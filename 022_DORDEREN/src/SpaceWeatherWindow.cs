/*
 * Shows one toggled window of space-weather readouts for the current system. The first Toggle
 * creates the window already shown, and later calls flip its visibility. Each frame DrawContent
 * draws the star and body pickers, then a section for each picked item and for every body that has
 * a vehicle parented to it. Those bodies are grouped under their wind star and ordered by distance
 * from it. A star's section shows activity, wind, CME rate, active regions and recent fast CMEs.
 * Any other body's section shows local solar wind, geomagnetic state, radiation dose and incoming
 * CMEs. Scratch lists are kept as fields and cleared and refilled every frame.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>System-wide space weather. One window, everything in the system.</summary>
public static partial class SpaceWeatherWindow
{
    /// <summary>
    /// Initial size, passed only when the window is first created.
    /// </summary>
    private static readonly float2 _size = new(560f, 480f);

    /// <summary>
    /// Null until the first Toggle, so IsOpen is false until then.
    /// </summary>
    private static Window _instance;
    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Toggle()
    {
        if (_instance == null)
        {
            _instance = new Window(_size);
            // Returns here because a new window starts shown, so the first toggle opens it instead
            // of hiding it.
            return;
        }
        _instance.Toggle();
    }

    private partial class Window : ImGuiWindow, IStaticWindow, IDisposable
    {
        /// <summary>A wind shock past a spike of 2 is an event in its own right, not a measurement of one.</summary>
        private const double LISTED_SPIKE = 2d;
        /// <summary>
        /// Three days, 259200 seconds, is the look-back window for the star's list of recent CMEs.
        /// </summary>
        private const double RECENT_SECONDS = 3 * 24 * 3600;
        /// <summary>
        /// The star section lists at most this many CMEs.
        /// </summary>
        private const int MAX_RECENT_CMES = 8;

        /// <summary>
        /// The picks are kept as ids and resolved again every frame, so an id that no longer
        /// resolves to the right type is simply skipped.
        /// </summary>
        private string _pickedStarId;
        private string _pickedBodyId;
        private readonly List<Astronomical> _picked = [];
        private readonly List<Astronomical> _withVehicles = [];
        /// <summary>
        /// Distinct parent bodies of all vehicles, collected before ordering.
        /// </summary>
        private readonly List<Astronomical> _vehicleBodies = [];
        private readonly List<ActiveRegion> _regions = [];
        private readonly List<Eruption> _recent = [];
        /// <summary>
        /// Scratch list handed to ParticleEvents.ComputeDoseRate on each radiation draw.
        /// </summary>
        private readonly List<DoseTerm> _terms = [];

        public Window(float2 initialSize, bool lockAspectRatio = false)
            : base(initialSize, lockAspectRatio, show: true)
        {
            SetWindowTitle("Space Weather");
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-SWX";
        }

        public override void DrawMenuBar()
        {
            base.DrawMenuBar();
            ImGui.TextDisabled("(?)"u8);
            ImGuiHelper.DrawTooltip(
                "Space weather at every body with vehicles in its sphere of influence, and at the star and body picked above. "u8 +
                "A flare's light is the first sign of it. CME arrival forecasts start about half a day out either way and close in "u8 +
                "as the CME flies. Nothing tells which way a CME's field points until it arrives."u8,
                ImGuiDorderenEx.IsItemHovered);
        }

        public override void DrawContent(Viewport viewport)
        {
            // With ImGuiCond.Once the size is applied only the first time.
            ImGuiHelper.SetWindowSizeSafe(ImGuiCond.Once);
            var system = Universe.CurrentSystem;
            if (system == null)
            {
                // Nothing at all is drawn while there is no current system.
                return;
            }
            DrawPickers(system);
            // Every section is sampled at this one elapsed time, so all sections agree.
            var seconds = Universe.GetElapsedSeconds();
            GatherPicked(system);
            // The "Selected" header appears only when a pick resolved.
            if (_picked.Count > 0)
            {
                ImGui.Spacing();
                ConsoleWidgets.RegionHeader("Selected");
                foreach (var target in _picked)
                {
                    DrawSection(target, seconds);
                }
            }
            ImGui.Spacing();
            ConsoleWidgets.RegionHeader("Bodies with vehicles");
            GatherWithVehicles(system);
            if (_withVehicles.Count == 0)
            {
                // The loop below then runs over an empty list and draws nothing.
                ImGui.TextDisabled("No vehicles in flight."u8);
            }
            foreach (var target in _withVehicles)
            {
                DrawSection(target, seconds);
            }
        }

        private void DrawSection(Astronomical target, double seconds)
        {
            ImGui.Text(target.Id);
            ConsoleWidgets.Rule();
            // A star gets the star summary. Any other body gets the four local readouts.
            if (target is StellarBody star)
            {
                DrawStar(star, seconds);
            }
            else
            {
                DrawSolarWind(target, seconds);
                DrawGeomagnetic(target, seconds);
                DrawRadiation(target, seconds);
                DrawIncoming(target, seconds);
            }
            ImGui.Spacing();
        }

        private void DrawPickers(CelestialSystem system)
        {
            ImGui.Text("Star"u8);
            ImGui.SameLine(0f);
            if (ConsoleWidgets.BeginComboControl("SpaceWeatherStar", _pickedStarId ?? "None"))
            {
                if (ImGui.Selectable("None"u8, _pickedStarId == null))
                {
                    _pickedStarId = null;
                }
                // Star choices come from Universe.Stars, while body choices come from the current
                // system's Celestial objects.
                foreach (var star in Universe.Stars)
                {
                    if (ImGui.Selectable(star.Id, star.Id == _pickedStarId))
                    {
                        _pickedStarId = star.Id;
                    }
                }
                ConsoleWidgets.EndComboControl();
            }
            ImGui.Text("Body"u8);
            ImGui.SameLine(0f);
            if (ConsoleWidgets.BeginComboControl("SpaceWeatherBody", _pickedBodyId ?? "None"))
            {
                if (ImGui.Selectable("None"u8, _pickedBodyId == null))
                {
                    _pickedBodyId = null;
                }
                foreach (var body in system.All.OfType<Celestial>())
                {
                    if (ImGui.Selectable(body.Id, body.Id == _pickedBodyId))
                    {
                        _pickedBodyId = body.Id;
                    }
                }
                ConsoleWidgets.EndComboControl();
            }
        }

        private void GatherPicked(CelestialSystem system)
        {
            // Rebuilt every frame. The star is added before the body, so its section comes first.
            _picked.Clear();
            if (_pickedStarId != null)
            {
                if (system.All.Get(_pickedStarId) is StellarBody star)
                {
                    _picked.Add(star);
                }
            }
            if (_pickedBodyId != null)
            {
                if (system.All.Get(_pickedBodyId) is Celestial body)
                {
                    _picked.Add(body);
                }
            }
        }

        /// <summary>Every body a vehicle is parented to, grouped under its star and sorted by distance from it.</summary>
        private void GatherWithVehicles(CelestialSystem system)
        {
            _vehicleBodies.Clear();
            var vehicles = system.All.OfType<Vehicle>().GetEnumerator();
            while (vehicles.MoveNext())
            {
                // Several vehicles around one body give a single entry. Vehicles whose parent is
                // not Astronomical are ignored.
                if (vehicles.Current.Parent is Astronomical body && !_vehicleBodies.Contains(body))
                {
                    _vehicleBodies.Add(body);
                }
            }
            _withVehicles.Clear();
            foreach (var star in Universe.Stars)
            {
                // A star qualifies when a vehicle orbits it directly, or when any non-star body
                // with vehicles has it as its wind star.
                var hasVehicles = _vehicleBodies.Contains(star);
                foreach (var body in _vehicleBodies)
                {
                    hasVehicles |= body is not StellarBody && GetStar(body) == star;
                }
                if (!hasVehicles)
                {
                    continue;
                }
                // The star's own index. Its bodies are inserted after it in order of increasing
                // distance.
                var anchor = _withVehicles.Count;
                _withVehicles.Add(star);
                var pos = star.GetPositionEcl();
                foreach (var body in _vehicleBodies)
                {
                    if (body is not StellarBody && GetStar(body) == star)
                    {
                        var distance = (body.GetPositionEcl() - pos).Length();
                        var i = _withVehicles.Count;
                        // Insertion sort: step back from the end while the previous entry lies
                        // farther from the star. The walk stops at anchor + 1 so the star stays
                        // first. Example: [Star, A at 2, C at 5] with B at 3 steps past C, stops
                        // at A, and gives [Star, A, B, C].
                        while (i > anchor + 1 && (_withVehicles[i - 1].GetPositionEcl() - pos).Length() > distance)
                        {
                            i--;
                        }
                        _withVehicles.Insert(i, body);
                    }
                }
            }
            // Bodies not placed under any star in Universe.Stars are appended at the end, in the
            // order found and unsorted.
            foreach (var body in _vehicleBodies)
            {
                if (!_withVehicles.Contains(body))
                {
                    _withVehicles.Add(body);
                }
            }
        }

        private static StellarBody GetStar(Astronomical body)
        {
            // A star is its own star. A parent body takes the wind star from Radiation, and
            // anything else gives null.
            return body is StellarBody star ? star : body is IParentBody parent && Radiation.TryGetWindStar(parent, out var found, out _) ? found : null;
        }

        private void DrawStar(StellarBody star, double seconds)
        {
            var spaceWeather = star.BodyTemplate.SpaceWeather;
            // With no eruption data, only this message is shown and none of the other star lines.
            if (spaceWeather.Eruptions == null)
            {
                ImGui.TextDisabled("No eruptions."u8);
                return;
            }
            // One 128-character stack buffer is shared by every line, emptied with Clear between
            // lines.
            Span<char> chars = stackalloc char[128];
            var builder = new Core.SpanBuilder(chars);
            builder.Append("Activity: ");
            builder.Append(spaceWeather.GetActivity(seconds), "F2");
            if (spaceWeather.Cycle is { } cycle)
            {
                // Cycle is optional. GetTimeToTurn gives the time to the next turning point and
                // whether activity is rising toward a maximum or falling toward a minimum.
                var timeToTurn = cycle.GetTimeToTurn(seconds, out var rising);
                builder.Append(rising ? ", rising, maximum in " : ", falling, minimum in ");
                builder.Append(SpaceWeatherAlerts.FormatSpan(timeToTurn));
            }
            ImGui.Text(builder.Written);
            builder.Clear();
            builder.Append("Wind at 1 AU: ");
            // The base pressure at 1 AU is scaled by the current pressure factor. Flux is passed
            // as 0.
            SpaceWeatherAlerts.AppendSolarWind(ref builder, spaceWeather.WindSpeedKilometersPerSecond,
                spaceWeather.WindPressureAtOneAu * spaceWeather.GetWindPressureFactor(seconds), 0);
            ImGui.Text(builder.Written);
            builder.Clear();
            builder.Append("CMEs: ");
            builder.Append(spaceWeather.GetCmesPerDay(seconds), "F1");
            builder.Append(" a day");
            ImGui.Text(builder.Written);
            _regions.Clear();
            // Only the count of regions is shown.
            EruptionHistory.GetRegions(spaceWeather, seconds, _regions);
            builder.Clear();
            builder.Append("Active regions: ");
            builder.Append(_regions.Count, default);
            ImGui.Text(builder.Written);
            _recent.Clear();
            // Update is called with the current time on every draw, and the result is then
            // filtered to the three-day window.
            var eruptions = spaceWeather.SignificantEruptions.Update(spaceWeather, seconds);
            foreach (var eruption in eruptions)
            {
                // Keeps eruptions that are already past but no older than three days. Example: at
                // 300000 s the window is 40800 to 300000 s.
                if (eruption.Seconds <= seconds && eruption.Seconds >= seconds - RECENT_SECONDS)
                {
                    _recent.Add(eruption);
                }
            }
            if (_recent.Count == 0)
            {
                ImGui.TextDisabled("No fast CMEs in the last 3 days."u8);
                return;
            }
            // Walks from the end of the list backward and shows at most MAX_RECENT_CMES entries.
            // Example: 11 recent eruptions show indices 10 down to 3.
            for (var i = _recent.Count - 1; i >= Math.Max(0, _recent.Count - MAX_RECENT_CMES); i--)
            {
                var eruption = _recent[i];
                builder.Clear();
                builder.Append("CME at ");
                builder.Append(eruption.SpeedKilometersPerSecond, "F0");
                builder.Append(" km/s, ");
                builder.Append(SpaceWeatherAlerts.FormatSpan(seconds - eruption.Seconds));
                builder.Append(" ago");
                ImGui.Text(builder.Written);
            }
        }

        private static void DrawSolarWind(Astronomical target, double seconds)
        {
            // When no wind can be computed here, the line is left out with no placeholder.
            if (!Radiation.TryComputeSolarWindAt(target.GetPositionEcl(), seconds, out var speed, out var pressure, out var flux))
            {
                return;
            }
            Span<char> chars = stackalloc char[128];
            var builder = new Core.SpanBuilder(chars);
            builder.Append("Solar wind: ");
            SpaceWeatherAlerts.AppendSolarWind(ref builder, speed, pressure, flux);
            ImGui.Text(builder.Written);
        }

        /// <summary>The storm level of a magnetised body, its ring current and where its magnetopause stands.</summary>
        private static void DrawGeomagnetic(Astronomical target, double seconds)
        {
            // Only a Celestial whose template has a magnetosphere reference passes, and the
            // reference is bound as magnetosphere.
            if (target is not Celestial { BodyTemplate.MagnetosphereReference: { } magnetosphere } body)
            {
                ImGui.TextDisabled("No magnetic field."u8);
                return;
            }
            var storm = StormState.Get(body, seconds);
            var wind = Radiation.ComputeSolarWind(body);
            Span<char> chars = stackalloc char[128];
            var builder = new Core.SpanBuilder(chars);
            builder.Append("Geomagnetic: G");
            // The G level is derived from the ring current alone.
            builder.Append(SpaceWeatherAlerts.GetGLevel(storm.RingCurrent), default);
            builder.Append(", ring current ");
            builder.Append(storm.RingCurrent, "F0");
            builder.Append(" nT, magnetopause at ");
            // The standoff, in body radii, is computed from the magnetosphere and the wind at this
            // body.
            builder.Append(Radiation.ComputeMagnetopauseStandoff(magnetosphere, in wind), "F1");
            builder.Append(" radii");
            ImGui.Text(builder.Written);
        }

        /// <summary>The dose rate in open space at the body's distance: star, cosmic rays and eruption particles.</summary>
        private void DrawRadiation(Astronomical target, double seconds)
        {
            var position = target.GetPositionEcl();
            var star = Radiation.ComputeStarDoseRate(position, null);
            var cosmic = Radiation.ComputeCosmicDoseRate(position);
            var events = ParticleEvents.ComputeDoseRate(position, null, 1d, seconds, _terms);
            Span<char> chars = stackalloc char[128];
            var builder = new Core.SpanBuilder(chars);
            builder.Append("Radiation in space: ");
            // The total includes eruption particles, but the parentheses break down only star and
            // cosmic, because the particle share gets its own line below.
            RadiationRateReference.ToNearest(star + cosmic + events, ref builder);
            builder.Append(" (star ");
            RadiationRateReference.ToNearest(star, ref builder);
            builder.Append(", cosmic ");
            RadiationRateReference.ToNearest(cosmic, ref builder);
            builder.Append(")");
            ImGui.Text(builder.Written);
            // Eruption particles are listed only while an event is on.
            if (events > 0d)
            {
                builder.Clear();
                builder.Append("Radiation storm: ");
                RadiationRateReference.ToNearest(events, ref builder);
                ImGui.Text(builder.Written);
            }
        }

        private static void DrawIncoming(Astronomical target, double seconds)
        {
            // The count covers all stars, so the empty message appears only when no star has any
            // CME listed.
            var position = target.GetPositionEcl();
            var count = 0;
            Span<char> chars = stackalloc char[128];
            foreach (var star in Universe.Stars)
            {
                var spaceWeather = star.BodyTemplate.SpaceWeather;
                var distance = (position - star.GetPositionEcl()).Length();
                // Stars without eruption data, or too far away by IsWithinReach, are skipped.
                if (spaceWeather.Eruptions == null || !SpaceWeatherAlerts.IsWithinReach(distance))
                {
                    continue;
                }
                // This is the oldest eruption time still worth checking, taken as the travel time
                // at half the wind speed. The factor of 1000 turns km/s into m/s. Example: 1.5e11
                // m at 400 km/s gives 1.5e11 / 2e5 = 7.5e5 seconds of look-back.
                var floor = seconds - distance / (0.5 * spaceWeather.WindSpeedKilometersPerSecond * 1000.0);
                var eruptions = spaceWeather.SignificantEruptions.Update(spaceWeather, seconds);
                foreach (var eruption in eruptions)
                {
                    // Eruptions in the future, or before the floor, are skipped.
                    if (eruption.Seconds > seconds || eruption.Seconds < floor)
                    {
                        continue;
                    }
                    var threat = SpaceWeatherAlerts.GetThreat(star, eruption, position);
                    // A CME is listed only once its flash has been seen, only before it arrives,
                    // and only when its spike reaches LISTED_SPIKE.
                    if (threat.FlashSeconds > seconds || threat.ArrivalSeconds <= seconds || threat.Spike < LISTED_SPIKE)
                    {
                        continue;
                    }
                    // The shown arrival is the forecast, not threat.ArrivalSeconds, and it comes
                    // with an uncertainty that is shown as ±.
                    var arrival = SpaceWeatherAlerts.ForecastArrival(spaceWeather, eruption, threat.ArrivalSeconds, seconds, out var uncertainty);
                    // A fresh builder over the same buffer starts each line empty.
                    var builder = new Core.SpanBuilder(chars);
                    builder.Append("CME from ");
                    builder.Append(star.Id);
                    builder.Append(", arriving in ");
                    builder.Append(SpaceWeatherAlerts.FormatSpan(arrival - seconds));
                    builder.Append(" ± ");
                    builder.Append(SpaceWeatherAlerts.FormatSpan(uncertainty));
                    ImGui.Text(builder.Written);
                    count++;
                }
            }
            if (count == 0)
            {
                ImGui.TextDisabled("No CMEs on the way."u8);
            }
        }
    }
}
