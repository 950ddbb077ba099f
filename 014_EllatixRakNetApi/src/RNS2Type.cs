/*
 * Platform kinds a socket can report, numbered zero through eight in order.
 */
namespace Ellatix.RakNetApi
{
    public enum RNS2Type
    {
        WindowsStore8,
        Ps3,
        Ps4,
        Chrome,
        Vita,
        Xbox360,
        Xbox720,
        Windows,
        Linux,
    }
}
