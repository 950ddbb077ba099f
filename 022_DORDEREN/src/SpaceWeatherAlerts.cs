namespace DORDEREN;

/// <summary>Space weather alerts for crewed vehicles: an eruption is announced when its light is seen, and
///  again when its particles and its shock reach the crew.</summary>
public static class SpaceWeatherAlerts
{
   /// <summary>Proton flux at which a stellar wind becomes dangerous to crews.</summary>
   public const double ALERT_PROTON_FLUX = 100;

   /// <summary>Proton flux at which a stellar wind becomes so dangerous that time should be stopped.</summary>
   public const double WARP_STOP_PROTON_FLUX = 1000.0;

   /// <summary>Sheath pressure spike, as a ratio, at which a CME's shock is worth a warning.</summary>
   public const double ALERT_SPIKE = 5;

   /// <summary>
   /// NaN until the first update; every comparison against it is false, so the first call only
   /// records the time and raises nothing.
   /// </summary>
   private static double _lastSeconds = double.NaN;
   private static readonly List<Watch> _watches = [];

   /// <summary>The default watch set: the parent body of every crewed vehicle, or the vehicle itself when
   ///  its parent is not a celestial, each once.</summary>
   public static void GetWatches(List<Watch> watches)
   {
      // The list is reused by the caller, so it is emptied first; with no current system it comes
      // back empty.
      watches.Clear();

      CelestialSystem? system = Universe.CurrentSystem;
      if (system == null)
         return;

      var all = system.All.UnsafeAsList();
      for (int a = 0; a < all.Count; a++)
      {
         if (all[a] is not Vehicle vehicle || !IsCrewed(vehicle))
         {
            continue;
         }

         Astronomical target = vehicle.Parent is Celestial parent ? parent : vehicle;

         // A linear scan keeps each target once; several crewed vehicles around the same body
         // share one watch.
         bool isSeen = false;
         for (int b = 0; b < watches.Count; b++)
         {
            isSeen |= ReferenceEquals(watches[b].Target, target);
         }

         if (!isSeen)
         {
            watches.Add(new(target));
         }
      }
   }

   private static bool IsCrewed(Vehicle vehicle)
   {
      // An EVA kitten counts as crewed without seats; any other vehicle needs at least one seat
      // with an assigned kitten.
      if (vehicle is KittenEva)
         return true;

      ReadOnlySpan<IVASeat> crew = vehicle.Crew;
      for (int i = 0; i < crew.Length; i++)
      {
         if (crew[i].AssignedKittenHash != KeyHash.Zero)
            return true;
      }

      return false;
   }

   /// <summary>The threat an eruption poses to a body: when its flash is seen, when its particles arrive,
   ///  how strong they are, and when and how hard its shock hits.</summary>
   public static Threat GetThreat(StellarBody star, in Eruption eruption, double3 targetEcl) =>
      GetThreat(star.BodyTemplate.SpaceWeather, star.MeanRadius, in eruption, targetEcl - star.GetPositionEcl());

   /// <inheritdoc cref="GetThreat(StellarBody,in Eruption,Ellatix.Numerics.double3)"/>
   public static Threat GetThreat(SpaceWeather weather, double starRadius, in Eruption eruption, double3 targetFromStarEcl)
   {
      const double LIGHT_SPEED = 299_792_458;

      var distance = targetFromStarEcl.Length();
      var fluxOnset = ParticleEvents.ComputePromptOnset(weather, in eruption, distance);
      var protonFlux = ParticleEvents.ComputeFluxAtBody(weather, in eruption, targetFromStarEcl, out _);
      // With no sheath reaching the target the spike is 1, a ratio of no change, which stays under
      // ALERT_SPIKE.
      var spike = SheathPressure.TryGetSheath(weather, in eruption, starRadius, targetFromStarEcl, out var arrival, out var sheathSpike) ? 1 + sheathSpike : 1;

      // The flash is seen once light crosses the distance: at one astronomical unit that is about
      // 499 s after the eruption.
      return new(eruption.Seconds + distance / LIGHT_SPEED, fluxOnset, protonFlux, arrival, spike);
   }

