/*
 * Binds a gauge button to one value of a flight computer enum, picked in the editor by type and
 * member name, and sends it to the controlled vehicle when released. EnumType and Value are stored
 * as strings, and OnDataLoad resolves them into _enumValue, which OnReleased, OnHovered,
 * IsDisabled and PackData all pass on to the vehicle. The editor calls OnDataLoad after each
 * change so _enumValue follows the selection. The special value Direct resolves to the enum's
 * first value and forces Toggle on.
 */
using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace DORDEREN
{
    public class GaugeButtonFlightComputer : GaugeButtonBinding
    {
        /// <summary>
        /// Value name meaning no specific member; it is always the first entry in the value
        /// options.
        /// </summary>
        private const string DIRECT_VALUE = "Direct";

        /// <summary>
        /// The only selectable enum types; FindTypeOption matches them by short Type.Name, so the
        /// stored EnumType must equal one of those names.
        /// </summary>
        private static readonly List<EnumTypeOption> EnumTypes = new List<EnumTypeOption>
        {
            new EnumTypeOption(typeof(FlightComputerManualThrustMode)),
            new EnumTypeOption(typeof(FlightComputerBurnMode)),
            new EnumTypeOption(typeof(FlightComputerAttitudeMode)),
            new EnumTypeOption(typeof(FlightComputerRollMode)),
            new EnumTypeOption(typeof(FlightComputerRCSMode)),
            new EnumTypeOption(typeof(VehicleReferenceFrame)),
            new EnumTypeOption(typeof(FlightComputerAttitudeTrackTarget)),
            new EnumTypeOption(typeof(FlightComputerAttitudeProfile)),
            new EnumTypeOption(typeof(FlightComputerAction)),
            new EnumTypeOption(typeof(VehicleEngine)),
            new EnumTypeOption(typeof(KittenEvaAction)),
        };

        [XmlAttribute("Action")]
        public string EnumType = nameof(FlightComputerManualThrustMode);

        [XmlAttribute("Value")]
        public string Value = DIRECT_VALUE;

        [XmlAttribute("Toggle")]
        public bool Toggle = false;

        /// <summary>
        /// Resolved by OnDataLoad; when the type or member cannot be resolved it keeps its previous
        /// value, null at first.
        /// </summary>
        private System.Enum? _enumValue = null;
        private readonly List<EnumValueOption> _valueOptions = [];
        /// <summary>
        /// Enum type whose member names currently fill _valueOptions, used to skip rebuilding the
        /// list.
        /// </summary>
        private Type? _valueOptionsType = null;

        public override void DrawEditor()
        {
            base.DrawEditor();

            // Type selector
            EnumTypeOption type = FindTypeOption(EnumType) ?? EnumTypes[0];
            // An unknown stored name falls back to the first listed type for display only;
            // EnumType is rewritten only when the user picks a type.
            EnsureValueOptions(type.Type);
            if (ImGuiHelper.DrawCombo<EnumTypeOption>("EnumType",
                ref type, EnumTypes, leaveSpace: false))
            {
                EnumType = type.GetName();
                // Changing type resets Value to Direct, because old member names need not exist in
                // the new enum, then reloads to rebuild the value list and _enumValue.
                Value = DIRECT_VALUE;
                OnDataLoad(Mod.Empty);
            }

            // Value selector
            EnumValueOption value = new EnumValueOption(Value);
            if (ImGuiHelper.DrawCombo<EnumValueOption>("Value",
                ref value, _valueOptions, leaveSpace: false))
            {
                Value = value.Name;
                OnDataLoad(Mod.Empty);
            }

            // Toggle checkbox (disabled when in direct mode)
            using (ImGuiDisabledScope disabledScope = new ImGuiDisabledScope(Value == DIRECT_VALUE))
            {
                ImGuiHelper.DrawCheckbox("Toggle", ref Toggle, leaveSpace: false);
            }
        }

        private static EnumTypeOption? FindTypeOption(string typeName)
        {
            foreach (EnumTypeOption option in EnumTypes)
            {
                if (option.GetName() == typeName)
                    return option;
            }
            return null;
        }

        private void EnsureValueOptions(Type enumType)
        {
            if (_valueOptionsType == enumType)
                return;

            _valueOptions.Clear();
            _valueOptions.Add(new EnumValueOption(DIRECT_VALUE));

            foreach (string name in Enum.GetNames(enumType))
            {
                _valueOptions.Add(new EnumValueOption(name));
            }

            _valueOptionsType = enumType;
        }

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            EnumTypeOption? typeOption = FindTypeOption(EnumType);
            if (typeOption is null)
            {
                DefaultCategory.Log.Error($"unknown enum type '{EnumType}'");
                return;
            }

            Type enumType = typeOption.Value.Type;
            EnsureValueOptions(enumType);

            if (Value == DIRECT_VALUE)
            {
                Toggle = true;
                // Direct uses the first element that Enum.GetValues returns.
                _enumValue = (Enum)Enum.GetValues(enumType).GetValue(0);
            }
            else if (!Enum.TryParse(enumType, Value, true, out object? enumValue))
            {
                // Member names are matched ignoring case; on failure only this error is logged and
                // _enumValue keeps its earlier value.
                DefaultCategory.Log.Error($"failed to parse enum '{Value}' for type '{EnumType}'");
            }
            else
            {
                _enumValue = (Enum)enumValue;
            }
        }

        public override void OnReleased(SoundReference sound)
        {
            if (IsDisabled())
                return;

            if(Program.ControlledVehicle is Vehicle vehicle)
            {
                // The press is queued in FlightComputerInputBuffer with the toggle flag, the
                // resolved value and the sound, instead of being applied here.
                InputEvents.FlightComputerInputData message = new InputEvents.FlightComputerInputData()
                {
                    Vehicle = vehicle,
                    Toggle = Toggle,
                    EnumValue = _enumValue,
                    Sound = sound,
                };
                InputEvents.FlightComputerInputBuffer.Add(message);
            }
        }

        public override void OnHovered(SoundReference sound)
        {
            base.OnHovered(sound);
            Program.ControlledVehicle?.HoveredEnum(_enumValue);
        }

        public override bool IsDisabled() => Program.ControlledVehicle is not Vehicle vehicle || vehicle.IsFlightComputerDisabled(_enumValue);

        public override uint2 PackData()
        {
            if(Program.ControlledVehicle is not Vehicle vehicle)
                return new uint2();
            // Bit 1 comes from vehicle.IsSet, which also receives the raw click state.
            bool isSet = vehicle.IsSet(_enumValue, _clicked);
            bool disabled = vehicle.IsFlightComputerDisabled(_enumValue);
            bool clicked = _clicked && !disabled;
            bool val = isSet;
            byte state = disabled ? (byte)0 : (byte)1;
            uint packed = 0;
            packed |= (uint)(clicked ? 1 : 0);
            packed |= (uint)(val ? 1 : 0) << 1;
            packed |= (uint)(disabled ? 1 : 0) << 2;
            packed |= (uint)state << 3;
            return new uint2(packed, 0);
        }
    }
}
