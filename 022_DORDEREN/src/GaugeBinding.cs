/*
 * Gauge bindings turn live flight values and button state into one uint2 per gauge element. For
 * digit bindings, bits 0–2 of the first word select a mode: 0 value, 1 sign, 2 unit, 3 time unit,
 * 4 disabled, 5 distance unit. Digit bindings pick a DigitRoller from Program by Bind and read the
 * digit at Index. The value-style modes also pack the roller's roll state, so a digit can sit part
 * way between glyphs. Button bindings track press and hover per frame, play sounds and raise
 * OnActivated, repeating while held when Repeat is set.
 */
using System;
using System.Xml.Serialization;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public abstract class GaugeBinding
{
    public const int CHAR_MINUS = 36;
    public const int CHAR_DOT = 37;
    public const int CHAR_SLASH = 38;
    public const int CHAR_PLUS = 40;
    public const int CHAR_SKIP = 63;
    public const int CHAR_SPACE = 39;

    public abstract uint2 PackData();

    public abstract void DrawEditor();

    /// <summary>
    /// Hook for derived bindings to precompute data once loading finishes; GaugeDigitUnitBinding
    /// builds its fixed word here.
    /// </summary>
    public virtual void OnDataLoad(Mod mod) { }
}

public abstract class GaugeDigitBinding : GaugeBinding
{
    [XmlAttribute("Bind")]
    public ValueBinding Bind = default;

    static readonly StringEnumCollection<ValueBinding> ValueBindingOptions = new(false);

    public override void DrawEditor() => ImGuiHelper.DrawCombo<ValueBinding>("Binding", ref Bind, ValueBindingOptions);

    /// <summary>
    /// Any Bind value without an arm throws. Indexed bindings also reach this from DrawEditor,
    /// since they read the roller's digit count.
    /// </summary>
    public DigitRoller GetRoller() => Bind switch
    {
        ValueBinding.Pitch => Program.AttitudePitch,
        ValueBinding.Yaw => Program.AttitudeYaw,
        ValueBinding.Roll => Program.AttitudeRoll,
        ValueBinding.Altitude => Program.AltitudeRoller,
        ValueBinding.PitchVel => Program.AttitudePitchVel,
        ValueBinding.RollVel => Program.AttitudeRollVel,
        ValueBinding.YawVel => Program.AttitudeYawVel,
        ValueBinding.Velocity => Program.VelocityRoller,
        ValueBinding.DeltaV => Program.DeltaVRoller,
        ValueBinding.Throttle => Program.ThrottleRoller,
        ValueBinding.PropellantMass => Program.PropellantMassRoller,
        ValueBinding.Periapsis => Program.PeriapsisRoller,
        ValueBinding.Apoapsis => Program.ApoapsisRoller,
        ValueBinding.BurnDeltaV => Program.BurnDeltaVRoller,
        ValueBinding.TimeToBurn => Program.TimeToBurnRoller,
        ValueBinding.StartBurnIn => Program.StartBurnInRoller,
        ValueBinding.BurnTime => Program.BurnTimeRoller,
        ValueBinding.TgtRelVelocity => Program.TgtRelVelocityRoller,
        ValueBinding.TgtRelDistance => Program.TgtRelDistanceRoller,
        ValueBinding.TgtClosestDistance => Program.TgtClosestDistanceRoller,
        ValueBinding.TgtClosestTime => Program.TgtClosestTimeRoller,
        ValueBinding.ThrustWeightRatio => Program.ThrustWeightRatioRoller,
        ValueBinding.ElapsedGameTimeSecs => Program.ElapsedGameTimeSecsRoller,
        ValueBinding.ElapsedGameTimeMins => Program.ElapsedGameTimeMinsRoller,
        ValueBinding.ElapsedGameTimeHours => Program.ElapsedGameTimeHoursRoller,
        ValueBinding.ElapsedGameTimeDays => Program.ElapsedGameTimeDaysRoller,
        ValueBinding.ElapsedGameTimeYears => Program.ElapsedGameTimeYearsRoller,
        ValueBinding.GameSpeed => Program.GameSpeedRoller,
        ValueBinding.BurnEditGameTime => Program.BurnEditGameTimeRoller,
        ValueBinding.BurnEditTimeTo => Program.BurnEditTimeToRoller,
        ValueBinding.BurnEditDeltaV => Program.BurnEditDeltaVRoller,
        _ => throw new NotImplementedException($"Binding '{Bind}' is not implemented for GaugeValueBinding."),
    };

