using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace Ellatix.Monitor.Common;

/// <summary>
/// Turns a <see cref="CrashTailRing"/> file into a plain text log file that
/// can be reviewed after the process under observation is gone.
/// </summary>
public static class CrashTailSnapshot
{
    /// <summary>The file is missing or has a bad header.</summary>
    public const int NoTail = -1;

    /// <summary>The file could not be opened or read.</summary>
    public const int SnapshotFailed = -2;

    /// <param name="ringPath">A shared-memory ring file, possibly still being written.</param>
    /// <param name="outputPath">The plain text log file to create, e.g. <c>Ellatix.Monitor.log</c>.</param>
    /// <returns>
    /// The number of lines written; 0 when the ring holds no line;
    /// <see cref="NoTail"/> when the file is missing or not a valid ring;
    /// <see cref="SnapshotFailed"/> when the file could not be read. Never throws.
    /// </returns>
    public static int TryWrite(string ringPath, string outputPath)
    {
        try
        {
            // A missing file is reported as no tail, not as a failure.
            if (!File.Exists(ringPath))
                return NoTail;

            // FileShare.ReadWrite: the producer may still hold the file open.
            using var stream = new FileStream(ringPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Capacity 0 maps the whole existing file, so its size comes from the producer.
            using var file = MemoryMappedFile.CreateFromFile(
                stream,
                mapName: null,
                0,
                MemoryMappedFileAccess.Read,
                HandleInheritability.None,
                leaveOpen: false);
            using var accessor = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            // Any other magic, including the zero written on clean exit, means no usable tail.
            if (accessor.ReadInt64(0) != CrashTailRing.Magic || accessor.ReadInt32(8) != CrashTailRing.Version)
                return NoTail;

            int slotCount = accessor.ReadInt32(12);
            int slotSize = accessor.ReadInt32(16);
            // The header is not trusted: a slot must be larger than its own header for the buffer
            // below to have room.
            if (slotCount <= 0 || slotSize <= CrashTailRing.SlotHeaderSize)
                return NoTail;

            var slots = new List<(long Sequence, string Text)>(slotCount);
            var buffer = new byte[slotSize - CrashTailRing.SlotHeaderSize];

            for (int index = 0; index < slotCount; index++)
            {
                // Slot index 2 with size 4096 starts at 64 + 2 * 4096 = 8256.
                long slotOffset = CrashTailRing.HeaderSize + ((long)index * slotSize);

                long sequence = accessor.ReadInt64(slotOffset);
                // Sequence 0 marks a slot that was never written.
                if (sequence <= 0)
                    continue;

                // The sequence is read before the length and payload; the barrier keeps those
                // reads from moving ahead of it.
                Thread.MemoryBarrier();

                int length = accessor.ReadInt32(slotOffset + 8);
                // An out-of-range length is treated as torn and skipped instead of failing the
                // whole snapshot.
                if (length <= 0 || length > buffer.Length)
                    continue;

                accessor.ReadArray(slotOffset + CrashTailRing.SlotHeaderSize, buffer, 0, length);

                // The payload reads must finish before the sequence is re-read for the check
                // below.
                Thread.MemoryBarrier();

                // A changed sequence means the payload was overwritten while reading.
                if (accessor.ReadInt64(slotOffset) != sequence)
                    continue;

                slots.Add((sequence, Encoding.UTF8.GetString(buffer, 0, length)));
            }

            // Sequence order is the log order.
            slots.Sort(static (a, b) => a.Sequence.CompareTo(b.Sequence));

            // With no valid slot, no output file is created.
            if (slots.Count == 0)
                return 0;

            string tailName = Path.GetFileNameWithoutExtension(ringPath);
            using var output = File.CreateText(outputPath);
            output.WriteLine($"[Ellatix.Monitor] the most recent {slots.Count} log lines - full history in {tailName}");
            foreach (var (_, text) in slots)
                output.WriteLine(text);
            return slots.Count;
        }
        catch (Exception)
        {
            // Every error, including output write failures, maps to one code, so the method never
            // throws.
            return SnapshotFailed;
        }
    }
}
