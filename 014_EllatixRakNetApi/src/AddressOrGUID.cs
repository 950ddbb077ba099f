using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi;

/// <summary>
/// Names a remote system by GUID, or by address when the GUID is unassigned.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AddressOrGUID
{
    public RakNetGUID RakNetGuid;
    public SystemAddress SystemAddress;

    public AddressOrGUID(RakNetGUID guid)
    {
        RakNetGuid = guid;
    }
}
