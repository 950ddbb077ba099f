namespace Ellatix.FmodApi;

/// <summary>
/// Thread affinity bits that can be set via _System::setThreadOptions_.
/// </summary>
[Flags]
public enum ThreadAffinity : long
{
    /// <summary>
    /// Bit 62 marks a value as a group selector rather than a core mask; the group members below
    /// all include it.
    /// </summary>
    GroupDefault = 1L << 62,   /* Allow any available core (Default) */

    /// <summary>
    /// GroupA is bit 62 plus 1, GroupB is bit 62 plus 2, and GroupC is bit 62 plus 3, so a
    /// per-thread default must be compared as a whole value and not tested bit by bit.
    /// </summary>
    GroupA = 1L << 62 | 1L << 0,   /* Allow cores in the let set */
    GroupB = 1L << 62 | 1L << 1,   /* Allow cores in the right set */
    GroupC = 1L << 62 | 3,   /* Allow cores not in the left or right set */

    /// <summary>
    /// The thread defaults alias the group values: Mixer equals GroupA, StudioUpdate equals GroupB,
    /// and the rest equal GroupC. Because of this, Enum.ToString may return any alias.
    /// </summary>
    Mixer = 1L << 62 | 1L << 0,   /* Mixer thread affinity (Default) */
    Feeder = 1L << 62 | 3,   /* Stream decoding / read affinity (Default) */
    Stream = 1L << 62 | 3,   /* Stream decoding / read affinity (Default) */
    File = 1L << 62 | 3,   /* Async file IO affinity (Default) */
    NonBlocking = 1L << 62 | 3,   /* Async non-blocking thread affinity (Default) */
    Record = 1L << 62 | 3,   /* Record thread (Default) */
    Geometry = 1L << 62 | 3,   /* Geometry thread affinity (Default) */
    Profiler = 1L << 62 | 3,   /* Profiler thread affinity (Default) */
    StudioUpdate = 1L << 62 | 1L << 1,   /* Studio update thread affinity (Default) */
    StudioLoadBank = 1L << 62 | 3,   /* Studio bank load thread affinity (Default) */
    StudioLoadSample = 1L << 62 | 3,   /* Studio sample load affinity (Default) */
    Convolution1 = 1L << 62 | 3,   /* Convolution thread 1 affinity (Default) */
    Convolution2 = 1L << 62 | 3,   /* Convolution thread 2 affinity (Default) */

    /// <summary>
    /// CoreAll is 0, meaning no restriction, so no flag test will ever find it.
    /// </summary>
    CoreAll = 0,    /* Allow all cores */

    /// <summary>
    /// Core bits occupy the low 16 bits and never include bit 62, so they are plain masks.
    /// </summary>
    Core0 = 1 << 0,   /* Allow core 0 */
    Core1 = 1 << 1,   /* Allow core 1 */
    Core2 = 1 << 2,   /* Allow core 2 */
    Core3 = 1 << 3,   /* Allow core 3 */
    Core4 = 1 << 4,   /* Allow core 4 */
    Core5 = 1 << 5,   /* Allow core 5 */
    Core6 = 1 << 6,   /* Allow core 6 */
    Core7 = 1 << 7,   /* Allow core 7 */
    Core8 = 1 << 8,   /* Allow core 8 */
    Core9 = 1 << 9,   /* Allow core 9 */
    Core10 = 1 << 10,  /* Allow core 10 */
    Core11 = 1 << 11,  /* Allow core 11 */
    Core12 = 1 << 12,  /* Allow core 12 */
    Core13 = 1 << 13,  /* Allow core 13 */
    Core14 = 1 << 14,  /* Allow core 14 */
    Core15 = 1 << 15,  /* Allow core 15 */
}
