/*
 * Tags a glTF asset's use: blink animation or helmet mask animation.
 */
namespace DORDEREN;

public enum Gltf2Usage
{
    BlinkAnimation,
    HelmetMaskAnimation
}
