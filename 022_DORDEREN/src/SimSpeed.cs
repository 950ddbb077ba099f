/*
 * Stores an immutable simulation speed multiplier with a display name and an alert title. Values
 * within 1e-4 of 0 or 1 get the paused or realtime labels; other values are labelled as "x"
 * followed by the value. Approximately uses the same tolerance.
 */
using System;

namespace DORDEREN;

public readonly struct SimSpeed
{
    public readonly double Value;
    public readonly string Name;
    public readonly string AlertTitle;
    private const float TOLERANCE = 1e-4f;
    private static void SetIf(ref string name, double value, double reference, string unit)
    {
        // Applies only to exact multiples of the reference. For example, value 7200 with reference
        // 3600 and unit "hour" gives "2 hours", and a multiple of 1 gets no plural "s".
        if (value % reference != 0) return;
        name = $"{value / reference} {unit}{(value / reference > 1 ? "s" : "")}";
    }
    public SimSpeed(double value)
    {
        string name = $"x {value}";
        string title = $"Simulation x{value}";
        if (Math.Abs(value) < TOLERANCE)
        {
            name = "paused";
            title = "Simulation Paused";
        }
        else if (Math.Abs(value - 1) < TOLERANCE)
        {
            name = "realtime";
            title = "Simulation Realtime";
        }
        Value = value;
        Name = name;
        AlertTitle = title;
    }
    private void SetIfFraction(ref string name, double value, double valueCheck, string usedString)
    {
        if (Math.Abs(value % 1 - valueCheck) < TOLERANCE) name = usedString;
    }
    public bool Approximately(double value) => Math.Abs(Value - value) < TOLERANCE;
    public static double MaxSpeed = 99999999999999;
}
