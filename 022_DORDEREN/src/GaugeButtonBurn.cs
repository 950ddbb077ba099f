/*
 * Gauge button bindings that turn presses into burn edits, a switch between time displays, a
 * resource panel toggle and auto-warp requests, plus two combo option records for editor
 * dropdowns. Each binding reports availability through IsDisabled, acts through OnActivated or
 * OnReleased, and encodes its look for the gauge through PackData. Burn deletion and warp requests
 * are queued as messages in InputEvents buffers, while burn edits, the time display flag and the
 * panel toggle are applied directly. Every PackData here uses one layout in the first word: bit 0
 * clicked, bit 1 an on/off value, bit 2 disabled, bit 3 enabled, with the second word zero.
 */
using Ellatix.Numerics;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace DORDEREN
{
    /// <summary>
    /// Edits Program.ActiveBurn according to the configured Action; with no active burn every
    /// action does nothing and the button reports disabled.
    /// </summary>
    public class GaugeButtonBurn : GaugeButtonBinding
    {
        /// <summary>
        /// Read from the Action XML attribute; it selects the branch of OnActivated and whether the
        /// MakeTransfer check in IsDisabled applies.
        /// </summary>
        [XmlAttribute("Action")]
        public BurnEditAction Action;

        public override bool IsDisabled()
        {
            Burn? burn = Program.ActiveBurn;
            if (burn is null)
                return true;
            // MakeTransfer only applies to a burn flagged ParentDepartureBurn; for any other burn
            // the button is greyed out.
            if (Action == BurnEditAction.MakeTransfer && !burn.ParentDepartureBurn)
                return true;
            return false;
        }

        /// <summary>
        /// The multiplier scales the effect: it is a repeat count for period steps, a factor on the
        /// static Burn.Multiplier for delta-v and time nudges, and a choice between stepping and
        /// jumping by powers of ten for the multiplier buttons.
        /// </summary>
        public override void OnActivated(double multiplier)
        {
            Burn? burn = Program.ActiveBurn;
            if (burn is null)
                return;

            FlightComputer flightComputer = burn.Vehicle.FlightComputer;
            switch (Action)
            {
                case BurnEditAction.DeleteBurn:
                    {
                        // Deletion is not done here: a BurnUpdateData message carrying the burn
                        // and its vehicle's flight computer is appended to
                        // InputEvents.BurnUpdateBuffer.
                        var message = new InputEvents.BurnUpdateData
                        {
                            Burn = burn,
                            FlightComputer = flightComputer,
                            DeleteBurn = true,
                        };
                        InputEvents.BurnUpdateBuffer.Add(message);
                        break;
                    }
                case BurnEditAction.MakeTransfer:
                    burn.MoveClicked(burn.Vehicle);
                    break;
                case BurnEditAction.Close:
                    // Clearing the active burn makes IsDisabled return true for every
                    // GaugeButtonBurn until another burn becomes active.
                    Program.ActiveBurn = null;
                    break;
                case BurnEditAction.PeriodMinus:
                    // Fractional multipliers are truncated and anything below 1 still gives one
                    // step: 0.5 runs once, 3.7 runs three times. The loop stops early as soon as
                    // MinusClicked returns false.
                    int iterations2 = Math.Max(1, (int)multiplier);
                    for (int i = 0; i < iterations2; i++)
                    {
                        if (!burn.MinusClicked(flightComputer))
                            break;
                    }
                    break;
                case BurnEditAction.PeriodPlus:
                    // Same repeat count as PeriodMinus, but the result of PlusClicked is not
                    // checked, so every iteration runs.
                    int iterations3 = Math.Max(1, (int)multiplier);
                    for (int i = 0; i < iterations3; i++)
                        burn.PlusClicked(flightComputer);
                    break;
                case BurnEditAction.MultiplierMinus:
                    // Burn.Multiplier is static, so the step size is shared across burns. With a
                    // multiplier above 1 it drops a whole power of ten (30 becomes 10); otherwise
                    // it steps one digit down (30 becomes 20, 10 becomes 9).
                    Burn.Multiplier = multiplier > 1.0
                        ? PreviousOrderOfMagnitude(Burn.Multiplier)
                        : StepByOrderOfMagnitude(Burn.Multiplier, -1);
                    break;
                case BurnEditAction.MultiplierPlus:
                    // Mirror of MultiplierMinus: 30 jumps to 100 or steps to 40, and 9 steps to
                    // 10.
                    Burn.Multiplier = multiplier > 1.0
                        ? NextOrderOfMagnitude(Burn.Multiplier)
                        : StepByOrderOfMagnitude(Burn.Multiplier, 1);
                    break;
                case BurnEditAction.ProgradeMinus:
                    // Prograde maps to X, normal to Y and outward to Z, each changed by
                    // Burn.Multiplier times the multiplier; Burn.Multiplier 10 with multiplier 1
                    // moves that axis by 10.
                    ApplyDeltaV(burn, flightComputer, -Burn.Multiplier * multiplier, 0.0, 0.0);
                    break;
                case BurnEditAction.ProgradePlus:
                    ApplyDeltaV(burn, flightComputer, Burn.Multiplier * multiplier, 0.0, 0.0);
                    break;
                case BurnEditAction.NormalMinus:
                    ApplyDeltaV(burn, flightComputer, 0.0, -Burn.Multiplier * multiplier, 0.0);
                    break;
                case BurnEditAction.NormalPlus:
                    ApplyDeltaV(burn, flightComputer, 0.0, Burn.Multiplier * multiplier, 0.0);
                    break;
                case BurnEditAction.OutwardMinus:
                    ApplyDeltaV(burn, flightComputer, 0.0, 0.0, -Burn.Multiplier * multiplier);
                    break;
                case BurnEditAction.OutwardPlus:
                    ApplyDeltaV(burn, flightComputer, 0.0, 0.0, Burn.Multiplier * multiplier);
                    break;
                case BurnEditAction.TimeMinus:
                    // Shifts the burn time by Burn.Multiplier times the multiplier on the
                    // Seconds() scale, then calls burn.Update with the flight computer, as
                    // ApplyDeltaV does after its edits.
                    burn.Time = new UniverseTime(burn.Time.Seconds() - Burn.Multiplier * multiplier);
                    burn.Update(flightComputer);
                    break;
                case BurnEditAction.TimePlus:
                    burn.Time = new UniverseTime(burn.Time.Seconds() + Burn.Multiplier * multiplier);
                    burn.Update(flightComputer);
                    break;
            }
        }

        /// <summary>
        /// Gives the next power of ten strictly above |value|: 3 gives 10 and 10 gives 100.
        /// Anything below 0.1, zero included, is treated as 0.1 so Log10 never sees zero, and it
        /// gives 1. The 1e-9 nudge stops an exact power of ten whose logarithm lands just under an
        /// integer from being floored a decade too low.
        /// </summary>
        private static double NextOrderOfMagnitude(double value)
        {
            // returns next power of 10 above |value|
            double abs = Math.Max(Math.Abs(value), 0.1);
            return Math.Pow(10.0, Math.Floor(Math.Log10(abs) + 1e-9) + 1.0);
        }

        /// <summary>
        /// Gives the previous power of ten strictly below |value|: 30 gives 10 and 10 gives 1. The
        /// result never goes under 0.1, so 0.1 and smaller stay at 0.1.
        /// </summary>
        private static double PreviousOrderOfMagnitude(double value)
        {
            // returns previous power of 10 below |value|
            double abs = Math.Max(Math.Abs(value), 0.1);
            return Math.Max(Math.Pow(10.0, Math.Ceiling(Math.Log10(abs) - 1e-9) - 1.0), 0.1);
        }

        /// <summary>
        /// magnitude is the decade of abs and step is the neighbouring leading digit. Going up, 3
        /// gives 4 and 9 gives 10; going down from 10, step is 0 and the branch below handles it.
        /// Rounding to 10 places removes floating error from products such as 3 × 0.1.
        /// </summary>
        private static double StepByOrderOfMagnitude(double value, int sign)
        {
            // steps through ..., 0.1, 0.2, ..., 0.9, 1, 2, ..., 9, 10, 20, ..., 90, 100, ...
            double abs = Math.Max(Math.Abs(value), 0.1);
            double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(abs) + 1e-9));
            double step = sign > 0
                ? Math.Floor(abs / magnitude + 1e-9) + 1.0
                : Math.Ceiling(abs / magnitude - 1e-9) - 1.0;
            // A down step from the first value of a decade lands here: 10 becomes 9 and 1 becomes
            // 0.9, while 0.1 would give 0.09 and is held at 0.1.
            if (step <= 0.0)
                return Math.Max(magnitude * 0.9, 0.1); // go to last value of previous order of magnitude
            return Math.Max(Math.Round(step * magnitude, 10), 0.1);
        }

        /// <summary>
        /// Adds the delta to ParentDepartureVelocityVlf through its setter when the burn is a
        /// parent departure burn, otherwise to DeltaVVlf; Update runs in both cases.
        /// </summary>
        private static void ApplyDeltaV(Burn burn, FlightComputer fc, double deltaX, double deltaY, double deltaZ)
        {
            if (burn.ParentDepartureBurn)
            {
                burn.SetParentDepartureVelocityVlf(new double3(
                    burn.ParentDepartureVelocityVlf.X + deltaX,
                    burn.ParentDepartureVelocityVlf.Y + deltaY,
                    burn.ParentDepartureVelocityVlf.Z + deltaZ));
            }
            else
            {
                burn.DeltaVVlf = new double3(
                    burn.DeltaVVlf.X + deltaX,
                    burn.DeltaVVlf.Y + deltaY,
                    burn.DeltaVVlf.Z + deltaZ);
            }
            burn.Update(fc);
        }

        /// <summary>
        /// Bit 3 is the inverse of bit 2, and clicked is suppressed while disabled so a greyed
        /// button never shows as pressed. Bit 1 stays zero because burn actions have no on/off
        /// value.
        /// </summary>
        public override uint2 PackData()
        {
            bool disabled = IsDisabled();
            bool clicked = _clicked && !disabled;
            byte state = disabled ? (byte)0 : (byte)1;
            uint packed = 0;
            packed |= (uint)(clicked ? 1 : 0);
            packed |= 0u; // value (unused)
            packed |= (uint)(disabled ? 1 : 0) << 2;
            packed |= (uint)state << 3;
            return new uint2(packed, 0);
        }
    }

    /// <summary>
    /// Switches the clock gauge between universal game time and mission elapsed time, relabelling
    /// its button and digit tooltips when the choice changes.
    /// </summary>
    public class GameTimeMode : GaugeButtonBinding
    {
        /// <summary>
        /// Last DisplayGameTime value that OnDrawUi acted on; relabelling runs only on draws where
        /// the two differ, so a first draw with DisplayGameTime true triggers it.
        /// </summary>
        private bool _previousDisplayGameTime = false;
        private StringReference _toolTipUT = new StringReference() { Value = "Universal Game Time" };
        private StringReference _toolTipMET = new StringReference() { Value = "Mission Elapsed Time" };

        public override bool IsDisabled()
        {
            return Program.ControlledVehicle is Vehicle vehicle ? false : true;
        }

        public override void OnReleased(SoundReference sound)
        {
            if (IsDisabled())
                return;

            if (sound is not null)
                GameAudio.Play2DSound(sound, out _, 0.5f, false);
            // Flips the shared Program flag; OnDrawUi applies the labels on its next draw.
            Program.DisplayGameTime = !Program.DisplayGameTime;
        }

        public override void OnDrawUi()
        {
            base.OnDrawUi();
            // With no controlled vehicle the display is forced back to universal time, so mission
            // time can only be shown while a vehicle exists.
            if (IsDisabled())
                Program.DisplayGameTime = true;
            if (Program.GameTimeCanvas is not null && Program.DisplayGameTime != _previousDisplayGameTime)
            {
                foreach (GaugeComponent gaugeComponent in Program.GameTimeCanvas.Components)
                {
                    // Only these five digit groups get their tooltip swapped, matched by exact
                    // component name.
                    if (gaugeComponent.Name == "GameTimeYearsDigits" || gaugeComponent.Name == "GameTimeDaysDigits"
                         || gaugeComponent.Name == "GameTimeHoursDigits" || gaugeComponent.Name == "GameTimeMinsDigits"
                         || gaugeComponent.Name == "GameTimeSecsDigits")
                    {
                        gaugeComponent.Tooltip = Program.DisplayGameTime ? _toolTipUT : _toolTipMET;
                    }
                    if (gaugeComponent.Name == "Buttons")
                    {
                        foreach (GaugeRectReference gaugeRectReference in gaugeComponent.Rects)
                        {
                            if (gaugeRectReference is GaugeButtonReference gaugeButtonReference)
                            {
                                // A reference comparison picks the button rect bound to this
                                // instance, so each GameTimeMode relabels only its own button.
                                if (gaugeButtonReference.Binding == this)
                                {
                                    gaugeButtonReference.Label = Program.DisplayGameTime ? "UT" : "MET";
                                    gaugeButtonReference.RepackButtonText();
                                }
                            }
                        }
                    }
                }
            }
            _previousDisplayGameTime = Program.DisplayGameTime;
        }

        public override uint2 PackData()
        {
            // With no vehicle this returns all zeros rather than the disabled pattern with bit 2
            // set that the code below would produce.
            if (Program.ControlledVehicle is not Vehicle vehicle)
                return new uint2();

            bool disabled = IsDisabled();
            bool clicked = _clicked && !disabled;
            byte state = disabled ? (byte)0 : (byte)1;
            uint packed = 0;
            packed |= (uint)(clicked ? 1 : 0);
            packed |= 0u; // value (unused)
            packed |= (uint)(disabled ? 1 : 0) << 2;
            packed |= (uint)state << 3;
            return new uint2(packed, 0);
        }
    }

    /// <summary>
    /// Opens or closes ResourceGroupsPanel while a vehicle is controlled; bit 1 of its packed state
    /// shows whether the panel is open.
    /// </summary>
    public class GaugeButtonResourceToggle : GaugeButtonBinding
    {
        public override bool IsDisabled() => Program.ControlledVehicle == null;

        public override void OnReleased(SoundReference sound)
        {
            if (IsDisabled())
                return;

            if (sound is not null)
                GameAudio.Play2DSound(sound, out _, 0.5f, false);
            ResourceGroupsPanel.Toggle();
        }

        public override uint2 PackData()
        {
            if (Program.ControlledVehicle == null)
                return new uint2();

            bool disabled = IsDisabled();
            bool clicked = _clicked && !disabled;
            bool isOpen = ResourceGroupsPanel.IsOpen;
            byte state = disabled ? (byte)0 : (byte)1;
            uint packed = 0;
            packed |= (uint)(clicked ? 1 : 0);
            packed |= (uint)(isOpen ? 1 : 0) << 1;
            packed |= (uint)(disabled ? 1 : 0) << 2;
            packed |= (uint)state << 3;
            return new uint2(packed, 0);
        }
    }

    /// <summary>
    /// Requests auto-warp to the controlled vehicle's next apoapsis, periapsis or patch event, and
    /// a second press on the same target stops it.
    /// </summary>
    public class GaugeButtonWarpTo : GaugeButtonBinding
    {
        /// <summary>
        /// None has no arm in the event switches below, so whenever one of them is reached with
        /// None they throw NotImplementedException.
        /// </summary>
        [XmlAttribute("Event")]
        public WarpToEvent Event = WarpToEvent.None;

        private static readonly StringEnumCollection<WarpToEvent> EventOptions = new StringEnumCollection<WarpToEvent>(false);

        public GaugeButtonWarpTo()
        {
        }

        public override void DrawEditor()
        {
            base.DrawEditor();
            ImGuiHelper.DrawCombo<WarpToEvent>("Event", ref Event, EventOptions, leaveSpace: false);
        }

        public override bool IsDisabled()
        {
            if (Program.ControlledVehicle is not Vehicle vehicle)
                return true;
            if (vehicle.Props.Situation == Situation.Landed)
                return true;
            var time = Event switch
            {
                WarpToEvent.NextApoapsis => vehicle.NextApoapsisTime,
                WarpToEvent.NextPeriapsis => vehicle.NextPeriapsisTime,
                WarpToEvent.NextPatchEvent => vehicle.NextPatchEventTime,
                _ => throw new NotImplementedException($"Unknown event '{Event}' for binding '{GetType().Name}'"),
            };
            // Beyond having no vehicle or being landed, the button is disabled when the event time
            // is 60 or less or is positive infinity.
            return time <= 60 || time >= double.PositiveInfinity;
        }

        public override void OnReleased(SoundReference sound)
        {
            if (IsDisabled()) return;

            if (sound is not null)
                GameAudio.Play2DSound(sound, out _, 0.5f, false);
            if (Program.ControlledVehicle is not Vehicle vehicle)
                return;

            UniverseTime time = Event switch
            {
                WarpToEvent.NextApoapsis => vehicle.NextApoapsisTime,
                WarpToEvent.NextPeriapsis => vehicle.NextPeriapsisTime,
                WarpToEvent.NextPatchEvent => vehicle.NextPatchEventTime,
                _ => throw new NotImplementedException($"Unknown event '{Event}' for binding '{GetType().Name}'"),
            };

            // Matching the running auto-warp by its exact target time makes the press a toggle:
            // the same target queues a stop, anything else queues a warp to the new time.
            if (Universe.IsAutoWarpActive && Universe.AutoWarpTime == time)
            {
                InputEvents.AutoWarpData message1 = new InputEvents.AutoWarpData
                {
                    StopWarp = true,
                    WarpToTime = time,
                };
                InputEvents.AutoWarpBuffer.Add(message1);
                return;
            }

            InputEvents.AutoWarpData message2 = new InputEvents.AutoWarpData
            {
                StopWarp = false,
                WarpToTime = time,
            };
            InputEvents.AutoWarpBuffer.Add(message2);
        }

        public override uint2 PackData()
        {
            if (Program.ControlledVehicle is not Vehicle vehicle)
                return new uint2();

            UniverseTime time = Event switch
            {
                WarpToEvent.NextApoapsis => vehicle.NextApoapsisTime,
                WarpToEvent.NextPeriapsis => vehicle.NextPeriapsisTime,
                WarpToEvent.NextPatchEvent => vehicle.NextPatchEventTime,
                _ => throw new NotImplementedException($"Unknown event '{Event}' for binding '{GetType().Name}'"),
            };
            // Bit 1 lights while an auto-warp to exactly this event's time is running, the same
            // test OnReleased uses to choose between stop and start.
            bool isActive = Universe.IsAutoWarpActive && Universe.AutoWarpTime == time;
            bool disabled = IsDisabled();
            bool clicked = _clicked && !disabled;
            bool val = isActive;
            byte state = disabled ? (byte)0 : (byte)1;
            uint packed = 0;
            packed |= (uint)(clicked ? 1 : 0);
            packed |= (uint)(val ? 1 : 0) << 1;
            packed |= (uint)(disabled ? 1 : 0) << 2;
            packed |= (uint)state << 3;
            return new uint2(packed, 0);
        }
    }

    /// <summary>
    /// Combo entry for an enum type: the key is the full name when one exists, and the display name
    /// is the short type name.
    /// </summary>
    public readonly record struct EnumTypeOption(Type Type) : IComboable
    {
        public string GetKey() => Type.FullName ?? Type.Name;

        public string GetName() => Type.Name;

        public bool IsEnabled => true;
    }

    /// <summary>
    /// Combo entry for one enum member name, which serves as both key and display text.
    /// </summary>
    public readonly record struct EnumValueOption(string Name) : IComboable
    {
        public string GetKey() => Name;

        public string GetName() => Name;

        public bool IsEnabled => true;
    }
}
