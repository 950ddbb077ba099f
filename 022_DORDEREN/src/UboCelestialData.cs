using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Per-viewport celestial block of the global uniform buffer. No pass writes it yet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct UboCelestialData;
