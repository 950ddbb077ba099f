/*
 * Connection security choices, numbered zero to three from InsecureConnection to
 * UseTwoWayAuthentication.
 */
namespace Ellatix.RakNetApi
{
    public enum PublicKeyMode
    {
        InsecureConnection,
        AcceptAnyPublicKey,
        UseKnownPublicKey,
        UseTwoWayAuthentication
    }
}
