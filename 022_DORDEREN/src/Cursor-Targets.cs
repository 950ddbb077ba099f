/*
 * Holds the cursor's screen position and input ray. SetScreenPosition records a move against the
 * position last committed by UpdateLastPosition, which also clears the moved flag. UpdateInputRay
 * recasts the ray through a camera.
 */
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Mouse position tracking and the input ray through it.
/// </summary>
public static partial class Cursor
{
    public static double2 ScreenPosition => _screenPosition;

    public static double2 LastScreenPosition => _lastScreenPosition;

    public static double2 ScreenDelta => _screenDelta;

    public static bool HasCursorMoved => _hasCursorMoved;

    public static Ray InputRay => _inputRay;

    public static void SetScreenPosition(double2 inPosition)
    {
        _screenPosition = inPosition;
        // Last minus current: moving from (10,10) to (13,10) gives (-3,0).
        _screenDelta = _lastScreenPosition - _screenPosition;
        _hasCursorMoved = true;
    }

    public static void UpdateLastPosition()
    {
        _lastScreenPosition = ScreenPosition;
        _hasCursorMoved = false;
    }

    /// <summary>
    /// A null camera leaves a default ray.
    /// </summary>
    public static void UpdateInputRay(Camera inCamera) => _inputRay = inCamera?.ScreenToEgoRay(ScreenPosition) ?? default(Ray);
}
