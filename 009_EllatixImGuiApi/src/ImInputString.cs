using System.Text;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The editable text of an InputText: a zero-terminated UTF-8 buffer of a fixed capacity that the
/// native side edits in place.
/// </summary>
public sealed class ImInputString
{
    public ImInputString(int maxLength, ImString text = default)
    {
        // One byte more for the terminating zero.
        Buffer = new byte[maxLength + 1];
        SetValue(text);
    }

    public byte[] Buffer { get; }

    /// <summary>
    /// Replaces the text; text longer than the capacity is cut.
    /// </summary>
    public void SetValue(ImString text)
    {
        var bytes = text.AsSpan();
        bytes = bytes[..Math.Min(bytes.Length, Buffer.Length - 1)];
        Buffer.AsSpan().Clear();
        bytes.CopyTo(Buffer);
    }

    public override string ToString()
    {
        var length = Array.IndexOf(Buffer, (byte)0);
        return Encoding.UTF8.GetString(Buffer, 0, length < 0 ? Buffer.Length : length);
    }
}
