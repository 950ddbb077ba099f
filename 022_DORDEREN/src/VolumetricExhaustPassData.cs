using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Push data of the main exhaust passes, which read nothing from it yet; the pad keeps the push at
/// the 4-byte minimum.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricExhaustPassData
{
    private int _pad0;
}
