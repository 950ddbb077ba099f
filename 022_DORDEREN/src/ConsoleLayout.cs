/*
 * Immutable value type that holds the position and size of a console window and of its titlebar,
 * body and footer regions, each as a float2 set once through the primary constructor.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public readonly struct ConsoleLayout(
    float2 windowPos, float2 windowSize, float2 titlebarPos, float2 titlebarSize, float2 bodyPos, float2 bodySize, float2 footerPos,
    float2 footerSize)
{
    public readonly float2 WindowPos = windowPos;
    public readonly float2 WindowSize = windowSize;
    public readonly float2 TitlebarPos = titlebarPos;
    public readonly float2 TitlebarSize = titlebarSize;
    public readonly float2 BodyPos = bodyPos;
    public readonly float2 BodySize = bodySize;
    public readonly float2 FooterPos = footerPos;
    public readonly float2 FooterSize = footerSize;
}
