using System;
using System.Collections.Generic;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Custom one-off alert with an elapsed time after which it will fade out and remove itself.
/// </summary>
public partial class TimedAlert : Alert, IComparable<TimedAlert>
{
	/// <summary>
	/// Source color that is treated as cyan.
	/// </summary>
	private static readonly byte4 CyanSourceColor = Color.Cyan.AsByte4;

	/// <summary>
	/// Kept sorted by expiry time, earliest first.
	/// </summary>
	private static readonly List<TimedAlert> All = new(10);

	/// <summary>
	/// Draws every alert still active, fading out the ones near expiry.
	/// </summary>
	public static void DrawList(ref float cursorY, double dt, float height)
	{
		// Going backwards lets RemoveAt drop an entry without skipping the next one, and puts the
		// latest-expiring alert at the top.
		for (var i = All.Count; i-- > 0;)
		{
			var alert = All[i];
			if (!alert.Draw(cursorY, dt))
			{
				All.RemoveAt(i);
				continue;
			}

			cursorY += height;
		}
	}

	private static void Register(TimedAlert alert)
	{
		All.Add(alert);
		// Re-sorting on every add keeps the expiry order that DrawList stacks by.
		All.Sort();
	}

	private static void Deregister(TimedAlert alert)
	{
		All.Remove(alert);
		All.Sort();
	}

	/// <summary>
	/// Removes all timed alerts.
	/// </summary>
	public static void ClearAll()
	{
		All.Clear();
	}

	// The tone an alert renders in.
	private enum Tone
	{
		Neutral,
		Subordinate,
		Warning,
	}

	private readonly double _expirePlayerTime;
	private readonly string _displayName;
	private readonly Tone _tone;

	private const double FADE_DURATION = 2.0; // Time to fade out in player seconds

	private TimedAlert(string displayName, Tone tone, double displayPlayerTime)
	{
		// Lasts at least the fade time: 0.5 still expires 2 s out and fades throughout, while the
		// default 5 s shows fully for 3 s and then fades.
		_expirePlayerTime = Program.GetPlayerTime() + Math.Max(displayPlayerTime, FADE_DURATION);
		_displayName = displayName;
		_tone = tone;
	}

	public static void Create(string displayName, byte4 color, double displayPlayerTime = 5.0)
	{
		var tone = IsCyanColor(color) ? Tone.Subordinate : Tone.Neutral;
		Register(new TimedAlert(displayName, tone, displayPlayerTime));
	}

	/// <summary>
	/// Cyan alerts (target set and unset) read as subordinate news.
	/// </summary>
	private static bool IsCyanColor(byte4 color) => color.Equals(Color.Cyan.AsByte4);

	/// <summary>
	/// Creates a timed alert shown in the warning tone.
	/// </summary>
	public static void CreateWarning(string displayName, double displayPlayerTime = 5.0)
	{
		Register(new TimedAlert(displayName, Tone.Warning, displayPlayerTime));
	}

	private static uint ToneColorU32(Tone tone) => tone switch
	{
		Tone.Warning => ConsoleStyle.PendingU32,
		Tone.Subordinate => ConsoleStyle.TextLabelU32,
		_ => ConsoleStyle.TextPrimaryU32,
	};

	public override bool Draw(float cursorY, double dt)
	{
		// Expire
		if (Program.GetPlayerTime() > _expirePlayerTime)
			return false;

		var remaining = _expirePlayerTime - Program.GetPlayerTime();
		// Player time is read a second time and may have passed expiry since the check above, so
		// this keeps opacity from going negative.
		if (remaining < 0)
			remaining = 0;

		// Linear fade, e.g. 1 s left gives 0.5 opacity.
		var opacity = remaining > FADE_DURATION ? 1f : (float)(remaining / FADE_DURATION);

		DrawCenteredAlertText(cursorY, _displayName.AsSpan(), ToneColorU32(_tone), opacity);
		return true;
	}

	public int CompareTo(TimedAlert other)
	{
		if (this == other) return 0;
		// A null other sorts before every alert.
		if (other == null) return 1;

		return _expirePlayerTime.CompareTo(other._expirePlayerTime);
	}
}
