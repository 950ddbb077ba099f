/*
 * EVA actions: view mode, direct mode, Rcs, manual trim and rate trim.
 */
namespace DORDEREN;

public enum KittenEvaAction
{
    ViewMode,
    DirectMode,
    Rcs,
    ManualTrim,
    RateTrim
}
