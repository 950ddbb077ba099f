/*
 * Holds the coefficient tables of a 12-stage Dormand–Prince method, exposed as read-only spans,
 * plus a helper that adds one weighted stage of rates to a rigid-body state.
 */
namespace DORDEREN;

using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

/// <summary>
/// Coefficients of the 12-stage, 8th-order Dormand–Prince integrator.
/// </summary>
public static partial class DormandPrince8
{
    public const int STAGES = 12;

    /// <summary>
    /// Each stage's fraction of the step; each row of A sums to it, e.g. stage 2: 0.0197 + 0.0592 =
    /// 0.0789.
    /// </summary>
    private static readonly double[] _c =
    {
        0.0, 0.052600151958767730, 0.078900227938151500, 0.118350341907227400,
        0.281649658092772600, 0.3333333333333333, 0.25, 0.3076923076923077,
        0.6512820512820513, 0.6, 0.8571428571428571, 1.0,
    };

    public static ReadOnlySpan<double> C => _c;

	/// <summary>
	/// Packed lower triangle of 66 entries: stage i uses i coefficients from offset i(i-1)/2, so
	/// stage 3 reads indices 3 to 5.
	/// </summary>
	private static readonly double[] _a =
	[
		0.05260015195876773,
		0.0197250569845379,  0.0591751709536137,
		0.02958758547680685,  0.0,  0.08876275643042054,
		0.2413651341592667,  0.0, -0.8845494793282861,
		0.924834003261792,  0.037037037037037035,  0.0,
		0.0,  0.17082860872947386,  0.12546768756682242,
		0.037109375,  0.0,  0.0,
		0.17025221101954405,  0.06021653898045596, -0.017578125,
		0.03709200011850479,  0.0,  0.0,
		0.17038392571223998,  0.10726203044637328, -0.015319437748624402,
		0.008273789163814023,  0.6241109587160757,  0.0,
		0.0, -3.3608926294469414, -0.868219346841726,
		27.59209969944671, 20.154067550477894, -43.48988418106996,
		0.47766253643826434,  0.0,  0.0,
		-2.4881146199716677, -0.590290826836843, 21.230051448181193,
		15.279233632882423, -33.28821096898486, -0.020331201708508627,
		-0.9371424300859873,  0.0,  0.0,
		5.186372428844064,  1.0914373489967295, -8.149787010746927,
		-18.52006565999696, 22.739487099350505,  2.4936055526796523,
		-3.0467644718982196,  2.273310147516538,  0.0,
		0.0, -10.53449546673725, -2.0008720582248625,
		-17.9589318631188, 27.94888452941996, -2.8589982771350235,
		-8.87285693353063, 12.360567175794303,  0.6433927460157636
	];

	public static ReadOnlySpan<double> A => _a;

	/// <summary>
	/// One weight per stage, summing to one; stages 2 to 5 have zero weight.
	/// </summary>
	private static readonly double[] _b = [0.054293734116568765, 0.0, 0.0, 0.0, 0.0, 4.450312892752409, 1.8915178993145003, -5.801203960010585, 0.3111643669578199, -0.1521609496625161, 0.20136540080403034, 0.04471061572777259];

	public static ReadOnlySpan<double> B => _b;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void Accumulate(ref RigidBodyState state, in RigidBodyRates rates, double h)
	{
		// Many coefficients are zero, so this skips four state updates, including the quaternion
		// one.
		if (h == 0)
		{
			return;
		}
		state.Position += h * rates.Velocity;
		state.Velocity += h * rates.Acceleration;
		// Orientation advances by adding the scaled quaternion rate, with no renormalization here.
		state.Body2Phys += doubleQuat.Multiply(rates.Body2PhysRate,h);
		state.BodyRates += h * rates.BodyAngularAcceleration;
	}
}
