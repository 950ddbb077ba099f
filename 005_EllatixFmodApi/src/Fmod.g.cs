using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

/// <summary>Contains all core FMOD API bindings.</summary>
public static unsafe partial class Fmod
{
    /// <summary>The version of the FMOD header specification this binding was generated against.</summary>
    public const int VERSION = 131848;

    [LibraryImport("fmod", EntryPoint = "FMOD5_Memory_Initialize")]
    public static partial Result TryMemoryInitialize(nint poolMem, int poolLen, MemoryAllocCallbackPtr userAlloc, MemoryReallocCallbackPtr userRealloc, MemoryFreeCallbackPtr userFree, MemoryType memTypeFlags);

    [LibraryImport("fmod", EntryPoint = "FMOD5_File_SetDiskBusy")]
    public static partial Result TryFileSetDiskBusy(int busy);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Thread_SetAttributes")]
    public static partial Result TryThreadSetAttributes(ThreadType type, ThreadAffinity affinity, ThreadPriority priority, ThreadStackSize stackSize);

    /// <summary>
    /// Closes and frees a system object and its resources.
    /// 
    /// Closes and frees this object and its resources.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Release")]
    public static partial Result TryRelease(this FmodSystem system);

    /// <summary>
    /// Selects the output method to use.
    /// 
    /// Selects a mechanism by which FMOD should deliver mixed audio to the user's sound device (output). See FMOD_OUTPUTTYPE for options.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetOutput")]
    public static partial Result TrySetOutput(this FmodSystem system, OutputType output);

    /// <summary>
    /// Selects a soundcard driver using an ID.
    /// 
    /// Selects the output driver to use for the specified output type.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetDriver")]
    public static partial Result TrySetDriver(this FmodSystem system, int driver);

    /// <summary>
    /// Sets the maximum number of software mixed Channels possible.
    /// 
    /// Specifies the number of 'software' channels that will be available for use by FMOD in the chosen output mode. This is also the maximum number of simultaneously audible sounds FMOD can play. This depends on the output mode chosen.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetSoftwareChannels")]
    public static partial Result TrySetSoftwareChannels(this FmodSystem system, int numSoftwareChannels);

    /// <summary>
    /// Sets the output format for the software mixer.
    /// 
    /// Sets the output format for the software mixer.
    /// 
    /// When setting Sample format to precision format such as PCMFLOAT or PCM32 on mobile platforms or non AVX supported processors, it is advisable to call System::setSoftwareFormat before System::init and after System::setOutput to let your system decide the best speakermode to use for maximum performance.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetSoftwareFormat")]
    public static partial Result TrySetSoftwareFormat(this FmodSystem system, int sampleRate, SpeakerMode speakerMode, int numRawSpeakers);

    /// <summary>
    /// Sets the buffer size for the FMOD software mixing engine.
    /// 
    /// Specifies the DSP architecture's mix buffer size in number of samples.
    /// 
    /// This is the amount of data FMOD asks from the mixer, before passing it to the sound card driver. A setting of 1024 at 48 khz yields 20.3 ms worth of audio data for processing. Larger sizes use more memory and have a higher latency, but may result in better performance for mobile platforms. Smaller sizes use less memory, possibly have a smoother reverb tail, but may yield audible gaps and a reduction in performance.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetDSPBufferSize")]
    public static partial Result TrySetDspBufferSize(this FmodSystem system, uint bufferLength, int numBuffers);

    /// <summary>
    /// Sets the callbacks used to provide an interface for FMOD to use the disk or other storage device for file access.
    /// 
    /// Registers a set of user-specified file I/O callbacks to be used by FMOD to read from or write to a storage device.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetFileSystem")]
    public static partial Result TrySetFileSystem(this FmodSystem system, FileOpenCallbackPtr userOpen, FileCloseCallbackPtr userClose, FileReadCallbackPtr userRead, FileSeekCallbackPtr userSeek, FileAsyncReadCallbackPtr userAsyncRead, FileAsyncCancelCallbackPtr userAsyncCancel, int blockAlign);

    /// <summary>
    /// Allows FMOD to use the C runtime library (stdio.h) for file access, but allows a user to open the file for reading so that they may do custom file reads themselves.
    /// 
    /// Registers a set of user-specified file I/O callbacks to be used by FMOD to read from or write to a storage device.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_AttachFileSystem")]
    public static partial Result TryAttachFileSystem(this FmodSystem system, FileOpenCallbackPtr userOpen, FileCloseCallbackPtr userClose, FileReadCallbackPtr userRead, FileSeekCallbackPtr userSeek);

    /// <summary>
    /// Sets a callback for notifications on the System object.
    /// 
    /// Registers a callback for the system to call when various types of events occur.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetCallback")]
    public static partial Result TrySetCallback(this FmodSystem system, SystemCallbackPtr callback, SystemCallbackType callbackMask);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_UnloadPlugin")]
    public static partial Result TryUnloadPlugin(this FmodSystem system, uint handle);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetOutputByPlugin")]
    public static partial Result TrySetOutputByPlugin(this FmodSystem system, uint handle);

    /// <summary>
    /// Initializes the system object, and the sound device. This has to be called at the start of the user's program.
    /// 
    /// Initializes the FMOD Engine.
    /// 
    /// Sample rate, speaker mode and number of raw speakers can be specified / overridden here via System::setSoftwareFormat.
    /// 
    /// Specific output modes can also be set via this function by changing the outputtype variable below by calling System::setOutput.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Init")]
    public static partial Result TryInit(this FmodSystem system, int maxChannels, InitFlags flags, nint extraDriverData);

    /// <summary>
    /// Closes the system object without freeing it.
    /// 
    /// Closes the system object without freeing the object's memory, so the system object can be re-initialized with System::init.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Close")]
    public static partial Result TryClose(this FmodSystem system);

    /// <summary>
    /// Updates the FMOD Engine.
    /// 
    /// Updates the FMOD system. This should be called once per 'game' tick, or once per frame in your application.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Update")]
    public static partial Result TryUpdate(this FmodSystem system);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetSpeakerPosition")]
    public static partial Result TrySetSpeakerPosition(this FmodSystem system, Speaker speaker, float x, float y, Bool32 active);

    /// <summary>
    /// Sets parameters for the global stream buffer size.
    /// 
    /// Specifies the default size for the stream file buffer.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetStreamBufferSize")]
    public static partial Result TrySetStreamBufferSize(this FmodSystem system, uint fileBufferSize, TimeUnit fileBufferSizeType);

    /// <summary>
    /// Sets the 3D settings.
    /// 
    /// Used to specify settings for 3D sound.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Set3DSettings")]
    public static partial Result TrySet3dSettings(this FmodSystem system, float dopplerScale, float distanceFactor, float rolloffScale);

    /// <summary>
    /// Sets the number of 3D 'listeners' in the 3D sound scene.
    /// 
    /// Sets the number of 3D 'listeners' in the 3D sound scene.
    /// This function is useful mainly for split-screen game purposes.
    /// If the number of listeners is set to more than 1, then panning and doppler are turned off, all sound is mono.
    /// Doing this will allow the mixer to take less CPU time to process.
    /// Users of the Studio API should call Studio::System::setListenerWeight instead of this function.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Set3DNumListeners")]
    public static partial Result TrySet3dNumListeners(this FmodSystem system, int numListeners);

    /// <summary>
    /// Sets a callback to allow custom calculation of distance attenuation.
    /// 
    /// Lets the user calculate its own volume roll-off when a listener is located outside the minimum distance and maximum distance. Doing this will allow the user to define a custom rolloff curve.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Set3DRolloffCallback")]
    public static partial Result TrySet3dRolloffCallback(this FmodSystem system, Rolloff3dCallbackPtr callback);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_MixerSuspend")]
    public static partial Result TryMixerSuspend(this FmodSystem system);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_MixerResume")]
    public static partial Result TryMixerResume(this FmodSystem system);

    /// <summary>
    /// Retrieves the default matrix used to convert from one speaker mode to another.
    /// 
    /// Use this command to find out what the sum of each output channel's contribution will be for a given input channel. This is helpful to determine a matrix for FMOD::ChannelGroup::setMixMatrix.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDefaultMixMatrix")]
    public static partial Result TryGetDefaultMixMatrix(this FmodSystem system, SpeakerMode sourceSpeakerMode, SpeakerMode targetSpeakerMode, float* matrix, int matrixHop);

    /// <summary>
    /// Attach a ChannelGroup to a specific Port.
    /// 
    /// Connects a ChannelGroup to a 'virtual' port on another ChannelGroup , allowing them to act like DSP Connections without using a PORT_OUT DSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_AttachChannelGroupToPort")]
    public static partial Result TryAttachChannelGroupToPort(this FmodSystem system, PortType portType, PortIndex portIndex, ChannelGroup channelGroup, Bool32 passThru);

    /// <summary>
    /// Detach a ChannelGroup from any Port it is attached to.
    /// 
    /// Disconnects a ChannelGroup from any ChannelGroup 'virtual' ports that it is connected to.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_DetachChannelGroupFromPort")]
    public static partial Result TryDetachChannelGroupFromPort(this FmodSystem system, ChannelGroup channelGroup);

    /// <summary>
    /// Locks the software mixer so that DSP processing can be stopped.
    /// 
    /// Locks the mutex on the FMOD software mixer, blocking the mixer and stopping any DSP processing.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_LockDSP")]
    public static partial Result TryLockDsp(this FmodSystem system);

    /// <summary>
    /// Unlocks the software mixer, and resumes mixer processing.
    /// 
    /// Unlocks the mutex on the FMOD software mixer, allowing the mixer to resume running.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_UnlockDSP")]
    public static partial Result TryUnlockDsp(this FmodSystem system);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_RecordStart")]
    public static partial Result TryRecordStart(this FmodSystem system, int id, Sound sound, Bool32 loop);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_RecordStop")]
    public static partial Result TryRecordStop(this FmodSystem system, int id);

