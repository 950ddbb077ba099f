namespace Ellatix.FmodApi;

/// <summary>
/// Advanced system settings. Only the leading size field is mapped; the native side reads the
/// struct's layout from it.
/// </summary>
public struct AdvancedSettings
{
    public int CbSize;
}
