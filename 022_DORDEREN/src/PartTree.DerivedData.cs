using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN
{
    public partial class PartTree
    {
        // ISA sea level, for the controllers' sea-level figures.
        private const float SEA_LEVEL_PRESSURE = 101325f;

        /// <summary>Every part's published dents in the vehicle's frame, rebuilt at most once a frame.</summary>
        public readonly FxDeformation.VehicleDents Dents = new();

        /// <summary>
        /// The propellant held by the given stores, summed in the vehicle's assembly frame.
        /// </summary>
        public static OffsetMassProperties ComputePropellantMassPropertiesAsmb(ReadOnlySpan<ISubstanceStore> stores, ReadOnlySpan<MoleState> moles)
        {
            var total = OffsetMassProperties.Zero;
            foreach (var store in stores)
                total += store.ComputeMassPropertiesVehicleAsmb(moles);
            return total;
        }

        /// <summary>
        /// The tree's inert mass: every part's and sub-part's InertMass module, moved from its part's
        /// assembly frame into the vehicle's.
        /// </summary>
        private void RecomputeStaticMass()
        {
            var total = OffsetMassProperties.Zero;
            foreach (var inert in Modules.Get<InertMass>())
            {
                var part = inert.Parent;
                var asmb2VehicleAsmb = part.Asmb2VehicleAsmb;
                var massVehicleAsmb = inert.MassPropertiesAsmb.Transform(floatQuat.Pack(ref asmb2VehicleAsmb));
                massVehicleAsmb.Offset += float3.Pack(part.PositionVehicleAsmb);
                total += massVehicleAsmb;
            }

            StaticMassPropsAsmb = total;
        }

        /// <summary>
        /// Each engine controller's full-throttle thrust and flow in vacuum and at sea level, the
        /// lowest throttle any engine can hold (zero without engines), and the thrusters' and
        /// gimbal controllers' static data. Cores without a rocket are left out.
        /// </summary>
        private void RecomputeRocketControls()
        {
            var centerOfMassAsmb = StaticMassPropsAsmb.Offset;
            var throttleMin = float.MaxValue;
            var cores = new List<RocketCore>();
            foreach (var controller in Modules.Get<EngineController>())
            {
                cores.Clear();
                foreach (var core in controller.Cores)
                    if (core.Rocket != null)
                        cores.Add(core);

                var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(cores);
                controller.VacuumData = RocketControllerData.ComputeFromCores(span, centerOfMassAsmb, 0f, 1f);
                controller.SeaLevelData = RocketControllerData.ComputeFromCores(span, centerOfMassAsmb, SEA_LEVEL_PRESSURE, 1f);
                throttleMin = MathF.Min(throttleMin, controller.MinimumThrottle);
            }

            EngineThrottleMin = throttleMin == float.MaxValue ? 0f : throttleMin;

            foreach (var controller in Modules.Get<ThrusterController>())
                controller.RecomputeStaticData();
            foreach (var controller in Modules.Get<GimbalController>())
                controller.RecomputeStaticData();
        }

        /// <summary>
        /// Every nozzle's exhaust effects follow its core's current reaction: the exhaust limits from
        /// the design conditions, the volumetric plume (rebuilt when another one now applies, with its
        /// visibility threshold) and the plume trail emitter (kept only while a valid trail applies).
        /// </summary>
        private void RefreshNozzlePlumeFx()
        {
            foreach (var rocket in Modules.Get<Rocket>())
                if (rocket.Core != null)
                    rocket.RefreshExhaustFx();

            if (RocketNozzles == null)
                return;

            foreach (var item in RocketNozzles.ModulesAndAllStates)
            {
                var nozzle = item.Module;
                ref var fxState = ref item.FxState;

                var exhaust = nozzle.EffectiveVolumetricExhaust;
                if (!ReferenceEquals(fxState.VolumetricExhaust?.Template, exhaust))
                {
                    fxState.VolumetricExhaust = exhaust is null ? null : new VolumetricExhaustInstance(exhaust);
                    nozzle.RecomputeGasVisibilityDensity(fxState.VolumetricExhaust);
                }

                if (nozzle.EffectivePlumeTrail?.IsValid() ?? false)
                    fxState.PlumeTrailEmitter ??= new PlumeTrailEmitterState();
                else
                    fxState.PlumeTrailEmitter = null;
            }
        }
    }
}