    /// <summary>
    /// Sets parameters used to affect overall geometry processing.
    /// 
    /// Updates the value of the max world size, used to normalize polygon values for geometry occlusion purposes.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetGeometrySettings")]
    public static partial Result TrySetGeometrySettings(this FmodSystem system, float maxWorldSize);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNetworkProxy")]
    public static partial Result TryGetNetworkProxy(this FmodSystem system, byte* proxy, int proxyLen);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetNetworkTimeout")]
    public static partial Result TrySetNetworkTimeout(this FmodSystem system, int timeOut);

    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetUserData")]
    public static partial Result TrySetUserData(this FmodSystem system, nint userData);

    /// <summary>
    /// Releases a sound object.
    /// 
    /// Frees a sound object and resources.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_Release")]
    public static partial Result TryRelease(this Sound sound);

    /// <summary>
    /// Finish updating a sound object that was locked in CPU memory, after performing a write operation.
    /// 
    /// Finishes filling a sound's sample data after calling Sound::lock.
    /// 
    /// The data passed will be wrapped to the correct ring-buffer position automatically.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_Unlock")]
    public static partial Result TryUnlock(this Sound sound, nint ptr1, nint ptr2, uint len1, uint len2);

    /// <summary>
    /// Sets the default sound playback rate.
    /// 
    /// Alters the default frequency or default playback rate of a Sound. 
    /// 
    /// By default every Sound is created at a default frequency. This command will override the value set at creation and set a specific default frequency.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetDefaults")]
    public static partial Result TrySetDefaults(this Sound sound, float frequency, int priority);

    /// <summary>
    /// Sets the 3D minimum and maximum audible distance of a sound.
    /// 
    /// Sets the minimum and maximum distances for the sound. This controls how quickly or slowly a 3D sound attenuates over distance.
    /// 
    /// Minimum distance: Within the minimum distance the sound will stay at loudest possible. Outside this distance it will begin to attenuate.
    /// 
    /// Maximum distance: The sound stops attenuating at this distance and stays at its quietest level.
    /// 
    /// Default minimum distance = 1.0.
    /// Default maximum distance = 10000.0. Values between 0.0 and 1.0 will be clamped to a minimum distance of 1.0.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_Set3DMinMaxDistance")]
    public static partial Result TrySet3dMinMaxDistance(this Sound sound, float min, float max);

    /// <summary>
    /// Sets the angles and attenuation levels of a 3D sound projection cone.
    /// 
    /// Sets the inside and outside angles of the sound projection cone and the outside volume.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_Set3DConeSettings")]
    public static partial Result TrySet3dConeSettings(this Sound sound, float insideConeAngle, float outsideConeAngle, float outsideVolume);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_Set3DCustomRolloff")]
    public static partial Result TrySet3dCustomRolloff(this Sound sound, float3* points, int numPoints);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_GetName")]
    public static partial Result TryGetName(this Sound sound, byte* name, int nameLen);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SeekData")]
    public static partial Result TrySeekData(this Sound sound, uint pcm);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetSoundGroup")]
    public static partial Result TrySetSoundGroup(this Sound sound, SoundGroup soundGroup);

    /// <summary>
    /// Deletes the specified sync point. 
    /// 
    /// Deletes a sync point within a sound.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_DeleteSyncPoint")]
    public static partial Result TryDeleteSyncPoint(this Sound sound, SyncPoint point);

    /// <summary>
    /// Sets the mode of a sound.
    /// 
    /// Alters the mode of a sound after its creation. Mode flags passed in here will override what was set during creation.
    /// 
    /// Use this function to change the behavior of a sound after creation.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetMode")]
    public static partial Result TrySetMode(this Sound sound, Mode mode);

    /// <summary>
    /// Sets how many times a sound should loop before stopping.
    /// 
    /// Sets how many times to repeat a sound between the Sound's set loop points when it is played. Updates a sound's loop point count. A value other than zero will make the sound loop.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetLoopCount")]
    public static partial Result TrySetLoopCount(this Sound sound, int loopCount);

    /// <summary>
    /// Sets the loop points within a sound.
    /// 
    /// Lets the user set a COARSE loop points within a sound, between the start and endpoints. NOTE: This is an INTERNAL loop point. To enable these loop points, a loop count must be set to a non zero after having set loop points.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetLoopPoints")]
    public static partial Result TrySetLoopPoints(this Sound sound, uint loopStart, TimeUnit loopStartType, uint loopEnd, TimeUnit loopEndType);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetMusicChannelVolume")]
    public static partial Result TrySetMusicChannelVolume(this Sound sound, int channel, float volume);

    /// <summary>
    /// Sets the relative speed of MOD / S3M / XM / IT / MIDI music.
    /// 
    /// Sets the relative speed of a music sound.
    /// 
    /// Sets the relative speed of FMOD_CREATESTREAM'ed Impulse Tracker, Scream Tracker, Fast Tracker, ProTracker formats, and FMOD_CREATECOMPRESSEDSAMPLE MIDI / Karaoke files.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetMusicSpeed")]
    public static partial Result TrySetMusicSpeed(this Sound sound, float speed);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Sound_SetUserData")]
    public static partial Result TrySetUserData(this Sound sound, nint userData);

    /// <summary>
    /// Stops a channel from playing.
    /// 
    /// Stops the Channel (or all Channels) from playing or recording.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Stop")]
    public static partial Result TryStop(this Channel channel);

    /// <summary>
    /// Sets the paused state of the Channel.
    /// 
    /// Pauses playback of a Channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetPaused")]
    public static partial Result TrySetPaused(this Channel channel, Bool32 paused);

    /// <summary>
    /// Sets the volume level of a Channel.
    /// 
    /// Sets the volume level for the channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetVolume")]
    public static partial Result TrySetVolume(this Channel channel, float volume);

    /// <summary>
    /// Specifies whether to ramp volume changes caused by Channel::setVolume.
    /// 
    /// Applies volume changes smoothly across 128 samples or approximately 3ms at 44.1kHz if enabled, to avoid clicks caused by sample discontinuities.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetVolumeRamp")]
    public static partial Result TrySetVolumeRamp(this Channel channel, Bool32 ramp);

    /// <summary>
    /// Sets the pitch value for a Channel in a playing state.
    /// 
    /// Sets the pitch for the Channel as a relative multiplier.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetPitch")]
    public static partial Result TrySetPitch(this Channel channel, float pitch);

    /// <summary>
    /// Mutes or unmutes a Channel
    /// 
    /// Sets the mute state of the channel. This is the same as setting the volume to 0, except it does not effect the value of the volume level.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetMute")]
    public static partial Result TrySetMute(this Channel channel, Bool32 mute);

    /// <summary>
    /// Sets the wet / send level for a particular reverb instance.
    /// 
    /// Sets the send level for a signal through to the reverb unit, per channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetReverbProperties")]
    public static partial Result TrySetReverbProperties(this Channel channel, int instance, float wet);

    /// <summary>
    /// Sets the incoming gain level for low pass filtering of a Channel.
    /// 
    /// Specifies the linear gain coefficient between 0.0f and 1.0f for this Channel that will be available when using low-pass filtering (dependent on bandwidth).
    /// 
    /// Low pass filtering is enabled by adding a low pass filter DSP to a Channel with Channel::addDSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetLowPassGain")]
    public static partial Result TrySetLowPassGain(this Channel channel, float gain);

    /// <summary>
    /// Sets the behavior for a Channel.
    /// 
    /// Sets the behaviour of a channel depending on the mode parameter.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetMode")]
    public static partial Result TrySetMode(this Channel channel, Mode mode);

    /// <summary>
    /// Set a callback to receive channel notifications.
    /// 
    /// Specifies a callback function to call to receive notification about specific events that happen with a Channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetCallback")]
    public static partial Result TrySetCallback(this Channel channel, ChannelControlCallbackPtr callback);

    /// <summary>
    /// Sets the left/right pan level of a Channel.
    /// 
    /// Sets the left/right pan level. -1 represents left, +1 represents right and 0 is equal power center.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetPan")]
    public static partial Result TrySetPan(this Channel channel, float pan);

    /// <summary>
    /// Sets the volume levels for each speaker when FMOD_SPEAKERMODE_RAW is set.
    /// 
    /// Sets the volume level used for each speaker when the FMOD_SPEAKERMODE is set to FMOD_SPEAKERMODE_RAW.
    /// 
    /// Set the paramter to 0 if the speaker is not present.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetMixLevelsOutput")]
    public static partial Result TrySetMixLevelsOutput(this Channel channel, float frontLeft, float frontRight, float center, float lfe, float surroundLeft, float surroundRight, float backLeft, float backRight);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetMixLevelsInput")]
    public static partial Result TrySetMixLevelsInput(this Channel channel, float* levels, int numLevels);

    /// <summary>
    /// Sets a sound-level scaling matrix for a Channel.
    /// 
    /// Scales the incoming sound with a custom defined matrix.
    /// 
    /// The matrix is an array of floats that represent the output speakers. See FMOD_SPEAKER for details.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetMixMatrix")]
    public static partial Result TrySetMixMatrix(this Channel channel, float* matrix, int outChannels, int inChannels, int inChannelHop);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetDelay")]
    public static partial Result TrySetDelay(this Channel channel, ulong dspClockStart, ulong dspClockEnd, Bool32 stopChannels);

