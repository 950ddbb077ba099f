namespace DORDEREN.Atmosphere.Rendering;

/// <summary>
/// Screen pixels per low-resolution cloud pixel, the product of the two upscaling multipliers, so
/// a GameSettings.CloudQuality converts to it by value (Low 16 is Full, 4x4; Extreme 4 is Half,
/// 2x2).
/// </summary>
public enum CloudResolution
{
    Quarter = 1,
    HalfXHalfY = 2,
    HalfXQuarterY = 3,
    Half = 4,
    Reduced = 6,
    ExtraReduced = 9,
    UltraReduced = 12,
    Full = 16,
}
