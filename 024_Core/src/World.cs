using Ellatix.Numerics;

namespace Core;

/// <summary>
/// A right-handed frame with Y up and -Z forward.
/// </summary>
public static class World
{
	/// <summary>
	/// The forward direction in world space.
	/// </summary>
	public static float3 Forward => -float3.UnitZ;

	/// <summary>
	/// The up direction in world space.
	/// </summary>
	public static float3 Up => float3.UnitY;

	/// <summary>
	/// The right direction in world space.
	/// </summary>
	public static float3 Right => float3.UnitX;

	/// <summary>
	/// The backward direction in world space.
	/// This is the negation of the forward direction.
	/// </summary>
	public static float3 Back => -Forward;

	/// <summary>
	/// The down direction in world space.
	/// This is the negation of the up direction.
	/// </summary>
	public static float3 Down => -Up;

	/// <summary>
	/// The left direction in world space.
	/// This is the negation of the right direction.
	/// </summary>
	public static float3 Left => -Right;
}