    /// <summary>
    /// Adds a volume automation point to the fade point list.
    /// 
    /// This function provides sample accurate volume envelopes, for example to be used for ducking or distance attenuation effects.
    /// 
    /// A fade point is a volume level that a Channel will reach at a certain point in time, relative to the DSP clock.
    /// Internally, the two closest fade points are linearly interpolated each mix, this provides for sample accurate envelopes and as a result, a smooth fade effect.
    /// 
    /// Fade points are intended to be changed incrementally, for this reason it can be a good idea to remove fade points as they become outdated.
    /// This can be done with Channel::removeFadePoints.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_AddFadePoint")]
    public static partial Result TryAddFadePoint(this Channel channel, ulong dspClock, float volume);

    /// <summary>
    /// Adds a fade point to the fade point list with ramping from the previous volume.
    /// 
    /// A fade point is a volume level that a Channel will reach at a certain point in time, relative to the DSP clock.
    /// 
    /// This function adds a fade point, and interpolates volume linearly between it and the previous one, this provides for sample accurate envelopes and as a result, a smooth fade effect.
    /// 
    /// Fade points are intended to be changed incrementally, for this reason it can be a good idea to remove fade points as they become outdated. This can be done automatically when setting fade points. See Channel::removeFadePoints.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetFadePointRamp")]
    public static partial Result TrySetFadePointRamp(this Channel channel, ulong dspClock, float volume);

    /// <summary>
    /// Removes fade points from a channel or channel group within a specified time range.
    /// 
    /// This function provides sample accurate removal of fade points from a timeline, starting at dspClockStart and fading at dspClockEnd.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_RemoveFadePoints")]
    public static partial Result TryRemoveFadePoints(this Channel channel, ulong dspClockStart, ulong dspClockEnd);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetFadePoints")]
    public static partial Result TryGetFadePoints(this Channel channel, uint* numPoints, ulong* pointDspClock, float* pointVolume);

    /// <summary>
    /// Adds a DSP unit to a Channel at a specific position in the DSP chain.
    /// 
    /// Adds the specified DSP object to the DSP chain, after the DSP head but before the built in chain-tail DSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_AddDSP")]
    public static partial Result TryAddDsp(this Channel channel, int index, Dsp dsp);

    /// <summary>
    /// Removes a DSP unit from the Channel's DSP chain.
    /// 
    /// Removes the specified DSP object from the DSP chain.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_RemoveDSP")]
    public static partial Result TryRemoveDsp(this Channel channel, Dsp dsp);

    /// <summary>
    /// Sets a new position for the specified DSP unit in the DSP chain.
    /// 
    /// Reposition the specified DSP object to a different offset into the DSP chain.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetDSPIndex")]
    public static partial Result TrySetDspIndex(this Channel channel, Dsp dsp, int index);

    /// <summary>
    /// Sets the 3D minimum and maximum distances for a Channel.
    /// 
    /// Sets the minimum and maximum distances for 3D based attenuation. This controls how quickly or slowly a Channel 'attenuates' over distance.
    /// 
    /// Minimum distance is there to control the 3D volume logarithmic rolloff so that it stops getting louder when it gets closer than the minimum distance.
    /// 
    /// Setting the minimum distance (in world units) to bigger than the maximum distance could potentially lead to the Channel having no attenuation at all.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DMinMaxDistance")]
    public static partial Result TrySet3dMinMaxDistance(this Channel channel, float minDistance, float maxDistance);

    /// <summary>
    /// Sets the angles and attenuation levels of the 3D projection cone.
    /// 
    /// This function is for 3D sounds only.
    /// 
    /// Sets a 'cone' orientation for the channel, and a second (outer) angle to allow a volume attenuation between the 2 angles.
    /// 
    /// Set inside and outside angles to 360 for no directionality.
    /// 
    /// Set outside volume to greater than inside volume to create a 'reversed' cone, where the sound is loudest outside the cone.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DConeSettings")]
    public static partial Result TrySet3dConeSettings(this Channel channel, float insideConeAngle, float outsideConeAngle, float outsideVolume);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DCustomRolloff")]
    public static partial Result TrySet3dCustomRolloff(this Channel channel, float3* points, int numPoints);

    /// <summary>
    /// Sets the amount of occlusion to apply to the 3D signal when going from a Channel to the listener.
    /// 
    /// When the Studio API is NOT being used:
    /// 
    /// Set the occlusion value directly.
    /// The occlusion value controls the muffling of the 3D signal as 2 parameters, a direct occlusion lowpass and a reverb occlusion lowpass.
    /// 
    /// In addition, a potential standard user callback Geometry Occlusion gives you complete visibility on how to implement line-of-sight determination and volume attenuation modelling with more detail.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DOcclusion")]
    public static partial Result TrySet3dOcclusion(this Channel channel, float directOcclusion, float reverbOcclusion);

    /// <summary>
    /// Sets the spread of a 3D sound in speaker space.
    /// 
    /// Sets a spread value that controls how wide the signal is spread across the speakers.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DSpread")]
    public static partial Result TrySet3dSpread(this Channel channel, float angle);

    /// <summary>
    /// Sets the amount of level to apply to the 3D signal when going from a Channel to the listener.
    /// 
    /// Sets the volume level of a 3D based signal as it goes from a 3D based Channel to the listener. This bypasses the volume rolloff defined by Channel::set3DMinMaxDistance.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DLevel")]
    public static partial Result TrySet3dLevel(this Channel channel, float level);

    /// <summary>
    /// Sets the scale factor for doppler shift calculations on a 3D based Channel.
    /// 
    /// Sets a scale factor that controls the amount of doppler shift applied to a 3D based Channel. One can also set the doppler level on the System, for either global use or a doppler effect that will be applied to all Channels.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DDopplerLevel")]
    public static partial Result TrySet3dDopplerLevel(this Channel channel, float level);

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DDistanceFilter")]
    public static partial Result TrySet3dDistanceFilter(this Channel channel, Bool32 custom, float customLevel, float centerFreq);

    /// <summary>
    /// Sets a user value to be stored with the Channel.
    /// 
    /// Sets a user value to be stored with the Channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetUserData")]
    public static partial Result TrySetUserData(this Channel channel, nint userData);

    /// <summary>
    /// Sets the frequency of a Channel.
    /// 
    /// Sets playback rate in HZ for the channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetFrequency")]
    public static partial Result TrySetFrequency(this Channel channel, float frequency);

    /// <summary>
    /// Sets the priority for hardware channel reservation.
    /// 
    /// Sets the priority used for virtual channel prioritization (when all channels are playing).
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetPriority")]
    public static partial Result TrySetPriority(this Channel channel, int priority);

    /// <summary>
    /// Sets the current playback position for the Channel.
    /// 
    /// Sets the current playback position for the Channel according to the time unit used.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetPosition")]
    public static partial Result TrySetPosition(this Channel channel, uint position, TimeUnit postYpe);

    /// <summary>
    /// Sets a ChannelGroup to play the Channel on.
    /// 
    /// Moves the Channel to a ChannelGroup, so it will now be affected by that group's volume and pitch. Also clears the system's delayed stop reference, if this channel is clocked in ChannelGroup::setDelay, because ChannelGroup::stop doesn't interrupt delayed channels.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetChannelGroup")]
    public static partial Result TrySetChannelGroup(this Channel channel, ChannelGroup channelGroup);

    /// <summary>
    /// Sets how many times a sound should loop before stopping.
    /// 
    /// Sets how many times to repeat a sound between the Sound's set loop points when it is played. A value other than zero will make the sound loop.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetLoopCount")]
    public static partial Result TrySetLoopCount(this Channel channel, int loopCount);

    /// <summary>
    /// Sets the loop points within a sound.
    /// 
    /// Lets the user set a COARSE loop points within a sound, between the start and endpoints. NOTE: This is an INTERNAL loop point. To enable these loop points, a loop count must be set to a non zero after having set loop points.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_SetLoopPoints")]
    public static partial Result TrySetLoopPoints(this Channel channel, uint loopStart, TimeUnit loopStartType, uint loopEnd, TimeUnit loopEndType);

    /// <summary>
    /// Stops playback of all Channels in the ChannelGroup.
    /// 
    /// Stops playback of all Channels and sub ChannelGroups within the ChannelGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Stop")]
    public static partial Result TryStop(this ChannelGroup channelGroup);

    /// <summary>
    /// Sets the paused state of the ChannelGroup.
    /// 
    /// Pauses playback of this ChannelGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetPaused")]
    public static partial Result TrySetPaused(this ChannelGroup channelGroup, Bool32 paused);

    /// <summary>
    /// Sets the volume of a ChannelGroup.
    /// 
    /// Sets the master volume level of all the Channels in the ChannelGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetVolume")]
    public static partial Result TrySetVolume(this ChannelGroup channelGroup, float volume);

    /// <summary>
    /// Specifies whether to ramp volume changes caused by ChannelGroup::setVolume.
    /// 
    /// Applies volume changes smoothly across 128 samples or approximately 3ms at 44.1kHz if enabled, to avoid clicks caused by sample discontinuities.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetVolumeRamp")]
    public static partial Result TrySetVolumeRamp(this ChannelGroup channelGroup, Bool32 ramp);

    /// <summary>
    /// Sets the pitch value multiplier.
    /// 
    /// Sets the pitch for all the Channels and sub ChannelGroups as a relative multiplier.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetPitch")]
    public static partial Result TrySetPitch(this ChannelGroup channelGroup, float pitch);

    /// <summary>
    /// Mutes or unmutes a ChannelGroup.
    /// 
    /// Sets the mute state for the ChannelGroup.
    /// This is the same as setting the volume to 0, except it does not effect the value of the volume level.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetMute")]
    public static partial Result TrySetMute(this ChannelGroup channelGroup, Bool32 mute);

