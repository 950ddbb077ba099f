/*
 * Delivery modes for sending; NumberOfReliabilities has value eight, one past the last mode, so it
 * counts them.
 */
namespace Ellatix.RakNetApi
{
    public enum PacketReliability
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableOrdered,
        ReliableSequenced,
        UnreliableWithAckReceipt,
        ReliableWithAckReceipt,
        ReliableOrderedWithAckReceipt,
        NumberOfReliabilities
    }
}
