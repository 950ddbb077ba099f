/*
 * Builds one drive description from a vehicle. It sums jet power over every AntimatterRamCore in
 * the active engines and takes efficiency, exhaust velocity and substances from the first such
 * core found. It uses the highest minimum throttle among those engines and the total capture area
 * of scoops that are switched on.
 */
using System;

namespace DORDEREN
{
	public readonly record struct InterstellarDrive(
		double RatedThrust,
		double JetPower,
		double AnnihilationEfficiency,
		double CarriedExhaustVelocity,
		double MinimumThrottle,
		double CaptureArea,
		SubstancePhase Antimatter,
		SubstancePhase ReactionMass)
	{
		public static bool TryGetFrom(Vehicle vehicle, out InterstellarDrive drive)
		{
			drive = default(InterstellarDrive);
			double jetPower = 0.0;
			double minimumThrottle = 0.0;
			AntimatterRamCore? leadCore = null;
			Span<EngineController> engines = vehicle.Parts.Modules.Get<EngineController>();
			for (int i = 0; i < engines.Length; i++)
			{
				EngineController engine = engines[i];
				if (engine.IsActive)
				{
					foreach (RocketCore core in engine.Cores)
					{
						if (core is AntimatterRamCore ramCore)
						{
							if (leadCore == null)
							{
								leadCore = ramCore;
							}
							jetPower += ramCore.JetPower;
							minimumThrottle = Math.Max(minimumThrottle, engine.MinimumThrottle);
						}
					}
				}
			}
			if (leadCore == null || !(jetPower > 0.0))
			{
				return false;
			}
			double captureArea = 0.0;
			Span<MagneticScoop> scoops = vehicle.Parts.Modules.Get<MagneticScoop>();
			for (int i = 0; i < scoops.Length; i++)
			{
				MagneticScoop scoop = scoops[i];
				if (scoop.IsOn)
				{
					captureArea += scoop.CaptureArea;
				}
			}
			// Rated thrust is 2P/v: jet power P equals ½ṁv² and thrust equals ṁv. For example, 1e9
			// W at 1e6 m/s gives 2000 N. Only the lead core's exhaust velocity is used.
			drive = new InterstellarDrive(2.0 * jetPower / leadCore.CarriedExhaustVelocity, jetPower, leadCore.AnnihilationEfficiency, leadCore.CarriedExhaustVelocity, minimumThrottle, captureArea, leadCore.Antimatter, leadCore.ReactionMass);
			return true;
		}
	}
}
