/*
 * Parses a raw RakNet packet's header into a message id, an optional timestamp and a view over the
 * remaining payload bytes.
 */
using Ellatix.Pointers.Extensions;
using Ellatix.RakNetApi;
using Ellatix.RakNetApi.Utility;

namespace DORDEREN.Networking;

public ref struct DecodedPacket
{
	public DefaultMessageIDTypes MessageId { get; }
	/// <summary>
	/// MessageId values below 134 are classified as RakNet packets.
	/// </summary>
	public bool IsRakNetPacket => (byte)MessageId < 134;

	public unsafe DecodedPacket(Packet* packetPointer)
	{
		Ellatix.RakNetApi.Utility.Stream stream = new(new((*packetPointer).Data, (int)(*packetPointer).Length));

		// The return value reports whether a timestamp header came before the id, and it becomes
		// IsTimestamped.
		IsTimestamped = stream.TryReadTimestampedMessageId(out byte messageId, out long timestamp);

		Timestamp = timestamp; // Just 0 if not TS.
		MessageId = (DefaultMessageIDTypes)messageId;

		Span<byte> payload = stream.Remaining();
		_payloadLength = payload.Length;
		_payloadPointer = payload.AsPointer();
	}

	public unsafe ReadOnlySpan<byte> Payload => new(_payloadPointer, _payloadLength);

	public bool IsTimestamped { get; }
	public long Timestamp { get; }

	private readonly unsafe byte* 	_payloadPointer	;
	private readonly 		int 	_payloadLength	;
}
