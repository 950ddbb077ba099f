using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;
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
    /// Publishes one complete line into the next slot, over the oldest once the ring is full. A
    /// line longer than a slot keeps its start and ends in " [truncated]". The slot's sequence is
    /// zeroed while its length and payload change and set last, so a reader that finds the
    /// sequence it read first still there afterwards has read the whole line (see
    /// <see cref="CrashTailSnapshot"/>). Does nothing once disposed.
    /// </summary>
    public void Write(string line)
    {
        int payloadSize = _slotSize - SlotHeaderSize;
        byte[] bytes = Encoding.UTF8.GetBytes(line);
        int length = bytes.Length;
        if (length > payloadSize)
        {
            // Cut at a character boundary (not inside a UTF-8 sequence) with room for the marker.
            length = payloadSize - TruncatedMarker.Length;
            while (length > 0 && (bytes[length] & 0xC0) == 0x80)
                length--;
            Array.Resize(ref bytes, length + TruncatedMarker.Length);
            TruncatedMarker.CopyTo(bytes.AsSpan(length));
            length = bytes.Length;
        }

        lock (_accessor)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Sequences start at 1: 0 marks a slot never written (or being written).
            long sequence = _sequence + 1;
            long slotOffset = HeaderSize + ((sequence - 1) % _slotCount) * _slotSize;
            _accessor.Write(slotOffset, 0L);
            Thread.MemoryBarrier();
            _accessor.Write(slotOffset + 8, length);
            _accessor.WriteArray(slotOffset + SlotHeaderSize, bytes, 0, length);
            Thread.MemoryBarrier();
            _accessor.Write(slotOffset, sequence);
            Interlocked.Exchange(ref _sequence, sequence);
        }
    }

    /// <summary>
    /// Keeps the file on dispose for offline reading.
    /// </summary>
    public void Preserve() => _preserve = true;

    public void Dispose()
    {
        // Only the first call proceeds, so repeated or concurrent disposal never touches a
        // disposed accessor.
        // The lock waits out a Write in progress, which checks _disposed under it.
        lock (_accessor)
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
        }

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
