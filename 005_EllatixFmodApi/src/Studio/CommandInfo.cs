using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Contains information on a command.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public unsafe struct CommandInfo
{
    /// <summary>
    /// CommandName is an 8-byte pointer followed by six 4-byte fields from 8 to 32, and 36 is
    /// rounded up to 40 for alignment.
    /// </summary>
    [FieldOffset(0)]
    public byte* CommandName;     /* Name of the command's type. */
    /// <summary>
    /// -1 marks a root command, so do not use this value as an index without checking it.
    /// </summary>
    [FieldOffset(8)]
    public int ParentCommandIndex; /* Index of the parent command or -1 for a root level command. */
    [FieldOffset(12)]
    public int FrameNumber;        /* Frame number which the command was executed. */
    [FieldOffset(16)]
    public float FrameTime;         /* Game time at which the command was executed. */
    [FieldOffset(20)]
    public InstanceType InstanceType;     /* Type of the Studio object the command acts on. */
    /// <summary>
    /// OutputType holds an instance type, but it describes the object that is created; it is None
    /// when nothing is created.
    /// </summary>
    [FieldOffset(24)]
    public InstanceType OutputType;       /* Type of the Studio object created by the command or FMOD_STUDIO_INSTANCETYPE_NONE if the command does not create an object. */
    [FieldOffset(28)]
    public uint InstanceHandle;   /* The handle that the command acts on. */
    /// <summary>
    /// If nothing is created, this holds the invalid-handle value, not 0.
    /// </summary>
    [FieldOffset(32)]
    public uint OutputHandle;     /* The handle to the object that was created or FMOD_STUDIO_HANDLE_INVALID if the command does not create an object. */
}
