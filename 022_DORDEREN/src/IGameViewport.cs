/*
 * Two viewport interfaces: one exposes hover and menu-bar state, an ImGui id, an IvaAudio value,
 * cameras, camera controllers and camera-mode switching. The other sets hover and menu-bar state
 * and resets to defaults.
 */
using System;

namespace DORDEREN;

public interface IGameViewport : IViewport, IDisposable
{
    ViewportPartPicker PartPicker { get; }

    bool Hovered { get; }

    bool MenuBarInUse { get; }

    uint ImGuiId { get; set; }

    void DrawImGui();

    float IvaAudio { get; }

    BiomeSoundController BiomeSoundController { get; }

    Camera BaseCamera { get; }

    Camera MapCamera { get; }

    FlyController FlyController { get; }

    OrbitController OrbitController { get; }

    MapController MapController { get; }

    IVAController IvaController { get; }

    FixedController FixedController { get; }

    Controller GetActiveController();

    bool NextCameraMode();

    void SetCameraMode(CameraMode inMode);

    void SetName(string inName);
}

public interface IGameViewportLifecycle
{
    void ResetToDefaults();

    void SetHovered(bool inValue);

    void SetMenuBarInUse(bool inValue);
}
