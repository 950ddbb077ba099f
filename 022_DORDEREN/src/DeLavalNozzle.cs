/*
 * Nozzle geometry lives in a config struct that does the flow and performance maths, while the
 * template holds the authored geometry. SetScale rebuilds the exit area, throat area and effects
 * radius from the template, and the design Mach comes from the template's area ratio rather than
 * the scaled config areas.
 */
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class DeLavalNozzle : RocketNozzle
{
    public DeLavalNozzleConfig Config;

    public float _fxExitRadius;
    private readonly DeLavalNozzleTemplate _template;

    public DeLavalNozzle(string templateId, DeLavalNozzleTemplate template, in DeLavalNozzleConfig config, float fxExitRadius)
        : base(templateId)
    {
        _template = template;
        Config = config;
        _fxExitRadius = fxExitRadius;
    }

    public override void SetScale(in ScaleFactors scale)
    {
        Config.ExitArea = _template.ComputeAuthoredExitArea() * (float)scale.Area;
        // Must run after the exit area is set. Example: exit 2 m² with area ratio 40 gives a
        // throat of 0.05 m².
        Config.ThroatArea = ComputeThroatArea(Config.ExitArea, (float)_template.AreaRatio);
        // Radius uses the linear scale; the areas above use the area scale.
        _fxExitRadius = _template.ComputeAuthoredFxExitRadius() * (float)scale.Scale;
    }

    /// <summary>
    /// A non-positive ratio makes the throat equal to the exit area.
    /// </summary>
    public static float ComputeThroatArea(float exitArea, float areaRatio) =>
        areaRatio > 0f ? exitArea / areaRatio : exitArea;

    public override float FxExitRadius => _fxExitRadius;

    public override float ThroatArea => Config.ThroatArea;

    public override NozzleConditions ComputeConditions(GasProperties gas, GasConditions coreConditions)
        => Config.ComputeConditions(gas, coreConditions);

    public override NozzlePerformance ComputePerformance(in NozzleConditions nozzleConditions, float ambientPressure)
        => Config.ComputePerformance(nozzleConditions, ambientPressure);

    public override float ComputeDesignMach(GasProperties gas)
        => RocketDesign.SolveMachNumberFromAreaRatio(gas, (float)_template.AreaRatio);
}
