namespace DORDEREN;

/// <summary>
/// Extension methods for <see cref="ThrusterMapFlags"/>.
/// </summary>
public static class ThrusterMapFlagsEx
{
    /// <summary>
    /// Rotations about body X axis.
    /// </summary>
    public const ThrusterMapFlags AllRoll = ThrusterMapFlags.RollRight | ThrusterMapFlags.RollLeft;


    /// <summary>
    /// Rotations about body Y axis.
    /// </summary>
    public const ThrusterMapFlags AllPitch = ThrusterMapFlags.PitchUp | ThrusterMapFlags.PitchDown;


    /// <summary>
    /// Rotations about body Z axis.
    /// </summary>
    public const ThrusterMapFlags AllYaw = ThrusterMapFlags.YawRight | ThrusterMapFlags.YawLeft;


    /// <summary>
    /// Rotations about body axes.
    /// </summary>
    public const ThrusterMapFlags AllRotation = ThrusterMapFlags.RollRight | ThrusterMapFlags.RollLeft
                                              | ThrusterMapFlags.PitchUp | ThrusterMapFlags.PitchDown
                                              | ThrusterMapFlags.YawRight | ThrusterMapFlags.YawLeft;


    /// <summary>
    /// Translations about body X axis.
    /// </summary>
    public const ThrusterMapFlags AllTranslateX = ThrusterMapFlags.TranslateForward | ThrusterMapFlags.TranslateBackward;


    /// <summary>
    /// Translations about body Y axis.
    /// </summary>
    public const ThrusterMapFlags AllTranslateY = ThrusterMapFlags.TranslateRight | ThrusterMapFlags.TranslateLeft;


    /// <summary>
    /// Translations about body Z axis.
    /// </summary>
    public const ThrusterMapFlags AllTranslateZ = ThrusterMapFlags.TranslateDown | ThrusterMapFlags.TranslateUp;


    /// <summary>
    /// Translations about all axes.
    /// </summary>
    public const ThrusterMapFlags AllTranslation = ThrusterMapFlags.TranslateForward | ThrusterMapFlags.TranslateBackward
                                                 | ThrusterMapFlags.TranslateRight | ThrusterMapFlags.TranslateLeft
                                                 | ThrusterMapFlags.TranslateDown | ThrusterMapFlags.TranslateUp;


    /// <summary>
    /// Returns true if the flags include rotation.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool HasRotate(this ThrusterMapFlags self) => (self & AllRotation) != 0;


    /// <summary>
    /// Returns true if the flags include translation.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool HasTranslate(this ThrusterMapFlags self) => (self & AllTranslation) != 0;


    /// <summary>
    /// Returns true if all other flags are set. Convenience.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool IsSet(this ThrusterMapFlags self, ThrusterMapFlags other) => (self & other) == other;


    /// <summary>
    /// Returns combined self with pairs of opposing flags set together removed.
    /// </summary>
    public static ThrusterMapFlags WithCanceledOpposingCommands(this ThrusterMapFlags self)
    {
        // Opposing commands cancel only as a full pair. IsSet needs both bits, so RollRight alone
        // is kept while RollRight|RollLeft is cleared. Each pair is tested on its own, and flags
        // outside these six pairs pass through unchanged. Example: RollRight|RollLeft|PitchUp
        // returns PitchUp.
        if (self.IsSet(ThrusterMapFlags.RollRight | ThrusterMapFlags.RollLeft))
            self &= ~(ThrusterMapFlags.RollRight | ThrusterMapFlags.RollLeft);

        if (self.IsSet(ThrusterMapFlags.PitchUp | ThrusterMapFlags.PitchDown))
            self &= ~(ThrusterMapFlags.PitchUp | ThrusterMapFlags.PitchDown);

        if (self.IsSet(ThrusterMapFlags.YawRight | ThrusterMapFlags.YawLeft))
            self &= ~(ThrusterMapFlags.YawRight | ThrusterMapFlags.YawLeft);

        // Translation pairs follow the same rule as rotation pairs. A rotation is never cancelled
        // against a translation, so PitchUp|TranslateUp is kept whole.
        if (self.IsSet(ThrusterMapFlags.TranslateForward | ThrusterMapFlags.TranslateBackward))
            self &= ~(ThrusterMapFlags.TranslateForward | ThrusterMapFlags.TranslateBackward);

        if (self.IsSet(ThrusterMapFlags.TranslateRight | ThrusterMapFlags.TranslateLeft))
            self &= ~(ThrusterMapFlags.TranslateRight | ThrusterMapFlags.TranslateLeft);

        if (self.IsSet(ThrusterMapFlags.TranslateDown | ThrusterMapFlags.TranslateUp))
            self &= ~(ThrusterMapFlags.TranslateDown | ThrusterMapFlags.TranslateUp);

        // self is an enum passed by value, so the caller's variable is not changed. Callers must
        // use the returned value.
        return self;
    }


    /// <summary>
    /// Returns combined self with all rotation commands cleared.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ThrusterMapFlags WithNoRotation(this ThrusterMapFlags self) => self &= ~AllRotation;


    /// <summary>
    /// Returns combined self with all roll commands cleared.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ThrusterMapFlags WithNoRoll(this ThrusterMapFlags self) => self &= ~AllRoll;


    /// <summary>
    /// Returns combined self with all pitch commands cleared.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ThrusterMapFlags WithNoPitch(this ThrusterMapFlags self) => self &= ~AllPitch;


    /// <summary>
    /// Returns combined self with all yaw commands cleared.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ThrusterMapFlags WithNoYaw(this ThrusterMapFlags self) => self &= ~AllYaw;


    /// <summary>
    /// Returns combined self with all translation commands cleared.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static ThrusterMapFlags WithNoTranslation(this ThrusterMapFlags self) => self &= ~AllTranslation;
}
