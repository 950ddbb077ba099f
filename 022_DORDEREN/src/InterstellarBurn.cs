/*
 * Integrates an antimatter ram drive step by step. Each step asks AntimatterRamCore.ComputeDrive
 * for thrust and flow rates at the current speed, with scoop inflow from
 * MagneticScoop.CollectionRate, then advances speed, distance, propellant use and mass. Burn stops
 * at whichever limit comes first within a step and scales that step so the limit is met exactly.
 * FlightPhases turns a fixed duration into a series of FiniteBurnPhase entries. CoastCollection
 * gives hydrogen scooped while coasting, and InterstellarSupply pairs a vehicle's drive with its
 * propellant and spare tank space.
 */
using System;

namespace DORDEREN
{
	public readonly record struct InterstellarBurnEstimate(
		double Seconds,
		double EndSpeed,
		double Distance,
		double EndMass,
		double Antimatter,
		double CarriedHydrogen,
		InterstellarBurnEnd End);

	public static class InterstellarBurnPlan
	{
		private const int STEPS = 2000;

		/// <summary>
		/// Upper bound on Burn iterations; if it is reached, the result still reports End as Speed.
		/// </summary>
		private const int MAX_STEPS = 100000;

		/// <summary>
		/// Substeps integrated per FlightPhases phase; a phase's thrust is taken from its last
		/// substep.
		/// </summary>
		private const int FLIGHT_STEPS_PER_PHASE = 128;

		public static InterstellarBurnEstimate Burn(in InterstellarDrive drive, double mass, double startSpeed, double targetSpeed, double antimatterBudget, double hydrogenBudget, double distanceBudget, double gasDensity)
		{
			bool speedingUp = targetSpeed > startSpeed;
			// Time rated thrust would need for the whole speed change, split into 2000 steps. For
			// example, 1000 m/s at 1e6 kg and 1e5 N gives 1e4 s, so 5 s per step.
			double step = Math.Abs(targetSpeed - startSpeed) * mass / drive.RatedThrust / 2000.0;
			// The negated test also rejects NaN; no speed change, or no antimatter or distance
			// budget, yields an empty estimate.
			if (!(step > 0.0 && antimatterBudget > 0.0 && distanceBudget > 0.0))
			{
				return new InterstellarBurnEstimate(0.0, startSpeed, 0.0, mass, 0.0, 0.0, InterstellarBurnEnd.Speed);
			}
			double seconds = 0.0;
			double speed = startSpeed;
			double distance = 0.0;
			double antimatterUsed = 0.0;
			double hydrogenUsed = 0.0;
			for (int i = 0; i < MAX_STEPS; i++)
			{
				// Runs at full throttle; the final argument is the speed, negated when slowing
				// down.
				RamDrive ramDrive = AntimatterRamCore.ComputeDrive(1.0, drive.JetPower, drive.AnnihilationEfficiency, drive.CarriedExhaustVelocity, MagneticScoop.CollectionRate(gasDensity, drive.CaptureArea, speed), speed, speedingUp ? speed : (-speed));
				double deltaV = ramDrive.Thrust / mass * step;
				double nextSpeed = speedingUp ? (speed + deltaV) : (speed - deltaV);
				// Trapezoidal distance over the step, using the start and end speeds.
				double stepDistance = 0.5 * (speed + nextSpeed) * step;
				double stepAntimatter = ramDrive.AntimatterMassFlowRate * step;
				double stepHydrogen = ramDrive.ReactionMassFlowRate * step;
				double stepCarried = ramDrive.CarriedMassFlowRate * step;
				double fraction = 1.0;
				InterstellarBurnEnd end = InterstellarBurnEnd.Speed;
				bool done = false;
				if (speedingUp ? (nextSpeed >= targetSpeed) : (nextSpeed <= targetSpeed))
				{
					// Linear interpolation to the target speed: a speed of 100, a next speed of
					// 110 and a target of 104 give 0.4.
					fraction = (targetSpeed - speed) / (nextSpeed - speed);
					done = true;
				}
				// A limit takes over only if it cuts the step shorter than the ones checked before
				// it, so End names the limit reached first; on a tie the earlier check wins.
				if (antimatterUsed + stepAntimatter > antimatterBudget && (antimatterBudget - antimatterUsed) / stepAntimatter < fraction)
				{
					fraction = (antimatterBudget - antimatterUsed) / stepAntimatter;
					end = InterstellarBurnEnd.Antimatter;
					done = true;
				}
				if (hydrogenUsed + stepHydrogen > hydrogenBudget && Math.Max(0.0, hydrogenBudget - hydrogenUsed) / stepHydrogen < fraction)
				{
					// Clamps an already negative remaining hydrogen budget to zero, so the
					// fraction never goes negative.
					fraction = Math.Max(0.0, hydrogenBudget - hydrogenUsed) / stepHydrogen;
					end = InterstellarBurnEnd.Hydrogen;
					done = true;
				}
				if (distance + stepDistance > distanceBudget && (distanceBudget - distance) / stepDistance < fraction)
				{
					fraction = (distanceBudget - distance) / stepDistance;
					end = InterstellarBurnEnd.Distance;
					done = true;
				}
				// If the carried-mass draw would empty the vessel, the step is dropped entirely.
				if (!(mass - stepCarried > 0.0) && mass / stepCarried < fraction)
				{
					fraction = 0.0;
					end = InterstellarBurnEnd.Vessel;
					done = true;
				}
				// Keeps the fraction in [0, 1], for example when the remaining distance budget is
				// already negative.
				fraction = Math.Clamp(fraction, 0.0, 1.0);
				seconds += fraction * step;
				distance += fraction * stepDistance;
				antimatterUsed += fraction * stepAntimatter;
				hydrogenUsed += fraction * stepHydrogen;
				mass -= fraction * stepCarried;
				// Uses the same linear scaling as the target-speed fraction, so a Speed end lands
				// exactly on the target.
				speed += fraction * (nextSpeed - speed);
				if (done)
				{
					return new InterstellarBurnEstimate(seconds, speed, distance, mass, antimatterUsed, hydrogenUsed, end);
				}
			}
			return new InterstellarBurnEstimate(seconds, speed, distance, mass, antimatterUsed, hydrogenUsed, InterstellarBurnEnd.Speed);
		}

