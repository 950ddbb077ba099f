// Stand-in for BepuUtilities.Collections and BepuUtilities.TaskScheduling (BepuUtilities is served
// by no package registry): the game imports both namespaces and uses only IndexSet from them.
using BepuUtilities.Memory;

namespace BepuUtilities.Collections
{
    /// <summary>A growable bit set of non-negative integers.</summary>
    public struct IndexSet
    {
        private ulong[]? _flags;

        public void Add(int index, BufferPool pool)
        {
            var word = index >> 6;
            if (_flags is null || word >= _flags.Length)
            {
                Array.Resize(ref _flags, Math.Max(word + 1, (_flags?.Length ?? 0) * 2));
            }

            _flags[word] |= 1ul << (index & 63);
        }

        public readonly bool Contains(int index) => _flags is not null && (index >> 6) < _flags.Length && (_flags[index >> 6] & (1ul << (index & 63))) != 0;

        public void Clear()
        {
            if (_flags is not null)
            {
                Array.Clear(_flags);
            }
        }
    }
}

namespace BepuUtilities.TaskScheduling
{
    // The game imports this namespace without using a type of it; a namespace needs one type to exist.
    internal static class NamespaceAnchor
    {
    }
}
