/*
 * An XML sound file entry that, once loaded, owns the FMOD sound built from its file. DoLoad
 * checks the owning mod, the local path and the file, creates the sound, and then clamps Volume.
 * Mode derives FMOD flags from the 2D, loop and streaming settings each time it is read.
 */
using System.Xml.Serialization;
using BepuPhysics;
using Ellatix.FmodApi;

namespace DORDEREN;

public class SoundFileReference : FileReference, IKeyed
{
    [XmlAttribute("TwoD")]
    public bool IsTwoD = false;

    [XmlAttribute("StreamFromDisk")]
    public bool StreamFromDisk = false;

    [XmlAttribute("Volume")]
    public float Volume = 1;

    [XmlIgnore]
    public Sound FmodSound { get; private set; }

    [XmlElement("Loop")]
    public LoopData LoopData;
    
    public Mode Mode => BuildModeFlags();

    Mode BuildModeFlags()
    {
        // Example: a 3D looping streamed sound gets _3d | LoopNormal | NonBlocking; without a Loop
        // element it gets LoopOff instead.
        var mode = IsTwoD ? Mode._2d : Mode._3d;

        if (LoopData is not null) mode |= Mode.LoopNormal;
        else mode |= Mode.LoopOff;

        if (StreamFromDisk) mode |= Mode.NonBlocking;

        return mode;
    }

    public override bool IsLoaded() => !IsReference();

    private const float MIN_VOLUME = 0.0f;
    private const float MAX_VOLUME = 2.0f;

    public override SoundFileReference Get() => IsReference() ? ModLibrary.Get<SoundFileReference>(Id) : this;

    public override SoundFileReference Populate() 
    {
        // A reference with no registered match falls back to itself.
        if (IsReference()) return ModLibrary.Get<SoundFileReference>(Id) ?? this;

        return this;
    }

    internal override void DoLoad()
    {
        // If sound file exists in parent mod defined in LocalPath go for it.
        if (Mod == null) throw new System.NullReferenceException("Mod is null for sound file " + ModPath);
        if (string.IsNullOrEmpty(LocalPath)) throw new System.NullReferenceException($"LocalPath is null or empty for Sound in '{Mod}'");
        if (!File.Exists(ModPath)) throw new System.NullReferenceException("Sound file does not exist in '" + ModPath + "'");

        // Try to load an FMOD Sound from the ModPath
        if (!GameAudio.CreateFmodSound(
            this,
            out var fmodSound,
            out var fmodResult)) throw new FmodResultException(fmodResult.ToString());
        FmodSound = fmodSound;

        // Restrict volume
        Volume = float.Clamp(Volume, MIN_VOLUME, MAX_VOLUME);
    }
}
