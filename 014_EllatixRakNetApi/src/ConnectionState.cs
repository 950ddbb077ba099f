namespace Ellatix.RakNetApi
{
    /// <summary>
    /// Values follow declaration order starting at zero and must match the native state codes.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Connect() was called, but the process hasn't started yet
        /// </summary>
        IsPending,
        /// <summary>
        /// Processing the connection attempt
        /// </summary>
        IsConnecting,
        /// <summary>
        /// Is connected and able to communicate
        /// </summary>
        IsConnected,
        /// <summary>
        /// Was connected, iterating through the disconnection process
        /// </summary>
        IsDisconnecting,
        /// <summary>
        /// No longer connected, but we did not call CloseConnection() on this connection.
        /// <see cref="RakPeerInterface.SetTimeoutTime"/>
        /// </summary>
        IsSilentlyDisconnecting,
        /// <summary>
        /// No longer connected
        /// </summary>
        IsDisconnected,
        /// <summary>
        /// Was never connected, or else was disconnected long enough ago that the entry has been discarded
        /// </summary>
        IsNotConnected
    }
}
