namespace DORDEREN;

/// <summary>
/// Where a sound is heard from: its position and velocity relative to the audio camera in the
/// camera's ego frame, and the air pressure at the listener in atmospheres. The default is a sound
/// at the listener in vacuum, which 2D sounds ignore. Sums and divisions average several sources.
/// </summary>
public readonly struct SpatialAudio(double3 positionEgo, double3 velocityEgo, double atmosphericPressure)
{
    public readonly double3 PositionEgo = positionEgo;
    public readonly double3 VelocityEgo = velocityEgo;
    public readonly double AtmosphericPressure = atmosphericPressure;

    /// <summary>The air at the audio camera carries the sound.</summary>
    public SpatialAudio(double3 positionEgo, double3 velocityEgo)
        : this(positionEgo, velocityEgo, PhysicalAtmosphereReference.GetAtmosphericPressure(GameAudio.GetAudioCamera()))
    {
    }

    public SpatialAudio(Vehicle vehicle)
        : this(GameAudio.GetAudioCamera().GetPositionEgo(vehicle), GameAudio.GetAudioCamera().GetVelocityEgo(vehicle))
    {
    }

    public double Distance() => PositionEgo.Length();

    /// <summary>Pressure as the filters use it: vacuum 0, one atmosphere and more 1.</summary>
    public float AtmosphericPressureClamped() => (float)double.Clamp(AtmosphericPressure, 0, 1);

    /// <summary>
    /// The position in the audio camera's view axes, where GameAudio keeps its listener (at the
    /// origin, looking down -Z with +Y up).
    /// </summary>
    public float3 PositionView() => PositionEgo.Transform(GameAudio.GetAudioCamera().Ego2View).Pack();

    public float3 VelocityView() => VelocityEgo.Transform(GameAudio.GetAudioCamera().Ego2View).Pack();

    public static SpatialAudio operator +(SpatialAudio a, SpatialAudio b) =>
        new(a.PositionEgo + b.PositionEgo, a.VelocityEgo + b.VelocityEgo, a.AtmosphericPressure + b.AtmosphericPressure);

    public static SpatialAudio operator /(SpatialAudio a, int count) =>
        new(a.PositionEgo / count, a.VelocityEgo / count, a.AtmosphericPressure / count);
}