    /// <summary>
    /// True when this binding's data source is unavailable — no controlled vehicle, or no planned
    /// burn for burn-editor bindings. Concrete subclasses render it as the zero pattern in their
    /// own native layout (values vs. sign packing differ).
    /// </summary>
    protected bool SourceMissing => Bind switch
    {
        ValueBinding.BurnEditGameTime or ValueBinding.BurnEditTimeTo or ValueBinding.BurnEditDeltaV => Program.ActiveBurn == null,
        _ => Program.ControlledVehicle == null,
    };
}

public abstract class GaugeIndexedDigitBinding : GaugeDigitBinding
{
    [XmlAttribute("Index")]
    public int Index = 0;

    public override void DrawEditor()
    {
        base.DrawEditor();
        // Index is bounded to 0..Digits-1 of the bound roller, so it names one of that roller's
        // digits.
        ImGuiHelper.DrawStepInt("Index", ref Index, false, 1, 10, 0, this.GetRoller().Digits - 1);
    }
}

public class GaugeValueBinding : GaugeIndexedDigitBinding
{
    protected const uint VALUE_MODE = 0u;
    protected const uint DISABLED_MODE = 4u;

    /// <summary>
    /// Word 0 holds the mode in bits 0–2 and the 16-bit roll state in bits 3–18. Word 1 holds the
    /// digits below, at and above the current one, as 6-bit fields at bits 0, 6 and 12.
    /// </summary>
    public override uint2 PackData()
    {
        uint data0 = 0;

        data0 |= VALUE_MODE;

        // With no source, every payload field stays zero and only the mode is sent.
        if (SourceMissing)
            return new uint2(data0, 0);

        var roller = GetRoller();

        if (roller.IsDisabled)
        {
            data0 = 0;
            data0 |= DISABLED_MODE;
            return new uint2(data0, 0);
        }

        var current = roller.GetCurrent(Index);

        var target = roller.GetTarget(Index);
        var state = roller.GetState(Index);

        // A digit already at its target, or with negligible motion, is snapped to state 0 so it
        // packs at the centre value.
        if (current == target || MathF.Abs(state) < 0.001f)
            state = 0;

        // State in -1..1 maps onto 0..65535 after clamping: -1 gives 0, -0.5 gives 16384, 0 gives
        // 32768 (32767.5 rounds to even), and 1 gives 65535.
        var uv = (state * 0.5f) + 0.5f;
        uv = Math.Clamp(uv, 0f, 1f);
        var stateValue = (ushort)MathF.Round(uv * 65535f);
        data0 |= (uint)(stateValue & 0xFFFF) << 3;

        uint data1 = 0;
        // Adding 9 instead of subtracting 1 keeps the result non-negative. Current 0 gives below 9
        // and above 1; current 9 gives below 8 and above 0.
        var above = (current + 1) % 10;
        var below = (current + 9) % 10;
        data1 |= (uint)(below & 0b111111);
        data1 |= (uint)(current & 0b111111) << 6;
        data1 |= (uint)(above & 0b111111) << 12;
        return new uint2(data0, data1);
    }
}

public class GaugeDigitUnitBinding : GaugeValueBinding
{
    protected const uint UNIT_MODE = 2u;

    [XmlIgnore]
    private uint _packedData;
    //PackedData layout (uint), LSB -> MSB:
    //bits [0..2]   = mode (UNIT_MODE)
    //bits [3..8]   = unit glyph (0..63)
    //bits [9..31]  = unused/reserved

    [XmlAttribute("Type")]
    public string UnitType = "M";

    /// <summary>
    /// Builds the constant unit word once, after loading; until this runs, _packedData is 0.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        uint packedData = 0;

        packedData |= UNIT_MODE;
        packedData |= (GetUnit() & 0b111111) << 3;

        _packedData = packedData;
    }

    private uint GetUnit()
    {
        // Only the first character counts: 'M' gives 22, '5' gives 5, and lowercase or any other
        // character gives 63. An empty UnitType makes Substring throw.
        var ch = UnitType.Substring(0, 1)[0];
        uint unit = ch switch
        {
            >= 'A' and <= 'Z' => (uint)(ch - 'A' + 10),
            >= '0' and <= '9' => (uint)(ch - '0'),
            _ => 0b111111,
        };

        return unit;
    }

    public override uint2 PackData()
    {
        // Checks only the roller's disabled flag, then sends the precomputed unit word with the
        // raw current digit as word 1.
        var roller = GetRoller();
        if (roller.IsDisabled)
        {
            uint data0_disabled = 0;
            data0_disabled |= DISABLED_MODE;
            return new uint2(data0_disabled, 0);
        }

        var current = roller.GetCurrent(Index);

        return new uint2(_packedData, (uint)current);
    }
}

