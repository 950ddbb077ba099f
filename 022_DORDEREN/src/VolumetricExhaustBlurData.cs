using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Pushed to the blur passes, which read nothing from it yet; the pad keeps the push at the
/// 4-byte minimum.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricExhaustBlurData
{
    private int _pad0;
}
