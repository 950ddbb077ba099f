/*
 * Per-connection transfer statistics read from native memory with default sequential layout, so
 * the field order, the field types and the fixed array lengths must stay as declared or every
 * later field shifts.
 */
namespace Ellatix.RakNetApi
{
    public unsafe struct RakNetStatistics
    {
        public fixed ulong ValueOverLastSecond[7];
        public fixed ulong RunningTotal[7];
        public ulong ConnectionStartTime;
        public Bool8 IsLimitedByCongestionControl;
        public ulong BPSLimitByCongestionControl;
        public Bool8 IsLimitedByOutgoingBandwidthLimit;
        public ulong BPSLimitByOutgoingBandwidthLimit;
        public fixed uint MessageInSendBuffer[4];
        public fixed double BytesInSendBuffer[4];
        public uint MessagesInResendBuffer;
        public ulong BytesInResendBuffer;
        public float PacketlossLastSecond;
        public float PacketlossTotal;
    }
}