    /// <summary>
    /// Sets the wet / send level for a particular reverb instance.
    /// 
    /// Sets the send level for a signal through to the reverb unit, per channel.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetReverbProperties")]
    public static partial Result TrySetReverbProperties(this ChannelGroup channelGroup, int instance, float wet);

    /// <summary>
    /// Sets the incoming gain level for low pass filtering of a ChannelGroup.
    /// 
    /// Specifies the linear gain coefficient between 0.0f and 1.0f for ChannelGroup that will be available when using low-pass filtering (dependent on bandwidth).
    /// 
    /// Low pass filtering is enabled by adding a low pass filter DSP to a ChannelGroup with FMOD::ChannelGroup::addDSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetLowPassGain")]
    public static partial Result TrySetLowPassGain(this ChannelGroup channelGroup, float gain);

    /// <summary>
    /// Sets the playback mode that controls if sounds are played 2D or 3D, and if the 3D '|| | O ||' attenuation shape will be a circle (3 axis) or a sphere (1 axis).
    /// 
    /// Sets the mode to be used by all Channels in the ChannelGroup; this could be 2D or 3D.
    /// 
    /// If 3D is chosen, the speaker pan level using Channel::setPan will no longer be used unless FMOD_3D_PANNINGSPHERE is specified.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetMode")]
    public static partial Result TrySetMode(this ChannelGroup channelGroup, Mode mode);

    /// <summary>
    /// Set a callback to receive ChannelGroup notifications.
    /// 
    /// Specifies a callback function to call to receive notification about specific events that happen within a ChannelGroup or any of its relatives within a hierarchy tree.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetCallback")]
    public static partial Result TrySetCallback(this ChannelGroup channelGroup, ChannelControlCallbackPtr callback);

    /// <summary>
    /// Sets the left/right pan level of the ChannelGroup.
    /// 
    /// Sets the left/right pan level of each Channel in the ChannelGroup, -1 represents left, +1 represents right and 0 is equal power center.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetPan")]
    public static partial Result TrySetPan(this ChannelGroup channelGroup, float pan);

    /// <summary>
    /// Sets the volume levels for each speaker when FMOD_SPEAKERMODE_RAW is set.
    /// 
    /// Sets the volume level used for each speaker when the FMOD_SPEAKERMODE is set to FMOD_SPEAKERMODE_RAW.
    /// 
    /// Set the paramter to 0 if the speaker is not present.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetMixLevelsOutput")]
    public static partial Result TrySetMixLevelsOutput(this ChannelGroup channelGroup, float frontLeft, float frontRight, float center, float lfe, float surroundLeft, float surroundRight, float backLeft, float backRight);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetMixLevelsInput")]
    public static partial Result TrySetMixLevelsInput(this ChannelGroup channelGroup, float* levels, int numLevels);

    /// <summary>
    /// Sets a sound-level scaling matrix for a channel group.
    /// 
    /// Scales the incoming sound for all Channels in the ChannelGroup with a custom defined matrix.
    /// 
    /// The matrix is an array of floats that represent the output speakers. See FMOD_SPEAKER for details.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetMixMatrix")]
    public static partial Result TrySetMixMatrix(this ChannelGroup channelGroup, float* matrix, int outChannels, int inChannels, int inChannelHop);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetDelay")]
    public static partial Result TrySetDelay(this ChannelGroup channelGroup, ulong dspClockStart, ulong dspClockEnd, Bool32 stopChannels);

    /// <summary>
    /// Adds a volume automation point to the fade point list.
    /// 
    /// This function provides sample accurate volume envelopes, for example to be used for ducking or distance attenuation effects.
    /// 
    /// A fade point is a volume level that a Channel will reach at a certain point in time, relative to the DSP clock.
    /// Internally, the two closest fade points are linearly interpolated each mix, this provides for sample accurate envelopes and as a result, a smooth fade effect.
    /// 
    /// Fade points are intended to be changed incrementally, for this reason it can be a good idea to remove fade points as they become outdated.
    /// This can be done with ChannelGroup::removeFadePoints.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_AddFadePoint")]
    public static partial Result TryAddFadePoint(this ChannelGroup channelGroup, ulong dspClock, float volume);

    /// <summary>
    /// Adds a fade point to the fade point list with ramping from the previous volume.
    /// 
    /// A fade point is a volume level that a Channel will reach at a certain point in time, relative to the DSP clock.
    /// 
    /// This function adds a fade point, and interpolates volume linearly between it and the previous one, this provides for sample accurate envelopes and as a result, a smooth fade effect.
    /// 
    /// Fade points are intended to be changed incrementally, for this reason it can be a good idea to remove fade points as they become outdated. This can be done automatically when setting fade points. See ChannelGroup::removeFadePoints.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetFadePointRamp")]
    public static partial Result TrySetFadePointRamp(this ChannelGroup channelGroup, ulong dspClock, float volume);

    /// <summary>
    /// Removes fade points from a channel or channel group within a specified time range.
    /// 
    /// This function provides sample accurate removal of fade points from a timeline, starting at dspClockStart and fading at FMOD::ChannelGroup::dspClockEnd.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_RemoveFadePoints")]
    public static partial Result TryRemoveFadePoints(this ChannelGroup channelGroup, ulong dspClockStart, ulong dspClockEnd);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetFadePoints")]
    public static partial Result TryGetFadePoints(this ChannelGroup channelGroup, uint* numPoints, ulong* pointDspClock, float* pointVolume);

    /// <summary>
    /// Adds a DSP unit to this ChannelGroup at a specific position in the DSP chain.
    /// 
    /// Adds the specified DSP object to the DSP chain, after the DSP head but before the built in chain-tail DSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_AddDSP")]
    public static partial Result TryAddDsp(this ChannelGroup channelGroup, int index, Dsp dsp);

    /// <summary>
    /// Removes a DSP unit from the ChannelGroup's DSP chain.
    /// 
    /// Removes the specified DSP object from the DSP chain.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_RemoveDSP")]
    public static partial Result TryRemoveDsp(this ChannelGroup channelGroup, Dsp dsp);

    /// <summary>
    /// Sets a new position for the specified DSP unit in the DSP chain.
    /// 
    /// Reposition the specified DSP object to a different offset into the DSP chain.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetDSPIndex")]
    public static partial Result TrySetDspIndex(this ChannelGroup channelGroup, Dsp dsp, int index);

    /// <summary>
    /// Sets the 3D minimum and maximum distances for this ChannelGroup.
    /// 
    /// Sets the minimum and maximum distances for 3D based attenuation. This controls how quickly or slowly a ChannelGroup 'attenuates' over distance.
    /// 
    /// Minimum distance is there to control the 3D volume logarithmic rolloff so that it stops getting louder when it gets closer than the minimum distance.
    /// 
    /// Setting the minimum distance (in world units) to bigger than the maximum distance could potentially lead to the ChannelGroup having no attenuation at all.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DMinMaxDistance")]
    public static partial Result TrySet3dMinMaxDistance(this ChannelGroup channelGroup, float minDistance, float maxDistance);

    /// <summary>
    /// Sets the angles and attenuation levels of the 3D projection cone.
    /// 
    /// This function is for 3D sounds only.
    /// 
    /// Sets a 'cone' orientation for the ChannelGroup, and a second (outer) angle to allow a volume attenuation between the 2 angles.
    /// 
    /// Set inside and outside angles to 360 for no directionality.
    /// 
    /// Set outside volume to greater than inside volume to create a 'reversed' cone, where the sound is loudest outside the cone.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DConeSettings")]
    public static partial Result TrySet3dConeSettings(this ChannelGroup channelGroup, float insideConeAngle, float outsideConeAngle, float outsideVolume);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DCustomRolloff")]
    public static partial Result TrySet3dCustomRolloff(this ChannelGroup channelGroup, float3* points, int numPoints);

    /// <summary>
    /// Sets the amount of occlusion to apply to the 3D signal when going from a ChannelGroup to the listener.
    /// 
    /// When the Studio API is NOT being used:
    /// 
    /// Set the occlusion value directly.
    /// The occlusion value controls the muffling of the 3D signal as 2 parameters, a direct occlusion lowpass and a reverb occlusion lowpass.
    /// 
    /// In addition, a potential standard user callback gives you complete visibility on how to implement line-of-sight determination and volume attenuation modelling with more detail.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DOcclusion")]
    public static partial Result TrySet3dOcclusion(this ChannelGroup channelGroup, float directOcclusion, float reverbOcclusion);

    /// <summary>
    /// Sets the spread of a 3D sound in speaker space.
    /// 
    /// Sets a spread value that controls how wide the signal is spread across the speakers.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DSpread")]
    public static partial Result TrySet3dSpread(this ChannelGroup channelGroup, float angle);

    /// <summary>
    /// Sets the amount of level to apply to the 3D signal when going from a ChannelGroup to the listener.
    /// 
    /// Sets the volume level of a 3D based signal as it goes from a 3D based ChannelGroup to the listener. This bypasses the volume rolloff defined by FMOD::ChannelGroup::set3DMinMaxDistance.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DLevel")]
    public static partial Result TrySet3dLevel(this ChannelGroup channelGroup, float level);

    /// <summary>
    /// Sets the scale factor for doppler shift calculations on a 3D based ChannelGroup.
    /// 
    /// Sets a scale factor that controls the amount of doppler shift applied to a 3D based ChannelGroup. One can also set the doppler level on the System, for either global use or a doppler effect that will be applied to all ChannelGroups.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DDopplerLevel")]
    public static partial Result TrySet3dDopplerLevel(this ChannelGroup channelGroup, float level);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DDistanceFilter")]
    public static partial Result TrySet3dDistanceFilter(this ChannelGroup channelGroup, Bool32 custom, float customLevel, float centerFreq);

