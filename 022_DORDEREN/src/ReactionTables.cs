using System;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
    /// <summary>
    /// Equilibrium thermochemistry for one propellant at a fixed mixture ratio, swept over
    /// chamber pressure.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <see cref="MixtureReactionTable"/> can be sliced into one of these at a given mixture ratio.
    /// </para>
    /// <para>
    /// The pressure axis is stored as ln(pressure), and interpolation runs along it.
    /// </para>
    /// </remarks>
    public struct FixedReactionTable
    {
        /// <summary>
        /// Must be ascending for FindSegment's binary search; Temperature and Properties hold one
        /// entry per pressure point.
        /// </summary>
        public required float[] LnPressure;
        public required float[] Temperature;
        public required GasProperties[] Properties;

        public readonly int NumPoints => LnPressure.Length;

        /// <summary>
        /// Brackets <paramref name="value"/> between the two entries of <paramref name="axis"/> it lies between, as an
        /// indices and interpolation factor.
        /// </summary>
        /// <remarks>
        /// If <paramref name="value"/> is outside the range of the axis then the result is clamped to the
        /// nearest end of the axis, with the interpolation factor clamped to [0, 1].
        /// </remarks>
        internal static (int lower, int upper, float interp) FindSegment(float[] axis, float value)
        {
            // Array.BinarySearch needs an ascending axis. An exact hit returns that index for both
            // bounds with factor 0.
            var index = Array.BinarySearch(axis, value);
            if (index >= 0)
                return (index, index, 0f);

            // ~index is the insertion point. E.g. axis [1, 2, 4] and value 3 give lower 1, upper
            // 2, factor 0.5. Below the first entry both bounds are 0; above the last the factor
            // clamps to 1. On an empty axis Math.Clamp throws, since its maximum -1 is below its
            // minimum 0.
            var upper = Math.Clamp(~index, 0, axis.Length - 1);
            var lower = Math.Max(upper - 1, 0);

            // Reached for a one-entry axis or a value below the first entry; skips a division by a
            // zero-width segment.
            if (lower == upper)
                return (lower, upper, 0f);

            var interp = float.Clamp((value - axis[lower]) / (axis[upper] - axis[lower]), 0f, 1f);
            return (lower, upper, interp);
        }

        /// <summary>
        /// <paramref name="pressure"/> in natural log, returning the first axis entry for non-positive pressures.
        /// </summary>
        internal static float LnPressureOf(float[] lnPressureAxis, float pressure) =>
            pressure <= 0f ? lnPressureAxis[0] : MathF.Log(pressure);

        public readonly void Lookup(float pressure, out GasProperties properties, out GasConditions conditions)
        {
            // Non-positive pressures map to the first axis entry, because MathF.Log would give
            // -infinity or NaN there.
            var (lower, upper, interp) = FindSegment(LnPressure, LnPressureOf(LnPressure, pressure));

            properties = new GasProperties
            {
                // Lerp, not smoothstep or anything else that would weight the ends more — ends are exactly what we want.
                Gamma = float.Lerp(Properties[lower].Gamma, Properties[upper].Gamma, interp),
                SpecificGasConstant = float.Lerp(
                    Properties[lower].SpecificGasConstant,
                    Properties[upper].SpecificGasConstant,
                    interp),
            };

            // Outside the table, the temperature and properties are the edge values but the
            // pressure is the one passed in.
            conditions = new GasConditions
            {
                // Chamber pressure is known up front and handed through unchanged, rather than read back off
                // the snapped segment.
                Pressure = pressure,
                Temperature = float.Lerp(Temperature[lower], Temperature[upper], interp),
            };
        }

        public readonly float GetMinCriticalPressureRatio()
        {
            // Critical pressure ratio (2 / (gamma + 1))^(gamma / (gamma - 1)), smallest over all entries.
            var min = float.PositiveInfinity;
            foreach (var p in Properties)
                min = MathF.Min(min, MathF.Pow(2f / (p.Gamma + 1f), p.Gamma / (p.Gamma - 1f)));
            return min;
        }
    }

    /// <summary>
    /// Equilibrium thermochemistry for one propellant across a set of mixture ratios and chamber
    /// pressures.
    /// </summary>
    /// <remarks>
    /// Row-major: each array holds <see cref="Rows"/> equal-length groups of <see cref="Cols"/>
    /// entries back to back, so a row is the contiguous slice
    /// <c>[row * Cols, row * Cols + Cols)</c>.
    ///
    /// <see cref="LnPressure"/> is in natural log, so interpolation runs along ln(pressure).
    /// </remarks>
    public struct MixtureReactionTable
    {
        /// <summary>
        /// Ascending, like every axis here; Temperature and Properties each hold Rows * Cols
        /// entries.
        /// </summary>
        public required float[] MixtureRatio;
        public required float[] LnPressure;
        public required float[] Temperature;
        public required GasProperties[] Properties;

        public readonly int Rows => MixtureRatio.Length;
        public readonly int Cols => LnPressure.Length;

        public readonly void Lookup(float mixtureRatio, float pressure, out GasProperties properties,
            out GasConditions conditions)
        {
            var (lower0, upper0, rowInterp) = FixedReactionTable.FindSegment(MixtureRatio, mixtureRatio);
            var (lower1, upper1, colInterp) =
                FixedReactionTable.FindSegment(LnPressure, FixedReactionTable.LnPressureOf(LnPressure, pressure));

            // Flat index is row * Cols + column; e.g. with Cols 5, row 2, column 3 is index 13.
            var lowerRow = lower0 * Cols;
            var upperRow = upper0 * Cols;
            // The first digit selects the lower or upper ratio row, the second the lower or upper
            // pressure column.
            var idx00 = lowerRow + lower1;
            var idx01 = lowerRow + upper1;
            var idx10 = upperRow + lower1;
            var idx11 = upperRow + upper1;

            // Both this and the below are lerps, not smoothsteps — see FixedReactionTable.Lookup.
            properties = new GasProperties
            {
                Gamma = Bilerp(
                    Properties[idx00].Gamma,
                    Properties[idx01].Gamma,
                    Properties[idx10].Gamma,
                    Properties[idx11].Gamma,
                    colInterp, rowInterp),
                SpecificGasConstant = Bilerp(
                    Properties[idx00].SpecificGasConstant,
                    Properties[idx01].SpecificGasConstant,
                    Properties[idx10].SpecificGasConstant,
                    Properties[idx11].SpecificGasConstant,
                    colInterp, rowInterp),
            };

            conditions = new GasConditions
            {
                Pressure = pressure,
                Temperature = Bilerp(
                    Temperature[idx00], Temperature[idx01], Temperature[idx10], Temperature[idx11],
                    colInterp, rowInterp),
            };
        }

        /// <summary>
        /// Interpolates along mixture ratio only. The result's LnPressure is this table's array,
        /// not a copy, so writing an element in one changes the other.
        /// </summary>
        public readonly FixedReactionTable SliceAt(float mixtureRatio)
        {
            var (lower, upper, interp) = FixedReactionTable.FindSegment(MixtureRatio, mixtureRatio);

            var temperature = new float[Cols];
            var properties = new GasProperties[Cols];
            for (var column = 0; column < Cols; column++)
            {
                var lowerIdx = lower * Cols + column;
                var upperIdx = upper * Cols + column;
                temperature[column] = float.Lerp(Temperature[lowerIdx], Temperature[upperIdx], interp);
                properties[column] = new GasProperties
                {
                    Gamma = float.Lerp(Properties[lowerIdx].Gamma, Properties[upperIdx].Gamma, interp),
                    SpecificGasConstant =
                        float.Lerp(Properties[lowerIdx].SpecificGasConstant,
                            Properties[upperIdx].SpecificGasConstant, interp),
                };
            }

            return new FixedReactionTable { LnPressure = LnPressure, Temperature = temperature, Properties = properties };
        }

        /// <summary>
        /// Interpolates across pressure within each row first, then between the two rows.
        /// </summary>
        private static float Bilerp(float lower0, float lower1, float upper0, float upper1, float colInterp,
            float rowInterp) =>
            float.Lerp(
                float.Lerp(lower0, lower1, colInterp), // low rowInterp
                float.Lerp(upper0, upper1, colInterp), // high rowInterp
                rowInterp
            );
    }

    /// <summary>
    /// Equilibrium thermochemistry for one reaction across a set of temperatures and pressures.
    /// 
    /// Row-major like <see cref="MixtureReactionTable"/>, with <see cref="Temperature"/> as the row axis.
    /// 
    /// <see cref="LnPressure"/> is in natural log, for the same reason as
    /// <see cref="FixedReactionTable.LnPressure"/>.
    /// </summary>
    public struct ThermalReactionTable
    {
        /// <summary>
        /// The row axis; it must be ascending for FindSegment.
        /// </summary>
        public required float[] Temperature;
        public required float[] LnPressure;
        public required GasProperties[] Properties;
        
        public readonly int Rows => Temperature.Length;
        public readonly int Cols => LnPressure.Length;

        public readonly void Lookup(float temperature, float pressure, out GasProperties properties,
            out GasConditions conditions)
        {
            var (lower0, upper0, rowInterp) = FixedReactionTable.FindSegment(Temperature, temperature);
            var (lower1, upper1, colInterp) =
                FixedReactionTable.FindSegment(LnPressure, FixedReactionTable.LnPressureOf(LnPressure, pressure));

            var lowerRow = lower0 * Cols;
            var upperRow = upper0 * Cols;
            var idx00 = lowerRow + lower1;
            var idx01 = lowerRow + upper1;
            var idx10 = upperRow + lower1;
            var idx11 = upperRow + upper1;

            properties = new GasProperties
            {
                Gamma = Bilerp(Properties[idx00].Gamma, Properties[idx01].Gamma, Properties[idx10].Gamma,
                    Properties[idx11].Gamma, colInterp, rowInterp),
                SpecificGasConstant = Bilerp(Properties[idx00].SpecificGasConstant,
                    Properties[idx01].SpecificGasConstant, Properties[idx10].SpecificGasConstant,
                    Properties[idx11].SpecificGasConstant, colInterp, rowInterp),
            };

            // Temperature is clamped to the table's range; pressure is carried through as given.
            conditions = new GasConditions
            {
                Pressure = pressure,
                Temperature = Math.Clamp(temperature, Temperature[0], Temperature[^1]),
            };
        }

        private static float Bilerp(float lower0, float lower1, float upper0, float upper1, float colInterp,
            float rowInterp) =>
            float.Lerp(
                float.Lerp(lower0, lower1, colInterp), // low rowInterp
                float.Lerp(upper0, upper1, colInterp), // high rowInterp
                rowInterp
            );
    }
}