public class GaugeDigitTimeUnitBinding : GaugeValueBinding
{
    protected const uint TIME_UNIT_MODE = 3u;

    /// <summary>
    /// Same roll-state packing as GaugeValueBinding but under mode 3. Word 1 holds the current
    /// digit's value in its low 16 bits instead of a below/current/above triplet.
    /// </summary>
    public override uint2 PackData()
    {
        uint data0 = 0;

        data0 |= TIME_UNIT_MODE;

        if (SourceMissing)
            return new uint2(data0, 0);

        var roller = GetRoller();

        if (roller.IsDisabled)
        {
            data0 = 0;
            data0 |= DISABLED_MODE;
            return new uint2(data0, 0);
        }

        var current = roller.GetCurrent(Index);

        var target = roller.GetTarget(Index);
        var state = roller.GetState(Index);

        if (current == target || MathF.Abs(state) < 0.001f)
            state = 0;

        var uv = (state * 0.5f) + 0.5f;
        uv = Math.Clamp(uv, 0f, 1f);
        var stateValue = (ushort)MathF.Round(uv * 65535f);
        data0 |= (uint)(stateValue & 0xFFFF) << 3;

        uint data1 = (uint)(current & 0xFFFF);
        return new uint2(data0, data1);
    }
}

public class GaugeDigitDistanceUnitBinding : GaugeValueBinding
{
    protected const uint UNIT_MODE = 5u;

    /// <summary>
    /// Mode 5 counterpart of the time-unit layout: identical state packing, with the current
    /// digit's value in the low 16 bits of word 1.
    /// </summary>
    public override uint2 PackData()
    {
        uint data0 = 0;

        data0 |= UNIT_MODE;

        if (SourceMissing)
            return new uint2(data0, 0);

        var roller = GetRoller();

        if (roller.IsDisabled)
        {
            data0 = 0;
            data0 |= DISABLED_MODE;
            return new uint2(data0, 0);
        }

        var current = roller.GetCurrent(Index);

        var target = roller.GetTarget(Index);
        var state = roller.GetState(Index);

        if (current == target || MathF.Abs(state) < 0.001f)
            state = 0;

        var uv = (state * 0.5f) + 0.5f;
        uv = Math.Clamp(uv, 0f, 1f);
        var stateValue = (ushort)MathF.Round(uv * 65535f);
        data0 |= (uint)(stateValue & 0xFFFF) << 3;

        uint data1 = (uint)(current & 0xFFFF);
        return new uint2(data0, data1);
    }
}

public class GaugeSignBinding : GaugeDigitBinding
{
    protected const uint SIGN_MODE = 1u;
    protected const uint DISABLED_MODE = 4u;

    /// <summary>
    /// Word 0 is sign or disabled mode, masked to three bits. Word 1 is 1 when the roller is
    /// negative, and it is filled in both modes.
    /// </summary>
    public override uint2 PackData()
    {
        int data0 = 0;

        var roller = GetRoller();

        data0 |= (int)((roller.IsDisabled ? DISABLED_MODE : SIGN_MODE) & 0b111);

        var current = roller.IsNegative();

        int data1 = current ? 1 : 0;

        return new((uint)data0, (uint)data1);
    }
}

public class GaugeButtonBinding : GaugeBinding
{
    const double REPEAT_DELAY = 0.35;    // hold this long before repeat kicks in
    const double REPEAT_INTERVAL = 0.1;  // then one repeat every 100ms

    /// <summary>
    /// When true, activation keeps firing while the button is held. Not serialized.
    /// </summary>
    [XmlIgnore]
    public bool Repeat = false;

    /// <summary>
    /// Multiplier passed to <see cref="OnActivated"/> while Shift is held; its inverse is used while Ctrl is held.
    /// </summary>
    [XmlIgnore]
    public double SprintMultiplier = 1d;

