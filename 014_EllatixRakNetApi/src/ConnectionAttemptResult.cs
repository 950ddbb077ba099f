/*
 * Result codes for a connection attempt, numbered from zero in declaration order.
 */
namespace Ellatix.RakNetApi
{
    public enum ConnectionAttemptResult
    {
        ConnectionAttemptStarted,
        InvalidParameter,
        CannotResolveDomainName,
        AlreadyConnectedToEndpoint,
        ConnectionAttemptAlreadyInProgress,
        SecurityInitializationFailed,
    }
}
