/*
 * Extension to a KeyframeAnimationModule: updated with time, parent body and physics states, saved
 * and loaded with the module's data, and able to draw menu info.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IKeyframeAnimationExtension
{
    doubleQuat? Rotation { get; }
    bool IsAnimating { get; }
    void Update(KeyframeAnimationModule module, float timeCurrent, IParentBody parentBody, ReadOnlyPhysicsStates states, double deltaTime);
    void OnSave(KeyframeAnimationModule.SaveData data);
    void OnLoad(KeyframeAnimationModule.SaveData data, KeyframeAnimationModule module);
    void DrawMenuInfo();
}
