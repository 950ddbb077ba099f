/*
 * Holds the process's one active network peer, which is either a server (dedicated or hosting a
 * player) or a joining client. Each start method refuses while a peer is active, installs the new
 * peer and subscribes to its shutdown event so the slot clears itself. Tick, Pause and Resume
 * forward to the peer only while it is active. Process exit and unhandled exceptions both trigger
 * Shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using Ellatix.Logging;

namespace DORDEREN.Networking;

public static class Network
{
	static Network()
	{
		AppDomain.CurrentDomain.ProcessExit += (_, _) =>
		{
			Shutdown();
		};

		AppDomain.CurrentDomain.UnhandledException += (_, _) =>
		{
			Shutdown();
		};
	}

	public static void Tick()
	{
		if (IsActive) _peer!.Tick();
	}

	public static void Pause()
	{
		if (IsActive) _peer!.Pause();
	}

	public static void Resume()
	{
		if (IsActive) _peer!.Resume();
	}

	public static NetworkSession.StartNetworkResult StartDedicatedServer(ServeOptions options)
	{
		if (IsActive) return NetworkSession.StartNetworkResult.SessionInProgress;

		NetworkServer server = new();
		// The peer is installed before Start runs, so it stays in the slot even if Start fails;
		// IsActive then depends on the peer's own state.
		_peer = server;
		_peer.OnPeerShuttingDown += PeerShuttingDown;

		return server.Start(options, null);
	}

	public static NetworkSession.StartNetworkResult StartHost(ServeOptions options, PlayerInfo hostPlayer)
	{
		if (IsActive) return NetworkSession.StartNetworkResult.SessionInProgress;

		NetworkServer server = new();
		_peer = server;
		_peer.OnPeerShuttingDown += PeerShuttingDown;

		return server.Start(options, hostPlayer);
	}

	public static async Task<NetworkSession.StartNetworkResult> JoinGame(ConnectOptions options, PlayerInfo player, CancellationToken token = default)
	{
		if (IsActive) return NetworkSession.StartNetworkResult.SessionInProgress;

		NetworkClient client = new();
		_peer = client;
		_peer.OnPeerShuttingDown += PeerShuttingDown;

		return await client.JoinGame(options, player, token);
	}

	public static void Shutdown()
	{
		if (!IsActive) return;

		_peer!.Shutdown();
		_peer = null;
	}

	private static void PeerShuttingDown(NetworkPeer peer)
	{
		_peer!.OnPeerShuttingDown -= PeerShuttingDown;
		_peer = null;
	}

	private static NetworkPeer? _peer;

	public static bool IsOnline => IsActive;
	public static bool IsOffline => !IsOnline;

	public static NetworkPeer? ActivePeer => _peer;

	/// <summary>
	/// A peer that is set but not active counts as offline.
	/// </summary>
	private static bool IsActive => _peer?.IsActive ?? false;
}
