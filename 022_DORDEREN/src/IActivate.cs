using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Represents parts that can be activated or deactivated.
/// </summary>
public interface IActivate : IPartParent
{
    /// <summary>
    /// True if the part is currently active.
    /// </summary>
    public bool IsActive { get; }

    /// <summary>
    /// Activates or deactivates the part.
    /// </summary>
    /// <param name="vehicle">The vehicle in which this part belongs.</param>
    /// <param name="activationState">True to activate the part, false o deactivate it.</param>
    public void SetIsActive(Vehicle vehicle, bool activationState);

    /// <summary>
    /// Activates the part associated with the specified vehicle.
    /// </summary>
    /// <param name="vehicle">The vehicle containing the part to be activated. Cannot be null.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Activate(Vehicle vehicle) => SetIsActive(vehicle, true);

    /// <summary>
    /// Deactivates the part within the specified vehicle, stopping any active systems or processes associated with
    /// it.
    /// </summary>
    /// <param name="vehicle">The vehicle containing the part to deactivate.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Deactivate(Vehicle vehicle) => SetIsActive(vehicle, false);

    /// <summary>
    /// Toggles the activation state for the specified vehicle.
    /// </summary>
    /// <param name="vehicle">The vehicle for which to toggle the activation state. Cannot be null.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ToggleIsActive(Vehicle vehicle) => SetIsActive(vehicle, !IsActive);
}