    /// <summary>
    /// Sets a user value to be stored with the ChannelGroup.
    /// 
    /// Sets a user value to be stored with the ChannelGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_SetUserData")]
    public static partial Result TrySetUserData(this ChannelGroup channelGroup, nint userData);

    /// <summary>
    /// Closes and frees this object and its resources.
    /// 
    /// Frees the ChannelGroup object and releases its memory back to FMOD.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Release")]
    public static partial Result TryRelease(this ChannelGroup channelGroup);

    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetName")]
    public static partial Result TryGetName(this ChannelGroup channelGroup, byte* name, int nameLen);

    /// <summary>
    /// Closes and frees this object and its resources.
    /// 
    /// Frees this object and releases its memory back to FMOD.
    /// 
    /// At the point of release the object will be removed from anything it is connected to or any Channels that are using it. If it is a SoundGroup, all member Sounds will become part of the master SoundGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_Release")]
    public static partial Result TryRelease(this SoundGroup soundGroup);

    /// <summary>
    /// Limits the number of simultaneous playbacks of Sounds in this SoundGroup.
    /// 
    /// This function limits the maximum number of the sounds in this SoundGroup that can be played at once. If the max is reached 'false' will be returned from System::playSound, or the Sound with the lowest audibility will become virtual, or the playing instance of the sound with the least progress through it will be stopped and the new sound played.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_SetMaxAudible")]
    public static partial Result TrySetMaxAudible(this SoundGroup soundGroup, int maxAudible);

    /// <summary>
    /// Alters behavior when more sounds are played than SoundGroup::setMaxAudible allows. In other words it behaves as a 'polyphony limit' for the SoundGroup.
    /// 
    /// This function alters the behavior of playing more sounds in a SoundGroup than allowed by SoundGroup::setMaxAudible.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_SetMaxAudibleBehavior")]
    public static partial Result TrySetMaxAudibleBehavior(this SoundGroup soundGroup, SoundGroupBehavior behavior);

    /// <summary>
    /// Alters the fade out time when Sounds in this SoundGroup are stopped either by an excess of Sounds playing with a 'behaviour' of failflag; that makes Sounds fade rather than removed instantly, or when SoundGroup::stop is called.
    /// 
    /// This function alters the actual fade out due to a SoundGroup::stop call and also alters a fail removal behavior due to a play request charging a fail condition in a SoundGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_SetMuteFadeSpeed")]
    public static partial Result TrySetMuteFadeSpeed(this SoundGroup soundGroup, float speed);

    /// <summary>
    /// Sets the volume of a SoundGroup.
    /// 
    /// Sets the master volume level for all sounds belonging to a SoundGroup. For example if a game has a separate voice channel it allows the game to set the volume of all sounds playing at once thereby allowing the user to set custom global volume of the playing sounds.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_SetVolume")]
    public static partial Result TrySetVolume(this SoundGroup soundGroup, float volume);

    /// <summary>
    /// Stops all Sounds within a SoundGroup from playback.
    /// 
    /// Stop all Sounds within a SoundGroup and remove them from the virtual voice system.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_Stop")]
    public static partial Result TryStop(this SoundGroup soundGroup);

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetName")]
    public static partial Result TryGetName(this SoundGroup soundGroup, byte* name, int nameLen);

    /// <summary>
    /// Assigns a user value to be stored with the SoundGroup.
    /// 
    /// Sets a user value to be stored with the SoundGroup.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_SetUserData")]
    public static partial Result TrySetUserData(this SoundGroup soundGroup, nint userData);

    /// <summary>
    /// Removes a DSP unit from its parent, and releases active connections, this also purges attached DSP's.
    /// 
    /// Releases a DSP object, and releases its memory along with added DSPs.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_Release")]
    public static partial Result TryRelease(this Dsp dsp);

    /// <summary>
    /// Disconnects the specified DSP connection.
    /// 
    /// Specify the actual DSP connection created with DSP::addInput.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_DisconnectFrom")]
    public static partial Result TryDisconnectFrom(this Dsp dsp, Dsp target, DspConnection connection);

    /// <summary>
    /// Disconnect all the inputs of this DSP and/or all the outputs of this DSP.
    /// 
    /// Disconnect all of a DSP unit's input connections and / or output connections.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_DisconnectAll")]
    public static partial Result TryDisconnectAll(this Dsp dsp, Bool32 inputS, Bool32 outputS);

    /// <summary>
    /// Enables or disables a particular DSP unit from being pulled by other DSP units.
    /// 
    /// Inactive DSP units are not pulled, so they do not process.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetActive")]
    public static partial Result TrySetActive(this Dsp dsp, Bool32 active);

    /// <summary>
    /// Turns a DSP unit's processing on or off.
    /// 
    /// Bypassed DSP units are still pulled, but they return the input buffer as is, saving processing time.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetBypass")]
    public static partial Result TrySetBypass(this Dsp dsp, Bool32 bypass);

    /// <summary>
    /// Sets the wet / dry mix for a DSP unit before and after the effect.
    /// 
    /// Adjusts the pre and post mix levels 'around' the effect being processed, for customized wet / dry / effect blending.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetWetDryMix")]
    public static partial Result TrySetWetDryMix(this Dsp dsp, float preWet, float postWet, float dry);

    /// <summary>
    /// Sets the speaker mapping for DSP objects which take more than 1 input, but do not process each channel separately.
    /// 
    /// Sets the expected speaker arrangement for this DSP.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetChannelFormat")]
    public static partial Result TrySetChannelFormat(this Dsp dsp, ChannelMask channelMask, int numChannels, SpeakerMode sourceSpeakerMode);

    /// <summary>
    /// Resets a DSP unit's internal state ready for new input signal.
    /// 
    /// Clears any internal state (resets data structures such as delay lines, small signal state, LFOs, envelopes, oscillators etc) from a DSP unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_Reset")]
    public static partial Result TryReset(this Dsp dsp);

    /// <summary>
    /// Sets a callback to receive DSP unit notifications.
    /// 
    /// Specifies a callback function to call to receive notification about specific events that happen within a DSP unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetCallback")]
    public static partial Result TrySetCallback(this Dsp dsp, DspCallbackPtr callback);

    /// <summary>
    /// Sets a floating point parameter for the DSP unit.
    /// 
    /// Sets a floating point parameter to a specific value for a DSP unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetParameterFloat")]
    public static partial Result TrySetParameterFloat(this Dsp dsp, int index, float value);

    /// <summary>
    /// Sets an integer parameter for the DSP unit.
    /// 
    /// Sets an integer parameter to a specific value for a DSP unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetParameterInt")]
    public static partial Result TrySetParameterInt(this Dsp dsp, int index, int value);

    /// <summary>
    /// Sets a boolean parameter for the DSP unit.
    /// 
    /// Sets an boolean parameter to a specific value for a DSP unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetParameterBool")]
    public static partial Result TrySetParameterBool(this Dsp dsp, int index, Bool32 value);

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetParameterData")]
    public static partial Result TrySetParameterData(this Dsp dsp, int index, nint data, uint length);

    /// <summary>
    /// Displays or hides a DSP effect's floating-point control dialog.
    /// 
    /// Shows or hides a built-in floating window control panel supplied with a DSP plugin.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_ShowConfigDialog")]
    public static partial Result TryShowConfigDialog(this Dsp dsp, nint hwnd, Bool32 show);

    /// <summary>
    /// Sets a user value to be stored with the DSP.
    /// 
    /// Sets a user value to be stored with this object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetUserData")]
    public static partial Result TrySetUserData(this Dsp dsp, nint userData);

    /// <summary>
    /// Enables or disables DSP unit metering.
    /// 
    /// Turns on or off metering of the input and / or output signal of a DSP object. Once metering information has been enabled it can be retrieved by calling DSP::getMeteringInfo.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_SetMeteringEnabled")]
    public static partial Result TrySetMeteringEnabled(this Dsp dsp, Bool32 inputEnabled, Bool32 outputEnabled);

    /// <summary>
    /// Sets the mix between the source and destination DSP for a given connection.
    /// 
    /// Specify the actual DSP connection created with DSP::addInput.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_SetMix")]
    public static partial Result TrySetMix(this DspConnection dspConnection, float volume);

    /// <summary>
    /// Sets the mix matrix for a given connection.
    /// 
    /// Specify the actual DSP connection created with DSP::addInput.
    /// 
    /// Channel input count depends on specified DSPConnection type. Refer to the note and 'Configuring a connection' example in the documentation for DSP Network Mixing.
    /// 
    /// Matrix output count depends on the DSP units channel count. The target DSP then upmixes or downmixes (through DSP::setChannelFormat) if the mix matrix output count does not match the target DSP channel count. Refer to the note and 'Configuring a connection' example in the documentation for DSP Network Mixing.
    /// 
    /// Simple volume scaling is done by only filling the first channels of the first matrix row/output level. Example, for stereo to stereo just fill edit matrix[0] and matrix[1].
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_SetMixMatrix")]
    public static partial Result TrySetMixMatrix(this DspConnection dspConnection, float* matrix, int outChannels, int inChannels, int inChannelHop);

    /// <summary>
    /// Assigns a user value to be stored with the DSPConnection.
    /// 
    /// User data can be saved with this command for purposes such as reference to class objects, structures etc.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_SetUserData")]
    public static partial Result TrySetUserData(this DspConnection dspConnection, nint userData);

    /// <summary>
    /// Closes and frees this object and its resources.
    /// 
    /// Free a geometry object and release its memory.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_Release")]
    public static partial Result TryRelease(this Geometry geometry);

    /// <summary>
    /// Alters the attributes for an individual polygon within a Geometry object.
    /// 
    /// Modify the attributes of an existing polygon. The polygon index can be obtained with Geometry::addPolygon.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetPolygonAttributes")]
    public static partial Result TrySetPolygonAttributes(this Geometry geometry, int index, float directOcclusion, float reverbOcclusion, Bool32 doubleSided);