   /// <summary>The arrival the forecast names at <paramref name="seconds"/>, and ±<paramref name="band"/>
   ///  around it: the true arrival plus an error that shrinks to nothing as the arrival nears.</summary>
   public static double ForecastArrival(SpaceWeather weather, in Eruption eruption, double arrival, double seconds, out double band)
   {
      // The weight falls from 1 at launch to 0 at arrival and is clamped outside that span.
      // Halfway through the flight, with a 12 h band at launch, the band is 6 h.
      var t = Math.Clamp((arrival - seconds) / (arrival - eruption.Seconds), 0, 1);
      band = FORECAST_BAND_SECONDS * t;

      return arrival + ComputeForecastError(weather, in eruption) * t;
   }

   /// <summary>The forecast's error at launch, seconds: a fixed bias plus a normal spread seeded by the
   ///  star and the eruption.</summary>
   public static double ComputeForecastError(SpaceWeather weather, in Eruption eruption)
   {
      return FORECAST_BIAS_SECONDS + FORECAST_SPREAD_SECONDS * EruptionHistory.SampleNormal(weather.SeedHash, eruption.Index, FORECAST_SALT);
   }

   private static readonly double[] G_LEVEL_RING_CURRENTS = [
      -40, -59, -90, -132, -205
   ];

   public static int GetSLevel(double protonFlux)
   {
      // Written as a negated comparison so that NaN also gives level 0.
      if (!(protonFlux >= 10.0))
         return 0;

      // One level per decade of flux, capped at 5: 10 pfu gives S1, 999 gives S2, 1e6 gives S5.
      return Math.Min(5, (int)Math.Floor(Math.Log10(protonFlux)));
   }

   /// <summary>NOAA's G scale for a ring current disturbance, nT: past each threshold the level steps up.</summary>
   public static int GetGLevel(double ringCurrent)
   {
      int level = 0;
      // Thresholds are negative and grow in size, so a more negative disturbance passes more of
      // them: -100 nT passes -40, -59 and -90 and gives G3.
      while (level < G_LEVEL_RING_CURRENTS.Length && ringCurrent <= G_LEVEL_RING_CURRENTS[level])
         level++;

      return level;
   }

   public static void Update(double seconds)
   {
      // Time that stands still or runs backwards, and the first call, only reset the mark, so
      // nothing is alerted twice.
      if (!(seconds > _lastSeconds))
      {
         _lastSeconds = seconds;
         return;
      }

      double fromSeconds = _lastSeconds;
      _lastSeconds = seconds;

      GetWatches(_watches);
      foreach (var watch in _watches)
      {
         double3 targetEcl = watch.Target.GetPositionEcl();
         foreach (var star in Universe.Stars)
         {
            SpaceWeather weather = star.BodyTemplate.SpaceWeather;
            var distance = (targetEcl - star.GetPositionEcl()).Length();

            if (weather.Eruptions == null || !IsWithinReach(distance))
               continue;

            // Eruptions older than this are skipped for this target, measured back from the start
            // of the step.
            double oldestRelevant = fromSeconds - (distance / (0.5 * weather.WindSpeedKilometersPerSecond * WARP_STOP_PROTON_FLUX));
            foreach (var eruption in weather.SignificantEruptions.Update(weather, seconds))
            {
               // Each alert below fires only when its moment falls in (fromSeconds, seconds], so
               // each is raised once across consecutive steps.
               if (eruption.Seconds >= oldestRelevant && eruption.Seconds <= seconds)
               {
                  var threat = GetThreat(star, in eruption, targetEcl);
                  RaiseAlerts(watch, star, in eruption, in threat, fromSeconds, seconds);
               }
            }
         }
      }
   }

   /// <summary>Beyond this the nominal swarm has fallen under 1 pfu, the least worth a warning.</summary>
   public static bool IsWithinReach(double distance)
   {
      const double ASTRONOMICAL_UNIT_METERS = 149_597_870_700;

      // 300000 is taken as the nominal flux scale; the target is in reach while its falloff at
      // that many astronomical units keeps the flux at or above 1 pfu.
      return 300_000 * ParticleEvents.ComputeTotalFalloff(distance / ASTRONOMICAL_UNIT_METERS) >= 1;
   }

