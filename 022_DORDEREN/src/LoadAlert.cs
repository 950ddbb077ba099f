using System;
using System.Runtime.CompilerServices;
using Ellatix.Localization;
using Ellatix.Logging;
using Ellatix.Numerics;
using Core;

namespace DORDEREN;

/// <summary>
/// Alert shown when a structural load (g-force or dynamic pressure) nears its limit.
/// </summary>
public partial class LoadAlert : Alert
{
	private enum Load
	{
		GForce,
		DynamicPressure,
	}

	// Fractions of the limit to warn at.
	private const double WarnFraction = 0.70;
	/// <summary>
	/// Each release fraction sits 0.05 below its threshold: 0.65 under 0.70, 0.80 under 0.85.
	/// </summary>
	private const double WarnReleaseFraction = 0.65;
	private const double DangerFraction = 0.85;
	private const double DangerReleaseFraction = 0.80;

	private static readonly LoadAlert[] All =
	[
		new(Load.GForce),
		new(Load.DynamicPressure),
	];

	private readonly Load _load;
	private bool _isWarning;
	private bool _isDanger;

	private LoadAlert(Load load)
	{
		_load = load;
	}

	/// <summary>
	/// Draws every load alert, stacking downward from cursorY.
	/// </summary>
	public static void DrawList(ref float cursorY, double dt, float height)
	{
		// Walks the array backwards, so the pressure alert is drawn above the g-force one.
		for (var i = All.Length; i-- > 0;)
		{
			if (!All[i].Draw(cursorY, dt))
				continue;

			// Only alerts that drew something advance the cursor, so hidden ones leave no gap.
			cursorY += height;
		}
	}

	/// <summary>
	/// Shown while the controlled vehicle's load is near its limit: a warning from
	/// <see cref="WarnFraction"/> of the limit and a danger from <see cref="DangerFraction"/>. Each
	/// level holds until the load drops below its release fraction, so a load sitting on a
	/// threshold does not flicker.
	/// </summary>
	public override bool Draw(float cursorY, double dt)
	{
		if (Vehicle.GetControlledStructuralLoad() is not { } load)
		{
			_isWarning = false;
			_isDanger = false;
			return false;
		}

		double fraction = _load == Load.GForce ? load.GLoadFraction : load.DynamicPressureFraction;
		_isDanger = fraction >= (_isDanger ? DangerReleaseFraction : DangerFraction);
		_isWarning = _isDanger || fraction >= (_isWarning ? WarnReleaseFraction : WarnFraction);
		if (!_isWarning)
			return false;

		Span<char> buffer = stackalloc char[128];
		var text = new Core.SpanBuilder(buffer);
		text.Append(DisplayNameFor(in load).Format().AsSpan());
		text.Append(" (".AsSpan());
		AppendLoad(ref text, _load == Load.GForce ? load.PeakGLoad : load.PeakDynamicPressure);
		text.Append(")".AsSpan());
		DrawCenteredAlertText(cursorY, text.Written, _isDanger ? ConsoleStyle.DangerU32 : ConsoleStyle.PendingU32, 1f);
		return true;
	}

	// "Aerodynamic" whenever the pressure is not hydrodynamic.
	private LString DisplayNameFor(in StructuralLoad structuralLoad)
	{
		return _load switch
		{
			Load.GForce => LStrings.AlertNearLimitGForce,
			_ => structuralLoad.IsPressureHydrodynamic
				? LStrings.AlertNearLimitHydrodynamic
				: LStrings.AlertNearLimitAerodynamic,
		};
	}

	/// <summary>
	/// The load in the alert's own unit - g, or the nearest pressure reference for pressure.
	/// </summary>
	private void AppendLoad(ref Core.SpanBuilder text, double value)
	{
		switch (_load)
		{
			case Load.GForce:
				// One decimal place, so 3.46 reads "3.5 g".
				text.Append(value, "F1".AsSpan());
				text.Append(" g".AsSpan());
				break;
			default:
				PressureReference.ToNearest(value, ref text);
				break;
		}
	}
}
