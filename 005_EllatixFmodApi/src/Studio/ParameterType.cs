namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Describes which game controller to read for a given built-in parameter.
/// </summary>
public enum ParameterType : int
{
    /// <summary>
    /// Only GameControlled can be set by the game, and the Automatic kinds are computed by the
    /// engine.
    /// </summary>
    GameControlled,                 /* Parameter is controlled by the game */
    AutomaticDistance,              /* Distance between the listener and the event instance. Distance query type can be specified in the parameters. */
    /// <summary>
    /// The angle and direction types report values in degrees, with ranges of 0..180, -90..90 or
    /// -180..180 depending on the type.
    /// </summary>
    AutomaticEventConeAngle,        /* Angle between the event's forward vector and the vector pointing from the event to the listener, in the range 0..180 degrees. Distance query type can be specified in the parameters. */
    AutomaticEventOrientation,      /* Vertical orientation of an event with respect to the listener, in the range -90..90 degrees with positive angles indicating the listener is above the event. Distance query type can be specified in the parameters. */
    AutomaticDirection,             /* Horizontal direction of an event relative to the listener, in the range -180..180 degrees with positive angles indicating the event is to the right of the listener. Distance query type can be specified in the parameters. */
    AutomaticElevation,              /* Vertical direction of an event relative to the listener, in the range -90..90 degrees with positive angles indicating the event is above the listener. Distance query type can be specified in the parameters. */
    AutomaticListenerOrientation,  /* Rotation of the listener in degrees on the horizontal plane with respect to the game's world space, in the range -180..180 degrees. */
    /// <summary>
    /// AutomaticSpeed is the rate of change of distance and can be negative while the event is
    /// approaching.
    /// </summary>
    AutomaticSpeed,                 /* The relative speed between the listener and the event projected onto the vector from the listener to the event, in world units per second (Rate of change of distance). Distance query type can be specified in the parameters. */
    AutomaticSpeedAbsolute,         /* The component of the two-dimensional absolute speed of the event in the direction of the listener. Distance query type can be specified in the parameters. */
    /// <summary>
    /// AutomaticDistanceNormalized divides distance by (maximum - minimum) for the parameter.
    /// </summary>
    AutomaticDistanceNormalized,    /* Distance between the listener and the event instance normalized by the range of the parameter (maximum - minimum). */

    /// <summary>
    /// Max is a count and not a type.
    /// </summary>
    Max,    /* Maximum number of parameter types supported. */
}