   private static void RaiseAlerts(Watch watch, StellarBody star, in Eruption eruption, in Threat threat, double fromSeconds, double seconds)
   {
      string name = watch.Target.Id;

      // The flash message is raised only for an eruption that warns of particles or of a shock;
      // weaker ones stay silent.
      if (threat.FlashSeconds > fromSeconds && threat.FlashSeconds <= seconds)
      {
         if (threat.WarnsOfParticles || threat.WarnsOfShock)
         {
            string text = threat.WarnsOfParticles ? $"Major flare on {star.Id}. Radiation storm likely near {name}." : $"CME launched from {star.Id}.";
            if (threat.WarnsOfShock)
            {
               double arrival = ForecastArrival(star.BodyTemplate.SpaceWeather, in eruption, threat.ArrivalSeconds, seconds, out double band);
               text += $" CME heading for {name}, arriving in {FormatSpan(arrival - seconds)} ± {FormatSpan(band)}.";
            }

            TimedAlert.CreateWarning(text, DISPLAY_SECONDS);

            // Only a flux of 1000 pfu or more stops time warp and drops to real speed; weaker
            // storms warn only.
            if (threat.ProtonFlux >= WARP_STOP_PROTON_FLUX)
            {
               Universe.AutoWarpStop(false);
               Universe.SetSimulationSpeed(1, true);
            }
         }
      }

      if (threat.WarnsOfParticles && threat.OnsetSeconds > fromSeconds && threat.OnsetSeconds <= seconds)
      {
         TimedAlert.CreateWarning($"S{GetSLevel(threat.ProtonFlux)} radiation storm near {name}.", DISPLAY_SECONDS);
      }

      if (threat.WarnsOfShock && threat.ArrivalSeconds > fromSeconds && threat.ArrivalSeconds <= seconds)
      {
         TimedAlert.CreateWarning($"CME shock reached {name}.", DISPLAY_SECONDS);
      }
   }

   public static void AppendSolarWind(ref Core.SpanBuilder sb, double speed, double pressure, double northwardField)
   {
      sb.Append(speed, "F0".AsSpan());
      sb.Append(" km/s, ".AsSpan());
      sb.Append(pressure * 1e9, "F1".AsSpan());
      sb.Append(" nPa".AsSpan());

      // A field under 0.5 nT in size would round to 0 with F0, so it is left out.
      if (Math.Abs(northwardField) < 0.5)
         return;

      sb.Append(", field ".AsSpan());
      sb.Append(Math.Abs(northwardField), "F0".AsSpan());
      sb.Append((northwardField < 0 ? " nT south" : " nT north").AsSpan());
   }

   public static string FormatSpan(double seconds)
   {
      // Negative spans show as 0 h; under two days in hours, under a year in days, else in years
      // of 365 days.
      if (seconds < 2 * 86400)
         return $"{Math.Max(0, seconds) / 3600:F0} h";

      if (seconds < 365 * 86400)
         return $"{seconds / 86400:F1} d";

      return $"{seconds / (365.0 * 86400):F1} yr";
   }

   private const double DISPLAY_SECONDS = 10;

   /// <summary>
   /// Bias is negative, so on average the forecast names an arrival 4 h early.
   /// </summary>
   private const double FORECAST_BIAS_SECONDS = -4 * 3600;
   private const double FORECAST_SPREAD_SECONDS = 15 * 3600;
   private const double FORECAST_BAND_SECONDS = 12 * 3600;
   /// <summary>
   /// Salt for the seeded draw, so the forecast error differs from other draws made for the same
   /// star and eruption.
   /// </summary>
   private const uint FORECAST_SALT = 50641;

   /// <summary>Half-width of the forecast band at launch, seconds.</summary>
   public const double FORECAST_BAND_AT_LAUNCH_SECONDS = FORECAST_BAND_SECONDS;

   public readonly record struct Watch(Astronomical Target);

   /// <summary>What an eruption means for a watched body: when its light is seen, when its particles
   ///  arrive and how strong they are, and when its shock arrives and how hard it hits.</summary>
   public readonly record struct Threat(double FlashSeconds, double OnsetSeconds, double ProtonFlux, double ArrivalSeconds, double Spike)
   {
      /// <summary>
      /// At the boundary the comparisons are inclusive: exactly 100 pfu or a spike of exactly 5
      /// already warns.
      /// </summary>
      public bool WarnsOfParticles => ProtonFlux >= ALERT_PROTON_FLUX;
      public bool WarnsOfShock => Spike >= ALERT_SPIKE;
   }
}