    /// <summary>
    /// Enables or disables a Geometry object processing in the geometry engine.
    /// 
    /// Disabling an object saves CPU time. By default an object is set to active when created.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetActive")]
    public static partial Result TrySetActive(this Geometry geometry, Bool32 active);

    /// <summary>
    /// Stores the pointer to the 'userData' parameter for your own use.
    /// 
    /// Allows the user to associate custom data with a geometry object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetUserData")]
    public static partial Result TrySetUserData(this Geometry geometry, nint userData);

    /// <summary>
    /// Frees a reverb object and resources.
    /// 
    /// Frees this object and releases its memory back to FMOD.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_Release")]
    public static partial Result TryRelease(this Reverb3d reverb3d);

    /// <summary>
    /// Used to enable or disable a reverb.
    /// 
    /// Used to enable or disable a given reverb instance.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_SetActive")]
    public static partial Result TrySetActive(this Reverb3d reverb3d, Bool32 active);

    /// <summary>
    /// Stores the pointer to the 'userData' parameter for your own use.
    /// 
    /// Allows the user to associate custom data with a reverb object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_SetUserData")]
    public static partial Result TrySetUserData(this Reverb3d reverb3d, nint userData);


    [DllImport("fmod", EntryPoint = "FMOD5_Memory_GetStats", ExactSpelling = true)]
    internal static extern Result FMOD5_Memory_GetStats(int* __currentAlloced_native, int* __maxAlloced_native, Bool32 __blocking_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Debug_Initialize", ExactSpelling = true)]
    internal static extern Result FMOD5_Debug_Initialize(DebugFlags __flags_native, DebugMode __mode_native, DebugCallbackPtr __callback_native, byte* __fileName_native);

    [DllImport("fmod", EntryPoint = "FMOD5_File_GetDiskBusy", ExactSpelling = true)]
    internal static extern Result FMOD5_File_GetDiskBusy(int* __busy_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_Create", ExactSpelling = true)]
    internal static extern Result FMOD5_System_Create(FmodSystem* __system_native, uint __headerVersion_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetOutput", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetOutput(FmodSystem __system_native, OutputType* __output_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetNumDrivers", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetNumDrivers(FmodSystem __system_native, int* __numDrivers_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetDriverInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetDriverInfo(FmodSystem __system_native, int __id_native, byte* __name_native, int __nameLen_native, Guid* __guid_native, int* __systemRate_native, SpeakerMode* __speakerMode_native, int* __speakerModeChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetDriver", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetDriver(FmodSystem __system_native, int* __driver_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetSoftwareChannels", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetSoftwareChannels(FmodSystem __system_native, int* __numSoftwareChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetSoftwareFormat", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetSoftwareFormat(FmodSystem __system_native, int* __sampleRate_native, SpeakerMode* __speakerMode_native, int* __numRawSpeakers_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetDSPBufferSize", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetDSPBufferSize(FmodSystem __system_native, uint* __bufferLength_native, int* __numBuffers_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_SetAdvancedSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_System_SetAdvancedSettings(FmodSystem __system_native, AdvancedSettings* __settings_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetAdvancedSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetAdvancedSettings(FmodSystem __system_native, AdvancedSettings* __settings_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_SetPluginPath", ExactSpelling = true)]
    internal static extern Result FMOD5_System_SetPluginPath(FmodSystem __system_native, byte* __path_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_LoadPlugin", ExactSpelling = true)]
    internal static extern Result FMOD5_System_LoadPlugin(FmodSystem __system_native, byte* __fileName_native, uint* __handle_native, uint __priority_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetNumNestedPlugins", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetNumNestedPlugins(FmodSystem __system_native, uint __handle_native, int* __count_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetNestedPlugin", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetNestedPlugin(FmodSystem __system_native, uint __handle_native, int __index_native, uint* __nestedHandle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetNumPlugins", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetNumPlugins(FmodSystem __system_native, PluginType __pluginType_native, int* __numPlugins_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetPluginHandle", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetPluginHandle(FmodSystem __system_native, PluginType __pluginType_native, int __index_native, uint* __handle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetPluginInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetPluginInfo(FmodSystem __system_native, uint __handle_native, PluginType* __pluginType_native, byte* __name_native, int __nameLen_native, uint* __version_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetOutputByPlugin", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetOutputByPlugin(FmodSystem __system_native, uint* __handle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateDSPByPlugin", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateDSPByPlugin(FmodSystem __system_native, uint __handle_native, Dsp* __dsp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetDSPInfoByPlugin", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetDSPInfoByPlugin(FmodSystem __system_native, uint __handle_native, DspDescription** __description_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_RegisterCodec", ExactSpelling = true)]
    internal static extern Result FMOD5_System_RegisterCodec(FmodSystem __system_native, CodecDescription* __description_native, uint* __handle_native, uint __priority_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_RegisterDSP", ExactSpelling = true)]
    internal static extern Result FMOD5_System_RegisterDSP(FmodSystem __system_native, DspDescription* __description_native, uint* __handle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_RegisterOutput", ExactSpelling = true)]
    internal static extern Result FMOD5_System_RegisterOutput(FmodSystem __system_native, OutputDescription* __description_native, uint* __handle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetSpeakerPosition", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetSpeakerPosition(FmodSystem __system_native, Speaker __speaker_native, float* __x_native, float* __y_native, Bool32* __active_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetStreamBufferSize", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetStreamBufferSize(FmodSystem __system_native, uint* __fileBufferSize_native, TimeUnit* __fileBufferSizeType_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_Get3DSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_System_Get3DSettings(FmodSystem __system_native, float* __dopplerScale_native, float* __distanceFactor_native, float* __rolloffScale_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_Get3DNumListeners", ExactSpelling = true)]
    internal static extern Result FMOD5_System_Get3DNumListeners(FmodSystem __system_native, int* __numListeners_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_Set3DListenerAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_System_Set3DListenerAttributes(FmodSystem __system_native, int __listener_native, float3* __pos_native, float3* __vel_native, float3* __forward_native, float3* __up_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_Get3DListenerAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_System_Get3DListenerAttributes(FmodSystem __system_native, int __listener_native, float3* __pos_native, float3* __vel_native, float3* __forward_native, float3* __up_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetSpeakerModeChannels", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetSpeakerModeChannels(FmodSystem __system_native, SpeakerMode __mode_native, int* __channels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetVersion", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetVersion(FmodSystem __system_native, uint* __version_native, uint* __buildnumber_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetOutputHandle", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetOutputHandle(FmodSystem __system_native, nint* __handle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetChannelsPlaying", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetChannelsPlaying(FmodSystem __system_native, int* __channels_native, int* __realChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetCPUUsage", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetCPUUsage(FmodSystem __system_native, CpuUsage* __usage_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetFileUsage", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetFileUsage(FmodSystem __system_native, long* __sampleBytesRead_native, long* __streamBytesRead_native, long* __otherBytesRead_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateSound", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateSound(FmodSystem __system_native, byte* __nameOrData_native, Mode __mode_native, CreateSoundExInfo* __exInfo_native, Sound* __sound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateStream", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateStream(FmodSystem __system_native, byte* __nameOrData_native, Mode __mode_native, CreateSoundExInfo* __exInfo_native, Sound* __sound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateDSP", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateDSP(FmodSystem __system_native, DspDescription* __description_native, Dsp* __dsp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateDSPByType", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateDSPByType(FmodSystem __system_native, DspType __type_native, Dsp* __dsp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateChannelGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateChannelGroup(FmodSystem __system_native, byte* __name_native, ChannelGroup* __channelGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateSoundGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateSoundGroup(FmodSystem __system_native, byte* __name_native, SoundGroup* __soundGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateReverb3D", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateReverb3D(FmodSystem __system_native, Reverb3d* __reverb_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_PlaySound", ExactSpelling = true)]
    internal static extern Result FMOD5_System_PlaySound(FmodSystem __system_native, Sound __sound_native, ChannelGroup __channelGroup_native, Bool32 __paused_native, Channel* __channel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_PlayDSP", ExactSpelling = true)]
    internal static extern Result FMOD5_System_PlayDSP(FmodSystem __system_native, Dsp __dsp_native, ChannelGroup __channelGroup_native, Bool32 __paused_native, Channel* __channel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetChannel", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetChannel(FmodSystem __system_native, int __channelId_native, Channel* __channel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetDSPInfoByType", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetDSPInfoByType(FmodSystem __system_native, DspType __type_native, DspDescription** __description_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetMasterChannelGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetMasterChannelGroup(FmodSystem __system_native, ChannelGroup* __channelGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetMasterSoundGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetMasterSoundGroup(FmodSystem __system_native, SoundGroup* __soundGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_SetReverbProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_System_SetReverbProperties(FmodSystem __system_native, int __instance_native, ReverbProperties* __prop_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetReverbProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetReverbProperties(FmodSystem __system_native, int __instance_native, ReverbProperties* __prop_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetRecordNumDrivers", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetRecordNumDrivers(FmodSystem __system_native, int* __numDrivers_native, int* __numConnected_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetRecordDriverInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetRecordDriverInfo(FmodSystem __system_native, int __id_native, byte* __name_native, int __nameLen_native, Guid* __guid_native, int* __systemRate_native, SpeakerMode* __speakerMode_native, int* __speakerModeChannels_native, DriverState* __state_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetRecordPosition", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetRecordPosition(FmodSystem __system_native, int __id_native, uint* __position_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_IsRecording", ExactSpelling = true)]
    internal static extern Result FMOD5_System_IsRecording(FmodSystem __system_native, int __id_native, Bool32* __recording_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_CreateGeometry", ExactSpelling = true)]
    internal static extern Result FMOD5_System_CreateGeometry(FmodSystem __system_native, int __maxPolygons_native, int __maxVertices_native, Geometry* __geometry_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetGeometrySettings", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetGeometrySettings(FmodSystem __system_native, float* __maxWorldSize_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_LoadGeometry", ExactSpelling = true)]
    internal static extern Result FMOD5_System_LoadGeometry(FmodSystem __system_native, void* __data_native, int __dataSize_native, Geometry* __geometry_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetGeometryOcclusion", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetGeometryOcclusion(FmodSystem __system_native, float3* __listener_native, float3* __source_native, float* __direct_native, float* __reverb_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_SetNetworkProxy", ExactSpelling = true)]
    internal static extern Result FMOD5_System_SetNetworkProxy(FmodSystem __system_native, byte* __proxy_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetNetworkTimeout", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetNetworkTimeout(FmodSystem __system_native, int* __timeOut_native);

    [DllImport("fmod", EntryPoint = "FMOD5_System_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_System_GetUserData(FmodSystem __system_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSystemObject", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSystemObject(Sound __sound_native, FmodSystem* __system_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_Lock", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_Lock(Sound __sound_native, uint __offset_native, uint __length_native, nint* __ptr1_native, nint* __ptr2_native, uint* __len1_native, uint* __len2_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetDefaults", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetDefaults(Sound __sound_native, float* __frequency_native, int* __priority_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_Get3DMinMaxDistance", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_Get3DMinMaxDistance(Sound __sound_native, float* __min_native, float* __max_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_Get3DConeSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_Get3DConeSettings(Sound __sound_native, float* __insideConeAngle_native, float* __outsideConeAngle_native, float* __outsideVolume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_Get3DCustomRolloff", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_Get3DCustomRolloff(Sound __sound_native, float3** __points_native, int* __numPoints_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSubSound", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSubSound(Sound __sound_native, int __index_native, Sound* __subSound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSubSoundParent", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSubSoundParent(Sound __sound_native, Sound* __parentSound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetLength", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetLength(Sound __sound_native, uint* __length_native, TimeUnit __lengthType_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetFormat", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetFormat(Sound __sound_native, SoundType* __type_native, SoundFormat* __format_native, int* __channels_native, int* __bits_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetNumSubSounds", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetNumSubSounds(Sound __sound_native, int* __numSubSounds_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetNumTags", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetNumTags(Sound __sound_native, int* __numTags_native, int* __numTagsUpdated_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetTag", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetTag(Sound __sound_native, byte* __name_native, int __index_native, Tag* __tag_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetOpenState", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetOpenState(Sound __sound_native, OpenState* __openState_native, uint* __percentBuffered_native, Bool32* __starving_native, Bool32* __diskBusy_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_ReadData", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_ReadData(Sound __sound_native, nint __buffer_native, uint __length_native, uint* __read_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSoundGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSoundGroup(Sound __sound_native, SoundGroup* __soundGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetNumSyncPoints", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetNumSyncPoints(Sound __sound_native, int* __numSyncPoints_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSyncPoint", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSyncPoint(Sound __sound_native, int __index_native, SyncPoint* __point_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetSyncPointInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetSyncPointInfo(Sound __sound_native, SyncPoint __point_native, byte* __name_native, int __nameLen_native, uint* __offset_native, TimeUnit __offsetType_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_AddSyncPoint", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_AddSyncPoint(Sound __sound_native, uint __offset_native, TimeUnit __offsetType_native, byte* __name_native, SyncPoint* __point_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetMode", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetMode(Sound __sound_native, Mode* __mode_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetLoopCount", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetLoopCount(Sound __sound_native, int* __loopCount_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetLoopPoints", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetLoopPoints(Sound __sound_native, uint* __loopStart_native, TimeUnit __loopStartType_native, uint* __loopEnd_native, TimeUnit __loopEndType_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetMusicNumChannels", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetMusicNumChannels(Sound __sound_native, int* __numChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetMusicChannelVolume", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetMusicChannelVolume(Sound __sound_native, int __channel_native, float* __volume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetMusicSpeed", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetMusicSpeed(Sound __sound_native, float* __speed_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Sound_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_Sound_GetUserData(Sound __sound_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetSystemObject", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetSystemObject(Channel __channel_native, FmodSystem* __system_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetPaused", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetPaused(Channel __channel_native, Bool32* __paused_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetVolume", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetVolume(Channel __channel_native, float* __volume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetVolumeRamp", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetVolumeRamp(Channel __channel_native, Bool32* __ramp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetAudibility", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetAudibility(Channel __channel_native, float* __audibility_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetPitch", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetPitch(Channel __channel_native, float* __pitch_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetMute", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetMute(Channel __channel_native, Bool32* __mute_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetReverbProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetReverbProperties(Channel __channel_native, int __instance_native, float* __wet_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetLowPassGain", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetLowPassGain(Channel __channel_native, float* __gain_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetMode", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetMode(Channel __channel_native, Mode* __mode_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_IsPlaying", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_IsPlaying(Channel __channel_native, Bool32* __isPlaying_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetMixMatrix", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetMixMatrix(Channel __channel_native, float* __matrix_native, int* __outChannels_native, int* __inChannels_native, int __inChannelHop_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetDSPClock", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetDSPClock(Channel __channel_native, ulong* __dspClock_native, ulong* __parentClock_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetDelay", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetDelay(Channel __channel_native, ulong* __dspClockStart_native, ulong* __dspClockEnd_native, Bool32* __stopChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetDSP", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetDSP(Channel __channel_native, int __index_native, Dsp* __dsp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetNumDSPs", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetNumDSPs(Channel __channel_native, int* __numDsps_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetDSPIndex", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetDSPIndex(Channel __channel_native, Dsp __dsp_native, int* __index_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Set3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Set3DAttributes(Channel __channel_native, float3* __pos_native, float3* __vel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DAttributes(Channel __channel_native, float3* __pos_native, float3* __vel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DMinMaxDistance", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DMinMaxDistance(Channel __channel_native, float* __minDistance_native, float* __maxDistance_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DConeSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DConeSettings(Channel __channel_native, float* __insideConeAngle_native, float* __outsideConeAngle_native, float* __outsideVolume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Set3DConeOrientation", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Set3DConeOrientation(Channel __channel_native, float3* __orientation_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DConeOrientation", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DConeOrientation(Channel __channel_native, float3* __orientation_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DCustomRolloff", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DCustomRolloff(Channel __channel_native, float3** __points_native, int* __numPoints_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DOcclusion", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DOcclusion(Channel __channel_native, float* __directOcclusion_native, float* __reverbOcclusion_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DSpread", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DSpread(Channel __channel_native, float* __angle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DLevel", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DLevel(Channel __channel_native, float* __level_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DDopplerLevel", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DDopplerLevel(Channel __channel_native, float* __level_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_Get3DDistanceFilter", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_Get3DDistanceFilter(Channel __channel_native, Bool32* __custom_native, float* __customLevel_native, float* __centerFreq_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetUserData(Channel __channel_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetFrequency", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetFrequency(Channel __channel_native, float* __frequency_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetPriority", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetPriority(Channel __channel_native, int* __priority_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetPosition", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetPosition(Channel __channel_native, uint* __position_native, TimeUnit __postYpe_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetChannelGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetChannelGroup(Channel __channel_native, ChannelGroup* __channelGroup_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetLoopCount", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetLoopCount(Channel __channel_native, int* __loopCount_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetLoopPoints", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetLoopPoints(Channel __channel_native, uint* __loopStart_native, TimeUnit __loopStartType_native, uint* __loopEnd_native, TimeUnit __loopEndType_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_IsVirtual", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_IsVirtual(Channel __channel_native, Bool32* __isVirtual_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetCurrentSound", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetCurrentSound(Channel __channel_native, Sound* __sound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Channel_GetIndex", ExactSpelling = true)]
    internal static extern Result FMOD5_Channel_GetIndex(Channel __channel_native, int* __index_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetSystemObject", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetSystemObject(ChannelGroup __channelGroup_native, FmodSystem* __system_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetPaused", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetPaused(ChannelGroup __channelGroup_native, Bool32* __paused_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetVolume", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetVolume(ChannelGroup __channelGroup_native, float* __volume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetVolumeRamp", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetVolumeRamp(ChannelGroup __channelGroup_native, Bool32* __ramp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetAudibility", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetAudibility(ChannelGroup __channelGroup_native, float* __audibility_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetPitch", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetPitch(ChannelGroup __channelGroup_native, float* __pitch_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMute", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetMute(ChannelGroup __channelGroup_native, Bool32* __mute_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetReverbProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetReverbProperties(ChannelGroup __channelGroup_native, int __instance_native, float* __wet_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetLowPassGain", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetLowPassGain(ChannelGroup __channelGroup_native, float* __gain_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMode", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetMode(ChannelGroup __channelGroup_native, Mode* __mode_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_IsPlaying", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_IsPlaying(ChannelGroup __channelGroup_native, Bool32* __isPlaying_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMixMatrix", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetMixMatrix(ChannelGroup __channelGroup_native, float* __matrix_native, int* __outChannels_native, int* __inChannels_native, int __inChannelHop_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSPClock", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetDSPClock(ChannelGroup __channelGroup_native, ulong* __dspClock_native, ulong* __parentClock_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDelay", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetDelay(ChannelGroup __channelGroup_native, ulong* __dspClockStart_native, ulong* __dspClockEnd_native, Bool32* __stopChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSP", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetDSP(ChannelGroup __channelGroup_native, int __index_native, Dsp* __dsp_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumDSPs", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetNumDSPs(ChannelGroup __channelGroup_native, int* __numDsps_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSPIndex", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetDSPIndex(ChannelGroup __channelGroup_native, Dsp __dsp_native, int* __index_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Set3DAttributes(ChannelGroup __channelGroup_native, float3* __pos_native, float3* __vel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DAttributes(ChannelGroup __channelGroup_native, float3* __pos_native, float3* __vel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DMinMaxDistance", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DMinMaxDistance(ChannelGroup __channelGroup_native, float* __minDistance_native, float* __maxDistance_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DConeSettings", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DConeSettings(ChannelGroup __channelGroup_native, float* __insideConeAngle_native, float* __outsideConeAngle_native, float* __outsideVolume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DConeOrientation", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Set3DConeOrientation(ChannelGroup __channelGroup_native, float3* __orientation_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DConeOrientation", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DConeOrientation(ChannelGroup __channelGroup_native, float3* __orientation_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DCustomRolloff", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DCustomRolloff(ChannelGroup __channelGroup_native, float3** __points_native, int* __numPoints_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DOcclusion", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DOcclusion(ChannelGroup __channelGroup_native, float* __directOcclusion_native, float* __reverbOcclusion_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DSpread", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DSpread(ChannelGroup __channelGroup_native, float* __angle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DLevel", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DLevel(ChannelGroup __channelGroup_native, float* __level_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DDopplerLevel", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DDopplerLevel(ChannelGroup __channelGroup_native, float* __level_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DDistanceFilter", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_Get3DDistanceFilter(ChannelGroup __channelGroup_native, Bool32* __custom_native, float* __customLevel_native, float* __centerFreq_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetUserData(ChannelGroup __channelGroup_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_AddGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_AddGroup(ChannelGroup __channelGroup_native, ChannelGroup __group_native, Bool32 __propagateDspClock_native, DspConnection* __connection_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumGroups", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetNumGroups(ChannelGroup __channelGroup_native, int* __numGroups_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetGroup(ChannelGroup __channelGroup_native, int __index_native, ChannelGroup* __group_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetParentGroup", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetParentGroup(ChannelGroup __channelGroup_native, ChannelGroup* __group_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumChannels", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetNumChannels(ChannelGroup __channelGroup_native, int* __numChannels_native);

    [DllImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetChannel", ExactSpelling = true)]
    internal static extern Result FMOD5_ChannelGroup_GetChannel(ChannelGroup __channelGroup_native, int __index_native, Channel* __channel_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetSystemObject", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetSystemObject(SoundGroup __soundGroup_native, FmodSystem* __system_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMaxAudible", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetMaxAudible(SoundGroup __soundGroup_native, int* __maxAudible_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMaxAudibleBehavior", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetMaxAudibleBehavior(SoundGroup __soundGroup_native, SoundGroupBehavior* __behavior_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMuteFadeSpeed", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetMuteFadeSpeed(SoundGroup __soundGroup_native, float* __speed_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetVolume", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetVolume(SoundGroup __soundGroup_native, float* __volume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetNumSounds", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetNumSounds(SoundGroup __soundGroup_native, int* __numSounds_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetSound", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetSound(SoundGroup __soundGroup_native, int __index_native, Sound* __sound_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetNumPlaying", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetNumPlaying(SoundGroup __soundGroup_native, int* __numPlaying_native);

    [DllImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_SoundGroup_GetUserData(SoundGroup __soundGroup_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetSystemObject", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetSystemObject(Dsp __dsp_native, FmodSystem* __system_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_AddInput", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_AddInput(Dsp __dsp_native, Dsp __input_native, DspConnection* __connection_native, DspConnectionType __type_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetNumInputs", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetNumInputs(Dsp __dsp_native, int* __numInputS_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetNumOutputs", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetNumOutputs(Dsp __dsp_native, int* __numOutputS_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetInput", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetInput(Dsp __dsp_native, int __index_native, Dsp* __input_native, DspConnection* __inputConnection_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetOutput", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetOutput(Dsp __dsp_native, int __index_native, Dsp* __output_native, DspConnection* __outputConnection_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetActive", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetActive(Dsp __dsp_native, Bool32* __active_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetBypass", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetBypass(Dsp __dsp_native, Bool32* __bypass_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetWetDryMix", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetWetDryMix(Dsp __dsp_native, float* __preWet_native, float* __postWet_native, float* __dry_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetChannelFormat", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetChannelFormat(Dsp __dsp_native, ChannelMask* __channelMask_native, int* __numChannels_native, SpeakerMode* __sourceSpeakerMode_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetOutputChannelFormat", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetOutputChannelFormat(Dsp __dsp_native, ChannelMask __inMask_native, int __inChannels_native, SpeakerMode __inSpeakerMode_native, ChannelMask* __outMask_native, int* __outChannels_native, SpeakerMode* __outSpeakerMode_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterFloat", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetParameterFloat(Dsp __dsp_native, int __index_native, float* __value_native, byte* __valuesTr_native, int __valuesTrlen_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterInt", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetParameterInt(Dsp __dsp_native, int __index_native, int* __value_native, byte* __valuesTr_native, int __valuesTrlen_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterBool", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetParameterBool(Dsp __dsp_native, int __index_native, Bool32* __value_native, byte* __valuesTr_native, int __valuesTrlen_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterData", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetParameterData(Dsp __dsp_native, int __index_native, nint* __data_native, uint* __length_native, byte* __valuesTr_native, int __valuesTrlen_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetNumParameters", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetNumParameters(Dsp __dsp_native, int* __numParams_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetParameterInfo(Dsp __dsp_native, int __index_native, DspParameterDesc** __desc_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetDataParameterIndex", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetDataParameterIndex(Dsp __dsp_native, int __dataType_native, int* __index_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetInfo(Dsp __dsp_native, byte* __name_native, uint* __version_native, int* __channels_native, int* __configWidth_native, int* __configHeight_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetType", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetType(Dsp __dsp_native, DspType* __type_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetIdle", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetIdle(Dsp __dsp_native, Bool32* __idle_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetUserData(Dsp __dsp_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetMeteringEnabled", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetMeteringEnabled(Dsp __dsp_native, Bool32* __inputEnabled_native, Bool32* __outputEnabled_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetMeteringInfo", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetMeteringInfo(Dsp __dsp_native, DspMeteringInfo* __inputInfo_native, DspMeteringInfo* __outputInfo_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSP_GetCPUUsage", ExactSpelling = true)]
    internal static extern Result FMOD5_DSP_GetCPUUsage(Dsp __dsp_native, uint* __exclusive_native, uint* __inclusive_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetInput", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetInput(DspConnection __dspConnection_native, Dsp* __input_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetOutput", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetOutput(DspConnection __dspConnection_native, Dsp* __output_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetMix", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetMix(DspConnection __dspConnection_native, float* __volume_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetMixMatrix", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetMixMatrix(DspConnection __dspConnection_native, float* __matrix_native, int* __outChannels_native, int* __inChannels_native, int __inChannelHop_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetType", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetType(DspConnection __dspConnection_native, DspConnectionType* __type_native);

    [DllImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_DSPConnection_GetUserData(DspConnection __dspConnection_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_AddPolygon", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_AddPolygon(Geometry __geometry_native, float __directOcclusion_native, float __reverbOcclusion_native, Bool32 __doubleSided_native, int __numVertices_native, float3* __vertices_native, int* __polygonIndex_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetNumPolygons", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetNumPolygons(Geometry __geometry_native, int* __numPolygons_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetMaxPolygons", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetMaxPolygons(Geometry __geometry_native, int* __maxPolygons_native, int* __maxVertices_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonNumVertices", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetPolygonNumVertices(Geometry __geometry_native, int __index_native, int* __numVertices_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_SetPolygonVertex", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_SetPolygonVertex(Geometry __geometry_native, int __index_native, int __vertexIndex_native, float3* __vertex_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonVertex", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetPolygonVertex(Geometry __geometry_native, int __index_native, int __vertexIndex_native, float3* __vertex_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetPolygonAttributes(Geometry __geometry_native, int __index_native, float* __directOcclusion_native, float* __reverbOcclusion_native, Bool32* __doubleSided_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetActive", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetActive(Geometry __geometry_native, Bool32* __active_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_SetRotation", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_SetRotation(Geometry __geometry_native, float3* __forward_native, float3* __up_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetRotation", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetRotation(Geometry __geometry_native, float3* __forward_native, float3* __up_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_SetPosition", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_SetPosition(Geometry __geometry_native, float3* __position_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetPosition", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetPosition(Geometry __geometry_native, float3* __position_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_SetScale", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_SetScale(Geometry __geometry_native, float3* __scale_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetScale", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetScale(Geometry __geometry_native, float3* __scale_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_Save", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_Save(Geometry __geometry_native, nint __data_native, int* __dataSize_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Geometry_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_Geometry_GetUserData(Geometry __geometry_native, nint* __userData_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_Set3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_Set3DAttributes(Reverb3d __reverb3d_native, float3* __position_native, float __minDistance_native, float __maxDistance_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_Get3DAttributes", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_Get3DAttributes(Reverb3d __reverb3d_native, float3* __position_native, float* __minDistance_native, float* __maxDistance_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_SetProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_SetProperties(Reverb3d __reverb3d_native, ReverbProperties* __properties_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetProperties", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_GetProperties(Reverb3d __reverb3d_native, ReverbProperties* __properties_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetActive", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_GetActive(Reverb3d __reverb3d_native, Bool32* __active_native);

    [DllImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetUserData", ExactSpelling = true)]
    internal static extern Result FMOD5_Reverb3D_GetUserData(Reverb3d __reverb3d_native, nint* __userData_native);
}
