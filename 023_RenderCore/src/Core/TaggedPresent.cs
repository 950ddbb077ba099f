namespace Core;

/// <summary>
/// A traced present: an opaque Id chosen by the caller that identifies the frame,
/// plus the input-tick timestamp of the input state being presented.
/// </summary>
public struct TaggedPresent {
    /// <summary>
    /// Opaque to this type; only the caller gives it meaning.
    /// </summary>
    public nint Id;
    public long InputTicks;
}
