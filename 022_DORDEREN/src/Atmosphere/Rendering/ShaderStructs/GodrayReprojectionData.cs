using System.Runtime.InteropServices;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// Per-viewport godray reprojection block; the renderer only takes its stride so far.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GodrayReprojectionData;
