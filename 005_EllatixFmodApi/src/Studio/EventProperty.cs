namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Playback properties for an event instance that can be get or set with EventInstance::getProperty or EventInstance::setProperty.
///
/// This is currently limited to a subset of properties that may be reasonable to change after an event has been played.
/// </summary>
public enum EventProperty : int
{
    /// <summary>
    /// The values are positional and used as property indices. Lower priority numbers win, with 256
    /// the lowest priority.
    /// </summary>
    ChannelPriority,                    /* Priority for robbing when too many sounds are trying to play (0 - 256, 256 = lowest priority) */
    ScheduleDelay,                      /* For music tracking, the event will wait for this amount of time within the main transition */
    ScheduleLookahead,                  /* How early to start looking for the transition region in a transition timeline */
    MinimumDistance,                    /* Override the event's minimum distance for 3D sounds */
    MaximumDistance,                    /* Override the event's maximum distance for 3D sounds */
    Cooldown,                           /* Maximum time elapsed before event considered ended, for query purposes */

    /// <summary>
    /// Max is a count and not a property.
    /// </summary>
    Max,
}
