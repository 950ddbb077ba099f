/*
 * Groups a position's dose rates by source: star, cosmic and trapped belt. Total sums them,
 * scaling multiplies every field including StarExposure, and Through weights star, cosmic, belt
 * protons and belt electrons by separate transmission factors.
 */
using System.Numerics;

namespace DORDEREN;

public readonly record struct DoseRates(SievertsPerSecond Star, SievertsPerSecond Cosmic, BeltDoseRate Belt, double StarExposure = 1d)
{
  public SievertsPerSecond Total => Star + Cosmic + Belt.Total;

  public static DoseRates operator *(DoseRates rates, double scale) => new(rates.Star * scale, rates.Cosmic * scale, rates.Belt * scale, rates.StarExposure * scale);

  public SievertsPerSecond Through(in RadiationTransmission transmission) => Star * transmission.Star + Cosmic * transmission.Cosmic + Belt.Protons * transmission.BeltProtons + Belt.Electrons * transmission.BeltElectrons;
}
