using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Represents parts that can be enabled or disabled.
/// </summary>
public interface IEnable
{
    /// <summary>
    /// True if the part is currently enabled.
    /// </summary>
    public bool IsEnabled { get; }

    /// <summary>
    /// Enables or disables the part.
    /// </summary>
    /// <param name="enabled">True to enable the part, false to disable it.</param>
    public void SetIsEnabled(bool enabled);

    /// <summary>
    /// Enables the part.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Enable() => SetIsEnabled(true);

    /// <summary>
    /// Disables the part.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Disable() => SetIsEnabled(false);

    /// <summary>
    /// Toggles the part's enabled state.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ToggleIsEnabled() => SetIsEnabled(!IsEnabled);
}
