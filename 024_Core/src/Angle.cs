namespace Core;

public static class Angle
{
	/// <summary>
	/// Converts degrees to radians.
	/// </summary>
	public static float DegreesToRadians(float inDegrees)
	{
		// Multiplies before dividing, so 180 degrees gives pi and 90 gives about 1.5708.
		return inDegrees * 3.14159265358979323846f / 180;
	}

	/// <summary>
	/// Converts radians to degrees.
	/// </summary>
	public static float RadiansToDegrees(float inRadians)
	{
		// One radian gives about 57.2958 degrees.
		return inRadians / 3.14159265358979323846f * 180;
	}
}
