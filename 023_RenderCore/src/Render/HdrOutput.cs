using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace Render;

/// <summary>
/// High dynamic range presentation for the Vulkan path.
///
/// The scene image is scaled for scRGB output (<see cref="ScrgbPaperWhite"/>), and the UI renders
/// into its own target. The HDR color space of the swapchain is picked from what the surface offers:
/// scRGB (extended sRGB, half float) or HDR10 (ST.2084, 10-bit). scRGB is the fallback when the
/// preferred format is not offered and both exist. HDR10 swapchains also get static mastering
/// metadata for the nominal display.
/// </summary>
public static partial class HdrOutput {
	/// <summary>
	/// Request for this session. Decided by the player setting, resolved where a concrete monitor
	/// exists (initial creation, resize recreation). HDR applies at that monitor's next
	/// swapchain recreation (resize or monitor change).
	/// </summary>
	public static void Request(bool requested, HdrFormat preferredFormat) {
		_requested = requested;
		_preferredFormat = preferredFormat;
	}

	/// <summary>A supported HDR format is offered for the surface.</summary>
	public static bool SurfaceSupported => ScrgbSupported || Hdr10Supported;

	/// <summary>HDR is requested and the selected swapchain provides a supported format.</summary>
	public static bool Active { get; private set; }

	/// <summary>Output format negotiated for the active swapchain.</summary>
	public static HdrFormat ActiveFormat { get; private set; }

	/// <summary>Luminance of diffuse white, nits. 200 is the SDR-brightness comfort default.</summary>
	public static float PaperWhiteNits { get; set; } = 200f;

	/// <summary>
	/// Display peak, nits. Declared as mastering metadata for HDR10 swapchains.
	/// </summary>
	public static float PeakNits { get; set; } = 1000f;

	/// <summary>
	/// Compares the currently chosen format against the active one, with null meaning SDR, so a
	/// changed request can be detected before the swapchain is recreated.
	/// </summary>
	internal static bool RequestMatchesSwapchain => ChooseFormat() == (Active ? ActiveFormat : default(HdrFormat?));

	/// <summary>
	/// Linear (not perceptual) paper-white scale for the scRGB normalization pass, which also folds
	/// the 80-nit reference out: output = scene * scale -> linear Rec.709 * 80 nits =
	/// scene * paperWhite nits. Zero when scRGB isn't the active format, which callers use as
	/// "the normalization pass must not run".
	/// </summary>
	public static float ScrgbPaperWhite => Active && ActiveFormat == HdrFormat.Scrgb ? PaperWhiteNits / SCRGB_REFERENCE_NITS : 0f;

	/// <summary>Scene buffer format (linear, RGBA half float).</summary>
	public const VkFormat SCENE_FORMAT = VkFormat.R16G16B16A16Sfloat;

	/// <summary>UI buffer format (8-bit, alpha for compositing).</summary>
	public const VkFormat UI_FORMAT = VkFormat.B8G8R8A8Unorm;

	/// <summary>
	/// scRGB swapchain format.
	/// </summary>
	public const VkFormat SCRGB_FORMAT = VkFormat.R16G16B16A16Sfloat;

	/// <summary>scRGB reference luminance, nits. Value 1.0 scRGB = 80 nits.</summary>
	public const float SCRGB_REFERENCE_NITS = 80f;

	static bool _instanceSupported;
	static bool _metadataSupported;

	// What the player setting asked for this session. Decided where a concrete monitor exists
	// (initial creation, resize recreation), so none has to be picked blind up front.
	static bool _requested;
	static HdrFormat _preferredFormat;
	static VkSurfaceFormatKHR? _scrgbSurfaceFormat;
	static VkSurfaceFormatKHR? _hdr10SurfaceFormat;

	internal static void AddDeviceExtensions(PhysicalDevice physicalDevice, HashSet<string> deviceExtensions) {
		_metadataSupported = physicalDevice.SupportsExtension("VK_EXT_hdr_metadata");
		if (_metadataSupported)
			deviceExtensions.Add("VK_EXT_hdr_metadata");
	}