		public static double CoastCollection(in InterstellarDrive drive, double gasDensity, double speed, double seconds, double tankSpace)
		{
			return Math.Clamp(MagneticScoop.CollectionRate(gasDensity, drive.CaptureArea, speed) * seconds, 0.0, Math.Max(0.0, tankSpace));
		}

		public static int FlightPhases(in InterstellarDrive drive, double mass, double startSpeed, bool speedingUp, double seconds, double antimatter, double hydrogen, double gasDensity, Span<FiniteBurnPhase> phases, out double antimatterUsed, out double hydrogenUsed)
		{
			antimatterUsed = 0.0;
			hydrogenUsed = 0.0;
			// Negated comparisons also reject NaN durations and masses.
			if (phases.IsEmpty || !(seconds > 0.0) || !double.IsFinite(seconds) || !(mass > 0.0))
			{
				return 0;
			}
			// For example, 3600 s split over 4 phases gives about 7.03 s per substep.
			double step = seconds / phases.Length / FLIGHT_STEPS_PER_PHASE;
			double speed = startSpeed;
			int count = 0;
			bool exhausted = false;
			while (count < phases.Length && !exhausted)
			{
				double phaseStartMass = mass;
				double thrust = 0.0;
				double phaseSeconds = 0.0;
				int i = 0;
				while (i < FLIGHT_STEPS_PER_PHASE && !exhausted)
				{
					RamDrive ramDrive = AntimatterRamCore.ComputeDrive(1.0, drive.JetPower, drive.AnnihilationEfficiency, drive.CarriedExhaustVelocity, MagneticScoop.CollectionRate(gasDensity, drive.CaptureArea, speed), speed, speedingUp ? speed : (-speed));
					thrust = ramDrive.Thrust;
					double stepAntimatter = ramDrive.AntimatterMassFlowRate * step;
					double stepHydrogen = ramDrive.ReactionMassFlowRate * step;
					double stepCarried = ramDrive.CarriedMassFlowRate * step;
					double fraction = 1.0;
					if (antimatterUsed + stepAntimatter > antimatter)
					{
						fraction = Math.Min(fraction, Math.Max(0.0, antimatter - antimatterUsed) / stepAntimatter);
						exhausted = true;
					}
					if (hydrogenUsed + stepHydrogen > hydrogen)
					{
						fraction = Math.Min(fraction, Math.Max(0.0, hydrogen - hydrogenUsed) / stepHydrogen);
						exhausted = true;
					}
					// This test uses the fraction already reduced by the propellant limits.
					if (mass - fraction * stepCarried <= 0.0)
					{
						fraction = 0.0;
						exhausted = true;
					}
					double deltaV = ramDrive.Thrust / mass * fraction * step;
					// When decelerating, speed is floored at zero.
					speed = (speedingUp ? (speed + deltaV) : Math.Max(0.0, speed - deltaV));
					mass -= fraction * stepCarried;
					antimatterUsed += fraction * stepAntimatter;
					hydrogenUsed += fraction * stepHydrogen;
					phaseSeconds += fraction * step;
					i++;
				}
				// A phase with no elapsed time or no thrust ends the output, and it is not stored.
				if (!(phaseSeconds > 0.0) || !(thrust > 0.0))
				{
					break;
				}
				// Mass flow is the phase average, computed as mass lost divided by phase duration.
				phases[count++] = new FiniteBurnPhase(thrust, (phaseStartMass - mass) / phaseSeconds, phaseStartMass, phaseSeconds, false);
			}
			if (!exhausted && count > 0)
			{
				// If propellant never ran out, the last phase is left open-ended.
				phases[count - 1] = phases[count - 1] with { MaxSeconds = double.PositiveInfinity };
			}
			return count;
		}
	}

	public readonly partial record struct InterstellarSupply(
		InterstellarDrive Drive,
		double Antimatter,
		double Hydrogen,
		double HydrogenSpace)
	{
		/// <summary>
		/// Antimatter and hydrogen aboard are looked up by the drive's substance names.
		/// </summary>
		public static bool TryGetFrom(Vehicle vehicle, out InterstellarSupply supply)
		{
			supply = default(InterstellarSupply);
			InterstellarDrive drive;
			if (!InterstellarDrive.TryGetFrom(vehicle, out drive))
			{
				return false;
			}
			supply = new InterstellarSupply(drive, InterstellarSupply.MassAboard(vehicle, drive.Antimatter.Name), InterstellarSupply.MassAboard(vehicle, drive.ReactionMass.Name), InterstellarSupply.TankSpace(vehicle, drive.ReactionMass.Name));
			return true;
		}
	}
}
