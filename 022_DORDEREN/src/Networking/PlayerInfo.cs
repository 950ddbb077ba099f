/*
 * Serialisable player description for MemoryPack; the name is Brotli-compressed at the fastest
 * level when serialised, and can be changed after construction.
 */
using System.Buffers;
using System.IO.Compression;
using MemoryPack;
using MemoryPack.Formatters;

namespace DORDEREN.Networking;

[MemoryPackable]
public partial class PlayerInfo
{
    [MemoryPackConstructor]
    public PlayerInfo(string name)
    {
        Name = name;
    }

    [MemoryPackInclude]
    [BrotliStringFormatter(CompressionLevel.Fastest)]
    public string Name { get; private set; }

    public void SetName(string name) => Name = name;
} 
