/*
 * Plans an orbital transfer from a vehicle to another vehicle or to a body through an ImGui
 * window, keeping all of its state in static fields that the draw methods share with the
 * background workers' results. SetupData must run first: it creates the two 292×292 pork chop
 * textures and their ImGui handles and sets _dataSet, and without it DrawPlanWindow draws nothing.
 * Each frame DrawPlanWindow polls the TransferTask, RefineBurnTask and CorrectionBurnTask it
 * started and copies finished results into the selection. It then draws the controls and the plot,
 * and queues burns into the origin's flight computer through InputEvents.BurnUpdateBuffer.
 * OnPreRender draws the selected transfer and its Lambert arc in the scene, and Dispose releases
 * the textures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN
{
    public partial class TransferPlanner
    {
        /// <summary>
        /// Each kind is built with the same text for both constructor arguments; _transferType
        /// starts at the first entry.
        /// </summary>
        public static List<TransferType> TransferTypes = new List<TransferType>
        {
            new TransferType("Hohmann", "Hohmann"),
            new TransferType("Circularize Apoapsis", "Circularize Apoapsis"),
            new TransferType("Circularize Periapsis", "Circularize Periapsis")
        };

        private static TransferType _transferType = TransferTypes[0];

        /// <summary>
        /// The two flags are kept opposite by the checkbox handlers in DrawPlanWindow. The second
        /// flag picks which texture the plot shows (combined rather than ΔV-only) and which best
        /// cell becomes the selection when a calculation ends.
        /// </summary>
        private static bool _selectBestDvTransfer = true;
        private static bool _selectBestDvRelSpeedTransfer = false;

        /// <summary>
        /// Each unit carries its length in seconds, with a year counted as 365 days. The list runs
        /// from shortest to longest because SetTransferInfo takes the first unit in which the
        /// Hohmann time of flight reads with at most three digits before the point.
        /// </summary>
        private static List<TimeObject> _timeUnits = new List<TimeObject>
        {
            new TimeObject("Seconds", TimeUnit.Seconds, 1),
            new TimeObject("Minutes", TimeUnit.Minutes, 60),
            new TimeObject("Hours", TimeUnit.Hours, 60 * 60),
            new TimeObject("Days", TimeUnit.Days, 60 * 60 * 24),
            new TimeObject("Weeks", TimeUnit.Weeks, 60 * 60 * 24 * 7),
            new TimeObject("Years", TimeUnit.Years, 60 * 60 * 24 * 365),
        };

        /// <summary>
        /// Minutes until SetTransferInfo picks a unit, and kept when no unit passes its digit test.
        /// </summary>
        private static TimeObject _selectedTimeUnit = _timeUnits[1];

        private const ImGuiWindowFlags PLAN_WINDOW_EXTRA_FLAGS = ImGuiWindowFlags.NoScrollbar;
        private const ImGuiWindowFlags FLIGHTPLAN_WINDOW_EXTRA_FLAGS = ImGuiWindowFlags.NoFocusOnAppearing;
        private const int MIN_TIME_OF_FLIGHT_DIVISOR = 6;
        private const int MAX_TIME_OF_FLIGHT_MULTIPLIER = 2;
        /// <summary>
        /// Lower bound for the WORKERS slider. The upper bound comes from
        /// OrbitalTransfers.GetPorkchopWorkerCount, and DrawSliderPow2Row turns both into powers of
        /// two.
        /// </summary>
        private const int MIN_WORKER_COUNT = 2;
        /// <summary>
        /// ImGui formats a SliderInt value through a printf-style pattern. The time unit's name is
        /// appended, so a slider at 12 with Minutes chosen reads "12 Minutes".
        /// </summary>
        private const string SLIDER_FORMAT_PREFIX = "%u ";
        /// <summary>
        /// Holds the power-of-two label drawn on the WORKERS slider; 1 &lt;&lt; 30, the largest
        /// positive shift of an int, has ten digits.
        /// </summary>
        private const int POW2_FORMAT_BUFFER_CHARS = 16;
        /// <summary>
        /// Unscaled pixel sizes for the plot markers: a box reaching 4 px to each side of the cell,
        /// and for the selection, ticks running from the box edge out to 7 px.
        /// </summary>
        private const float PORKCHOP_MARKER_HALF_SIZE = 4f;
        private const float PORKCHOP_MARKER_TICK_LENGTH = 3f;
        private const float PORKCHOP_MARKER_TICK_GAP = 2f;

        /// <summary>
        /// Tooltip zoom: a 10-cell square of the plot is drawn magnified tenfold into a 100 px
        /// square, and the marker for the hovered cell is one cell, 10 px, wide.
        /// </summary>
        private const float PORKCHOP_TOOLTIP_REGION_SIZE = 10f;
        private const float PORKCHOP_TOOLTIP_ZOOM = 10f;
        private const float PORKCHOP_TOOLTIP_MARKER_UNIT = 1f;

        /// <summary>
        /// Its measured width reserves room to the right of the progress bars, so the bars end
        /// before the text starts.
        /// </summary>
        private const string CALCULATING_STATUS_TEXT = "CALCULATING…";
        /// <summary>
        /// Sizes scale with the interface. The plan window is 400 wide and its left edge sits 440
        /// from the viewport's right edge, which leaves 40 px at scale 1 between the window and
        /// that edge.
        /// </summary>
        private static float WindowWidthPx => 400f * ImGuiHelper.InterfaceScale;
        private static float WindowHeightPx => 1050f * ImGuiHelper.InterfaceScale;
        private static float WindowMarginRightPx => 440f * ImGuiHelper.InterfaceScale;
        private static float WindowMarginTopPx => 50f * ImGuiHelper.InterfaceScale;

        /// <summary>
        /// The flight plan window opens 620 from the viewport's left edge and 40 from its top, at
        /// scale 1.
        /// </summary>
        private static float FlightplanWindowWidthPx => 460f * ImGuiHelper.InterfaceScale;
        private static float FlightplanWindowHeightPx => 620f * ImGuiHelper.InterfaceScale;
        private static float FlightplanWindowMarginLeftPx => 620f * ImGuiHelper.InterfaceScale;
        private static float FlightplanWindowMarginTopPx => 40f * ImGuiHelper.InterfaceScale;
        private static float2 ArrowButtonSizePx => new float2(32f, 24f) * ImGuiHelper.InterfaceScale;
        /// <summary>
        /// Rounded so that the plot image, offset by this padding inside its frame, starts on a
        /// whole pixel whenever the frame does.
        /// </summary>
        private static float PorkchopFramePaddingPx => MathF.Round(4f * ImGuiHelper.InterfaceScale);
        /// <summary>
        /// Progress bars grow from 4 to 10 px wide and sit 3 px apart, so at scale 1 each bar takes
        /// a 13 px pitch.
        /// </summary>
        private static float CalculatingBarMinWidthPx => 4f * ImGuiHelper.InterfaceScale;
        private static float CalculatingBarMaxWidthPx => 10f * ImGuiHelper.InterfaceScale;
        private static float CalculatingBarHeightPx => 6f * ImGuiHelper.InterfaceScale;
        private static float CalculatingBarGapPx => 3f * ImGuiHelper.InterfaceScale;
        private static float CalculatingBarTextGapPx => 10f * ImGuiHelper.InterfaceScale;

        private static bool _showPlanWindow;

        /// <summary>
        /// Setting false forgets the burns, the selected entry, the Lambert arc and the calculated
        /// plot, so reopening starts with no plot shown. It drops only the planner's references:
        /// burns already queued into the flight computer stay there, and a running calculation is
        /// not cancelled here.
        /// </summary>
        public static bool ShowPlanWindow
        {
            get
            {
                return _showPlanWindow;
            }
            set
            {
                if (!value)
                {
                    if (_transferBurn != null)
                        _transferBurn = null;
                    if (_correctionBurn != null)
                        _correctionBurn = null;
                    if (_selectedEntry != null)
                        _selectedEntry = null;
                    if (_lambertPatch != null)
                        _lambertPatch = null;
                    _transferCalculated = false;
                }
                _showPlanWindow = value;
            }
        }

        /// <summary>
        /// Chosen through the ORIGIN and DESTINATION combos. SetTransferInfo rebuilds _transferInfo
        /// from them and leaves it null when the pair cannot be planned, which the window shows as
        /// "CHOOSE AN ORIGIN AND A DESTINATION".
        /// </summary>
        private static TransferObject _sourceBody;
        private static TransferObject _destinationBody;
        private static OrbitalTransfers.TransferInfo _transferInfo;

        /// <summary>
        /// Created in SetupData. TransferTask receives the two textures by reference. The window
        /// draws through the ImGui handles, picking the combined one when the ΔV-and-speed flag is
        /// set.
        /// </summary>
        private static RenderCore.SimpleVkTexture _porkChopDvTexture;
        private static RenderCore.SimpleVkTexture _porkChopCombinedTexture;
        private static VkImageView _imageDvView;
        private static VkImageView _imageCombinedView;
        private static ImTextureRef? _imageDvPtr;
        private static ImTextureRef? _imageCombinedPtr;

        /// <summary>
        /// Cell indices into PorkChopData. X is the row (departure, drawn downwards) and Y is the
        /// column (transit, drawn across). A negative X marks a best cell that was not found, and
        /// no marker is drawn for it.
        /// </summary>
        private static int2 _bestDvTransferIndex;
        private static int2 _bestDvRelativeVelTransferIndex;
        private static int2 _selectedTransferIndex;

        /// <summary>
        /// _selectedEntry is a copy of one plot cell and is replaced when refinement succeeds.
        /// DrawSelectedTransferLambert builds _lambertPatch lazily from that entry, so every place
        /// that changes the selection sets it to null to force a rebuild.
        /// </summary>
        private static OrbitalTransfers.PorkChopEntry _selectedEntry;
        private static PatchedConic _lambertPatch;

        /// <summary>
        /// The plot cell under the pointer, clamped to 0..PorkChopLength-1 on each frame the plot
        /// is drawn; _hoverX is the column and _hoverY the row.
        /// </summary>
        private static int _hoverX;
        private static int _hoverY;

        private static bool _hoveringOverPorkChop;
        /// <summary>
        /// Set only when a finished calculation is accepted; it gates the plot, the selection and
        /// the scene drawing.
        /// </summary>
        private static bool _transferCalculated;
        /// <summary>
        /// Each of these flags pairs with a worker field below. While a flag is set, DrawPlanWindow
        /// polls that worker's IsResultsReady each frame and clears the flag once it turns true.
        /// </summary>
        private static bool _transferBeingRefined;
        private static bool _transferBeingCalculated;

        /// <summary>
        /// Null when the chosen object is not a Vehicle, or not an IOrbiter; most methods here
        /// return early on a null Source.
        /// </summary>
        private static Vehicle Source => _sourceBody.Body as Vehicle;
        private static IOrbiter Destination => _destinationBody.Body as IOrbiter;

        /// <summary>
        /// The correction controls show while this is unset, or while the flight computer's burn
        /// plan holds no burn at this time.
        /// </summary>
        private static UniverseTime? _correctionTime;
        private static Burn _transferBurn;

        /// <summary>
        /// A new source is made each time CALCULATE is pressed. Changing the pair, CANCEL and
        /// ResetPlanner cancel it, and a result that arrives after cancellation is not shown.
        /// </summary>
        private static CancellationTokenSource cts;
        /// <summary>
        /// Constructed when work is needed, and nothing else here starts them. Each is then read
        /// through IsResultsReady and its result fields.
        /// </summary>
        private static TransferTask _transferWorker;
        private static CorrectionBurnTask _correctionWorker;
        private static RefineBurnTask _refinementWorker;

        /// <summary>
        /// Pairs with _correctionWorker. It is polled only inside DrawCorrectionTransfer.
        /// </summary>
        private static bool _correctionBeingCalculated;
        private static Burn _correctionBurn;

        /// <summary>
        /// Set last in SetupData; until then DrawPlanWindow draws nothing.
        /// </summary>
        private static bool _dataSet;

        /// <summary>
        /// Value in the PERIAPSIS field. While _inputsSet is false, the next DrawPlanWindow reloads
        /// it from the transfer's RequiredPe, or uses 100 * 1000 when there is no transfer.
        /// </summary>
        private static double _inputPe;
        private static bool _inputsSet;

        /// <summary>
        /// Toggles shown under the selected transfer. ResetPlanner raises _resetTarget, and the
        /// start of the next DrawPlanWindow consumes it.
        /// </summary>
        private static bool _displaySelectedTransfer;
        private static bool _displaySelectedTransferLambert;
        private static bool _displaySelectedTransferFlightPlan;
        private static bool _showAlignment;
        private static bool _showTarget;
        private static bool _resetTarget;

        /// <summary>
        /// The transit range chosen with the sliders, in seconds. It reaches _transferInfo only
        /// when CALCULATE is pressed, so moving a slider does not change a finished plot.
        /// </summary>
        private static UniverseTime _selectedMinTime;
        private static UniverseTime _selectedMaxTime;

        /// <summary>
        /// Draws the ΔV, departure time, transit time, intercept speed and closest approach of one
        /// transfer, with times in the given unit. pendingDv draws the ΔV as pending, which the
        /// selected summary uses while a refinement runs. A closest approach equal to
        /// Double.MaxValue reads NONE.
        /// </summary>
        private static void DrawTransferSummary(OrbitalTransfers.TransferData data, TimeUnit unit, bool pendingDv, Span<char> buf)
        {
            var builder = new Core.SpanBuilder(buf);
            builder.Append(DistanceReference.ToNearest(data.TransferDvVlf.Length(), buf));
            builder.Append("/s".AsSpan());
            if (pendingDv)
                ConsoleWidgets.ReadoutPending("ΔV".AsSpan(), builder);
            else
                ConsoleWidgets.Readout("ΔV".AsSpan(), builder);
            ConsoleWidgets.Readout("DEPART".AsSpan(), TimeSpanReference.ToNearest(unit, data.Start.Seconds(), buf));
            ConsoleWidgets.Readout("TRANSIT".AsSpan(), TimeSpanReference.ToNearest(unit, data.Transit.Seconds(), buf));
            builder = new Core.SpanBuilder(buf);
            builder.Append(DistanceReference.ToNearest(data.RelativeVelocityCci.Length(), buf));
            builder.Append("/s".AsSpan());
            ConsoleWidgets.Readout("INTERCEPT VELOCITY".AsSpan(), builder);
            if (data.ClosestApproachDistance.Equals(Double.MaxValue))
                ConsoleWidgets.Readout("CLOSEST APPROACH".AsSpan(), "NONE".AsSpan());
            else
                ConsoleWidgets.Readout("CLOSEST APPROACH".AsSpan(), DistanceReference.ToNearest(data.ClosestApproachDistance, buf));
        }

        /// <summary>
        /// Muted text in the value font; the font push and pop must stay paired.
        /// </summary>
        private static void DrawStatusText(ReadOnlySpan<char> text)
        {
            ConsoleStyle.PushValueFont();
            ImGui.TextColored(in ConsoleStyle.TextMuted, text);
            ConsoleStyle.PopFont();
        }

        /// <summary>
        /// Puts the label on the left of a row and the combo on the right, and returns whether a
        /// candidate was picked.
        /// </summary>
        private static bool DrawComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref T value, ReadOnlySpan<T> options) where T : IComboable
        {
            ConsoleWidgets.BeginRow(label);
            var changed = DrawComboControl(id, ref value, options);
            ConsoleWidgets.EndRow();
            return changed;
        }

        /// <summary>
        /// The current value is matched to the candidates by GetKey, not by reference, so a freshly
        /// built candidate list still marks it as selected and gives it the default focus. A click
        /// on the current value also reports a change, which DrawPlanWindow treats like picking a
        /// new pair.
        /// </summary>
        private static bool DrawComboControl<T>(ReadOnlySpan<char> id, ref T value, ReadOnlySpan<T> options) where T : IComboable
        {
            var changed = false;
            if (ConsoleWidgets.BeginComboControl(id, value.GetName().AsSpan(), false))
            {
                foreach (var candidate in options)
                {
                    var isSelected = candidate.GetKey() == value.GetKey();
                    // Disabled entries are listed but cannot be picked.
                    if (ImGui.Selectable(candidate.GetName(), isSelected) && candidate.IsEnabled)
                    {
                        value = candidate;
                        changed = true;
                    }

                    if (isSelected) ImGui.SetItemDefaultFocus();
                }

                ConsoleWidgets.EndComboControl();
            }

            return changed;
        }

        /// <summary>
        /// A checkbox in a labelled row; returns true on the frame it is toggled.
        /// </summary>
        private static bool DrawCheckboxRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref bool value)
        {
            ConsoleWidgets.BeginRow(label);
            var changed = ConsoleWidgets.Checkbox(id, ref value);
            ConsoleWidgets.EndRow();
            return changed;
        }

        /// <summary>
        /// The "##" prefix gives the slider an ID with no visible label, because the row already
        /// draws one. A width of -1 fills the rest of the row.
        /// </summary>
        private static bool DrawSliderIntRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref int value, int min, int max, ReadOnlySpan<char> format)
        {
            ConsoleWidgets.BeginRow(label);
            Span<char> sliderIdBuffer = stackalloc char[128];
            var sliderIdBuilder = new Core.SpanBuilder(sliderIdBuffer);
            sliderIdBuilder.Append("##".AsSpan());
            sliderIdBuilder.Append(id);
            ImGui.SetNextItemWidth(-1f);
            var changed = ImGui.SliderInt(sliderIdBuilder, ref value, min, max, format);
            ConsoleWidgets.EndRow();
            return changed;
        }

        /// <summary>
        /// Slides over exponents and writes back a power of two. With min 2 and max 16 the
        /// exponents run from 1 to 4, and a value of 8 sits at 3 and is labelled "8". A value that
        /// is not a power of two, such as 12, shows as 8 (the log is rounded down) but stays 12
        /// until the slider moves. Math.Max keeps log2 away from zero and negative inputs.
        /// </summary>
        private static bool DrawSliderPow2Row(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref int value, int min, int max)
        {
            ConsoleWidgets.BeginRow(label);
            var minExp = (int)Math.Log2(Math.Max(1, min));
            var maxExp = (int)Math.Log2(Math.Max(1, max));
            var exponent = Math.Clamp((int)Math.Log2(Math.Max(1, value)), minExp, maxExp);
            Span<char> sliderIdBuffer = stackalloc char[128];
            var sliderIdBuilder = new Core.SpanBuilder(sliderIdBuffer);
            sliderIdBuilder.Append("##".AsSpan());
            sliderIdBuilder.Append(id);
            Span<char> formatBuffer = stackalloc char[POW2_FORMAT_BUFFER_CHARS];
            var formatBuilder = new Core.SpanBuilder(formatBuffer);
            // The label is the power itself, written as the format text, so the slider shows the
            // worker count rather than the exponent.
            formatBuilder.Append(1 << exponent);
            ImGui.SetNextItemWidth(-1f);
            var changed = false;
            if (ImGui.SliderInt(sliderIdBuilder, ref exponent, minExp, maxExp, formatBuilder))
            {
                value = 1 << exponent;
                changed = true;
            }
            ConsoleWidgets.EndRow();
            return changed;
        }

        /// <summary>
        /// One plot pixel per cell: the column becomes screen x and the row becomes screen y,
        /// measured from the image's top-left corner. A cell at row 10, column 50 is marked 50 px
        /// right and 10 px down.
        /// </summary>
        private static void DrawPorkChopMarker(ImDrawListPtr drawList, float2 imageScreenPos, int2 index, uint color)
        {
            var center = imageScreenPos + new float2(index.Y, index.X);
            var halfSize = new float2(PORKCHOP_MARKER_HALF_SIZE);
            drawList.AddRect(center - halfSize, center + halfSize, ConsoleStyle.ApplyAlpha(color));
        }

        /// <summary>
        /// The same box as DrawPorkChopMarker, in the pending colour, plus a short tick leaving the
        /// middle of each side, from 4 to 7 px out from the centre.
        /// </summary>
        private static void DrawPorkChopSelectionMarker(ImDrawListPtr drawList, float2 imageScreenPos, int2 index)
        {
            var center = imageScreenPos + new float2(index.Y, index.X);
            var halfSize = new float2(PORKCHOP_MARKER_HALF_SIZE);
            var color = ConsoleStyle.ApplyAlpha(ConsoleStyle.PendingU32);
            drawList.AddRect(center - halfSize, center + halfSize, color);
            var innerReach = PORKCHOP_MARKER_HALF_SIZE;
            var outerReach = PORKCHOP_MARKER_HALF_SIZE + PORKCHOP_MARKER_TICK_LENGTH;
            drawList.AddLine(center + new float2(0f, -innerReach), center + new float2(0f, -outerReach), color);
            drawList.AddLine(center + new float2(0f, innerReach), center + new float2(0f, outerReach), color);
            drawList.AddLine(center + new float2(-innerReach, 0f), center + new float2(-outerReach, 0f), color);
            drawList.AddLine(center + new float2(innerReach, 0f), center + new float2(outerReach, 0f), color);
        }


        /// <summary>
        /// Clears _transferInfo first, so an origin that is not a vehicle, a destination that is
        /// not an orbiter, or the "N/A" entry leaves no transfer. The transfer is referred to the
        /// source's parent when that parent is a Celestial, and otherwise to the vehicle itself.
        /// </summary>
        private static void SetTransferInfo()
        {
            _transferInfo = null;

            if (Destination == null || Source is not { } || _destinationBody.GetKey() == "N/A")
                return;

            var referenceBody = Source.Parent as Celestial;

            _transferInfo = new OrbitalTransfers.TransferInfo(referenceBody ?? (IOrbiter)Source, Destination, Source, true);

            // The Hohmann time is taken from the parent's orbit when the parent is a Celestial
            // that is not a star. Around a star, with no Celestial parent, or when source and
            // target share a sphere of influence, it comes from the transfer's starting orbit.
            var referenceOrbit = referenceBody != null && !referenceBody.IsStar() ? referenceBody.Orbit : _transferInfo.Starting;

            if (OrbitalTransfers.SameSoiTransfer(_transferInfo))
                referenceOrbit = _transferInfo.Starting;

            _transferInfo.HohmannTimeOfFlight = OrbitalTransfers.HohmannFlight(referenceOrbit, _transferInfo.Target.Orbit);
            // Default search range, with H the Hohmann time: min = max(H − target period, H / 2)
            // and max = min + min(2 × target period, H). With H = 100 days and a 300-day target
            // period, min = max(−200, 50) = 50 days and max = 50 + min(600, 100) = 150 days.
            _transferInfo.MinTransferTimeOfFlight = UniverseTime.Max(_transferInfo.HohmannTimeOfFlight - _transferInfo.Target.Orbit.Period, _transferInfo.HohmannTimeOfFlight / 2);
            _transferInfo.MaxTransferTimeOfFlight = _transferInfo.MinTransferTimeOfFlight + UniverseTime.Min(new UniverseTime(2d * _transferInfo.Target.Orbit.Period), _transferInfo.HohmannTimeOfFlight);

            // The sliders start from this default range.
            _selectedMinTime = new UniverseTime(_transferInfo.MinTransferTimeOfFlight.Seconds());
            _selectedMaxTime = new UniverseTime(_transferInfo.MaxTransferTimeOfFlight.Seconds());

            // Picks the first unit, shortest first, in which the Hohmann time's text has at most
            // three digits before the point. For 5000 s, Seconds gives four digits, while Minutes
            // gives about 83, so Minutes is chosen. The parsing treats the text before the first
            // space as the number.
            foreach (var t in _timeUnits)
            {
                var nearestString = TimeSpanReference.AllocateNearestString(t.Unit, _transferInfo.HohmannTimeOfFlight.Seconds(), 128);
                var spaced = nearestString.Split(' ');
                var num = spaced[0].Split('.');

                if (num[0].Length > 3) continue;

                _selectedTimeUnit = t;
                break;
            }
        }

        /// <summary>
        /// Both textures are 292×292 RGBA8 with one mip level and one layer, and each gets a
        /// matching 2D colour view. The ImGui handles sample through Program.LinearRepeatSampler
        /// and expect the image to be in ShaderReadOnlyOptimal layout when drawn.
        /// </summary>
        public static void SetupData()
        {
            var renderer = Program.GetRenderer();

            _porkChopDvTexture = new RenderCore.SimpleVkTexture("Transfer planner - Pork chop DV color texture", renderer.Allocator, 292, 292, 1, VkFormat.R8G8B8A8Unorm, 1, 1);
            var device = renderer.Device;
            _imageDvView = device.CreateImageView(new VkImageViewCreateInfo
            {
                Image = _porkChopDvTexture.Image,
                ViewType = VkImageViewType.Image2D,
                Format = VkFormat.R8G8B8A8Unorm,
                Components = Presets.Components.Default.Value,
                SubresourceRange = new VkImageSubresourceRange()
                {
                    AspectMask = VkImageAspectFlags.Color,
                    LevelCount = _porkChopDvTexture.MipMapCount,
                    LayerCount = _porkChopDvTexture.ArrayLayerCount
                }
            });

            _imageDvPtr = ImGuiBackend.Vulkan.AddTexture(sampler: Program.LinearRepeatSampler, imageView: _imageDvView, imageLayout: VkImageLayout.ShaderReadOnlyOptimal);

            _porkChopCombinedTexture = new RenderCore.SimpleVkTexture("Transfer planner - Pork chop combined color texture", renderer.Allocator, 292, 292, 1, VkFormat.R8G8B8A8Unorm, 1, 1);
            var device2 = renderer.Device;
            _imageCombinedView = device2.CreateImageView(new VkImageViewCreateInfo
            {
                Image = _porkChopCombinedTexture.Image,
                ViewType = VkImageViewType.Image2D,
                Format = VkFormat.R8G8B8A8Unorm,
                Components = Presets.Components.Default.Value,
                SubresourceRange = new VkImageSubresourceRange()
                {
                    AspectMask = VkImageAspectFlags.Color,
                    LevelCount = _porkChopCombinedTexture.MipMapCount,
                    LayerCount = _porkChopCombinedTexture.ArrayLayerCount
                }
            });

            _imageCombinedPtr = ImGuiBackend.Vulkan.AddTexture(sampler: Program.LinearRepeatSampler, imageView: _imageCombinedView, imageLayout: VkImageLayout.ShaderReadOnlyOptimal);

            // Raised only after both handles exist, because DrawPlanWindow draws the plot through
            // them.
            _dataSet = true;
        }

        /// <summary>
        /// The ImGui handles are removed before the textures behind them are disposed. The textures
        /// are set to null so a second call skips them.
        /// </summary>
        public static void Dispose()
        {
            if (_imageDvPtr != null)
                ImGuiBackend.Vulkan.RemoveTexture(_imageDvPtr.Value);

            if (_imageCombinedPtr != null)
                ImGuiBackend.Vulkan.RemoveTexture(_imageCombinedPtr.Value);

            if (_porkChopDvTexture != null)
            {
                _porkChopDvTexture.Dispose();
                _porkChopDvTexture = null;
            }

            if (_porkChopCombinedTexture != null)
            {
                _porkChopCombinedTexture.Dispose();
                _porkChopCombinedTexture = null;
            }

            _transferInfo = null;
        }

        /// <summary>
        /// Marks the PERIAPSIS value as stale so the next DrawPlanWindow reloads it.
        /// </summary>
        public static void ResetInputs()
        {
            _inputsSet = false;
        }

        /// <summary>
        /// Reloads the PERIAPSIS field from the transfer's RequiredPe, falling back to 100 * 1000
        /// when there is no transfer.
        /// </summary>
        public static void SetInputs()
        {
            _inputPe = _transferInfo?.RequiredPe ?? 100 * 1000;
            _inputsSet = true;
        }

        /// <summary>
        /// Draws the selected transfer and its Lambert arc in the scene, only while the window is
        /// open and a plot exists. The arc is also built here on first use.
        /// </summary>
        public static void OnPreRender(Viewport inViewport)
        {
            if (ShowPlanWindow && _displaySelectedTransfer && _transferCalculated)
                DrawSelectedTransfer(inViewport);

            if (ShowPlanWindow && _displaySelectedTransferLambert && _transferCalculated)
                DrawSelectedTransferLambert(inViewport);
        }

        /// <summary>
        /// The planner's window while ShowPlanWindow is set: the origin vehicle and the destination,
        /// the time unit, the range of times of flight and the workers; the calculation with its
        /// progress, then the pork chop (departure down, time of flight across, one pixel a cell)
        /// in ΔV, or in ΔV and intercept speed combined, with the best cells and the selection
        /// marked, a zoomed tooltip over the cell under the pointer and a click selecting it; the
        /// selected transfer's summary, the toggles that show it, its Lambert arc and its flight
        /// plan, and the transfer burn with its correction. Closing it drops what it planned.
        /// </summary>
        public static void DrawPlanWindow(Viewport inViewport)
        {
            // Nothing is drawn before SetupData, since the plot would have no textures.
            if (!ShowPlanWindow || !_dataSet)
                return;

            // Vehicles come and go as they stage, so the lists are gathered while the window shows.
            Program.RefreshVehiclesInFrame();
            // With no origin chosen, the controlled vehicle becomes the origin and the transfer is
            // set up from it.
            if (_sourceBody.Body == null && Program.ControlledVehicle is { } controlled)
            {
                _sourceBody = new TransferObject(controlled);
                SetTransferInfo();
            }

            // A teleport moved the origin: the transfer is planned again from its new orbit.
            if (_resetTarget)
            {
                _resetTarget = false;
                _transferCalculated = false;
                _selectedEntry = null;
                _lambertPatch = null;
                SetTransferInfo();
            }

            // Refreshes the PERIAPSIS field after ResetInputs.
            if (!_inputsSet)
                SetInputs();

            // A finished calculation counts only if the worker computed the same transfer object
            // that is still in _transferInfo and it was not cancelled. Otherwise the plot stays
            // hidden and SetSelectedTransfer does nothing, although the best indices are still
            // copied.
            if (_transferBeingCalculated && _transferWorker.IsResultsReady)
            {
                _transferBeingCalculated = false;
                _transferCalculated = _transferWorker.TransferInfo == _transferInfo && !cts.IsCancellationRequested;
                _bestDvTransferIndex = _transferWorker.TransferInfo.BestDvTransferIndex;
                _bestDvRelativeVelTransferIndex = _transferWorker.TransferInfo.BestDvRelSpeedTransferIndex;
                // The first selection is the best cell for whichever criterion is ticked;
                // SetSelectedTransfer may then start a refinement.
                _selectedTransferIndex = _selectBestDvRelSpeedTransfer ? _bestDvRelativeVelTransferIndex : _bestDvTransferIndex;
                SetSelectedTransfer();
            }

            if (_transferBeingRefined && _refinementWorker.IsResultsReady)
            {
                _transferBeingRefined = false;
                // A successful refinement replaces the selection and drops the arc, so the arc is
                // rebuilt from the refined entry. On failure the unrefined entry stays.
                if (_refinementWorker.Success)
                {
                    _selectedEntry = _refinementWorker.PorkChopEntry;
                    _lambertPatch = null;
                }
            }

            // At the right, under the top margin, and no taller than the viewport leaves below it.
            var position = inViewport.Position + new float2(inViewport.Size.X - WindowMarginRightPx, WindowMarginTopPx);
            // Applied only when the window appears, so a window the user has moved keeps its
            // place.
            ImGui.SetNextWindowPos(position, ImGuiCond.Appearing);
            // Receives the close button's state. It is applied after drawing through
            // ShowPlanWindow, so the setter clears the plan.
            var isOpen = ShowPlanWindow;
            // Shared text buffer for the summary readouts of both the tooltip and the selected
            // transfer.
            Span<char> buf = stackalloc char[128];
            // The height is the smaller of 1050 and the viewport height minus twice the top
            // margin: a 900 px viewport at scale 1 gives 900 − 100 = 800.
            if (ConsoleStyle.BeginWindow("transfer-planner".AsSpan(), "TRANSFER PLANNER".AsSpan(), "DORDEREN-TRP".AsSpan(), ref isOpen,
                    new float2(WindowWidthPx, MathF.Min(WindowHeightPx, inViewport.Size.Y - WindowMarginTopPx * 2f)), PLAN_WINDOW_EXTRA_FLAGS))
            {
                ConsoleStyle.BeginBody();
                ConsoleStyle.PushWidgetStyle();

                // Pooled arrays sized to the most entries the fill methods can add, returned when
                // the scope ends. Only the filled part is handed to the combo.
                using var origins = SpanOwner<TransferObject>.Allocate(Program.VehiclesInFrame.Count);
                var originCount = 0;
                PopulateWithVehicles(origins.Span, ref originCount);
                var changed = DrawComboRow("ORIGIN".AsSpan(), "Origin".AsSpan(), ref _sourceBody, origins.Span[..originCount]);
                // One slot per vehicle plus one per body in the system bounds every entry
                // PopulateWithTargets can write.
                using var destinations = SpanOwner<TransferObject>.Allocate(Program.VehiclesInFrame.Count + Universe.CurrentSystem.All.Count);
                var destinationCount = 0;
                PopulateWithTargets(destinations.Span, ref destinationCount);
                changed |= DrawComboRow("DESTINATION".AsSpan(), "Destination".AsSpan(), ref _destinationBody, destinations.Span[..destinationCount]);
                if (changed)
                {
                    // A new pair drops the old plot and selection, and a calculation under way.
                    if (_transferBeingCalculated)
                        cts.Cancel();
                    _transferCalculated = false;
                    _selectedEntry = null;
                    _lambertPatch = null;
                    SetTransferInfo();
                }

                // Changing the unit changes only how times read and how the sliders step; it
                // resets nothing.
                DrawComboRow("TIME UNIT".AsSpan(), "TimeUnit".AsSpan(), ref _selectedTimeUnit, CollectionsMarshal.AsSpan(_timeUnits));
                if (_transferInfo != null)
                {
                    // The times of flight searched, in the unit chosen, from a sixth of the Hohmann
                    // time to twice it.
                    var unitSeconds = _selectedTimeUnit.Seconds;
                    // Slider bounds worked through: a Hohmann time of 90 days with Days chosen
                    // gives hohmann = 90, lowest = 15 and highest = 180. For a Hohmann time of 0.4
                    // units, lowest = 0 and highest = max(1, ceil(0.8)) = 1, so the range never
                    // collapses.
                    var hohmann = _transferInfo.HohmannTimeOfFlight.Seconds() / unitSeconds;
                    var lowest = (int)(hohmann / MIN_TIME_OF_FLIGHT_DIVISOR);
                    var highest = Math.Max(lowest + 1, (int)Math.Ceiling(hohmann * MAX_TIME_OF_FLIGHT_MULTIPLIER));
                    var format = SLIDER_FORMAT_PREFIX + _selectedTimeUnit.GetName();
                    // Slider positions are whole units, rounded from the stored seconds.
                    var minimum = (int)Math.Round(_selectedMinTime.Seconds() / unitSeconds);
                    if (DrawSliderIntRow("MIN TRANSIT".AsSpan(), "MinTransit".AsSpan(), ref minimum, lowest, highest, format.AsSpan()))
                        _selectedMinTime = new UniverseTime(Math.Min(minimum * unitSeconds, _selectedMaxTime.Seconds() - unitSeconds));
                    var maximum = (int)Math.Round(_selectedMaxTime.Seconds() / unitSeconds);
                    if (DrawSliderIntRow("MAX TRANSIT".AsSpan(), "MaxTransit".AsSpan(), ref maximum, lowest, highest, format.AsSpan()))
                        _selectedMaxTime = new UniverseTime(Math.Max(maximum * unitSeconds, _selectedMinTime.Seconds() + unitSeconds));
                }

                // Writes TransferTask.WorkerCount directly through the reference, so the next
                // calculation uses the new count.
                DrawSliderPow2Row("WORKERS".AsSpan(), "Workers".AsSpan(), ref TransferTask.WorkerCount, MIN_WORKER_COUNT, OrbitalTransfers.GetPorkchopWorkerCount());
                // The best cell by ΔV alone shows the ΔV plot; by ΔV and intercept speed, the combined one.
                if (DrawCheckboxRow("BEST ΔV".AsSpan(), "BestDv".AsSpan(), ref _selectBestDvTransfer))
                    _selectBestDvRelSpeedTransfer = !_selectBestDvTransfer;
                if (DrawCheckboxRow("BEST ΔV + SPEED".AsSpan(), "BestDvSpeed".AsSpan(), ref _selectBestDvRelSpeedTransfer))
                    _selectBestDvTransfer = !_selectBestDvRelSpeedTransfer;

                if (_transferBeingCalculated)
                {
                    // Bars across the row up to the share done, the newest growing from the narrowest
                    // to the widest, then the status.
                    var progress = _transferWorker.AmountComplete;
                    foreach (var worker in _transferWorker.WorkerEvents)
                        progress += worker?.AmountComplete ?? 0;
                    var origin = ImGui.GetCursorScreenPos();
                    ConsoleStyle.PushValueFont();
                    var textSize = ImGui.CalcTextSize(CALCULATING_STATUS_TEXT);
                    ConsoleStyle.PopFont();
                    // The bars fill the row minus the status text and its gap.
                    var barsWidth = ConsoleStyle.ContentAvailWidth() - textSize.X - CalculatingBarTextGapPx;
                    var pitch = CalculatingBarMaxWidthPx + CalculatingBarGapPx;
                    // filled counts bars, including a fraction. With barsWidth 260 at a 13 px
                    // pitch there are 20 bars. At 52.5 % filled is 10.5, so bars 0–9 are full
                    // width and bar 10 is 4 + 6 × 0.5 = 7 px, both in the pending colour. Bars 11
                    // onwards stay 4 px wide in the hairline colour.
                    var filled = Math.Clamp(progress / TransferTask.TOTAL_SIZE, 0f, 1f) * barsWidth / pitch;
                    // Centres the bars on the status text's line.
                    var barTop = origin.Y + (textSize.Y - CalculatingBarHeightPx) * 0.5f;
                    var drawList = ImGui.GetWindowDrawList();
                    var bar = 0;
                    // Stops before a full-width bar would cross the end of the bar area.
                    for (var x = origin.X; x + CalculatingBarMaxWidthPx <= origin.X + barsWidth; x += pitch, bar++)
                    {
                        var width = bar < (int)filled ? CalculatingBarMaxWidthPx : CalculatingBarMinWidthPx +
                            (bar == (int)filled ? (CalculatingBarMaxWidthPx - CalculatingBarMinWidthPx) * (filled - bar) : 0f);
                        var color = bar <= (int)filled ? ConsoleStyle.PendingU32 : ConsoleStyle.HairlineU32;
                        drawList.AddRectFilled(new float2(x, barTop), new float2(x + width, barTop + CalculatingBarHeightPx), ConsoleStyle.ApplyAlpha(color));
                    }
                    // Places the status text after the bars on the same line.
                    ImGui.SetCursorScreenPos(new float2(origin.X + barsWidth + CalculatingBarTextGapPx, origin.Y));
                    DrawStatusText(CALCULATING_STATUS_TEXT.AsSpan());
                }
                else if (!_transferCalculated)
                {
                    DrawStatusText(_transferInfo == null ? "CHOOSE AN ORIGIN AND A DESTINATION".AsSpan() : "NOT CALCULATED".AsSpan());
                }

                // The plot shows only once a calculation is accepted, and uses the combined
                // texture when the ΔV-and-speed box is ticked.
                if (_transferCalculated && (_selectBestDvRelSpeedTransfer ? _imageCombinedPtr : _imageDvPtr) is { } texture)
                {
                    // One pixel per cell, PorkChopLength on each side.
                    var plotSize = new float2(OrbitalTransfers.PorkChopLength);
                    var framePosition = ImGui.GetCursorScreenPos();
                    ConsoleWidgets.InputWell(framePosition, plotSize + new float2(PorkchopFramePaddingPx * 2f));
                    var imagePosition = framePosition + new float2(PorkchopFramePaddingPx);
                    ImGui.SetCursorScreenPos(imagePosition);
                    // The invisible button covers the plot to take the hover and the click. The
                    // image itself goes on the draw list, which takes no input.
                    var clicked = ImGui.InvisibleButton("##porkchop"u8, plotSize);
                    _hoveringOverPorkChop = ImGui.IsItemHovered();
                    // The pointer is clamped into the plot, so the hover cell is always a valid
                    // index, even on the frame the pointer leaves.
                    var pointer = ImGui.GetMousePos() - imagePosition;
                    _hoverX = Math.Clamp((int)pointer.X, 0, OrbitalTransfers.PorkChopLength - 1);
                    _hoverY = Math.Clamp((int)pointer.Y, 0, OrbitalTransfers.PorkChopLength - 1);
                    if (clicked)
                    {
                        // The row comes from the pointer's y and the column from its x, matching
                        // PorkChopData[row, column].
                        _selectedTransferIndex = new int2(_hoverY, _hoverX);
                        SetSelectedTransfer();
                    }

                    var drawList = ImGui.GetWindowDrawList();
                    drawList.AddImage(texture, imagePosition, imagePosition + plotSize);
                    // The best ΔV cell is marked in the positive colour and the best ΔV-and-speed
                    // cell in the primary text colour; a negative row means no such cell was
                    // found.
                    if (_bestDvTransferIndex.X >= 0)
                        DrawPorkChopMarker(drawList, imagePosition, _bestDvTransferIndex, ConsoleStyle.PositiveU32);
                    if (_bestDvRelativeVelTransferIndex.X >= 0)
                        DrawPorkChopMarker(drawList, imagePosition, _bestDvRelativeVelTransferIndex, ConsoleStyle.TextPrimaryU32);
                    if (_selectedEntry != null)
                        DrawPorkChopSelectionMarker(drawList, imagePosition, _selectedTransferIndex);
                    // In ImGui, moving the cursor alone does not grow the window. The Dummy item
                    // after the move places the caption under the frame and extends the layout.
                    ImGui.SetCursorScreenPos(framePosition + new float2(0f, plotSize.Y + PorkchopFramePaddingPx * 2f));
                    ImGui.Dummy(new float2(0f, 0f));
                    DrawStatusText("DEPARTURE DOWN, TRANSIT ACROSS".AsSpan());

                    // The cells around the pointer, zoomed, the one under it marked, and its transfer.
                    if (_hoveringOverPorkChop && _transferInfo.PorkChopData[_hoverY, _hoverX] is { } hovered && ConsoleWidgets.BeginTooltipCard("TRANSFER".AsSpan(), WindowWidthPx * 0.75f))
                    {
                        var zoomSize = new float2(PORKCHOP_TOOLTIP_REGION_SIZE * PORKCHOP_TOOLTIP_ZOOM);
                        // The zoom's UVs, as fractions of the plot, are centred on the hovered
                        // cell's centre and reach 5 cells to each side, so the 10-cell region
                        // fills 100 px. The 10 px marker box at the zoom's centre therefore covers
                        // exactly the hovered cell.
                        var uvCenter = new float2(_hoverX + 0.5f, _hoverY + 0.5f) / OrbitalTransfers.PorkChopLength;
                        var uvHalf = new float2(PORKCHOP_TOOLTIP_REGION_SIZE * 0.5f / OrbitalTransfers.PorkChopLength);
                        var zoomPosition = ImGui.GetCursorScreenPos();
                        ImGui.Image(texture, zoomSize, uvCenter - uvHalf, uvCenter + uvHalf);
                        var markerHalf = new float2(PORKCHOP_TOOLTIP_MARKER_UNIT * PORKCHOP_TOOLTIP_ZOOM * 0.5f);
                        var zoomCenter = zoomPosition + zoomSize * 0.5f;
                        ImGui.GetWindowDrawList().AddRect(zoomCenter - markerHalf, zoomCenter + markerHalf, ConsoleStyle.ApplyAlpha(ConsoleStyle.PendingU32));
                        DrawTransferSummary(hovered.TransferData, _selectedTimeUnit.Unit, false, buf);
                        ConsoleWidgets.EndTooltipCard();
                    }
                }

                // Shown once a cell is selected; the ΔV reads as pending while a refinement runs.
                if (_selectedEntry != null)
                {
                    ConsoleWidgets.RegionHeader("SELECTED TRANSFER".AsSpan());
                    DrawTransferSummary(_selectedEntry.TransferData, _selectedTimeUnit.Unit, _transferBeingRefined, buf);
                    DrawCheckboxRow("SHOW TRANSFER".AsSpan(), "ShowTransfer".AsSpan(), ref _displaySelectedTransfer);
                    DrawCheckboxRow("SHOW ARC".AsSpan(), "ShowLambert".AsSpan(), ref _displaySelectedTransferLambert);
                    DrawCheckboxRow("SHOW PLAN".AsSpan(), "ShowFlightPlan".AsSpan(), ref _displaySelectedTransferFlightPlan);
                    DrawCorrectionTransfer();
                }

                ConsoleStyle.PopWidgetStyle();
                ConsoleStyle.EndBody();
                ConsoleStyle.BeginFooter();
                // CANCEL only requests cancellation. The calculating flag stays set until the
                // worker reports results, and those results are then dropped.
                if (_transferBeingCalculated)
                {
                    if (ConsoleWidgets.Button("CANCEL".AsSpan()))
                        cts.Cancel();
                }
                else if (ConsoleWidgets.PrimaryButton("CALCULATE".AsSpan()) && _transferInfo != null)
                {
                    _transferInfo.MinTransferTimeOfFlight = _selectedMinTime;
                    _transferInfo.MaxTransferTimeOfFlight = _selectedMaxTime;
                    _transferCalculated = false;
                    _selectedEntry = null;
                    _lambertPatch = null;
                    cts = new CancellationTokenSource();
                    _transferWorker = new TransferTask(ref _transferInfo, ref _porkChopDvTexture, ref _porkChopCombinedTexture, cts);
                    _transferBeingCalculated = true;
                }

                // The burn goes into the origin's flight plan: on its own orbit when it shares the
                // destination's parent, else as the departure from its parent that the burn window
                // turns into the vehicle's own escape burn.
                ImGui.SameLine();
                // Offered once per plan: only for a selection whose departure is feasible, while
                // no transfer burn exists, and when the origin is a vehicle.
                if (_selectedEntry is { TransferData.DepartureInfeasible: false } && _transferBurn == null && Source is { } source
                    && ConsoleWidgets.PositiveButton("MAKE BURN".AsSpan()))
                {
                    var data = _selectedEntry.TransferData;
                    if (OrbitalTransfers.SameSoiTransfer(_transferInfo))
                    {
                        // Uses the origin's patch that covers the departure time, or its first
                        // patch when none does.
                        var patch = source.FlightPlan.TryFindPatch(data.Start) ?? source.FlightPlan.FirstPatch;
                        _transferBurn = Burn.Create(patch.Orbit.GetPointAt(data.Start), data.Start.Seconds(), data.TransferDvVlf, patch, source);
                    }
                    else if (source.Parent is Celestial parent)
                    {
                        // A patch on a copy of the parent's orbit, running from departure to the
                        // end of time and keyed by the source's parent patch hash.
                        var patch = new PatchedConic(data.Start, UniverseTime.EndOfTime, PatchTransition.Burn, PatchTransition.Final,
                            Orbit.CreateFrom(parent.Orbit), source.ParentPatchIdHash);
                        _transferBurn = Burn.CreateParentDeparture(patch.Orbit.GetPointAt(data.Start), data.Start.Seconds(), double3.Zero, data.TransferDvVlf, patch, source);
                    }

                    // The burn is added through the input event buffer rather than directly to the
                    // flight computer. When the transfer is not within one sphere of influence and
                    // the origin has no Celestial parent, no burn is made.
                    if (_transferBurn != null)
                        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { FlightComputer = source.FlightComputer, Burn = _transferBurn, AddBurn = true });
                }
                ConsoleStyle.EndFooter();
            }
            ConsoleStyle.EndWindow();

            // Drawn after EndWindow, so these windows and overlays are not nested inside the
            // planner window.
            if (_displaySelectedTransfer && _transferCalculated)
                DrawSelectedTransferUi(inViewport);
            if (_displaySelectedTransferLambert && _transferCalculated)
                DrawSelectedTransferLambertUi(inViewport);
            if (_displaySelectedTransferFlightPlan)
                DrawSelectedTransferFlightPlan(inViewport);
            // Closing through the title bar goes through the setter, which drops the plan.
            if (!isOpen)
                ShowPlanWindow = false;
        }

        /// <summary>
        /// The caller sizes the span to hold every vehicle; count is advanced past each entry
        /// written.
        /// </summary>
        private static void PopulateWithVehicles(Span<TransferObject> list, ref int count)
        {
            foreach (var vehicle in Program.VehiclesInFrame)
                list[count++] = new TransferObject(vehicle);
        }

        /// <summary>
        /// Writes vehicle targets first, then bodies, into one span, starting at the caller's
        /// count.
        /// </summary>
        public static void PopulateWithTargets(Span<TransferObject> list, ref int count)
        {
            PopulateWithVehiclesAsTargets(list, ref count);
            PopulateWithPlanets(list, ref count);
        }

        /// <summary>
        /// With an origin set, skips the origin itself and any vehicle with a different parent;
        /// with no origin, offers every vehicle.
        /// </summary>
        public static void PopulateWithVehiclesAsTargets(Span<TransferObject> list, ref int count)
        {
            foreach (var vehicle in Program.VehiclesInFrame)
            {
                if (Source != null)
                {
                    if (vehicle.Id == Source.Id)
                        continue;

                    if (vehicle.Parent != Source.Parent)
                        continue;
                }
                list[count++] = new TransferObject(vehicle);
            }
        }

        /// <summary>
        /// With getAll, stellar bodies and every Celestial are offered without filtering. Otherwise
        /// stellar bodies, vehicles and non-Celestials are skipped. With an origin set, the
        /// remaining Celestials are culled below; with no origin, every Celestial is offered.
        /// </summary>
        public static void PopulateWithPlanets(Span<TransferObject> list, ref int count, bool getAll = false)
        {
            foreach (var body in Universe.CurrentSystem.All.AsSpan())
            {
                // Cast to StellarBody and check getAll
                if (body is StellarBody && getAll)
                {
                    var e = new TransferObject(body);
                    list[count++] = e;
                    continue;
                }

                // Only celestials remain as options
                if (body is Vehicle || body is StellarBody || body is not Celestial)
                    continue;

                var celestial = body as Celestial;
                if (celestial != null)
                {
                    // For example, a vehicle around a planet that orbits a star is offered the
                    // star's other planets and its own planet's moons. A vehicle around a moon is
                    // offered the other bodies orbiting that moon's planet.
                    if (!getAll && Source != null)
                    {
                        // Cull bodies in a different system than the source body
                        if (body.System.Id != Source.System.Id)
                            continue;

                        // Cull the source body as a target option
                        if (celestial.Id == Source.Id)
                            continue;

                        // Cull the source body's parent
                        if (celestial.Id == Source.Parent?.Id)
                            continue;

                        // If source is moon, cull everything not the same parent as the source moon  
                        var sourceCelestial = Source.Parent as Celestial;
                        var sourceStellar = Source.Parent as StellarBody;

                        if (Source.Parent?.IsMoon() == true)
                        {
                            if (celestial.Parent?.Id != sourceCelestial?.Parent.Id)
                                continue;
                        }

                        // else cull everything not orbiting the source's parent system
                        else
                        {
                            if (!celestial.IsMoon() && celestial.Parent?.Id != (sourceCelestial != null ? sourceCelestial.Parent.Id
                                                                                : sourceStellar != null ? sourceStellar.Id
                                                                                : null))
                                continue;

                            if (celestial.IsMoon() && celestial.Parent?.Id != Source.Parent.Id)
                                continue;
                        }

                        // Cull any target on an open orbit
                        if (celestial.Orbit != null && celestial.Orbit.Eccentricity >= 1)
                            continue;

                        // Cull any target without an SOI
                        if (Double.IsNaN(celestial.SphereOfInfluence) || celestial.SphereOfInfluence <= 0)
                            continue;
                    }
                }

                var transferObj = new TransferObject(body);
                list[count++] = transferObj;

            }
        }

        /// <summary>
        /// Offers a correction only after MAKE BURN. It also requires that the transfer burn's
        /// flight plan does not already meet the destination and that the orbital planes differ by
        /// more than one degree (π/180 radians).
        /// </summary>
        private static void DrawCorrectionTransfer()
        {
            if (_transferBurn == null || Source == null || _transferInfo == null || _selectedEntry == null)
            {
                return;
            }

            var destination = _transferInfo.Target as Astronomical;
            var hasIntersection = _transferBurn.FlightPlan.Intersects(destination);
            var relativeInclination = _transferInfo.Starting.GetRelativeInclination(_transferInfo.Target.Orbit);
            if (hasIntersection || relativeInclination <= Math.PI / 180d)
            {
                return;
            }

            // The correction worker's result is read only here, so it is picked up only while the
            // selected transfer is drawn.
            if (!_correctionTime.HasValue || !Source.FlightComputer.BurnPlan.TryGetBurn(_correctionTime.Value, out _))
            {
                if (_correctionBeingCalculated)
                {
                    if (_correctionWorker.IsResultsReady)
                    {
                        _correctionBeingCalculated = false;
                        if (_correctionWorker.Success)
                        {
                            // The correction burn is built from the correction fields of the
                            // selected entry's transfer data, the same data handed to the worker,
                            // on the transfer burn's patch at the correction time. It is queued
                            // like the transfer burn, with its gizmo off.
                            var correctionPatch = _transferBurn.FlightPlan.TryFindPatch(_selectedEntry.TransferData.CorrectionStart);
                            if (correctionPatch != null)
                            {
                                _correctionBurn = Burn.Create(
                                    _selectedEntry.TransferData.CorrectionPoint,
                                    _selectedEntry.TransferData.CorrectionStart.Seconds(),
                                    _selectedEntry.TransferData.CorrectionDvVlf,
                                    correctionPatch,
                                    Source);
                                _correctionBurn.IsGizmoActive = false;
                                _correctionBurn.IsGizmoActive = false;
                                var burnUpdate = new InputEvents.BurnUpdateData
                                {
                                    Burn = _correctionBurn,
                                    FlightComputer = Source.FlightComputer,
                                    AddBurn = true
                                };
                                InputEvents.BurnUpdateBuffer.Add(burnUpdate);
                            }
                        }
                    }
                    else
                    {
                        DrawStatusText("CALCULATING CORRECTION…".AsSpan());
                    }
                }
                else if (_correctionBurn == null && _transferBurn.FlightPlan.Patches[^1].Orbit.Eccentricity < 1d)
                {
                    ConsoleWidgets.BeginRow("PERIAPSIS".AsSpan());
                    ImGui.SetNextItemWidth(-1f);
                    // Step 1, no fast step, decimal characters only.
                    if (ImGui.InputDouble("##CorrectionPeriapsis"u8, ref _inputPe, 1, 0,
                        flags: ImGuiInputTextFlags.CharsDecimal))
                    {
                        // The new periapsis goes into the transfer, and ResetInputs makes the next
                        // frame reload the field from it.
                        _transferInfo.RequiredPe = _inputPe;
                        ResetInputs();
                    }
                    ConsoleWidgets.EndRow();

                    if (ConsoleWidgets.Button("CORRECTION".AsSpan()))
                    {
                        // A press while a refinement runs does nothing, since the selected entry
                        // may still be replaced.
                        if (!_transferBeingRefined)
                        {
                            _correctionWorker = new CorrectionBurnTask(_transferInfo, _selectedEntry.TransferData, _transferBurn.FlightPlan);
                            _correctionBeingCalculated = true;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Copies the cell at _selectedTransferIndex into a new entry and drops the arc. Returns
        /// false without selecting when the window is hidden, nothing is calculated, there is no
        /// transfer, or the index is negative.
        /// </summary>
        private static bool SetSelectedTransfer()
        {
            if (ShowPlanWindow && _transferCalculated && _transferInfo != null
                && _selectedTransferIndex.X >= 0 && _selectedTransferIndex.Y >= 0)
            {
                _selectedEntry = new OrbitalTransfers.PorkChopEntry(_transferInfo.PorkChopData[_selectedTransferIndex.X, _selectedTransferIndex.Y]);
                _lambertPatch = null;
                // A transfer whose flight plan has no patch ending in an encounter with the
                // destination is handed to RefineBurnTask. The summary shows its ΔV as pending
                // until DrawPlanWindow reads the result.
                var transferHasEncounter = false;
                for (var patchIndex = 0; patchIndex < _selectedEntry.FlightPlan.Patches.Count; patchIndex++)
                {
                    var patch = _selectedEntry.FlightPlan.Patches[patchIndex];
                    if (patch.EndTransition == PatchTransition.Encounter && patch.EncounterBody?.Id == Destination?.Id)
                    {
                        transferHasEncounter = true;
                    }
                }

                if (!transferHasEncounter)

                {
                    _refinementWorker = new RefineBurnTask(_transferInfo, ref _selectedEntry);
                    _transferBeingRefined = true;
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Marks the inputs stale and cancels a running calculation so its result is dropped. The
        /// next DrawPlanWindow then clears the plot and selection and sets up the transfer again.
        /// </summary>
        public static void ResetPlanner()
        {
            ResetInputs();
            if (_transferBeingCalculated)
                cts.Cancel();
            _resetTarget = true;
        }

        /// <summary>
        /// Draws the selected flight plan's overlay in green over the full orbit, from 0 to 2π,
        /// with the destination as the target.
        /// </summary>
        private static void DrawSelectedTransferUi(Viewport inViewport)
        {
            if (_selectedEntry == null || Source == null || Destination == null)
            {
                return;
            }

            var context = new Astronomical.UiContext(inViewport, Source, Color.Green, TrueAnomaly.Zero, new TrueAnomaly(2d * Math.PI), Destination);
            _selectedEntry.FlightPlan.DrawUi(inViewport, context);
        }

        /// <summary>
        /// Draws the arc's overlay only once DrawSelectedTransferLambert has built _lambertPatch.
        /// </summary>
        private static void DrawSelectedTransferLambertUi(Viewport inViewport)
        {
            if (Source == null || _selectedEntry == null || _lambertPatch == null)
            {
                return;
            }

            var context = new Astronomical.UiContext(inViewport, Source, Color.Green, TrueAnomaly.Zero, new TrueAnomaly(2d * Math.PI), Destination);
            _lambertPatch.DrawUi(inViewport, context, 0, null, null);
        }

        /// <summary>
        /// Closes itself when nothing is selected. The close button's state is written back only
        /// while the window is drawn.
        /// </summary>
        private static void DrawSelectedTransferFlightPlan(Viewport viewport)
        {
            if (_selectedEntry == null)
            {
                _displaySelectedTransferFlightPlan = false;
                return;
            }

            var plannerPosition = viewport.Position + new float2(FlightplanWindowMarginLeftPx, FlightplanWindowMarginTopPx);
            ImGui.SetNextWindowPos(plannerPosition, ImGuiCond.Appearing);
            var isOpen = _displaySelectedTransferFlightPlan;
            if (ConsoleStyle.BeginWindow("selected-transfer-flightplan".AsSpan(), "SELECTED TRANSFER".AsSpan(), "DORDEREN-TRJ".AsSpan(), ref isOpen, new float2(FlightplanWindowWidthPx, FlightplanWindowHeightPx), FLIGHTPLAN_WINDOW_EXTRA_FLAGS))
            {
                _displaySelectedTransferFlightPlan = isOpen;
                ConsoleStyle.BeginBody();
                ConsoleStyle.PushWidgetStyle();
                _selectedEntry.FlightPlan.DrawPatchInfo();
                ConsoleStyle.PopWidgetStyle();
                ConsoleStyle.EndBody();
                ConsoleStyle.BeginFooter();
                ConsoleStyle.EndFooter();
            }
            ConsoleStyle.EndWindow();
        }

        /// <summary>
        /// A first patch with no points is taken as the sign that no patch has points yet. Every
        /// patch is then unhidden and given freshly spaced points before the lines are added.
        /// </summary>
        private static void DrawSelectedTransfer(Viewport inViewport)
        {
            if (Source == null || _selectedEntry == null || _selectedEntry.FlightPlan.Patches.Count <= 0)
                return;

            if (_selectedEntry.FlightPlan.Patches[0].Orbit.IsMissingPoints())
            {
                foreach (var patch in _selectedEntry.FlightPlan.Patches)
                {
                    patch.HidePatch = false;
                    var pts = UpdateTaskUtils.GenerateSpacedPoints(patch);
                    patch.Orbit.UpdateCachedPoints(pts);
                }
            }

            _selectedEntry.FlightPlan.AddLineInstances(inViewport, Source, true, false, TrueAnomaly.NaN, TrueAnomaly.NaN);
        }

        private static void DrawSelectedTransferLambert(Viewport inViewport)
        {
            if (Source == null || _selectedEntry == null || _transferInfo == null)
                return;

            // Built once per selection: an orbit around the source's parent, from the departure
            // position and the transfer velocity, drawn in magenta and spanning departure to
            // departure plus transit. Its true anomalies come from the time since periapsis at
            // each end.
            if (_lambertPatch == null)
            {
                var orbit = Orbit.CreateFromStateCci(_transferInfo.Source.Parent, _selectedEntry.TransferData.Start, _selectedEntry.TransferData.SourcePositionCci, _selectedEntry.TransferData.SourceTransferVelocityCci, Color.Magenta);
                var arrival = _selectedEntry.TransferData.Transit + _selectedEntry.TransferData.Start;
                _lambertPatch = new PatchedConic(_selectedEntry.TransferData.Start, arrival, PatchTransition.Burn, PatchTransition.Encounter, orbit, Source.Hash);
                _lambertPatch.StartTrueAnomaly = orbit.GetTrueAnomaly(_selectedEntry.TransferData.Start - orbit.TimeAtPeriapsis);
                _lambertPatch.EndTrueAnomaly = orbit.GetTrueAnomaly(arrival - orbit.TimeAtPeriapsis);
                _lambertPatch.HidePatch = false;
                var pts = UpdateTaskUtils.GenerateSpacedPoints(_lambertPatch);
                _lambertPatch.Orbit.UpdateCachedPoints(pts);
            }


            // Only the arc between departure and arrival is drawn, and its ends are not joined.
            _lambertPatch.Orbit.DrawLines(inViewport, Double3Ex.NaN, UniverseTime.Zero, _lambertPatch.Orbit.OrbitLineColor, _lambertPatch.StartTrueAnomaly, _lambertPatch.EndTrueAnomaly, joinEnds: false, dangerDisplay: Orbit.DangerDisplay.Full, dangerFromTime: _lambertPatch.StartTime);
        }
    }
}
