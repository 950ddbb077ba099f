using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace Ellatix.Monitor.Common;

/// <summary>
/// A ring of log tails in one shared-memory file. The producer (the process
/// being traced) writes each complete line into a slot; a consumer in a
/// separate process, also after the producer crashed, reads the slots and
/// re-validates each sequence, discarding anything torn. The file is kept
/// when preserved or on a crash; a clean exit zeroes the magic and removes it.
/// </summary>
internal sealed class CrashTailRing : IDisposable
{
    // ASCII "BMBRTAIL", little-endian in the first eight bytes.
    internal const long Magic = 0x4C49_4154_5242_4D42L;
    /// <summary>
    /// Written at offset 8; the snapshot reader rejects any other value.
    /// </summary>
    internal const int Version = 1;
    internal const int HeaderSize = 64;
    internal const int SlotHeaderSize = 12;
    internal const int DefaultSlotCount = 1024;
    internal const int DefaultSlotSize = 4096;
    private static ReadOnlySpan<byte> TruncatedMarker => " [truncated]"u8;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _accessor;
    private readonly int _slotCount;
    private readonly int _slotSize;
    private long _sequence;
    private int _disposed;
    private volatile bool _preserve;

    /// <summary>The ring file, consumable by other processes.</summary>
    public string FilePath { get; }

    /// <summary>The most recently published sequence number.</summary>
    public long Sequence => Interlocked.Read(ref _sequence);

    public int SlotCount => _slotCount;

    public int SlotSize => _slotSize;

    public CrashTailRing(string filePath, int slotCount = DefaultSlotCount, int slotSize = DefaultSlotSize)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(slotCount, 1);
        // A slot must hold its 12-byte header, the truncation marker and at least one payload
        // byte; with the marker's 12 bytes that is at least 25.
        ArgumentOutOfRangeException.ThrowIfLessThan(slotSize, SlotHeaderSize + TruncatedMarker.Length + 1);
        FilePath = filePath;
        _slotCount = slotCount;
        _slotSize = slotSize;

        // FileMode.Create truncates any earlier ring at this path; FileShare.ReadWrite lets a
        // consumer open it while this process writes.
        var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        // With the defaults this is 64 + 1024 * 4096 = 4,194,368 bytes; the long cast keeps large
        // counts from overflowing int.
        long capacity = HeaderSize + ((long)slotCount * slotSize);
        _file = MemoryMappedFile.CreateFromFile(
            stream,
            mapName: null,
            capacity,
            MemoryMappedFileAccess.ReadWrite,
            HandleInheritability.None,
            leaveOpen: false);
        _accessor = _file.CreateViewAccessor();

        // Header layout: magic at 0, version at 8, slot count at 12, slot size at 16; the rest of
        // the 64 bytes stays zero.
        _accessor.Write(0, Magic);
        _accessor.Write(8, Version);
        _accessor.Write(12, slotCount);
        _accessor.Write(16, slotSize);
    }

    /// <summary>
    /// Keeps the file on dispose for offline reading.
    /// </summary>
    public void Preserve() => _preserve = true;

    public void Dispose()
    {
        // Only the first call proceeds, so repeated or concurrent disposal never touches a
        // disposed accessor.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        if (!_preserve)
        {
            // Clean exit: zero the magic.
            try
            {
                // Zeroing the magic first makes the file read as no tail even if the delete below
                // fails.
                _accessor.Write(0, 0L);
                _accessor.Flush();
            }
            catch (Exception)
            {
                // Best effort. A failure here cannot fail the process.
            }
        }

        // The view and map are released before deleting, since a mapped file may not be deletable
        // while open.
        _accessor.Dispose();
        _file.Dispose();

        if (_preserve)
            return;

        // Delete the producer's mapped file.
        try
        {
            // Delete failures are ignored; the zeroed magic already marks the file as empty.
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
