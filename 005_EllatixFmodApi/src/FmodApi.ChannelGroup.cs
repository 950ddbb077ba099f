/*
 * Exposes channel-group hierarchy queries from the native fmod library as extension methods on
 * ChannelGroup handles, with two layers per operation. Each LibraryImport declaration binds a Try
 * method to its named native entry point and hands back the raw Result, with outputs written
 * through out parameters. The matching plain method calls it, passes the Result to Check, and only
 * then returns the out value.
 */
namespace Ellatix.FmodApi;

using System.Runtime.InteropServices;
using Ellatix.Numerics;

public static unsafe partial class Fmod
{
    // group management
    public static DspConnection AddGroup(
        this ChannelGroup channelGroup,
        ChannelGroup group,
        Bool32 propagateDspClock
    )
    {
        // The connection handle arrives through the out argument and is returned after Check;
        // propagateDspClock is forwarded unchanged.
        TryAddGroup(channelGroup, group, propagateDspClock, out var connection).Check();
        return connection;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumGroups")]
    public static partial Result TryGetNumGroups(
        this ChannelGroup channelGroup,
        out int numGroups
    );

    public static int GetNumGroups(this ChannelGroup channelGroup)
    {
        TryGetNumGroups(channelGroup, out var numGroups).Check();
        return numGroups;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetGroup")]
    public static partial Result TryGetGroup(
        this ChannelGroup channelGroup,
        int index,
        out ChannelGroup group
    );

    public static ChannelGroup GetGroup(this ChannelGroup channelGroup, int index)
    {
        // The index is forwarded without a range check; GetNumGroups gives the count, so a count
        // of 3 means indices 0, 1 and 2.
        TryGetGroup(channelGroup, index, out var group).Check();
        return group;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetParentGroup")]
    public static partial Result TryGetParentGroup(
        this ChannelGroup channelGroup,
        out ChannelGroup group
    );

    public static ChannelGroup GetParentGroup(this ChannelGroup channelGroup)
    {
        TryGetParentGroup(channelGroup, out var group).Check();
        return group;
    }

    // group information
    public static void GetName(this ChannelGroup channelGroup, byte* name, int nameLen)
    {
        // name is a caller-owned buffer of nameLen bytes, and nothing is allocated here.
        TryGetName(channelGroup, name, nameLen).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumChannels")]
    public static partial Result TryGetNumChannels(
        this ChannelGroup channelGroup,
        out int numChannels
    );

    public static int GetNumChannels(this ChannelGroup channelGroup)
    {
        TryGetNumChannels(channelGroup, out var numChannels).Check();
        return numChannels;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetChannel")]
    public static partial Result TryGetChannel(
        this ChannelGroup channelGroup,
        int index,
        out Channel channel
    );

    public static Channel GetChannel(this ChannelGroup channelGroup, int index)
    {
        TryGetChannel(channelGroup, index, out var channel).Check();
        return channel;
    }
}
