/*
 * Identifies a remote system by a 64-bit value plus an index, with equality, hashing and text
 * output all based on G alone, so values differing only in SystemIndex count as equal.
 */
using System;

namespace Ellatix.RakNetApi
{
    public struct RakNetGUID : IEquatable<RakNetGUID>
    {
        public ulong G;
        public ushort SystemIndex;

        /// <summary>
        /// Sentinel with every bit set; because comparison ignores SystemIndex, any value whose G
        /// is all ones matches it.
        /// </summary>
        public static readonly RakNetGUID UNASSIGNED_RAKNET_GUID = new()
        {
            G = 0xFFFFFFFFFFFFFFFF,
            SystemIndex = 0xFFFF,
        };

        public override string ToString()
        {
            if (this == UNASSIGNED_RAKNET_GUID)
                return "UNASSIGNED_RAKNET_GUID";

            return $"{G}";
        }

        public static bool operator ==(RakNetGUID left, RakNetGUID right)
        {
            // Equals and GetHashCode use the same G-only rule, so hashed lookups agree with this
            // operator.
            return left.G == right.G;
        }

        public static bool operator !=(RakNetGUID left, RakNetGUID right)
        {
            return !(left == right);
        }

        public bool Equals(RakNetGUID other)
        {
            return G == other.G;
        }

        public override bool Equals(object obj)
        {
            return obj is RakNetGUID g && Equals(g);
        }

        public override int GetHashCode()
        {
            return G.GetHashCode();
        }
    }
}
