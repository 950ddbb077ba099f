/*
 * Sequential interop struct that pairs a key mode with unmanaged pointers to remote public, own
 * public and own private key bytes.
 */
using System.Runtime.InteropServices;

namespace Ellatix.RakNetApi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct PublicKey
    {
        public PublicKeyMode PublicKeyMode;
        public byte* RemoteServerPublicKey;
        public byte* MyPublicKey;
        public byte* MyPrivateKey;
    }
}
