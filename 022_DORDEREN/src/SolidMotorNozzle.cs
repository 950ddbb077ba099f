using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Solid-motor nozzle runtime. Uses the shared DeLaval nozzle operating curve, with
/// propellant-dependent two-phase losses derived from HCl content and applied as a
/// final scalar after the ideal DeLaval performance so that sim-to-design steady
/// coasting matches the averaged observed specific impulse. Live editor override
/// via <see cref="AreaRatioMultiplier"/> flows through to actions on next motor
/// configure.
/// </summary>
public class SolidMotorNozzle : RocketNozzle
{
    /// <summary>
    /// Minimum area ratio, scales geometry with characteristic length so surface area scales with volume
    ///
    /// Heuristic based on ideal performance was 2 (sqrt(AreaRatio)), but 3rd phase losses mean that this is actually near min threshold.
    /// </summary>
    public const float MINIMUM_AREA_RATIO = 1.2f; // empirical, good default.
    public const float DEFAULT_AREA_RATIO = 12f;

    #region Two-phase loss constants

    /// <summary>
    /// Empirical base fit: slag penalty coefficient such that the model
    /// reports ~253 s for MCPUFF balanced casting (18 % HCl, ln(AR) ≈ 2.18).
    /// </summary>
    private const float TWO_PHASE_LOSS_BASE = 0.076f;

    /// <summary>
    /// Empirical AR slope: each unit of ln(AR) increase reduces
    /// realized exit velocity by approximately this fraction. Exhaust
    /// cools from contact-plasma temperatures and the particulate shock-
    /// deceleration mechanism strengthens at higher ARs.
    /// </summary>
    private const float TWO_PHASE_LOSS_PER_LN_AR   = 0.046f;

    #endregion

    /// <summary>
    /// Runtime-derived nozzle geometry reference. Live data. Editor tunable area ratio via <see cref="DeLavalNozzleConfig.AreaRatio"/>. Initial is loaded from consituitent propellant mass fractions.
    /// </summary>
    public DeLavalNozzleConfig Config;

    public float _fxExitRadius;

    private readonly SolidMotorNozzleTemplate _template;

    /// <summary>
    /// Authored area ratio multiplier from the cast <c>Library.csv</c>.
    /// Used as the reset baseline and as the value comparator inside
    /// <see cref="GetSaveData"/>.
    /// </summary>
    public float AuthoredAreaRatioMultiplier => _authoredAreaRatioMultiplier;

    /// <summary>
    /// Both the baseline and the live value are set, so GetSaveData skips the module until the user
    /// edits it.
    /// </summary>
    public void SetAuthoredAreaRatioMultiplier(float multiplier)
    {
        _authoredAreaRatioMultiplier = multiplier;
        AreaRatioMultiplier = multiplier;
    }

    /// <summary>
    /// Live-mutable area ratio multiplier. Editor reads/writes this.
    /// On simulation init, the live value comes from save data (if user
    /// adjusted) or the authored default.
    /// </summary>
    public float AreaRatioMultiplier = 1.0f;
    private float _authoredAreaRatioMultiplier = 1.0f;

    /// <summary>
    /// Live two-phase efficiency, recomputed by <see cref="RefreshTwoPhaseEfficiency"/>.
    /// </summary>
    public float TwoPhaseEfficiency = 1.0f;

    public SolidMotorNozzle(string templateId, SolidMotorNozzleTemplate template, in DeLavalNozzleConfig config, float fxExitRadius)
        : base(templateId)
    {
        _template = template;
        this.Config = config;
        this._fxExitRadius = fxExitRadius;
    }
    /// <summary>
    /// Dividing the exit area by the multiplier gives the throat sizing area. Example: exit 0.12 m²
    /// with multiplier 1.2 gives 0.1 m².
    /// </summary>
    public float ThroatSizingArea => Config.ExitArea / AreaRatioMultiplier;

