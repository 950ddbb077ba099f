using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Extra information for creating a sound: 224 bytes, as Studio's SoundInfo embeds it. Set CbSize
/// to that size before passing it in.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 224)]
public struct CreateSoundExInfo
{
    [FieldOffset(0)]
    public int CbSize;
}
