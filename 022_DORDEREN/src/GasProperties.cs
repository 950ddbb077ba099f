/*
 * Ideal-gas relations built on two small structs: GasConditions holds a pressure and a
 * temperature, and GasProperties holds gamma and the specific gas constant. Together they give
 * density, speed of sound, characteristic velocity and critical pressure ratio. The static process
 * methods scale a state by a coefficient under isochoric, isothermal or isobaric rules; the
 * isentropic one needs gamma, so it is an instance method. The supersonic expansion methods first
 * solve for the Mach number reached after a pressure or density ratio, then pass it to the
 * Prandtl–Meyer function to get the turning angle.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN
{
    public struct GasConditions
    {
        public required float Pressure;
        public required float Temperature;

        /// <summary>
        /// Computing density from this state divides 0 by 0 and gives NaN.
        /// </summary>
        public static readonly GasConditions Zero = new() { Pressure = 0f, Temperature = 0f };

        /// <summary>
        /// Forwards to GasProperties.ComputeDensity, so callers can start from either the state or
        /// the gas.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeDensity(GasProperties gas) => gas.ComputeDensity(this);
    }

    public struct GasProperties
    {
        public required float Gamma;
        public required float SpecificGasConstant;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeDensity(in GasConditions conditions)
        {
            // Ideal gas law ρ = p / (R·T): 101325 Pa with R = 287 and T = 288 gives about 1.226.
            return conditions.Pressure / (SpecificGasConstant * conditions.Temperature);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float GetCriticalPressureRatio()
        {
            var gamma = Gamma;
            var gmOneRatio = gamma - 1f;
            var gpOneRatio = gamma + 1f;
            // (2 / (γ + 1))^(γ / (γ − 1)); γ = 1.4 gives 0.8333^3.5 ≈ 0.528.
            return MathF.Pow(2f / gpOneRatio, gamma / gmOneRatio);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeCharacteristicVelocity(float temperature)
        {
            var gamma = Gamma;
            var specificGasConstant = SpecificGasConstant;

            var gmOneRatio = gamma - 1f;
            var gpOneRatio = gamma + 1f;
            // c* = sqrt(γRT) / (γ·sqrt((2/(γ+1))^((γ+1)/(γ−1)))), which is the same speed-of-sound
            // term as ComputeSpeedOfSound divided by a gamma-only factor.
            var characteristicVelocity = MathF.Sqrt(gamma * specificGasConstant * temperature) /
                                         (gamma * MathF.Sqrt(MathF.Pow(2f / gpOneRatio, gpOneRatio / gmOneRatio)));
            return characteristicVelocity;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeSpeedOfSound(float temperature)
        {
            return MathF.Sqrt(Gamma * SpecificGasConstant * temperature);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GasConditions IsochoricProcess(GasConditions conditions, float temperatureCoefficient)
        {
            return new GasConditions
            {
                Pressure = conditions.Pressure * temperatureCoefficient,
                Temperature = conditions.Temperature * temperatureCoefficient,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GasConditions IsothermalProcessByPressure(GasConditions conditions, float pressureCoefficient)
        {
            // Temperature is kept, so density scales by the same coefficient as pressure.
            return new GasConditions
            {
                Pressure = conditions.Pressure * pressureCoefficient,
                Temperature = conditions.Temperature,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GasConditions IsobaricProcessByTemperature(GasConditions conditions, float temperatureCoefficient)
        {
            return new GasConditions
            {
                Pressure = conditions.Pressure,
                Temperature = conditions.Temperature * temperatureCoefficient,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly GasConditions IsentropicProcessByPressure(GasConditions conditions, float pressureCoefficient)
        {
            // T2/T1 = (p2/p1)^((γ−1)/γ); with γ = 1.4, halving the pressure gives 0.5^0.2857 ≈
            // 0.820.
            var temperatureCoefficient = MathF.Pow(pressureCoefficient, (Gamma - 1f) / Gamma);
            return new GasConditions
            {
                Pressure = conditions.Pressure * pressureCoefficient,
                Temperature = conditions.Temperature * temperatureCoefficient,
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputePrandtlMeyer(float finalMach)
        {
            // The Prandtl–Meyer function is defined only for supersonic flow, so Mach 1 and below
            // map to zero.
            if (finalMach <= 1f)
                return 0f;

            var gammaMinus1_Unsplit = Gamma - 1f;
            var gammaPlus1_Unsplit = Gamma + 1f;
            var finalMachSquaredMinus1_Unsplit = (finalMach * finalMach) - 1f;

            // An M² − 1 that overflows to infinity, or is NaN from a NaN Mach, returns the limit
            // value instead of running the atans on it.
            if (!float.IsFinite(finalMachSquaredMinus1_Unsplit))
            {
                return ComputePrandtlMeyerMax();
            }

            // ν(M) = sqrt((γ+1)/(γ−1))·atan(sqrt((γ−1)/(γ+1)·(M²−1))) − atan(sqrt(M²−1)).
            var gamma2p1 = MathF.Sqrt(gammaPlus1_Unsplit / gammaMinus1_Unsplit);
            var gm2p1_m2t1Slamp = MathF.Atan(MathF.Sqrt(gammaMinus1_Unsplit / gammaPlus1_Unsplit *
                                                        (finalMachSquaredMinus1_Unsplit)));
            var m2t1Slamp = MathF.Atan(MathF.Sqrt(finalMachSquaredMinus1_Unsplit));
            return (gamma2p1 * gm2p1_m2t1Slamp) - m2t1Slamp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputePrandtlMeyerMax()
        {
            var gammaMinus1 = Gamma - 1f;
            var gammaPlus1 = Gamma + 1f;
            // Limit of ν as Mach goes to infinity; γ = 1.4 gives π/2·(sqrt(6) − 1) ≈ 2.277 rad.
            return MathF.PI / 2f * (MathF.Sqrt(gammaPlus1 / gammaMinus1) - 1f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputePrandtlMeyer(float startMach, float endMach) =>
            ComputePrandtlMeyer(endMach) - ComputePrandtlMeyer(startMach);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeSupersonicExpansionPressureMach(float pressureRatio, float startMach)
        {
            var gamma = Gamma;
            var invGamma = 1f / gamma;
            var invGammaM1 = 1f / (gamma - 1f);
            var twoInvGammaM1 = 2f * invGammaM1;
            var startMachSquared = startMach * startMach;

            // r^(−(γ−1)/(2γ)), with r the end pressure over the start pressure.
            var partialPressure = MathF.Pow(pressureRatio, 0.5f * (invGamma - 1f));

            // Terms one and three combine to M1², so the root is sqrt(M1² + 2/(γ−1)·(1 −
            // r^((γ−1)/γ))). Multiplied by the factor above and squared, this gives M2² =
            // 2/(γ−1)·((1 + (γ−1)/2·M1²)·r^(−(γ−1)/γ) − 1).
            var partialMach1 = startMachSquared * invGammaM1 * gamma;
            var partialMach2 = MathF.Pow(pressureRatio, 1f - invGamma) * twoInvGammaM1;
            var partialMach3 = startMachSquared * invGammaM1;
            var partialMach4 = MathF.Sqrt(partialMach1 - partialMach2 - partialMach3 + twoInvGammaM1);

            return partialPressure * partialMach4;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeSupersonicExpansionDensityMach(float densityRatio, float startMach)
        {
            var gamma = Gamma;
            var gammaM1 = gamma - 1f;
            var invGammaM1 = 1f / gammaM1;
            var twoInvGammaM1 = 2f * invGammaM1;
            var startMachSquared = startMach * startMach;

            // Same result as the pressure form, written for a density ratio d through the
            // isentropic relation r = d^γ.
            var partialDensity = MathF.Pow(densityRatio, 0.5f * (1f - gamma));

            var partialMach1 = startMachSquared * invGammaM1 * gamma;
            var partialMach2 = MathF.Pow(densityRatio, gammaM1) * twoInvGammaM1;
            var partialMach3 = startMachSquared * invGammaM1;
            var partialMach4 = MathF.Sqrt(partialMach1 - partialMach2 - partialMach3 + twoInvGammaM1);

            return partialDensity * partialMach4;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeSupersonicExpansionPressureAngle(float pressureRatio, float startMach)
        {
            // A ratio of 1 or below is an expansion. A ratio above 1 is handled by mirroring: the
            // expansion angle for the reciprocal ratio, negated.
            if (pressureRatio <= 1f)
            {
                return ComputePrandtlMeyer(startMach, ComputeSupersonicExpansionPressureMach(pressureRatio, startMach));
            }
            else
            {
                return -ComputePrandtlMeyer(startMach,
                    ComputeSupersonicExpansionPressureMach(1f / pressureRatio, startMach));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float ComputeSupersonicExpansionDensityAngle(float densityRatio, float startMach)
        {
            // Same mirroring as the pressure form, using the density ratio.
            if (densityRatio <= 1f)
            {
                return ComputePrandtlMeyer(startMach, ComputeSupersonicExpansionDensityMach(densityRatio, startMach));
            }
            else
            {
                return -ComputePrandtlMeyer(startMach,
                    ComputeSupersonicExpansionDensityMach(1f / densityRatio, startMach));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly float Compute99thPercentileSpeed(float temperature)
        {
            var p99Coefficient = 2.38169f;
            // sqrt(2RT) is the most probable molecular speed of a Maxwell–Boltzmann gas, which is
            // then scaled by the fixed coefficient.
            var modeSpeed = MathF.Sqrt(2f * SpecificGasConstant * temperature);
            return p99Coefficient * modeSpeed;
        }
    }
}