    /// <summary>
    /// OnClicked and OnHovered set the current-frame flags. OnDrawUi copies them into the
    /// last-frame fields and clears them. It must run once per frame after those callbacks, or
    /// press and hover-entry detection breaks.
    /// </summary>
    private bool _clickedLastFrame = false;
    protected bool _clicked = false;

    private bool _hoveredLastFrame = false;
    private bool _hovered = false;

    private double? _holdStartTime = null;
    private int _repeatTicks = 0;

    public override void DrawEditor()
    {
    }

    /// <summary>
    /// Bit 0 is set while the button is held this frame, and bits 1 and 2 are written as zero.
    /// Without a controlled vehicle, both words are zero.
    /// </summary>
    public override uint2 PackData()
    {
        if (Program.ControlledVehicle == null)
            return new uint2(0, 0);

        var clicked = _clicked;
        uint data0 = 0;
        data0 |= (uint)(clicked ? 1 : 0);
        data0 |= (uint)(0 << 1);
        data0 |= (uint)(0 << 2);
        return new(data0, 0);
    }

    /// <summary>
    /// Whether the binding should ignore clicks and hover. Overridden by subclasses.
    /// </summary>
    public virtual bool IsDisabled() => false;

    /// <summary>
    /// Called once per activation — on release for non-repeating buttons; on press and again each
    /// repeat tick while held for repeating ones.
    /// </summary>
    public virtual void OnActivated(double multiplier) { }

    /// <summary>
    /// Shift wins over Ctrl. With SprintMultiplier 10, Shift gives 10, Ctrl gives 0.1 and neither
    /// gives 1. Ctrl is ignored when the multiplier is not positive, which avoids dividing by zero.
    /// </summary>
    private double CurrentMultiplier()
    {
        var io = ImGui.GetIO();
        if (io.KeyShift)
            return SprintMultiplier;
        if (io.KeyCtrl && SprintMultiplier > 0d)
            return 1d / SprintMultiplier;
        return 1d;
    }

    /// <summary>
    /// Called on mouse-release. Override to do the actual action on button up rather than down.
    /// </summary>
    public virtual void OnReleased(SoundReference sound)
    {
        // The release sound plays even when the button is disabled. Repeating buttons skip
        // activation here because they already fired on press and while held.
        if (sound != null)
            GameAudio.Play2DSound(sound, out _, 0.5f, false);
        if (!Repeat && !IsDisabled()) OnActivated(CurrentMultiplier());
        _holdStartTime = null;
        _repeatTicks = 0;
    }

    public virtual void OnHovered(SoundReference sound)
    {
        _hovered = true;
        // Plays only on the first hovered frame, since _hoveredLastFrame is true on later ones.
        if (!_hoveredLastFrame && !IsDisabled() && sound != null)
            GameAudio.Play2DSound(sound, out _, 0.5f, false);
    }

    public virtual void OnClicked(SoundReference sound)
    {
        // A press is the first frame of a hold, found by comparing against the flag OnDrawUi saved
        // last frame.
        var pressed = !_clickedLastFrame;
        _clicked = true;

        if (pressed && !IsDisabled() && sound != null)
            GameAudio.Play2DSound(sound, out _, 0.5f, false);

        if (!Repeat || IsDisabled())
            return;

        if (pressed)
        {
            _holdStartTime = Glfw.Time;
            _repeatTicks = 0;
            OnActivated(CurrentMultiplier());
        }
        else
        {
            // With no recorded start, for example when the press happened while disabled, nothing
            // repeats until the next press.
            if (_holdStartTime is not { } start)
                return;

            var elapsed = Glfw.Time - _holdStartTime.Value;
            // Repeats start after 0.35 s and then follow every 0.1 s. Recomputing ticks from
            // elapsed time fires at most once per frame and skips missed intervals. At 0.36 s
            // ticks becomes 1, so the next repeat is at 0.45 s; after a stall to 0.62 s ticks
            // becomes 3, so the next is at 0.65 s.
            if (elapsed > REPEAT_DELAY + _repeatTicks * REPEAT_INTERVAL)
            {
                _repeatTicks = (int)((elapsed - REPEAT_DELAY) / REPEAT_INTERVAL) + 1;
                OnActivated(CurrentMultiplier());
            }
        }
    }

    public virtual void OnDrawUi()
    {
        _clickedLastFrame = _clicked;
        _hoveredLastFrame = _hovered;
        _clicked = false;
        _hovered = false;
    }
}
