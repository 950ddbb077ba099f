namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Defines the type of an instance.
/// </summary>
public enum InstanceType : int
{
    /// <summary>
    /// None is 0, so a CommandInfo that has been zeroed reads as having no instance.
    /// </summary>
    None,      /* No instance. */

    System,           /* System instance. */
    EventDescription, /* Event description instance. */
    EventInstance,    /* Event instance. */
    ParameterInstance,/* Parameter instance. */
    Bus,              /* Bus instance. */
    Vca,              /* VCA instance. */
    Bank,             /* Bank instance. */
    CommandReplay     /* Command replay instance. */
}
