using Ellatix.RakNetApi;
using MemoryPack;

namespace DORDEREN.Networking;

/// <summary>
/// All peers connected to a session are assigned a ClientId. This a persistent unique identifier. Clients/players should be accessed uniquely by ClientId # not by index in the clients array.
/// </summary>
[MemoryPackable]
public partial record struct ClientId(ulong Value)
{
	/// <summary>
	/// The id comes from the RakNet GUID's G field.
	/// </summary>
	public static ClientId FromGuid(RakNetGUID guid) => new(guid.G);

	/// <summary>
	/// Zero marks "no connection". Authority returns it while offline.
	/// </summary>
	public static ClientId Unconnected => new(0);
}
