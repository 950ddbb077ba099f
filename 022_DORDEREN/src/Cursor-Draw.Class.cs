using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Cursor position and input ray state.
/// </summary>
public static partial class Cursor
{
    /// <summary>
    /// Current cursor screen position.
    /// </summary>
    private static double2 _screenPosition;

    /// <summary>
    /// Cursor screen position as of the last <see cref="UpdateLastPosition"/> call.
    /// </summary>
    private static double2 _lastScreenPosition;

    /// <summary>
    /// Difference between the last recorded position and the current one.
    /// </summary>
    private static double2 _screenDelta;

    /// <summary>
    /// Whether the cursor moved since the last recorded position.
    /// </summary>
    private static bool _hasCursorMoved;

    /// <summary>
    /// Ego-space ray through the cursor position.
    /// </summary>
    private static Ray _inputRay;
}
