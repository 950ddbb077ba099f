using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Output plugin description structure.
///
/// To define an output plugin, the user fills this description out.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 152)]
public unsafe struct OutputDescription
{
    /// <summary>
    /// The explicit offsets assume 8-byte pointers, and ApiVersion is followed by 4 bytes of
    /// padding so that Name starts at offset 8.
    /// </summary>
    [FieldOffset(0)]
    public uint ApiVersion;         /* The version of FMOD the plugin was built for. (Must be set to FMOD_OUTPUT_PLUGIN_VERSION). */
    [FieldOffset(8)]
    public byte* Name;           /* Name of the plugin.  Must be UTF-8. */
    /// <summary>
    /// Version and Method are two 4-byte fields that share one 8-byte slot, at 16 and 20.
    /// </summary>
    [FieldOffset(16)]
    public uint Version;            /* The version number of the plugin. E.g. 0x00010100 = 1.01.00. */
    [FieldOffset(20)]
    public OutputMethod Method;
    /// <summary>
    /// From here on, each callback pointer takes 8 bytes, running from 24 up to 144; 144 plus 8
    /// gives the declared Size of 152.
    /// </summary>
    [FieldOffset(24)]
    public OutputGetNumDriversCallbackPtr GetNumDrivers;
    [FieldOffset(32)]
    public OutputGetDriverInfoCallbackPtr GetDriverInfo;
    [FieldOffset(40)]
    public OutputInitCallbackPtr Init;
    [FieldOffset(48)]
    public OutputStartCallbackPtr Start;
    [FieldOffset(56)]
    public OutputStopCallbackPtr Stop;
    [FieldOffset(64)]
    public OutputCloseCallbackPtr Close;
    [FieldOffset(72)]
    public OutputUpdateCallbackPtr Update;
    [FieldOffset(80)]
    public OutputGetHandleCallbackPtr GetHandle;
    [FieldOffset(88)]
    public OutputMixerCallbackPtr Mixer;
    [FieldOffset(96)]
    public OutputObject3dGetInfoCallbackPtr Object3dGetInfo;
    [FieldOffset(104)]
    public OutputObject3dAllocCallbackPtr Object3dAlloc;
    [FieldOffset(112)]
    public OutputObject3dFreeCallbackPtr Object3dFree;
    [FieldOffset(120)]
    public OutputObject3dUpdateCallbackPtr Object3dUpdate;
    [FieldOffset(128)]
    public OutputOpenPortCallbackPtr OpenPort;
    [FieldOffset(136)]
    public OutputClosePortCallbackPtr ClosePort;
    [FieldOffset(144)]
    public OutputDeviceListChangedCallbackPtr DeviceListChanged;
}
