/*
 * Adds two shorthand checks for whether a ControlFrame equals Helm or Tnm.
 */
using Ellatix.Collections;

namespace DORDEREN;

public static class ControlFrameEx
{
    public static bool IsHelm(this ControlFrame frame) => frame == ControlFrame.Helm;
    public static bool IsTnm(this ControlFrame frame) => frame == ControlFrame.Tnm;
}
