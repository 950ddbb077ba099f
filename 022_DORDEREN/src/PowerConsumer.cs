/*
 * Defines a serializable power consumer template and the runtime module built from it, with one
 * module per template entry on a part. On each update, a consumer becomes active unless it is a
 * light switch that is off, and it records its rated wattage only while active. The state UI
 * checkbox writes the light flag on the module, and the next update reads it. Saving stores only
 * the active flag from the state at the module's index. Each module owns a PowerManager, which
 * RecreateManager replaces while keeping its ShowFlow setting.
 */
using BepuUtilities.Memory;
using Ellatix.ImGuiApi;
using Ellatix.Memory;
using Ellatix.Numerics;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DORDEREN
{
    public class PowerConsumerTemplate : SerializedId, IDataReference
    {
        [XmlElement]
        public PowerReference Consumed = new(0.0f); // Watts

        /// <summary>
        /// When true, the consumer acts as a light whose draw follows LightIsActive; when false, it
        /// always draws its rating.
        /// </summary>
        [XmlAttribute]
        public bool LightSwitch = false;
        [XmlAttribute]
        public bool LightIsActive = false;

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            // The power reference is loaded together with the base data so its value can be
            // resolved.
            Consumed.OnDataLoad(mod);
        }

        public override SerializedId Populate() => this;

        /// <summary>
        /// Table row holding the module kind's name and this template's Id.
        /// </summary>
        public override TableString.Row ToRow() => TableString.Row.Create([
            nameof(PowerConsumer),
            Id
        ]);

        /// <summary>
        /// Validity depends only on the consumed power reference.
        /// </summary>
        public bool IsValid() => Consumed.IsValid();
    }

    public class PowerConsumer : ModuleStateful<PowerConsumer, PowerConsumerState, EmptyStruct, EmptyStruct>, IFlowManagerHost
    {
        public required string Id;
        public required Watts Consumed;
        public required PowerManager PowerManager;
        public bool LightSwitch;
        public bool LightIsActive;

        public void RecreateManager(PartTree tree)
        {
            // ShowFlow is captured before disposal so the replacement manager, built for Parent,
            // keeps the same setting.
            var viz = PowerManager.ShowFlow;
            PowerManager.Dispose();
            PowerManager = new(Parent);
            PowerManager.ShowFlow = viz;
        }

        public void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
        {
            PowerManager.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);
        }

        protected PowerConsumer(string templateId)
            : base(templateId)
        {
        }

        public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
        {
            foreach (var consumer in template.PowerConsumers)
            {
                // Consumed is read from the reference through a double cast and narrowed to float
                // for Watts.
                var mod = new PowerConsumer(template.Id)
                {
                    Id = template.Id,
                    Parent = part,
                    Consumed = new Watts((float)(double)consumer.Consumed),
                    PowerManager = new PowerManager(part),
                };
                mod.LightSwitch = consumer.LightSwitch;
                mod.LightIsActive = consumer.LightIsActive;
                part.Modules.Add(mod);
            }
        }

        /// <summary>
        /// A consumer draws its rating unless it is a light switched off.
        /// </summary>
        public static void UpdateModules(in ModuleUpdateContext context)
        {
            if (!TryGetOrCreateFrom(context.Updaters, out var consumers))
                return;

            foreach (var consumer in consumers.Modules)
            {
                ref var state = ref consumers.GetNewState(consumer);
                // LightSwitch false is always active; LightSwitch true with LightIsActive false is
                // inactive and records 0 W.
                state.Active = !consumer.LightSwitch || consumer.LightIsActive;
                state.Consumed = state.Active ? consumer.Consumed : new Watts(0f);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void CreateStates(out PowerConsumerState state, out EmptyStruct fxState)
        {
            state = default;
            fxState = default;
        }

        public void DrawStateInfo(in PowerConsumerState state)
        {
            Span<char> chars = stackalloc char[128];

            ImGuiHelper.BeginColumns(columnCount: 2);

            // For lights, the checkbox writes LightIsActive on the module by reference, so the
            // change shows up at the next UpdateModules.
            if (LightSwitch)
                ImGuiHelper.DrawCheckbox("Light Switch", ref LightIsActive);
            else
                ImGuiHelper.DrawTextWidget("Power Consumption Active:", state.Active ? "Yes" : "No");

            ImGuiHelper.EndColumns();

            var builder = new Core.SpanBuilder(chars);
            PowerReference.ToNearest(state.Consumed.Value(), ref builder);
            ImGuiHelper.DrawTextWidget("Consuming:", builder);
        }

        public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
        {
            // Returns null when no state list exists for this module type.
            if (!TryGetFrom(states, out var list))
                return null;

            // LocalInstanceId takes the counter's current value and then advances it, so
            // successive saves receive distinct ids.
            var data = new SaveData()
            {
                LocalInstanceId = localRunningId++,
                InstanceOf = TemplateId,
            };
            var state = list.States[StatesIdx];

            data.Active = state.Active;
            return data;
        }

        /// <summary>
        /// Explicit interface member that forwards to the public OnDrawUi.
        /// </summary>
        void IFlowManagerHost.OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) => OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

        [XmlType(TypeName = "PowerConsumerData")]
        public class SaveData : ModuleBase.SaveDataBase
        {
            [XmlAttribute(nameof(Active))]
            public bool Active;

            /// <summary>
            /// Nothing needs resolving after load, since only the Active flag is stored.
            /// </summary>
            public override void OnDataLoad(Mod mod)
            {
            }
        }
    }
}
