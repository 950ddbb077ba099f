using System;

namespace DORDEREN.Networking;

public static class Utility
{
    // Can be negative to increase priority but is only valid on Linux and MacOS. Can't set more than 0 though
    private const int LINUX_AND_MACOS_THREAD_PRIORITY = 0;

    /// <summary>
    /// Used as the network thread priority passed to RakNet Startup; Windows gets 2.
    /// </summary>
    public static int NetworkThreadPriority() =>
        Environment.OSVersion.Platform == PlatformID.Win32NT ? 2 : LINUX_AND_MACOS_THREAD_PRIORITY;
}
