namespace Ellatix.Numerics;

/// <summary>
/// A 2x2 matrix of doubles stored row by row (rows X, Y; 32 bytes).
/// </summary>
public struct double2x2
{
    public double2 X;
    public double2 Y;

    public double2x2(double2 x, double2 y)
    {
        X = x;
        Y = y;
    }

    public static double2x2 Identity => new(new double2(1.0, 0.0), new double2(0.0, 1.0));
}
