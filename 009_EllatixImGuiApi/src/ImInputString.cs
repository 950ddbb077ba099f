using System.Text;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The editable text of an InputText: a zero-terminated UTF-8 buffer of a fixed capacity that the
/// native side edits in place.
/// </summary>
public sealed class ImInputString
{
    public ImInputString(int maxLength, string? text = null)
    {
        // One byte more for the terminating zero; text longer than the capacity is cut.
        Buffer = new byte[maxLength + 1];
        if (text is not null)
            Encoding.UTF8.GetBytes(text.AsSpan(0, Math.Min(text.Length, maxLength)), Buffer.AsSpan(0, maxLength));
    }

    public byte[] Buffer { get; }

    public override string ToString()
    {
        var length = Array.IndexOf(Buffer, (byte)0);
        return Encoding.UTF8.GetString(Buffer, 0, length < 0 ? Buffer.Length : length);
    }
}
