/*
 * Finds the time within a window when two orbits come closest. It splits [startTime,
 * startTime+tMax) into segments, runs PatchedConic.FindClosestApproach on each one, and keeps the
 * interior minimum with the smallest distance. CatchCandidate records that time, the distance and
 * the segment bounds, and it sorts by GameTime alone. The 16, 8 and 4 sized matrices are kept per
 * thread and reused; any other size is allocated fresh.
 */
using Ellatix.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace DORDEREN;

public struct CatchCandidate : IComparable<CatchCandidate>
{
	public UniverseTime GameTime;
	public double Distance;
	public UniverseTime StartTime;
	public UniverseTime EndTime;

	public CatchCandidate(UniverseTime simTime, UniverseTime startTime, UniverseTime endTime, double distance)
	{
		GameTime = simTime;
		Distance = distance;
		StartTime = startTime;
		EndTime = endTime;
	}

	/// <summary>
	/// Ordering uses only GameTime; Distance and the segment bounds do not affect it.
	/// </summary>
	public int CompareTo(CatchCandidate other) => GameTime.CompareTo(other.GameTime);
}

public class ConjunctionAssessment
{
	public const int CHEBESHEV_POLYNOMIAL_ORDER_N = 16;

	private static readonly ThreadLocal<Matrix<double>> Companion16 =
		new(() => Matrix<double>.Build.Dense(16, 16));

	private static readonly ThreadLocal<Matrix<double>> Companion8 =
		new(() => Matrix<double>.Build.Dense(8, 8));

	private static readonly ThreadLocal<Matrix<double>> Companion4 =
		new(() => Matrix<double>.Build.Dense(4, 4));

	/// <summary>
	/// A pooled matrix keeps its contents between calls on the same thread, so the caller must
	/// overwrite every entry it reads.
	/// </summary>
	private static Matrix<double> GetPooledCompanion(int n) =>
		n switch
		{
			16 => Companion16.Value,
			8 => Companion8.Value,
			4 => Companion4.Value,
			_ => Matrix<double>.Build.Dense(n, n)
		};

	public static void CatchViaClosestApproach(Span<CatchCandidate> candidateSpan, ref int count, Orbit orbit1, Orbit orbit2, UniverseTime startTime, double tMax)
	{
		// A NaN or infinite window is rejected and logged, and nothing is added.
		if (!Double.IsFinite(tMax))
		{
			DefaultCategory.Log.Debug("CATCH: tMax must be finite.");
			return;
		}

		// The step is half the shorter period. With periods of 6000 s and 9000 s and tMax of
		// 20000, the step is 3000, giving seven segments, the last being [18000, 20000].
		double step = 0.5 * Math.Min(orbit1.Period, orbit2.Period);

		// If the step is non-finite or not positive, or the window would need more than 512
		// segments, the window is cut into four parts; with tMax of 2,000,000 and a step of 3000
		// the step becomes 500,000.
		if (!(Double.IsFinite(step) && step > 0d) || tMax / step > 512.0d)
		{
			step = tMax / 4.0d;
		}

		bool hasCandidate = false;
		double minDistance = Double.MaxValue;
		CatchCandidate bestCandidate = default;

		for (double begin = 0.0d; begin < tMax; begin += step)
		{
			double end = Math.Min(begin + step, tMax);

			UniverseTime startSegmentTime = startTime + begin;
			UniverseTime endSegmentTime = startTime + end;

			// The search starts at the segment midpoint with a half-width step, and stops at a
			// tolerance of 0.0001 or after 100 iterations.
			PatchCalcData closestApproach = new PatchCalcData
			{
				FirstOrbit = orbit1, SecondOrbit = orbit2, StartTime = startSegmentTime, EndTime = endSegmentTime,
				ClosestTime = startTime + (begin + end) * 0.5, StartDelta = (endSegmentTime - startSegmentTime) / 2,
				Threshold = 0.0001, MaxIterations = 100
			};

			if (PatchedConic.FindClosestApproach(closestApproach, out var t) is not { } candidateTime)
				continue;

			// Minima landing exactly on a segment boundary are discarded, so only interior minima
			// become candidates.
			if (candidateTime == startSegmentTime || candidateTime == endSegmentTime)
				continue;

			if (t < minDistance)
			{
				minDistance = t;
				bestCandidate = new CatchCandidate(candidateTime, startSegmentTime, endSegmentTime, t);
				hasCandidate = true;
			}
		}

		// At most one candidate is appended per call and count is advanced; the caller's span must
		// have room at index count.
		if (hasCandidate)
			candidateSpan[count++] = bestCandidate;
	}

	private static double3 PropagateOrbit(Orbit orbit, UniverseTime t, out double3 velocity)
	{
		var sv = orbit.GetStateVectorsAt(t);
		velocity = sv.VelocityCci;
		return sv.PositionCci;
	}
}
