namespace Ellatix.FmodApi;

/// <summary>
/// This sets what happens when a sound group is already at its audible limit.
/// </summary>
public enum SoundGroupBehavior : int
{
    Fail,        /* Any sounds that exceed the limit will return FMOD_ERR_MAXAUDIBLE. */
    Mute,        /* Any sounds that exceed the limit will be silent. */
    /// <summary>
    /// A new sound that is quieter than every playing one is muted rather than stopping anything.
    /// </summary>
    StealLowest, /* Excess sounds will stop the quietest currently-playing sound in the group, or if they are quieter than that, they will be silent. */
    /// <summary>
    /// Max is a count and not a behavior.
    /// </summary>
    Max          /* Maximum number of sound group behavior settings supported. */
}
