/*
 * Codes returned when starting the peer: RaknetStarted is zero, and the other eleven codes follow
 * from one to eleven in declaration order.
 */
namespace Ellatix.RakNetApi
{
    public enum StartupResult
    {
        RaknetStarted,
        RaknetAlreadyStarted,
        InvalidSocketDescriptors,
        InvalidMaxConnections,
        SocketFamilyNotSupported,
        SocketPortAlreadyInUse,
        SocketFailedToBind,
        SocketFailedTestSend,
        PortCannotBeZero,
        FailedToCreateNetworkThread,
        CouldNotGenerateGuid,
        StartupOtherFailure,
    }
}
