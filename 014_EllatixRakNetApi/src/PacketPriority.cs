/*
 * Send priorities in order from zero; NumberOfPriorities has value four, which counts them.
 */
namespace Ellatix.RakNetApi
{
    public enum PacketPriority
    {
        ImmediatePriority,
        HighPriority,
        MediumPriority,
        LowPriority,
        NumberOfPriorities
    }
}