	/// <summary>
	/// The swapchain's surface format for this session's request, if any is offered.
	/// </summary>
	internal static VkSurfaceFormatKHR? SelectSurfaceFormat(ReadOnlySpan<VkSurfaceFormatKHR> surfaceFormats) {
		// Both are cleared first so formats from a previous surface never carry over; with no
		// instance support nothing is offered and SDR is chosen.
		_scrgbSurfaceFormat = null;
		_hdr10SurfaceFormat = null;
		if (_instanceSupported) {
			foreach (var surfaceFormat in surfaceFormats) {
				switch (surfaceFormat.Format) {
					case VkFormat.A2R10G10B10UnormPack32 when surfaceFormat.ColorSpace == VkColorSpaceKHR.Hdr10St2084EXT:
					case VkFormat.A2B10G10R10UnormPack32 when surfaceFormat.ColorSpace == VkColorSpaceKHR.Hdr10St2084EXT:
						// Among HDR10 formats A2B10G10R10 wins if offered; otherwise the first
						// A2R10G10B10 entry seen is kept.
						if (_hdr10SurfaceFormat is null || surfaceFormat.Format == VkFormat.A2B10G10R10UnormPack32)
							_hdr10SurfaceFormat = surfaceFormat;
						break;
					case VkFormat.R16G16B16A16Sfloat when surfaceFormat.ColorSpace == VkColorSpaceKHR.ExtendedSrgbNonLinearEXT:
						_scrgbSurfaceFormat ??= surfaceFormat;
						break;
				}
			}
		}

		DefaultCategory.Log.Info($"HDR formats offered: scRGB {ScrgbSupported}, HDR10 {_hdr10SurfaceFormat?.Format.ToString() ?? "no"}");

		var format = ChooseFormat();
		// Active is false whenever HDR was not requested or no offered format matches;
		// ActiveFormat then keeps its last value and must be read only together with Active.
		Active = format.HasValue;
		if (format.HasValue)
			ActiveFormat = format.Value;

		return format switch {
			HdrFormat.Scrgb => _scrgbSurfaceFormat,
			HdrFormat.Hdr10 => _hdr10SurfaceFormat,
			_ => default
		};
	}

	/// <summary>Sets static HDR10 mastering metadata on the swapchain when HDR10 is active.</summary>
	internal static void ApplyMetadata(Device device, VkSwapchainKHR swapchain) {
		if (!_metadataSupported || !Active || ActiveFormat != HdrFormat.Hdr10)
			return;

		// Primaries are Rec.2020 and the white point is D65. Content light levels use PeakNits
		// directly, and frame-average level 0 leaves it unspecified.
		var metadata = new VkHdrMetadataEXT {
			DisplayPrimaryRed = new VkXYColorEXT { X = 0.708f, Y = 0.292f },
			DisplayPrimaryGreen = new VkXYColorEXT { X = 0.170f, Y = 0.797f },
			DisplayPrimaryBlue = new VkXYColorEXT { X = 0.131f, Y = 0.046f },
			WhitePoint = new VkXYColorEXT { X = 0.3127f, Y = 0.3290f },
			MaxLuminance = PeakNits,
			MinLuminance = 0f,
			MaxContentLightLevel = PeakNits,
			MaxFrameAverageLightLevel = 0f
		};
		device.SetHdrMetadataEXT([swapchain], [metadata]);
	}

	static HdrFormat? ChooseFormat() {
		if (!_requested)
			return null;

		// The preferred format wins when offered; otherwise scRGB is tried before HDR10.
		return _preferredFormat switch {
			HdrFormat.Scrgb when ScrgbSupported => HdrFormat.Scrgb,
			HdrFormat.Hdr10 when Hdr10Supported => HdrFormat.Hdr10,
			_ when ScrgbSupported => HdrFormat.Scrgb,
			_ when Hdr10Supported => HdrFormat.Hdr10,
			_ => null,
		};
	}
}
