using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
	/// <summary>
	/// Pairs the combustor and nozzle configs that one design call produces from the same reaction
	/// and efficiencies.
	/// </summary>
	public struct RocketDesign
	{
		private const float EXHAUST_PRESSURE_MIN = 1f;
		private const float NOZZLE_EXIT_DIAMETER_MIN = 0.001f;

		public required CombustorConfig Combustor;
		public required DeLavalNozzleConfig Nozzle;

		/// <summary>
		/// Compute a complete engine design for a given exhaust pressure and exit diameter.
		/// Useful for engines that are attached to the aft, underside of a craft. Larger engines designed
		/// for lower exit pressures can be restarted in the vacuum of space, but may lose efficiency closer
		/// to or at the ground.
		/// </summary>
		public static RocketDesign ComputeAtmosphericEngineDesign(FixedReaction reaction
			, float nozzleExitDiameter
			, float chamberPressure
			, float exhaustPressure
			, float thermalEfficiency
			, float flowEfficiency
			, float expansionEfficiency)
		{
			// The 1 mm exit diameter floor keeps the exit area nonzero. The exhaust pressure floor
			// of 1 keeps later pressure ratios finite.
			nozzleExitDiameter = MathF.Max(nozzleExitDiameter, NOZZLE_EXIT_DIAMETER_MIN);
			exhaustPressure = MathF.Max(exhaustPressure, EXHAUST_PRESSURE_MIN);

			// Efficiencies are only capped here. Their lower bounds come from ConstrainCoefficient
			// at each stage.
			thermalEfficiency = MathF.Min(thermalEfficiency, 1f);
			flowEfficiency = MathF.Min(flowEfficiency, 1f);
			expansionEfficiency = MathF.Min(expansionEfficiency, 1f);

			reaction.Lookup(chamberPressure, out var combustionGas, out var combustionConditions);
			var criticalPressureRatio = combustionGas.GetCriticalPressureRatio();

			// We won't actually choke the exit of the exhaust in the combustor, but we can prevent
			// physically unreasonable values here by limiting the exhaust pressure accordingly.
			exhaustPressure = MathF.Min(exhaustPressure, chamberPressure * criticalPressureRatio);
			// This is the lowest upstream pressure that still chokes against this exhaust. An
			// exhaust of 40,000 with a critical ratio of 0.5 gives 80,000.
			var critExhaustPressure = exhaustPressure / criticalPressureRatio;

			// Each stage starts from the previous stage's result. Any efficiency raised through
			// ref is the raised value written into the configs below.
			var coreConditions = ComputeCombustorConditions(combustionGas
				, combustionConditions
				, ref thermalEfficiency
				, critExhaustPressure);

			var nozzleInletConditions = ComputeNozzleInletConditions(coreConditions.Exit
				, ref flowEfficiency
				, critExhaustPressure);

			var nozzleStagnationConditions = ComputeNozzleStagnationConditions(combustionGas
				, nozzleInletConditions
				, ref expansionEfficiency
				, critExhaustPressure);

			var nozzleDesign = ComputeNozzleConditionsByExhaustPressure(combustionGas
				, nozzleInletConditions
				, nozzleStagnationConditions
				, exhaustPressure);

			// Area is pir^2
			var exitRadius = 0.5f * nozzleExitDiameter;
			var exitArea = MathF.PI * exitRadius * exitRadius;
			// A 2.26 m exit is 1.13 m in radius, about 4.011 m² in area. At an area ratio of 25
			// the throat is about 0.160 m².
			var throatArea = exitArea / nozzleDesign.Expansion.AreaRatio;

			var combustor = new CombustorConfig
			{
				Lut = reaction.Lut,
				CombustionPressureMax = coreConditions.Core.Pressure,
				ThermalEfficiency = thermalEfficiency,
			};

			var nozzle = new DeLavalNozzleConfig
			{
				ThroatArea = throatArea,
				ExitArea = exitArea,
				FlowEfficiency = flowEfficiency,
				ExpansionEfficiency = expansionEfficiency,
			};

			return new RocketDesign
			{
				Combustor = combustor,
				Nozzle = nozzle
			};
		}

		/// <summary>
		/// Compute a complete engine design from a nozzle area ratio. This allows a more
		/// efficient expansion nozzle to work in the near vacuum of space and still perform okay
		/// at sea level. If you want a nozzle, say, for the aft, underside of your craft, you should
		/// use ComputeAtmosphericEngineDesign which targets a sea level exhaust pressure
		/// at the cost of vacuum performance.
		/// </summary>
		public static RocketDesign ComputeVacuumEngineDesign(FixedReaction reaction
			, float nozzleExitDiameter
			, float chamberPressure
			, float areaRatio
			, float thermalEfficiency
			, float flowEfficiency
			, float expansionEfficiency)
		{
			nozzleExitDiameter = MathF.Max(nozzleExitDiameter, NOZZLE_EXIT_DIAMETER_MIN);

			// Keep the chamber pressure high enough that the flow can still choke above
			// ambient. That limit moves with the mixture, so take it from the table.
			chamberPressure = MathF.Max(chamberPressure, 1f / reaction.Lut.GetMinCriticalPressureRatio());
			// An area ratio below 1 has no supersonic Mach, and the solver works only on that
			// branch.
			areaRatio = MathF.Max(areaRatio, 1f);

			thermalEfficiency = MathF.Min(thermalEfficiency, 1f);
			flowEfficiency = MathF.Min(flowEfficiency, 1f);
			expansionEfficiency = MathF.Min(expansionEfficiency, 1f);

			reaction.Lookup(chamberPressure, out var combustionGas, out var combustionConditions);

			var criticalPressureRatio = 1f;
			var combustionMachNumber = SolveMachNumberFromAreaRatio(combustionGas, areaRatio);
			var combustionMachNumberSquared = combustionMachNumber * combustionMachNumber;

			var combustionGamma = combustionGas.Gamma;
			var gammaMinus1 = combustionGamma - 1f;
			// This is (1 + (γ−1)M²/2)^(γ/(γ−1)), the isentropic stagnation-to-exit pressure ratio.
			// For γ 1.4 and M 2 it is about 7.82. It is passed as the minimum pressure to every
			// stage.
			var base1 = criticalPressureRatio * MathF.Pow(1f + gammaMinus1 * combustionMachNumberSquared / 2f
				, combustionGamma / gammaMinus1);
			var critExhaustPressure = base1;

			var coreConditions = ComputeCombustorConditions(combustionGas
				, combustionConditions
				, ref thermalEfficiency
				, critExhaustPressure);

			var nozzleInletConditions = ComputeNozzleInletConditions(coreConditions.Exit
				, ref flowEfficiency
				, critExhaustPressure);

			var nozzleStagnationConditions = ComputeNozzleStagnationConditions(combustionGas
				, nozzleInletConditions
				, ref expansionEfficiency
				, critExhaustPressure);

			// Area is pir^2
			var exitRadius = 0.5f * nozzleExitDiameter;
			var exitArea = MathF.PI * exitRadius * exitRadius;
			// The throat comes straight from the authored area ratio, so no exhaust-pressure
			// nozzle solve is needed here.
			var throatArea = exitArea / areaRatio;

			var combustor = new CombustorConfig
			{
				Lut = reaction.Lut,
				CombustionPressureMax = coreConditions.Core.Pressure,
				ThermalEfficiency = thermalEfficiency,
			};

			var nozzle = new DeLavalNozzleConfig
			{
				ThroatArea = throatArea,
				ExitArea = exitArea,
				FlowEfficiency = flowEfficiency,
				ExpansionEfficiency = expansionEfficiency,
			};

			return new RocketDesign
			{
				Combustor = combustor,
				Nozzle = nozzle
			};
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static RocketCoreConditions ComputeCombustorConditions(GasProperties combustionGas
			, GasConditions combustionConditions
			, ref float thermalEfficiency
			, float exitPressureMin)
		{
			// The efficiency may come back raised. Callers must use it through ref.
			thermalEfficiency = ConstrainCoefficient(thermalEfficiency
				, combustionConditions.Pressure
				, exitPressureMin);

			return CombustorConfig.ComputeConditions(combustionGas
				, combustionConditions
				, thermalEfficiency);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static GasConditions ComputeNozzleInletConditions(GasConditions upstreamConditions
			, ref float flowEfficiency
			, float exitPressureMin)
		{
			flowEfficiency = ConstrainCoefficient(flowEfficiency
				, upstreamConditions.Pressure
				, exitPressureMin);

			return DeLavalNozzleConfig.ComputeInletConditions(upstreamConditions
				, flowEfficiency);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static GasConditions ComputeNozzleStagnationConditions(GasProperties gas
			, GasConditions inletConditions
			, ref float expansionEfficiency
			, float exitPressureMin)
		{
			expansionEfficiency = ConstrainCoefficient(expansionEfficiency
				, inletConditions.Pressure
				, exitPressureMin);

			return DeLavalNozzleConfig.ComputeStagnationConditions(gas
				, inletConditions
				, expansionEfficiency);
		}

		/// <summary>
		/// This differs from DeLavalNozzleConfig.ComputeConditions which computes the nozzle
		/// conditions based on constraints and adjusts exit pressure accordingly. This routine
		/// computes the same but uses the specified exhaust pressure directly.
		/// </summary>
		public static NozzleDesignConditions ComputeNozzleConditionsByExhaustPressure(GasProperties gas
			, GasConditions inletConditions
			, GasConditions stagnationConditions
			, float exhaustPressure)
		{
			var expansion = ComputeExpansionFromPressure(gas
				, stagnationConditions
				, exhaustPressure);

			var stagnationTemperature = stagnationConditions.Temperature;
			var pressureRatio = exhaustPressure / stagnationConditions.Pressure;
			// T = T0 (p/p0)^((γ−1)/γ). For T0 3000 K, a ratio of 0.01 and γ 1.2, this gives about
			// 1393 K.
			var exhaustTemperature = stagnationTemperature * MathF.Pow(pressureRatio, (gas.Gamma - 1f) / gas.Gamma);

			// It's easier to just compute the exhaust temperature ourselves using the pressure
			// ratio between stagnation and exhaust.
			return new NozzleDesignConditions
			{
				NozzleConditions = new NozzleConditions
				{
					Gas = gas,
					Inlet = inletConditions,
					Stagnation = stagnationConditions
				},
				Exhaust = new GasConditions
				{
					Pressure = exhaustPressure,
					Temperature = exhaustTemperature
				},
				Expansion = expansion,
			};
		}

		/// <summary>
		/// Constrain the specified coefficient to at most 1.0 and at least the ratio of a minimum
		/// value to a given value. For example, if combustor exit pressure is 2,000 psi and its
		/// minimum allowed is 100 psi then our coefficient must be at least 0.05.
		/// </summary>
		public static float ConstrainCoefficient(float coefficient, float value, float valueMin)
		{
			// If valueMin exceeds value the result is 1. If value is zero the ratio is not finite
			// and the coefficient passes through unchanged.
			var lowerBound = valueMin / value;

			if (float.IsFinite(lowerBound))
			{
				return Math.Min(1f, Math.Max(coefficient, lowerBound));
			}

			return coefficient;
		}

		public static ExpansionProperties ComputeExpansionFromPressure(GasProperties gas
			, GasConditions stagnationConditions
			, float exhaustPressure)
		{
			var gamma = gas.Gamma;
			var Rm = gas.SpecificGasConstant;

			var p0 = stagnationConditions.Pressure;
			var p1 = exhaustPressure;

			var T0 = stagnationConditions.Temperature;

			var gammaMinus1 = gamma - 1f;
			var gammaPlus1 = gamma + 1f;

			// Expansion area ratio
			float AR, Ve;
			var halfInverseGammaMinus1 = 1f / (2f * gammaMinus1);
			var og = gamma * halfInverseGammaMinus1;
			// This is (p0/p1)^((γ−1)/γ). It must exceed 1, so p1 below p0, for the square root in
			// the area ratio to be real.
			var pressureRatio = MathF.Pow(p0 / p1, 1f - 1f / gamma);

			var inverseGammaMinus1 = 1f / gammaMinus1;
			AR = MathF.Pow(2f, og + halfInverseGammaMinus1 - 0.5f)
				* MathF.Pow(pressureRatio / gammaPlus1, og + halfInverseGammaMinus1)
				/ MathF.Sqrt(inverseGammaMinus1 * pressureRatio - inverseGammaMinus1);

			// Exhaust velocity
			Ve = MathF.Sqrt(2f * gamma / gammaMinus1 * Rm * T0
				* (1f - MathF.Pow(p1 / p0, gammaMinus1 / gamma)));

			return new ExpansionProperties
			{
				AreaRatio = AR,
				ExhaustVelocity = Ve,
			};
		}

		/// <summary>
		/// Solve for the isentropic Mach number of a converging-diverging nozzle flow given its area ratio.
		/// </summary>
		public static float SolveMachNumberFromAreaRatio(GasProperties gas
			, double areaRatio)
		{
			// Start on the supersonic branch.
			var machNumber = 2.0;

			// Newton refinement: enough to nail down the Mach on this branch.
			for (var remaining = 20; remaining > 0; remaining--)
			{
				// Newton on A/A*(M) with each step held to ±1 Mach. The floor at Mach 1 keeps it
				// off the subsonic branch. An area ratio of 1 settles at Mach 1.
				var computedAreaRatio = ComputeAreaRatioFromMachNumber(machNumber, gas.Gamma);
				var delta = computedAreaRatio - areaRatio;

				if (Math.Abs(delta) <= 0.0001)
				{
					return (float)machNumber;
				}

				var partialMachNumber = ComputeAreaRatioPartialMachNumber(machNumber, gas.Gamma);
				var machNumberDelta = -delta / partialMachNumber;
				machNumber += Math.Clamp(machNumberDelta, -1.0, 1.0);
				machNumber = Math.Max(1, machNumber);
			}

			// After 20 steps without reaching the 0.0001 tolerance, the last estimate is returned
			// without any error.
			return (float)machNumber;
		}

		/// <summary>
		/// Compute area ratio for given Mach number.
		/// </summary>
		public static double ComputeAreaRatioFromMachNumber(double machNumber, double k)
		{
			// A/A* = (1/M)·[(2/(γ+1))(1 + (γ−1)M²/2)]^((γ+1)/(2(γ−1))). For γ 1.4 and M 2 this is
			// 1.6875.
			var machNumberSquared = machNumber * machNumber;
			var k1 = k - 1.0;
			var k2 = k + 1.0;
			double base1, base2, partial1;

			partial1 = k2 / (2.0 * k1);
			base1 = (0.5 * machNumberSquared * k1 + 1.0) / k2;
			base2 = Math.Pow(base1, partial1) * Math.Pow(2.0, partial1);

			var machNumberAreaRatio = base2 / machNumber;

			return machNumberAreaRatio;
		}

		/// <summary>
		/// dA/dM of the relation above. It is the Newton slope for SolveMachNumberFromAreaRatio.
		/// </summary>
		private static double ComputeAreaRatioPartialMachNumber(double machNumber, double k)
		{
			var machNumberSquared = machNumber * machNumber;
			var k1 = k - 1.0;
			var k2 = k + 1.0;
			double base1, base2, base3, base4, partial2;

			base1 = 0.5 * machNumberSquared * k1 + 1.0;
			base2 = Math.Pow(base1 / k2, partial2 = (0.5 * k2 / k1));
			base3 = k2 * base2 * Math.Pow(2.0, partial2 - 1.0) / base1;
			base4 = base2 * Math.Pow(2.0, partial2) / machNumberSquared;

			var machNumberAreaRatioPartialMachNumber = base3 - base4;

			return machNumberAreaRatioPartialMachNumber;
		}

		/// <summary>
		/// Compute the isentropic area ratio (M = 1 throat) for a given exhaust and stagnation pressure.
		/// </summary>
		public static double ComputeAreaRatioFromPressure(double exhaustPressure, double stagnationPressure, double k)
		{
			double oneOverK1 = 1.0 / (k - 1.0);
			double k1 = k - 1.0;
			double k2 = k + 1.0;
			double base1 = 0.5 * oneOverK1 * k2;
			double base2 = Math.Pow(stagnationPressure / exhaustPressure, k1 / k);
			double base3 = Math.Pow(2.0, base1 - 0.5);
			double base4 = Math.Pow(base2 / k2, base1);
			double base5 = Math.Sqrt(oneOverK1 * (base2 - 1.0));
			return base3 * base4 / base5;
		}

		/// <summary>
		/// d(A/A*)/dp_exit, the Newton slope for SolveExhaustPressureFromAreaRatio.
		/// </summary>
		private static double ComputeAreaRatioPartialExhaustPressure(double exhaustPressure
			, double stagnationPressure
			, double k)
		{
			double k1 = k - 1.0;
			double k2 = k + 1.0;
			double oneOverK = 1.0 / k;
			double oneOverK1 = 1.0 / k1;
			double base1 = 0.5 * oneOverK1 * k2;
			double base2 = Math.Pow(2.0, base1 - 1.5);
			double base3 = 1.0 / exhaustPressure;
			double pressureDelta = base3 * stagnationPressure;
			double base4 = Math.Pow(pressureDelta, k1 * oneOverK);
			double base5 = Math.Sqrt(oneOverK1 * (base4 - 1.0));
			double base6 = Math.Pow(base4 / k2, base1);
			double base7 = oneOverK * base2 * base3 * base4 * base6 / (base5 * base5 * base5);
			double base8 = oneOverK * k2 * base2 * base3 * base6 / base5;
			double partialExhaustPressure = base7 - base8;

			return partialExhaustPressure;
		}

		/// <summary>
		/// Solve for the nozzle exit pressure for a given area ratio and stagnation pressure.
		/// In other words, given the area ratio of a nozzle, solve for the exhaust pressure based on upstream combustion
		/// pressure.
		/// </summary>
		public static float SolveExhaustPressureFromAreaRatio(GasProperties gas, double areaRatio, double stagnationPressure)
		{
			var k = gas.Gamma;
			var minCriticalPressureRatio = gas.GetCriticalPressureRatio();
			var minExhaustPressure = 1.0f;
			// Exhaust pressure stays between 1 and the choked limit. For p0 7e6 and a ratio of
			// 0.56, that is 1 to 3.92e6, with a start of 7e5 and steps capped at 1.75e6.
			var maxExhaustPressure = stagnationPressure * minCriticalPressureRatio;
			var maxPressureStep = 0.25 * stagnationPressure;
			var startPressure = 0.1 * stagnationPressure;

			// Start at some reasonable number to avoid convergence issues or
			// ridiculously bad guesses that require the step limit below.
			var exhaustPressure = startPressure;
			exhaustPressure = Math.Clamp(exhaustPressure, minExhaustPressure, maxExhaustPressure);

			for (var remaining = 20; remaining > 0; remaining--)
			{
				var computedAreaRatio = ComputeAreaRatioFromPressure(exhaustPressure
					, stagnationPressure
					, k);

				var delta = computedAreaRatio - areaRatio;

				// We don't need to be dead on for an ideal solution
				if (Math.Abs(delta) <= 1e-6)
				{
					return (float)exhaustPressure;
				}

				// Derivative of area ratio w.r.t. pressure
				var partialExhaustPressure = ComputeAreaRatioPartialExhaustPressure(exhaustPressure
					, stagnationPressure
					, k);

				// Newton step, limited to a quarter of the stagnation pressure per iteration.
				var candidateOffsetPressure = -delta / partialExhaustPressure;
				exhaustPressure += Math.Clamp(candidateOffsetPressure, -maxPressureStep, maxPressureStep);
				exhaustPressure = Math.Clamp(exhaustPressure, minExhaustPressure, maxExhaustPressure);
			}

			// If 20 steps do not reach the tolerance, the last clamped estimate is returned.
			return (float)exhaustPressure;
		}
	}
}
