/*
 * Carries a host's bind address, port and player cap; a null address becomes an empty string.
 */
namespace DORDEREN.Networking;

public class ServeOptions(string hostIp, ushort port, ushort maxNumberOfRemotePlayers)
{
    public string HostIp { get; } = hostIp ?? "";
    public ushort Port { get; } = port;
    public ushort MaxNumberOfRemotePlayers { get; } = maxNumberOfRemotePlayers;
}
