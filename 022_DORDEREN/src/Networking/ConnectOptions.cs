/*
 * Holds connection settings: host address and port, plus fixed retries (12 attempts, 500 ms
 * apart), a 5000 ms timeout and an optional password.
 */
using System.Text;

namespace DORDEREN.Networking;

public class ConnectOptions
{
    public readonly uint AttemptDelayMs = 500;

    public readonly uint ConnectionAttempts = 12;

    public readonly string? Password = null;

    public readonly uint TimeoutMillis = 5000;

    /// <param name="hostIp">ip v4 or ip v6</param>
    /// <param name="hostPort"></param>
    public ConnectOptions(string hostIp, ushort hostPort)
    {
        HostIp = hostIp;
        HostPort = hostPort;
    }

    /// <summary>
    /// Appends a null terminator so the UTF-8 bytes form a C-style string.
    /// </summary>
    public byte[] HostIpAsBytes => Encoding.UTF8.GetBytes(HostIp + "\0");
    public string HostIp { get; }
    public ushort HostPort { get; }

    public byte[]? PasswordAsBytes => Password == null ? null : Encoding.UTF8.GetBytes(Password);
}
