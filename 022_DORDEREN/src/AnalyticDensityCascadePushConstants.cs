/*
 * Eight unpadded bytes: a resource frame index, then a cascade number.
 */
using System.Runtime.InteropServices;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AnalyticDensityCascadePushConstants
{
    public int ResourceFrameIndex;

    public int Cascade;
}
