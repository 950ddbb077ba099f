namespace Ellatix.RakNetApi
{
    /// <summary>
    /// Values follow declaration order starting at zero, so inserting, removing or reordering a
    /// member shifts every later id and breaks wire compatibility.
    /// </summary>
    public enum DefaultMessageIDTypes
    {
        /// <summary>
        /// These types are never returned to the user.
        /// Ping from a connected system. Update timestamps (internal use only)
        /// </summary>
        ConnectedPing,

        /// <summary>
        /// These types are never returned to the user.
        /// Ping from an unconnected system. Reply but do not update timestamps. (internal use only)
        /// </summary>
        UnconnectedPing,

        /// <summary>
        /// These types are never returned to the user.
        /// Ping from an unconnected system. Only reply if we have open connections. Do not update timestamps. (internal use only)
        /// </summary>
        UnconnectedPingOpenConnections,

        /// <summary>
        /// These types are never returned to the user.
        /// Pong from a connected system. Update timestamps (internal use only)
        /// </summary>
        ConnectedPong,

        /// <summary>
        /// These types are never returned to the user.
        /// For the internet simulator (internal use only)
        /// </summary>
        DetectLostConnections,

        /// <summary>
        /// These types are never returned to the user.
        /// C2S: Initial query: Header(1), All zeros (internal use only). Also the size of the connection MTU
        /// </summary>
        OpenConnectionRequest1,

        /// <summary>
        /// These types are never returned to the user.
        /// S2C: Initial query reply, with cookie, and if the server requires security. Header(1), OFFLINE_MESSAGE_DATA_ID, server GUID, HasCookie(byte), cookie(uint32_t if (HasCookie==true)). publicKeyMode and <see cref="RakPeerInterface.GetLocalExternalPublicKey"/> if pass (UNVERIFIED_SENDER or CA signed, respectively). (internal use only)
        /// </summary>
        OpenConnectionReply1,

        /// <summary>
        /// These types are never returned to the user.
        /// C2S: Header(1), OFFLINE_MESSAGE_DATA_ID, Cookie(uint32_t if server uses cookies), clientChallenge (if server uses clientChallenge), Echo binding address, Echo port (uint16_t), MTU (uint16_t), client GUID. publicKeyMode, and <see cref="RakPeerInterface.GetMyPublicKey"/> and proof that Socket::GetBoundAddress() generated the public key if required. (internal use only)
        /// </summary>
        OpenConnectionRequest2,

        /// <summary>
        /// These types are never returned to the user.
        /// Reply to OpenConnectionRequest2, send serverAddress. Header(1), OFFLINE_MESSAGE_DATA_ID, server GUID, doSecurity(uint8_t), client external address, MTU(uint16_t). (internal use only)
        /// </summary>
        OpenConnectionReply2,

        /// <summary>
        /// Its value is fixed by position after OpenConnectionReply2.
        /// </summary>
        ConnectionRequest,

        /// <summary>
        /// These types are never returned to the user.
        /// Remote system is missing a public key, required for security (internal use only)
        /// </summary>
        RemoteSystemRequiresPublicKey,

        OurSystemRequiresSecurity,

        PublicKeyMismatch,

        OutOfBandInternal,

        SndReceiptAcked,

        SndReceiptLoss,

        /// <summary>
        /// The connection result ids from here to IpRecentlyConnected must stay contiguous to keep
        /// their native numbering.
        /// </summary>
        ConnectionRequestAccepted,
        ConnectionAttemptFailed,
        AlreadyConnected,
        NewIncomingConnection,
        NoFreeIncomingConnections,
        DisconnectionNotification,
        ConnectionLost,
        ConnectionBanned,
        InvalidPassword,
        IncompatibleProtocolVersion,
        IpRecentlyConnected,

        /// <summary>
        /// Prefix of a timestamped message: followed by the timestamp in network byte order and then the actual message identifier.
        /// The timestamp corresponds to '<see cref="Utility.Time.RakNetTimeMs"/>'
        /// </summary>
        Timestamp,

        /// <summary>
        /// It must directly follow Timestamp to keep the native numbering.
        /// </summary>
        UnconnectedPong,

        /// <summary>
        /// These types are returned to the user.
        /// Inform a remote system of our IP/Port, plus some offline data
        /// </summary>
        AdvertiseSystem,

        /// <summary>
        /// These types are returned to the user.
        /// Downloading a large message. Format is DownloadProgressStruct
        /// followed by the containedData field of message.
        /// Byte 0
        /// 4 byte int. partNumber
        /// 4 byte int. partTotal
        /// 4 byte int. partLength
        /// partLength byte. The data
        /// </summary>
        DownloadProgress,

        RemoteDisconnectionNotification,
        RemoteConnectionLost,
        RemoteNewIncomingConnection,

        FileListTransferHeader,
        /// <summary>
        /// Portion for TCPInterface - File being transferred
        /// </summary>
        FileListTransferFile,
        /// <summary>
        /// Acknowledgment that a file being pushed as a reference has arrived
        /// </summary>
        FileListReferencePushAck,

        DdtDownloadRequest,
        TransportString,

        ReplicaManagerConstruction,
        ReplicaManagerScopeChange,
        ReplicaManagerSerialize,
        ReplicaManagerDownloadStarted,
        ReplicaManagerDownloadComplete,

        /// <summary>
        /// Force Rakvoice to open a communications channel to a remote system
        /// </summary>
        RakvoiceOpenChannelRequest,
        /// <summary>
        /// Reply to a ID_RAKVOICE_OPEN_CHANNEL_REQUEST
        /// </summary>
        RakvoiceOpenChannelReply,
        /// <summary>
        /// Force Rakvoice to close a communications channel to a remote system
        /// </summary>
        RakvoiceCloseChannel,
        /// <summary>
        /// A chunk of compressed audio data
        /// </summary>
        RakvoiceData,

        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherGetChangelistSinceDate,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherCreationList,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherDeletionList,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherGetPatch,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherPatchList,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherRepositoryFatalError,
        /// <summary>
        /// Auto patcher packet
        /// </summary>
        AutopatcherCannotDownloadOriginalUnmodifiedFiles,
        /// <summary>
        /// Finished internal data operations, required to cleanup resources, send finish message, build file list from DB as last stage of repository, uncompress files from backup as last stage of client
        /// </summary>
        AutopatcherFinishedInternal,
        /// <summary>
        /// Finished entire patching process, no error
        /// </summary>
        AutopatcherFinished,
        /// <summary>
        /// A restart of the client is required to update a file that could not be overwritten directly
        /// </summary>
        AutopatcherRestartApplication,


        /// <summary>
        /// NAT punchthrough messages, which must be higher than ID_AUTOPATCHER_RESTART_APPLICATION
        /// Sent by NatPunchthrough Client to the server
        /// </summary>
        NatPunchthroughRequest,
        /// <summary>
        /// Position-dependent like every member; it is kept even though it has no summary.
        /// </summary>
        NatConnectAtTime,
        /// <summary>
        /// Packet to server requesting port most recently used for connections
        /// </summary>
        NatGetMostRecentPort,
        /// <summary>
        /// Target is ready to be connected to. Designed to be transparent to the user.
        /// </summary>
        NatClientReady,
        /// <summary>
        /// NAT target is not connected. Cannot punch through.
        /// </summary>
        NatTargetNotConnected,
        /// <summary>
        /// Can't punch through to the target because they don't seem to be responding to incoming messages (ID_UNCONNECTED_PING)
        /// </summary>
        NatTargetUnresponsive,
        /// <summary>
        /// While punching through, we lost the connection to the target system.
        /// </summary>
        NatConnectionToTargetLost,
        /// <summary>
        /// The server is already attempting to formulate a connection between these two systems
        /// </summary>
        NatAlreadyInProgress,
        /// <summary>
        /// Could not punchthrough the NAT
        /// </summary>
        NatPunchthroughFailed,
        /// <summary>
        /// You can connect to the target at the specified ip and port
        /// </summary>
        NatPunchthroughSucceeded,
        /// <summary>
        /// Message handled by the ReadyEvent system
        /// </summary>
        ReadyEventSet,
        /// <summary>
        /// Message handled by the ReadyEvent system
        /// </summary>
        ReadyEventUnset,
        /// <summary>
        /// Message handled by the ReadyEvent system
        /// </summary>
        ReadyEventAllSet,
        /// <summary>
        /// Message handled by the ReadyEvent system
        /// </summary>
        ReadyEventQuery,
        /// <summary>
        /// Message handled by the LobbySystem system
        /// </summary>
        LobbyGeneral,
        RpcRemoteError,
        RpcPlugin,
        FileListReferencePush,
        /// <summary>
        /// A forced "all ok" from the ready event system
        /// </summary>
        ReadyEventForceAllSet,
        RoomsExecuteFunc,
        /// <summary>
        /// Set the logon state for the Rooms plugin
        /// </summary>
        RoomsLogonStatus,
        RoomsHandleChange,
        Lobby2SendMessage,
        Lobby2ServerError,
        /* FCM2 */
        Fcm2NewHost,
        /// <summary>
        /// A remote system wants to know the FCMGUID for a given participant id
        /// </summary>
        Fcm2RequestFcmguid,
        /// <summary>
        /// A remote system received a ID_FCM2_REQUEST_FCMGUID.  Here's the answer
        /// </summary>
        Fcm2RespondConnectionCount,
        /// <summary>
        /// The host is broadcasting the FCMGUID that represents some set of participants
        /// </summary>
        Fcm2InformFcmguid,
        /// <summary>
        /// Same as ID_FCM2_RESPOND_CONNECTION_COUNT except broadcast to everyone.
        /// </summary>
        Fcm2UpdateMinTotalConnectionCount,
        Fcm2VerifiedJoinStart,
        Fcm2VerifiedJoinCapable,
        Fcm2VerifiedJoinFailed,
        /// <summary>
        /// Marks a join as accepted.
        /// </summary>
        Fcm2VerifiedJoinAccepted,
        /// <summary>
        /// Marks a join as rejected. Otherwise the same as ID_FCM2_VERIFIED_JOIN_ACCEPTED.
        /// </summary>
        Fcm2VerifiedJoinRejected,




        /* UDP proxy messages */
        UdpProxyGeneral,


        /* SQLite3Plugin messages */
        Sqlite3Exec,
        Sqlite3UnknownDb,
        SqlliteLogger,


        /*NAT Type Detection*/
        NatTypeDetectionRequest,
        NatTypeDetectionResult,


        /* ID_ROUTER_2_INTERNAL */
        Router2Internal,
            /// <summary>
            /// The deeper indentation is only formatting; these still take the next sequential
            /// values.
            /// </summary>
            Router2ForwardingNoPath, // system that I'm connected to lost connection to the system specified in addressToCall
            Router2ForwardingEstablished,
        Router2Rerouted, // We reconnected through a forwarded system


        TeamBalancerInternal,
        TeamBalancerRequestedTeamFull,
        TeamBalancerRequestedTeamLocked,
        TeamBalancerTeamRequestedCancelled,
        TeamBalancerTeamAssigned,


        LightspeedIntegration,

        /* XBox server for LobbyPlugin messages */
        XboxLobby,

        /* Two way authentication plugin */
        TwoWayAuthenticationIncomingChallengeSuccess,
        TwoWayAuthenticationOutgoingChallengeSuccess,
        TwoWayAuthenticationIncomingChallengeFailure,
        TwoWayAuthenticationOutgoingChallengeFailure,
        TwoWayAuthenticationOutgoingChallengeTimeout,
        TwoWayAuthenticationNegotiation,

        /* Cloud functionality */
        CloudPostRequest,
        CloudReleaseRequest,
        CloudGetRequest,
        CloudGetResponse,
        CloudUnsubscribeRequest,
        CloudServerToServerCommand,
        CloudSubscriptionNotification,

        LibVoice,
        RelayPlugin,
        NatRequestBoundAddresses,
        NatRespondBoundAddresses,

        Fcm2UpdateUserContext,

        /// <summary>
        /// Reserved slots hold positions so that UserPacketEnum keeps its native value.
        /// </summary>
        Reserved3,
        Reserved4,
        Reserved5,
        Reserved6,
        Reserved7,
        Reserved8,
        Reserved9,
        /// <summary>
        /// This is the first id free for application messages; custom ids start at this value.
        /// </summary>
        UserPacketEnum

    }
}
