namespace Render;

public static partial class HdrOutput {
	/// <summary>The surface offered an scRGB format at the last selection.</summary>
	public static bool ScrgbSupported => _scrgbSurfaceFormat is not null;

	/// <summary>The surface offered an HDR10 format at the last selection.</summary>
	public static bool Hdr10Supported => _hdr10SurfaceFormat is not null;
}
