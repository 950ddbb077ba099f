/*
 * Wraps one FMOD channel playing a single sound file, and decides its final volume, pitch and
 * low/high-pass cutoffs. Each quantity is a product or min/max of several sources, such as
 * per-sound random values, caller multipliers, fades, simulation speed, sound parameters and 3D
 * distance. Setters only mark a dirty flag, and UpdateVolume, UpdatePitch, UpdateLpf and UpdateHpf
 * push the combined value to FMOD. While the channel plays, those Update methods reset the
 * per-frame parts (parameter multipliers and filter cutoffs) to neutral. ApplyParameters and
 * SetSpatialAudio therefore have to run again before each Update call. The constructor appends a
 * multiband EQ DSP that carries both filters.
 */
using Ellatix;
using Ellatix.FmodApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public class ChannelWrapper : IChannel
{
    public readonly Channel Channel = new Channel();
    public readonly SoundFileReference SoundFile;
    /// <summary>
    /// Advanced by HandleFade; FadeIn and FadeOut only switch the state.
    /// </summary>
    public FadeState FadeState = FadeState.None;
    public Dsp MultibandEq;

    public SoundBehavior Sound => SoundReference;
    public ClusterChannelWrapper SubscribedClusterSound { get; set; }
    public SoundReference SoundReference { get; }

    /// <summary>
    /// Per-frame factor built up by ApplyParameters and reset to 1 by UpdateVolume while playing.
    /// </summary>
    private float _parameterVolumeMultiplier = 1f;

    public float ParameterVolumeMultiplier
    {
        get => _parameterVolumeMultiplier;

        set
        {
            _parameterVolumeMultiplier = value;
            _volumeDirty = true;
        }
    }

    private float _parameterPitchMultiplier = 1f;

    public float ParameterPitchMultiplier
    {
        get => _parameterPitchMultiplier;

        set
        {
            _parameterPitchMultiplier = value;
            _pitchDirty = true;
        }
    }

    /// <summary>
    /// Starts at MaxFrequency and only ever decreases through Math.Min, so each source can only
    /// lower the cutoff within a frame.
    /// </summary>
    private float _lpfValue = MaxFrequency;

    public float LpfValue
    {
        get => _lpfValue;

        set
        {
            _lpfValue = value;

            _lpfDirty = true;
        }
    }

    /// <summary>
    /// Starts at MinFrequency and only ever increases through Math.Max, so each source can only
    /// raise the cutoff within a frame.
    /// </summary>
    private float _hpfValue = MinFrequency;

    public float HpfValue
    {
        get => _hpfValue;

        set
        {
            _hpfValue = value;

            _hpfDirty = true;
        }
    }

    /// <summary>
    /// Raw parameter inputs, one slot per entry of SoundReference.SoundParameters, matched by
    /// index. Stays null when the sound defines no parameters; the loops over that list never touch
    /// it then.
    /// </summary>
    private float[] _parameterValues;
    /// <summary>
    /// Keeps the parameter factor that was actually sent, because UpdateVolume resets the live one
    /// to 1 and DrawDebug would otherwise show the reset value.
    /// </summary>
    private float _lastParameterVolume;
    private bool _volumeDirty = true, _pitchDirty = true, _lpfDirty = true, _hpfDirty = true;
    private float _volumeMultiplier = 1f;
    private float _fadeVolumeMultiplier = 1f;
    private float _soundVolumeMultiplier = 1f;
    private float _pitchMultiplier = 1f;
    private float _simPitchMultiplier = 1f;
    private float _soundPitchMultiplier = 1f;

    /// <summary>
    /// Folds each raw parameter through its MapValue into the matching accumulator. Volume and
    /// pitch multiply, low-pass keeps the lowest cutoff and high-pass keeps the highest. Calling it
    /// twice before an Update applies the parameters twice.
    /// </summary>
    public void ApplyParameters()
    {
        for (var i = 0; i < SoundReference.SoundParameters.Count; i++)
        {
            var parameterData = SoundReference.SoundParameters[i];

            switch (parameterData.Type)
            {
                case SoundParameterType.Volume:
                    ParameterVolumeMultiplier *= parameterData.MapValue(_parameterValues[i]);
                    break;
                case SoundParameterType.Pitch:
                    ParameterPitchMultiplier *= parameterData.MapValue(_parameterValues[i]);
                    break;
                case SoundParameterType.Lpf:
                    LpfValue = Math.Min(LpfValue, parameterData.MapValue(_parameterValues[i]));
                    break;
                case SoundParameterType.Hpf:
                    HpfValue = Math.Max(HpfValue, parameterData.MapValue(_parameterValues[i]));
                    break;
            }
        }
    }

    /// <summary>
    /// Every parameter with a matching hash gets the value, so duplicate ids all update. An unknown
    /// hash changes nothing here but is still forwarded to the cluster.
    /// </summary>
    public void SetParameter(KeyHash idHash, float value)
    {
        for (var i = 0; i < SoundReference.SoundParameters.Count; i++)
        {
            var parameter = SoundReference.SoundParameters[i];

            if (parameter.IdHash == idHash)
            {
                _parameterValues[i] = value;
            }
        }

        SubscribedClusterSound?.SetParameter(idHash, value);
    }

    public void UpdateVolume()
    {
        if (_volumeDirty)
        {
            // Example: sound 0.8, volume 1, fade 0.5, parameter 0.5 gives 0.8 × 1 × 0.5 × 0.5 =
            // 0.2.
            Fmod.TrySetVolume(
                Channel,
                SoundVolumeMultiplier * VolumeMultiplier * FadeVolumeMultiplier * ParameterVolumeMultiplier);

            _volumeDirty = false;
            _lastParameterVolume = ParameterVolumeMultiplier;
            // The parameter factor resets only while playing, so a channel that is not playing
            // keeps it between calls.
            if (IsPlaying()) _parameterVolumeMultiplier = 1f;
        }
    }

    public void UpdatePitch()
    {
        if (_pitchDirty)
        {
            Fmod.TrySetPitch(
                Channel,
                SoundPitchMultiplier * PitchMultiplier * SimPitchMultiplier * ParameterPitchMultiplier);

            _pitchDirty = false;
            if (IsPlaying()) _parameterPitchMultiplier = 1f;
        }
    }

    public void UpdateLpf()
    {
        if (_lpfDirty)
        {
            // Writes the filter type to parameter 0 and the cutoff to parameter 1 of the EQ DSP,
            // using the parameter numbering FMOD defines for that DSP.
            Fmod.TrySetParameterInt(MultibandEq, 0, LowPass6DbFilterType);
            Fmod.TrySetParameterFloat(MultibandEq, 1, LpfValue);

            // Reopening the filter prepares the next frame's Math.Min accumulation.
            if (IsPlaying()) _lpfValue = MaxFrequency;
            _lpfDirty = false;
        }
    }

    public void UpdateHpf()
    {
        if (_hpfDirty)
        {
            // The high-pass uses parameters 4 and 5 of the same EQ DSP, and both filters share the
            // one DSP.
            Fmod.TrySetParameterInt(MultibandEq, 4, HighPass6DbFilterType);
            Fmod.TrySetParameterFloat(MultibandEq, 5, HpfValue);

            // Resets to the lowest cutoff so the next frame's Math.Max accumulation starts open.
            if (IsPlaying()) _hpfValue = MinFrequency;
            _hpfDirty = false;
        }
    }

    public void DrawDebug()
    {
        ImGui.Text("Path: "u8);
        ImGui.SameLine();
        ImGui.Text(SoundFile.LocalPath);

        ImGui.Text("Volume: "u8);
        ImGui.SameLine();
        // Shows the same product that UpdateVolume last sent, using _lastParameterVolume in place
        // of the reset live factor.
        ImGui.Text((SoundVolumeMultiplier * VolumeMultiplier * FadeVolumeMultiplier * _lastParameterVolume)
            .ToString());

        ImGui.Separator();
    }

    public bool IsPlaying()
    {
        // Each query returns only the out value; whether the FMOD call succeeded is not checked.
        Fmod.TryIsPlaying(Channel, out Bool32 isPlaying);
        return isPlaying;
    }

    public bool IsVirtual()
    {
        Fmod.TryIsVirtual(Channel, out Bool32 result);
        return result;
    }

    public bool IsPaused()
    {
        Fmod.TryGetPaused(Channel, out Bool32 paused);
        return paused;
    }

    public float VolumeMultiplier
    {
        get => _volumeMultiplier;

        set
        {
            _volumeMultiplier = value;
            _volumeDirty = true;
        }
    }

    public float FadeVolumeMultiplier
    {
        get => _fadeVolumeMultiplier;

        set
        {
            _fadeVolumeMultiplier = value;
            _volumeDirty = true;
        }
    }

    public float SoundVolumeMultiplier
    {
        get => _soundVolumeMultiplier;

        set
        {
            _soundVolumeMultiplier = value;
            _volumeDirty = true;
        }
    }

    public float PitchMultiplier
    {
        get => _pitchMultiplier;

        set
        {
            _pitchMultiplier = value;
            _pitchDirty = true;
        }
    }

    public float SimPitchMultiplier
    {
        get => _simPitchMultiplier;

        set
        {
            _simPitchMultiplier = value;
            _pitchDirty = true;
        }
    }

    public float SoundPitchMultiplier
    {
        get => _soundPitchMultiplier;

        set
        {
            _soundPitchMultiplier = value;
            _pitchDirty = true;
        }
    }

    public ChannelWrapper(Channel channel, SoundFileReference soundFile, SoundReference sound)
    {
        Channel = channel;
        SoundReference = sound;
        SoundFile = soundFile;
        // The EQ is inserted at the position equal to the channel's current DSP count, one past
        // its last existing index.
        MultibandEq = Fmod.CreateDspByType(GameAudio.System, Ellatix.FmodApi.DspType.MultibandEq);
        Fmod.TryGetNumDsps(Channel, out int numDsps);
        Fmod.TryAddDsp(Channel, numDsps, MultibandEq);

        // 2D files skip spatial settings here and in SetSpatialAudio.
        if (!SoundFile.IsTwoD)
            SoundReference.SpatialSoundData.Get().Apply(Channel);

        if (SoundReference.SoundParameters.Count > 0)
            _parameterValues = new float[SoundReference.SoundParameters.Count];

        // Random volume and pitch are drawn once per channel, so every play of the same sound can
        // differ.
        SoundVolumeMultiplier =
            SoundReference.VolumeData.GenerateValue(GameAudio.AudioRandom) * SoundFile.Volume;

        SoundPitchMultiplier =
            SoundReference.PitchData.GenerateValue(GameAudio.AudioRandom);

        Fmod.TrySetPriority(Channel, sound.Priority);

        // A configured fade-in starts the channel silent, and HandleFade then raises it.
        if (SoundReference.FadeIn != null)
            FadeIn(true);
    }

    public void SetPaused(bool isPaused) => Fmod.TrySetPaused(Channel, isPaused);

    public void Stop(bool stopImmediate = false)
    {
        if (SoundReference.FadeOut != null && !stopImmediate)
        {
            FadeOut();
        }
        else
        {
            StopImmediate();
        }

        // Unsubscribes even when a fade-out is still running, so the cluster stops counting this
        // channel at once.
        SubscribedClusterSound?.UnSubscribe(this);
    }

    public void Pause() => SetPaused(true);

    public void StopImmediate()
    {
        Fmod.TryStop(Channel);
    }

    public void FadeIn(bool fadeFromZeroVolume = false)
    {
        if (fadeFromZeroVolume) FadeVolumeMultiplier = 0f;
        FadeState = FadeState.FadingIn;
    }

    public void FadeOut()
    {
        FadeState = FadeState.FadingOut;
    }

    /// <summary>
    /// Each call moves the fade by deltaTime / Time, clamped to [0, 1]. Example: Time 2 and
    /// deltaTime 0.5 add 0.25 per call, so fading in from 0 ends after four calls. The fade-in step
    /// is not capped, so a value of 0.9 becomes 1.15.
    /// </summary>
    public void HandleFade(double deltaTime)
    {
        if (FadeState == FadeState.None) return;

        switch (FadeState)
        {
            case FadeState.FadingIn:
            {
                // The fade data can be absent if FadeIn was called for a sound without one; the
                // state then just ends.
                if (SoundReference.FadeIn == null)
                {
                    FadeState = FadeState.None;
                    break;
                }

                FadeVolumeMultiplier += float.Clamp((float)deltaTime / SoundReference.FadeIn.Time, 0f, 1f);

                if (FadeVolumeMultiplier >= 1f)
                    FadeState = FadeState.None;
                break;
            }
            case FadeState.FadingOut:
            {
                if (SoundReference.FadeOut == null)
                {
                    FadeState = FadeState.None;
                    break;
                }

                FadeVolumeMultiplier -= float.Clamp((float)deltaTime / SoundReference.FadeOut.Time, 0f, 1f);

                // After a finished fade-out the channel is stopped, but FadeState stays FadingOut.
                if (FadeVolumeMultiplier <= 0f)
                {
                    StopImmediate();
                }

                break;
            }
        }
    }

    /// <summary>
    /// Also needs GameAudio to still count this channel as active.
    /// </summary>
    public bool IsFadingOut => FadeState == FadeState.FadingOut && GameAudio.IsStillActive(this);
    private const float RollOffDistance = 100f;
    private const float DistanceRollOffHighFrequency = 3000f;
    private const float MinFrequency = 10f;
    private const float DistanceRollOffLowFrequency = 120f;
    private const float MaxFrequency = 18000f;
    private const float AtmosphereRollOffFrequency = 160f;
    private const float SimSpeedPitchFactor = 5f;
    private const float MaxPitch = 3f;
    private const float MinPitch = 0.25f;
    private const double StopSimSpeedThreshold = 10d;
    private const int LowPass6DbFilterType = 13;
    private const int HighPass6DbFilterType = 14;
    public SpatialAudio SpatialAudio { get; private set; }

    /// <summary>
    /// Sets the channel's 3D position and velocity, then lowers LpfValue and may raise HpfValue. It
    /// adds to whatever ApplyParameters already set that frame. Atmospheric pressure alone gives
    /// lerp(160, 18000, p); p = 0.5 gives 9080.
    /// </summary>
    public virtual void SetSpatialAudio(SpatialAudio spatial)
    {
        // 2D files return before SpatialAudio is stored, so it keeps its previous value.
        if (SoundFile.IsTwoD) return;
        var spatialSoundData = SoundReference.SpatialSoundData.Get();
        SpatialAudio = spatial;
        var channel = Channel;
        var pos = spatial.PositionView();
        var vel = spatial.VelocityView();
        Fmod.TrySet3dAttributes(channel, ref pos, ref vel);

        var lowPassFrequency = float.Lerp(AtmosphereRollOffFrequency, MaxFrequency,
            spatial.AtmosphericPressureClamped());

        var distance = (float)spatial.Distance();

        if (spatialSoundData.DistanceFilter)
        {
            // With t = clamp(distance / 100, 0, 1), this value caps the low-pass and the next
            // value sets a floor for the high-pass. At distance 50, t = 0.5, the low-pass cap is
            // 10500 and the high-pass floor is 65. At 100 or more they are 3000 and 120.
            var highPass =
                float.Lerp(MaxFrequency, DistanceRollOffHighFrequency,
                    float.Clamp(distance / RollOffDistance, 0f, 1f));

            var lowPass =
                float.Lerp(MinFrequency, DistanceRollOffLowFrequency,
                    float.Clamp(distance / RollOffDistance, 0f, 1f));

            lowPassFrequency = float.Min(highPass, lowPassFrequency);
            HpfValue = Math.Max(lowPass, HpfValue);
        }

        LpfValue = Math.Min(lowPassFrequency, LpfValue);

        spatialSoundData.Apply3dLevel(Channel, distance);
    }

    public double3 PositionEgo { get; private set; }
    public double3 VelocityEgo { get; private set; }

    /// <summary>
    /// Sets the simulation-speed pitch factor; the rule picks which speed ranges affect it.
    /// </summary>
    public void HandleSimSpeedPitch()
    {
        if (SoundReference.SimSpeedRule == SimSpeedRule.Ignore) return;

        var pitch = 1f;

        // Speed 1 gives 1; speed 6 gives 1 + 5/5 = 2; speed 11 and above hits MaxPitch 3. Below
        // speed 1, pitch follows speed, floored at 0.25.
        if (Universe.SimulationSpeed >= 1 &&
            SoundReference.SimSpeedRule is SimSpeedRule.All or SimSpeedRule.OnlyHigher)
        {
            pitch = float.Min(1 + ((float)Universe.SimulationSpeed - 1) / SimSpeedPitchFactor, MaxPitch);
        }
        else if (Universe.SimulationSpeed < 1 &&
                 SoundReference.SimSpeedRule is SimSpeedRule.All or SimSpeedRule.OnlyLower)
        {
            pitch = float.Max((float)Universe.SimulationSpeed, MinPitch);
        }

        // At speed 0 this overrides both branches, so any rule except Ignore gives pitch 0,
        // OnlyHigher included, which would otherwise keep 1.
        if (Universe.SimulationSpeed == 0) pitch = 0;

        SimPitchMultiplier = pitch;
    }

    /// <summary>
    /// Above speed 10 the channel stops, with its fade-out if it has one, unless the sound ignores
    /// simulation speed.
    /// </summary>
    public void StopForSimSpeed()
    {
        if (Universe.SimulationSpeed <= StopSimSpeedThreshold) return;
        if (SoundReference.SimSpeedRule == SimSpeedRule.Ignore) return;
        Stop();
    }

    public void Unpause()
    {
        Fmod.TrySetPaused(Channel, false);
    }

    public void SetRandomStartTime(LoopData loopData)
    {
        // The pattern also rejects a null loopData.
        if (loopData is not { RandomStartTime: true } ||
            !loopData.LoopBounds.IsValid)
        {
            return;
        }

        if (loopData.LoopBounds.TryGetPositionInBounds(out var ms, out var pcm))
            Fmod.TrySetPosition(Channel, ms, pcm);
    }
}