    public override void SetScale(in ScaleFactors scale)
    {
        // Exit area scales by the area factor and the effect radius by the linear factor, both
        // from authored values, so repeated calls do not compound.
        var scaledExitArea = _template.ComputeAuthoredExitArea() * (float)scale.Area;
        Config.ExitArea = scaledExitArea;
        // The throat is always re-derived as exit/DEFAULT_AREA_RATIO, so each rescale resets
        // AreaRatio to 12. Example: exit 0.12 m² gives throat 0.01 m².
        Config.ThroatArea = scaledExitArea / DEFAULT_AREA_RATIO;
        _fxExitRadius = _template.ComputeAuthoredFxExitRadius() * (float)scale.Scale;
    }

    /// <summary>
    /// Live-derived area ratio = exit area / throat area.
    /// </summary>
    public float AreaRatio => Config.ExitArea / Config.ThroatArea;

    /// <summary>
    /// Per-instance area ratio override round-trips via save data.
    /// </summary>
    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states) {
        // Only save if user moved area ratio cursor
        if (AreaRatioMultiplier.Equals(_authoredAreaRatioMultiplier))
            return null;
        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            AreaRatioMultiplier = AreaRatioMultiplier
        };
    }

    /// <summary>
    /// A direct cast, so save data of any other type throws InvalidCastException.
    /// </summary>
    public override void ApplySaveData(ModuleBase.SaveDataBase saveDataBase, ModuleStateList states) =>
        AreaRatioMultiplier = ((SaveData)saveDataBase).AreaRatioMultiplier;

    /// <summary>
    /// Condensed-phase mass fraction of the owning motor's exhaust reaction.
    /// </summary>
    public float ExhaustCondensedFraction => ((FixedReaction)((SolidMotor)this.Rocket.Core).Reaction).CondensedMassFraction;

    /// <summary>
    /// Recompute the live <see cref="TwoPhaseEfficiency"/> from
    /// <see cref="ExhaustCondensedFraction"/> and the current area ratio.
    /// </summary>
    public void RefreshTwoPhaseEfficiency()
    {
        // The penalty grows with the condensed-phase fraction and with ln(AreaRatio). Example:
        // fraction 0.18, ln(AR) = 2.18 gives 0.18 · (0.076 + 0.046 · 2.18) ≈ 0.032, so efficiency
        // is about 0.968.
        var corePenalty = ExhaustCondensedFraction
            * (TWO_PHASE_LOSS_BASE + TWO_PHASE_LOSS_PER_LN_AR * MathF.Log(AreaRatio));
        // Clamped to [0.5, 1]. Area ratios below 1 make the log negative and can push the raw
        // value above 1.
        TwoPhaseEfficiency = Math.Clamp(1.0f - corePenalty, 0.5f, 1.0f);
    }

    #region RocketNozzle overrides

    public override float FxExitRadius => _fxExitRadius;
    public override float ThroatArea => Config.ThroatArea;

    public override NozzleConditions ComputeConditions(GasProperties gas, GasConditions coreConditions) =>
        Config.ComputeConditions(gas, coreConditions);

    /// <summary>
    /// Ideal DeLaval performance with <c>ActualExhaustVelocity</c> scaled by
    /// two-phase efficiency.
    /// </summary>
    public override NozzlePerformance ComputePerformance(in NozzleConditions nozzleConditions, float ambientPressure)
    {
        var basePerf = Config.ComputePerformance(nozzleConditions, ambientPressure);
        // Only the exhaust velocity is scaled. TwoPhaseEfficiency must be refreshed after any area
        // ratio change, or the old value is applied.
        basePerf.ActualExhaustVelocity *= TwoPhaseEfficiency;
        return basePerf;
    }

    /// <summary>
    /// Uses the live area ratio, so it follows the current throat and exit areas.
    /// </summary>
    public override float ComputeDesignMach(GasProperties gas) => RocketDesign.SolveMachNumberFromAreaRatio(gas, AreaRatio);

    #endregion

    #region Save data

    [XmlType(TypeName = nameof(SolidMotorNozzle) + "Data")]
    public class SaveData : SaveDataBase
    {
        /// <summary>
        /// Editor area ratio multiplier.
        /// </summary>
        [XmlAttribute]
        public float AreaRatioMultiplier = 1.0f;

        public override void OnDataLoad(Mod mod)
        {
        }
    }

    #endregion
}
