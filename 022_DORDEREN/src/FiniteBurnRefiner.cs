/*
 * Adjusts a node's delta-v so a finite burn, rather than an instant impulse, reaches the intended
 * result. Each entry point builds a goal struct and passes it to Refine; Miss predicts the burn
 * through FiniteBurnPredictor and asks the goal for its error vector at cutoff. InstantOrbit gives
 * the orbit the impulsive maneuver would produce, from which RefineTransfer derives its goal.
 * SolveInPlace and Solve are linear solvers, by Gaussian elimination for n unknowns and by
 * Cramer's rule for three.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public static class FiniteBurnRefiner
{
    const int MAX_ITERATIONS = 12;
    const int MAX_HALVINGS = 8;
    const double TOLERANCE = 1.0e-4;
    const double STEP_FRACTION = 1.0e-4;
    const double MIN_STEP = 1.0e-3;
    const double NODE_STEP_SECONDS = 1;

    /// <summary>
    /// Picks the goal from the impulsive result: the exit velocity when that orbit reaches a finite
    /// sphere of influence, else the impulsive orbit's position at a later arrival time, else
    /// ending on the impulsive orbit itself. An arrival at or before the node is ignored.
    /// </summary>
    public static double3 RefineTransfer(
        Orbit orbit,
        UniverseTime nodeTime,
        double3 deltaVVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        UniverseTime? arrival)
    {
        var instant = InstantOrbit(orbit, nodeTime, deltaVVlf);
        double radius = orbit.Parent.SphereOfInfluence;
        if (double.IsFinite(radius) && instant.GetVelocityCciAtRadius(new Radius(radius)) is { } exit)
            return Refine(orbit, nodeTime, deltaVVlf, phases, new ExitVelocityGoal(radius, exit));
        if (arrival is { } target && target > nodeTime)
        {
            return Refine(orbit, nodeTime, deltaVVlf, phases,
                          new ArrivalGoal(target, instant.GetStateVectorsAt(target).PositionCci));
        }

        return Refine(orbit, nodeTime, deltaVVlf, phases, new SameOrbitGoal(instant));
    }

    /// <summary>
    /// Euclidean length of a vector of any size.
    /// </summary>
    static double Norm(ReadOnlySpan<double> values)
    {
        double squared = 0;
        foreach (double value in values) squared += value * value;
        return Math.Sqrt(squared);
    }

    /// <summary>
    /// Gaussian elimination with partial pivoting on an n×n row-major matrix, n taken from right;
    /// the solution replaces right and the matrix is overwritten. Returns false when a pivot column
    /// is all zero or NaN, leaving both spans partly changed.
    /// </summary>
    static bool SolveInPlace(Span<double> matrix, Span<double> right)
    {
        int n = right.Length;
        for (int row = 0; row < n; row++)
        {
            int pivot = row;
            for (int next = row + 1; next < n; next++)
            {
                if (Math.Abs(matrix[next * n + row]) > Math.Abs(matrix[pivot * n + row]))
                    pivot = next;
            }

            if (!(Math.Abs(matrix[pivot * n + row]) > 0)) return false;
            if (pivot != row)
            {
                for (int column = 0; column < n; column++)
                    (matrix[row * n + column], matrix[pivot * n + column]) =
                        (matrix[pivot * n + column], matrix[row * n + column]);
                (right[row], right[pivot]) = (right[pivot], right[row]);
            }

            for (int below = row + 1; below < n; below++)
            {
                double factor = matrix[below * n + row] / matrix[row * n + row];
                for (int column = row; column < n; column++)
                    matrix[below * n + column] -= factor * matrix[row * n + column];
                right[below] -= factor * right[row];
            }
        }

        for (int row = n - 1; row >= 0; row--)
        {
            double value = right[row];
            for (int column = row + 1; column < n; column++)
                value -= matrix[row * n + column] * right[column];
            right[row] = value / matrix[row * n + row];
        }

        return true;
    }

    /// <summary>
    /// Uses the present orbit normal, so the refined burn aims for a circular orbit in the current
    /// plane.
    /// </summary>
    public static double3 RefineToCircular(
        Orbit orbit,
        UniverseTime nodeTime,
        double3 deltaVVlf,
        ReadOnlySpan<FiniteBurnPhase> phases)
    {
        double3 normal = orbit.GetOrbitNormalCci().NormalizeOrZero();
        return Refine(orbit, nodeTime, deltaVVlf, phases, new CircularOrbitGoal(normal));
    }

    /// <summary>
    /// Orbit that would result if the delta-v were applied instantly at the node.
    /// </summary>
    static Orbit InstantOrbit(Orbit orbit, UniverseTime nodeTime, double3 deltaVVlf)
    {
        var state = orbit.GetStateVectorsAt(nodeTime);
        return Orbit.CreateFromStateCci(
            orbit.Parent,
            nodeTime,
            state.PositionCci,
            state.VelocityCci + deltaVVlf.Transform(state.GetVlf2ParentCci().OrIdentity()));
    }

    /// <summary>
    /// Flies the finite burn for this delta-v and returns the goal's error at cutoff; a zero vector
    /// means the goal is met.
    /// </summary>
    static double3 Miss<TGoal>(
        Orbit orbit,
        UniverseTime nodeTime,
        double3 deltaVVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        in TGoal goal)
        where TGoal : IFiniteBurnGoal
    {
        var arc = FiniteBurnPredictor.Predict(orbit, nodeTime, deltaVVlf, phases);
        var value = goal;
        return value.Miss(orbit.Parent, arc.Cutoff, arc.PositionCci, arc.VelocityCci);
    }

    /// <summary>
    /// Cramer's rule for the 3×3 system with these columns: each unknown is a triple product with
    /// right substituted for its column, divided by the determinant. Returns null for a zero,
    /// infinite or NaN determinant.
    /// </summary>
    static double3? Solve(double3 columnX, double3 columnY, double3 columnZ, double3 right)
    {
        double determinant = double3.Dot(columnX, Ellatix.Numerics.double3.Cross(columnY, columnZ));
        return Math.Abs(determinant) > 0 && double.IsFinite(determinant)
                   ? new double3(
                       double3.Dot(right, Ellatix.Numerics.double3.Cross(columnY, columnZ)),
                       double3.Dot(columnX, Ellatix.Numerics.double3.Cross(right, columnZ)),
                       double3.Dot(columnX, Ellatix.Numerics.double3.Cross(columnY, right))) / determinant
                   : null;
    }
}
