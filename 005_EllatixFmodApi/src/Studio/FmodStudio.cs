/*
 * Binds the native FMOD Studio C entry points as extension methods on the system, event
 * description, event instance, bus, VCA, bank and command replay handle types. The static
 * constructor first loads the core fmod library from this assembly's directory, and calls then go
 * through source-generated LibraryImport stubs into fmodstudio. Status-returning entry points come
 * in pairs: a Try form that hands back the native Result as is, and a plain form that calls it,
 * passes the Result to Check, and only then returns the out value. The class holds no fields, so
 * all state lives in the native handles the caller passes around.
 */
using System;
using System.Runtime.InteropServices;
using Ellatix.Strings;
using Ellatix.Numerics;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Exposes FMOD Studio runtime helpers and P/Invoke wrappers.
/// </summary>
public static partial class FmodStudio
{
    /// <summary>
    /// Runs once, before the first access to any static member of this class, so even a direct call
    /// to a Try method loads the core library first. An explicit static constructor keeps the type
    /// from being marked beforefieldinit, which ties the load to that first access rather than to a
    /// moment the runtime picks.
    /// </summary>
    static FmodStudio()
    {
        // Probes for the library named fmod the way a DllImport from this assembly would,
        // searching the directory that holds the assembly. The returned handle is discarded and
        // never freed, so the library stays loaded for the rest of the process. Only fmod is
        // loaded here; fmodstudio is resolved when the first import binds. If NativeLibrary.Load
        // cannot find or load the file it throws, the static constructor fails with it, and each
        // later use of the class reports a TypeInitializationException.
        NativeLibrary.Load("fmod", typeof(FmodStudio).Assembly, DllImportSearchPath.AssemblyDirectory);
    }

    /// <summary>
    /// The LibraryImport source generator writes the body of every partial import like this one, so
    /// the declared signature alone fixes what crosses into native code: changing a parameter type
    /// or an in or out modifier changes what the native function receives. The Result is returned
    /// untouched, which lets a caller branch on a failing status without going through Check.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_ParseID")]
    public static partial Result TryParseId(RefString8 idString, out Guid id);

    /// <summary>
    /// The Guid comes from an out local that C# treats as assigned once TryParseId returns, so it
    /// can be returned on any status; its contents are only meaningful when the status is a
    /// success, which is why Check runs on the status before the return line.
    /// </summary>
    public static Guid ParseId(RefString8 idString)
    {
        Result __result;
        Guid id;
        __result = TryParseId(idString, out id);
        __result.Check();
        return id;
    }

    /// <summary>
    /// headerVersion reaches native code unchanged; nothing in this class supplies or checks it, so
    /// the caller passes the version value the native library is meant to be matched against.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_Create")]
    public static partial Result TrySystemCreate(out FmodStudioSystem system, uint headerVersion);

    /// <summary>
    /// The system handle returned here is the receiver for the FmodStudioSystem extensions below:
    /// lookups such as GetEvent and GetBank, bank loading, listeners, global parameters and, at the
    /// end, Release. Handles for events, buses, VCAs and banks are all reached from it.
    /// </summary>
    public static FmodStudioSystem SystemCreate(uint headerVersion)
    {
        Result __result;
        FmodStudioSystem system;
        __result = TrySystemCreate(out system, headerVersion);
        __result.Check();
        return system;
    }

    /// <summary>
    /// settings is passed as an in parameter, a readonly reference on the managed side; its field
    /// layout has to match the native settings structure for the values to land where the native
    /// function reads them.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetAdvancedSettings")]
    public static partial Result TrySetAdvancedSettings(this FmodStudioSystem system, in StudioAdvancedSettings settings);

    /// <summary>
    /// Since nothing is returned, only Check's handling of the status tells the caller whether the
    /// settings took effect. Reading the current values with GetAdvancedSettings, editing them, and
    /// passing them back here is the round trip these two methods form.
    /// </summary>
    public static void SetAdvancedSettings(this FmodStudioSystem system, in StudioAdvancedSettings settings)
    {
        Result __result;
        __result = TrySetAdvancedSettings(system, in settings);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetAdvancedSettings")]
    public static partial Result TryGetAdvancedSettings(this FmodStudioSystem system, out StudioAdvancedSettings settings);

    /// <summary>
    /// Fills a local from the native side and returns it after Check; a caller that wants the raw
    /// status instead uses TryGetAdvancedSettings and reads settings only on a success code.
    /// </summary>
    public static StudioAdvancedSettings GetAdvancedSettings(this FmodStudioSystem system)
    {
        Result __result;
        StudioAdvancedSettings settings;
        __result = TryGetAdvancedSettings(system, out settings);
        __result.Check();
        return settings;
    }

    /// <summary>
    /// Returns Bool32 straight from native code rather than a Result, so it has no Try twin and no
    /// Check step. The same shape repeats for every handle type in this class, and C# picks the
    /// overload by the receiver's type, e.g. a Bank value calls FMOD_Studio_Bank_IsValid.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_IsValid")]
    public static partial Bool32 IsValid(this FmodStudioSystem system);

    /// <summary>
    /// maxChannels, the two flag sets and extraDriverData are passed through as given;
    /// extraDriverData is a pointer-sized value the wrapper never reads or dereferences, and no
    /// range check is made on maxChannels.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_Initialize")]
    public static partial Result TryInitialize(this FmodStudioSystem system, int maxChannels, StudioInitFlags studioFlags, InitFlags flags, nint extraDriverData);

    /// <summary>
    /// The usual FMOD Studio order is SystemCreate, then Initialize once, then repeated Update
    /// calls, then Release; loading banks and looking up events belong after Initialize.
    /// studioFlags are of the Studio flag type and flags of the core InitFlags type, matching the
    /// two layers the native call sets up.
    /// </summary>
    public static void Initialize(this FmodStudioSystem system, int maxChannels, StudioInitFlags studioFlags, InitFlags flags, nint extraDriverData)
    {
        Result __result;
        __result = TryInitialize(system, maxChannels, studioFlags, flags, extraDriverData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_Release")]
    public static partial Result TryRelease(this FmodStudioSystem system);

    /// <summary>
    /// Nothing is done to the caller's variable: it still holds the old handle value afterwards, so
    /// the caller must drop it. Event instances, banks and other handles reached through this
    /// system are tied to it and are not usable once it is released.
    /// </summary>
    public static void Release(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryRelease(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_Update")]
    public static partial Result TryUpdate(this FmodStudioSystem system);

    /// <summary>
    /// No timer or thread in this class drives Update; the caller must call it regularly, typically
    /// once per frame, for queued Studio commands and state changes to be processed. FlushCommands
    /// is the blocking alternative when results are needed at once.
    /// </summary>
    public static void Update(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryUpdate(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetCoreSystem")]
    public static partial Result TryGetCoreSystem(this FmodStudioSystem system, out FmodSystem coreSystem);

    /// <summary>
    /// Returns the core FmodSystem that this Studio system runs on, the handle that core-level
    /// wrappers taking FmodSystem expect; it belongs to this Studio system and goes away with it
    /// rather than being released on its own.
    /// </summary>
    public static FmodSystem GetCoreSystem(this FmodStudioSystem system)
    {
        Result __result;
        FmodSystem coreSystem;
        __result = TryGetCoreSystem(system, out coreSystem);
        __result.Check();
        return coreSystem;
    }

    /// <summary>
    /// pathOrId is one RefString8 that the native lookup reads as either a path or an ID string;
    /// the wrapper passes it on unchanged and does no parsing. When a Guid is already at hand,
    /// GetEventById skips the string form.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetEvent")]
    public static partial Result TryGetEvent(this FmodStudioSystem system, RefString8 pathOrId, out EventDescription eventDescription);

    /// <summary>
    /// The EventDescription returned is the static definition of an event; playable EventInstance
    /// handles come from CreateInstance on it, and a description found here stays tied to the
    /// loaded bank that holds it.
    /// </summary>
    public static EventDescription GetEvent(this FmodStudioSystem system, RefString8 pathOrId)
    {
        Result __result;
        EventDescription eventDescription;
        __result = TryGetEvent(system, pathOrId, out eventDescription);
        __result.Check();
        return eventDescription;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBus")]
    public static partial Result TryGetBus(this FmodStudioSystem system, RefString8 pathOrId, out Bus bus);

    /// <summary>
    /// Bus lookups take the same path-or-ID string as GetEvent; the resulting Bus handle feeds the
    /// volume, pause, mute and channel group wrappers further down.
    /// </summary>
    public static Bus GetBus(this FmodStudioSystem system, RefString8 pathOrId)
    {
        Result __result;
        Bus bus;
        __result = TryGetBus(system, pathOrId, out bus);
        __result.Check();
        return bus;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetVCA")]
    public static partial Result TryGetVca(this FmodStudioSystem system, RefString8 pathOrId, out Vca vca);

    /// <summary>
    /// Same lookup shape as GetBus but yields a Vca, whose only operations in this class are ID,
    /// path, volume and validity.
    /// </summary>
    public static Vca GetVca(this FmodStudioSystem system, RefString8 pathOrId)
    {
        Result __result;
        Vca vca;
        __result = TryGetVca(system, pathOrId, out vca);
        __result.Check();
        return vca;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBank")]
    public static partial Result TryGetBank(this FmodStudioSystem system, RefString8 pathOrId, out Bank bank);

    /// <summary>
    /// Finds a bank already loaded through this system; it loads nothing itself, which is what
    /// LoadBankFile, LoadBankMemory and LoadBankCustom are for.
    /// </summary>
    public static Bank GetBank(this FmodStudioSystem system, RefString8 pathOrId)
    {
        Result __result;
        Bank bank;
        __result = TryGetBank(system, pathOrId, out bank);
        __result.Check();
        return bank;
    }

    /// <summary>
    /// id is passed as in; the Guid typically comes from ParseId, LookupId or a GetId call, so a
    /// path can be resolved once and the Guid reused for every later lookup.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetEventByID")]
    public static partial Result TryGetEventById(this FmodStudioSystem system, in Guid id, out EventDescription eventDescription);

    public static EventDescription GetEventById(this FmodStudioSystem system, in Guid id)
    {
        Result __result;
        EventDescription eventDescription;
        __result = TryGetEventById(system, in id, out eventDescription);
        __result.Check();
        return eventDescription;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBusByID")]
    public static partial Result TryGetBusById(this FmodStudioSystem system, in Guid id, out Bus bus);

    /// <summary>
    /// The ById lookups differ only in the handle type they return; each hands its Guid to the
    /// native function that matches that type.
    /// </summary>
    public static Bus GetBusById(this FmodStudioSystem system, in Guid id)
    {
        Result __result;
        Bus bus;
        __result = TryGetBusById(system, in id, out bus);
        __result.Check();
        return bus;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetVCAByID")]
    public static partial Result TryGetVcaById(this FmodStudioSystem system, in Guid id, out Vca vca);

    public static Vca GetVcaById(this FmodStudioSystem system, in Guid id)
    {
        Result __result;
        Vca vca;
        __result = TryGetVcaById(system, in id, out vca);
        __result.Check();
        return vca;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBankByID")]
    public static partial Result TryGetBankById(this FmodStudioSystem system, in Guid id, out Bank bank);

    public static Bank GetBankById(this FmodStudioSystem system, in Guid id)
    {
        Result __result;
        Bank bank;
        __result = TryGetBankById(system, in id, out bank);
        __result.Check();
        return bank;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetSoundInfo")]
    public static partial Result TryGetSoundInfo(this FmodStudioSystem system, RefString8 key, out SoundInfo info);

    /// <summary>
    /// key is forwarded as RefString8 without checks, and the SoundInfo returned is whatever the
    /// native lookup filled in for that key; a key the loaded banks do not contain gives a failing
    /// status that goes to Check.
    /// </summary>
    public static SoundInfo GetSoundInfo(this FmodStudioSystem system, RefString8 key)
    {
        Result __result;
        SoundInfo info;
        __result = TryGetSoundInfo(system, key, out info);
        __result.Check();
        return info;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterDescriptionByName")]
    public static partial Result TryGetParameterDescriptionByName(this FmodStudioSystem system, RefString8 name, out ParameterDescription parameter);

    /// <summary>
    /// Acts on global parameters held by the system; the EventDescription and EventInstance
    /// overloads with the same names act on one event's parameters, and C# picks among them by
    /// receiver type.
    /// </summary>
    public static ParameterDescription GetParameterDescriptionByName(this FmodStudioSystem system, RefString8 name)
    {
        Result __result;
        ParameterDescription parameter;
        __result = TryGetParameterDescriptionByName(system, name, out parameter);
        __result.Check();
        return parameter;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterDescriptionByID")]
    public static partial Result TryGetParameterDescriptionById(this FmodStudioSystem system, ParameterId id, out ParameterDescription parameter);

    /// <summary>
    /// The ById forms take the identifier directly and so avoid the name lookup that the ByName
    /// forms ask native code to perform on each call.
    /// </summary>
    public static ParameterDescription GetParameterDescriptionById(this FmodStudioSystem system, ParameterId id)
    {
        Result __result;
        ParameterDescription parameter;
        __result = TryGetParameterDescriptionById(system, id, out parameter);
        __result.Check();
        return parameter;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterLabelByName")]
    public static unsafe partial Result TryGetParameterLabelByName(this FmodStudioSystem system, RefString8 name, int labelIndex, byte* label, int size, out int retrieved);

    /// <summary>
    /// label must point to at least size writable bytes for the duration of the call, e.g. a
    /// stackalloc byte[64] buffer with size 64; the wrapper neither allocates nor pins, so a
    /// managed array must be held in a fixed block. labelIndex selects which label of the named
    /// parameter is written, and the returned int is the native retrieved count.
    /// </summary>
    public static unsafe int GetParameterLabelByName(this FmodStudioSystem system, RefString8 name, int labelIndex, byte* label, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetParameterLabelByName(system, name, labelIndex, label, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterLabelByID")]
    public static unsafe partial Result TryGetParameterLabelById(this FmodStudioSystem system, ParameterId id, int labelIndex, byte* label, int size, out int retrieved);

    /// <summary>
    /// Same buffer contract as the ByName form; only the parameter selector differs, taking a
    /// ParameterId instead of a name.
    /// </summary>
    public static unsafe int GetParameterLabelById(this FmodStudioSystem system, ParameterId id, int labelIndex, byte* label, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetParameterLabelById(system, id, labelIndex, label, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterByID")]
    public static partial Result TryGetParameterById(this FmodStudioSystem system, ParameterId id, out float value, out float finalValue);

    /// <summary>
    /// Wrappers with a single output return it; this one has two, so value and finalValue stay out
    /// parameters and are forwarded straight from the Try call. value is what was last set and
    /// finalValue the value after automation and modulation are applied.
    /// </summary>
    public static void GetParameterById(this FmodStudioSystem system, ParameterId id, out float value, out float finalValue)
    {
        Result __result;
        __result = TryGetParameterById(system, id, out value, out finalValue);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetParameterByID")]
    public static partial Result TrySetParameterById(this FmodStudioSystem system, ParameterId id, float value, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// ignoreSeekSpeed is a Bool32 flag handed through unchanged; when set, the new value is
    /// applied at once instead of the parameter easing toward it at its seek speed.
    /// </summary>
    public static void SetParameterById(this FmodStudioSystem system, ParameterId id, float value, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterById(system, id, value, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetParameterByIDWithLabel")]
    public static partial Result TrySetParameterByIdWithLabel(this FmodStudioSystem system, ParameterId id, RefString8 label, Bool32 ignoreSeekSpeed);

    public static void SetParameterByIdWithLabel(this FmodStudioSystem system, ParameterId id, RefString8 label, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByIdWithLabel(system, id, label, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetParametersByIDs")]
    public static unsafe partial Result TrySetParametersByIDs(this FmodStudioSystem system, ParameterId* ids, float* values, int count, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// ids and values are read as two parallel arrays of count entries each, e.g. count 3 pairs
    /// ids[0..2] with values[0..2]. Neither pointer is read or checked here, so both must reference
    /// at least count elements for the whole call, and a count of 0 reaches native code as is.
    /// </summary>
    public static unsafe void SetParametersByIDs(this FmodStudioSystem system, ParameterId* ids, float* values, int count, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParametersByIDs(system, ids, values, count, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterByName")]
    public static partial Result TryGetParameterByName(this FmodStudioSystem system, RefString8 name, out float value, out float finalValue);

    /// <summary>
    /// Same two-output pattern as GetParameterById, with the global parameter chosen by name.
    /// </summary>
    public static void GetParameterByName(this FmodStudioSystem system, RefString8 name, out float value, out float finalValue)
    {
        Result __result;
        __result = TryGetParameterByName(system, name, out value, out finalValue);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetParameterByName")]
    public static partial Result TrySetParameterByName(this FmodStudioSystem system, RefString8 name, float value, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// Sets one global parameter by name; for several at once, SetParametersByIDs makes one call
    /// with arrays of IDs and values.
    /// </summary>
    public static void SetParameterByName(this FmodStudioSystem system, RefString8 name, float value, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByName(system, name, value, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetParameterByNameWithLabel")]
    public static partial Result TrySetParameterByNameWithLabel(this FmodStudioSystem system, RefString8 name, RefString8 label, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// label names one of the parameter's labelled values instead of giving a number; the texts
    /// that can be passed here are those written by GetParameterLabelByName and
    /// GetParameterLabelById.
    /// </summary>
    public static void SetParameterByNameWithLabel(this FmodStudioSystem system, RefString8 name, RefString8 label, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByNameWithLabel(system, name, label, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LookupID")]
    public static partial Result TryLookupId(this FmodStudioSystem system, RefString8 path, out Guid id);

    /// <summary>
    /// Turns a path into the Guid that the ById lookups take; LookupPath goes the other way.
    /// </summary>
    public static Guid LookupId(this FmodStudioSystem system, RefString8 path)
    {
        Result __result;
        Guid id;
        __result = TryLookupId(system, path, out id);
        __result.Check();
        return id;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LookupPath")]
    public static unsafe partial Result TryLookupPath(this FmodStudioSystem system, in Guid id, byte* path, int size, out int retrieved);

    /// <summary>
    /// Writes the path for id into the caller's buffer of size bytes and returns the native
    /// retrieved count, e.g. a 256-byte stackalloc buffer passes size 256. The same pointer rules
    /// as the label getters apply: the memory must stay valid and, for managed arrays, fixed during
    /// the call.
    /// </summary>
    public static unsafe int LookupPath(this FmodStudioSystem system, in Guid id, byte* path, int size)
    {
        Result __result;
        int retrieved;
        __result = TryLookupPath(system, in id, path, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetNumListeners")]
    public static partial Result TryGetNumListeners(this FmodStudioSystem system, out int numListeners);

    /// <summary>
    /// The listener count read here bounds the index argument of the listener methods that follow.
    /// </summary>
    public static int GetNumListeners(this FmodStudioSystem system)
    {
        Result __result;
        int numListeners;
        __result = TryGetNumListeners(system, out numListeners);
        __result.Check();
        return numListeners;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetNumListeners")]
    public static partial Result TrySetNumListeners(this FmodStudioSystem system, int numListeners);

    /// <summary>
    /// Sets how many listener indices exist; e.g. after SetNumListeners(2) the indices 0 and 1 are
    /// valid for the attribute and weight methods. None of these wrappers checks an index against
    /// the count; an out-of-range index reaches native code and its status goes to Check.
    /// </summary>
    public static void SetNumListeners(this FmodStudioSystem system, int numListeners)
    {
        Result __result;
        __result = TrySetNumListeners(system, numListeners);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetListenerAttributes")]
    public static partial Result TryGetListenerAttributes(this FmodStudioSystem system, int index, out Attributes3d attributes, out float3 attenuationPosition);

    /// <summary>
    /// Two outputs again, so both stay out parameters: the listener's Attributes3d and a separate
    /// float3 attenuation position.
    /// </summary>
    public static void GetListenerAttributes(this FmodStudioSystem system, int index, out Attributes3d attributes, out float3 attenuationPosition)
    {
        Result __result;
        __result = TryGetListenerAttributes(system, index, out attributes, out attenuationPosition);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetListenerAttributes")]
    public static partial Result TrySetListenerAttributes(this FmodStudioSystem system, int index, in Attributes3d attributes, in float3 attenuationPosition);

    /// <summary>
    /// Both values are passed as in. attenuationPosition is given apart from the position inside
    /// attributes, so distance attenuation can be measured from a point other than the listener
    /// itself.
    /// </summary>
    public static void SetListenerAttributes(this FmodStudioSystem system, int index, in Attributes3d attributes, in float3 attenuationPosition)
    {
        Result __result;
        __result = TrySetListenerAttributes(system, index, in attributes, in attenuationPosition);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetListenerWeight")]
    public static partial Result TryGetListenerWeight(this FmodStudioSystem system, int index, out float weight);

    public static float GetListenerWeight(this FmodStudioSystem system, int index)
    {
        Result __result;
        float weight;
        __result = TryGetListenerWeight(system, index, out weight);
        __result.Check();
        return weight;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetListenerWeight")]
    public static partial Result TrySetListenerWeight(this FmodStudioSystem system, int index, float weight);

    /// <summary>
    /// weight is passed as given, with no clamping in this wrapper; it sets how much this listener
    /// counts when several are active.
    /// </summary>
    public static void SetListenerWeight(this FmodStudioSystem system, int index, float weight)
    {
        Result __result;
        __result = TrySetListenerWeight(system, index, weight);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LoadBankFile")]
    public static partial Result TryLoadBankFile(this FmodStudioSystem system, RefString8 fileName, LoadBankFlags flags, out Bank bank);

    /// <summary>
    /// Loads from a file path; flags decide how the load proceeds, including whether the bank is
    /// ready when this returns, which GetLoadingState on the returned Bank reports.
    /// </summary>
    public static Bank LoadBankFile(this FmodStudioSystem system, RefString8 fileName, LoadBankFlags flags)
    {
        Result __result;
        Bank bank;
        __result = TryLoadBankFile(system, fileName, flags, out bank);
        __result.Check();
        return bank;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LoadBankMemory")]
    public static partial Result TryLoadBankMemory(this FmodStudioSystem system, RefString8 buffer, int length, LoadMemoryMode mode, LoadBankFlags flags, out Bank bank);

    /// <summary>
    /// length is not worked out from buffer here; the caller supplies the byte count. mode decides
    /// whether native code takes its own copy of the data or keeps reading from the caller's
    /// memory, which in turn decides how long that memory must stay valid after this returns.
    /// </summary>
    public static Bank LoadBankMemory(this FmodStudioSystem system, RefString8 buffer, int length, LoadMemoryMode mode, LoadBankFlags flags)
    {
        Result __result;
        Bank bank;
        __result = TryLoadBankMemory(system, buffer, length, mode, flags, out bank);
        __result.Check();
        return bank;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LoadBankCustom")]
    public static partial Result TryLoadBankCustom(this FmodStudioSystem system, in BankInfo info, LoadBankFlags flags, out Bank bank);

    /// <summary>
    /// info is passed as in and carries the caller's own loading setup; flags play the same role as
    /// in the file and memory forms.
    /// </summary>
    public static Bank LoadBankCustom(this FmodStudioSystem system, in BankInfo info, LoadBankFlags flags)
    {
        Result __result;
        Bank bank;
        __result = TryLoadBankCustom(system, in info, flags, out bank);
        __result.Check();
        return bank;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_RegisterPlugin")]
    public static partial Result TryRegisterPlugin(this FmodStudioSystem system, in DspDescription description);

    /// <summary>
    /// Registers a DSP plugin description with the system so banks that use it can be loaded;
    /// description is passed as in, and UnregisterPlugin takes the plugin's name to undo it.
    /// </summary>
    public static void RegisterPlugin(this FmodStudioSystem system, in DspDescription description)
    {
        Result __result;
        __result = TryRegisterPlugin(system, in description);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_UnregisterPlugin")]
    public static partial Result TryUnregisterPlugin(this FmodStudioSystem system, RefString8 name);

    public static void UnregisterPlugin(this FmodStudioSystem system, RefString8 name)
    {
        Result __result;
        __result = TryUnregisterPlugin(system, name);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_UnloadAll")]
    public static partial Result TryUnloadAll(this FmodStudioSystem system);

    /// <summary>
    /// Unloads every bank loaded through this system in one call; Bank, EventDescription and other
    /// handles obtained from those banks then no longer refer to loaded data, and the caller's
    /// variables are not cleared.
    /// </summary>
    public static void UnloadAll(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryUnloadAll(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_FlushCommands")]
    public static partial Result TryFlushCommands(this FmodStudioSystem system);

    /// <summary>
    /// Blocks until the commands queued so far have been executed by the Studio runtime, which
    /// makes the effects of earlier calls visible before this returns.
    /// </summary>
    public static void FlushCommands(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryFlushCommands(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_FlushSampleLoading")]
    public static partial Result TryFlushSampleLoading(this FmodStudioSystem system);

    /// <summary>
    /// Blocks until pending sample data loads, such as those started by LoadSampleData, have
    /// finished.
    /// </summary>
    public static void FlushSampleLoading(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryFlushSampleLoading(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_StartCommandCapture")]
    public static partial Result TryStartCommandCapture(this FmodStudioSystem system, RefString8 fileName, CommandCaptureFlags flags);

    /// <summary>
    /// Starts recording the Studio commands issued on this system into fileName, shaped by flags;
    /// StopCommandCapture ends the recording, and LoadCommandReplay reads such a file back for
    /// playback.
    /// </summary>
    public static void StartCommandCapture(this FmodStudioSystem system, RefString8 fileName, CommandCaptureFlags flags)
    {
        Result __result;
        __result = TryStartCommandCapture(system, fileName, flags);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_StopCommandCapture")]
    public static partial Result TryStopCommandCapture(this FmodStudioSystem system);

    public static void StopCommandCapture(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryStopCommandCapture(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_LoadCommandReplay")]
    public static partial Result TryLoadCommandReplay(this FmodStudioSystem system, RefString8 fileName, CommandReplayFlags flags, out CommandReplay replay);

    /// <summary>
    /// Returns a CommandReplay handle for the captured file; its extensions near the end of this
    /// class start, pause, seek and inspect the replay, and its own Release frees it.
    /// </summary>
    public static CommandReplay LoadCommandReplay(this FmodStudioSystem system, RefString8 fileName, CommandReplayFlags flags)
    {
        Result __result;
        CommandReplay replay;
        __result = TryLoadCommandReplay(system, fileName, flags, out replay);
        __result.Check();
        return replay;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBankCount")]
    public static partial Result TryGetBankCount(this FmodStudioSystem system, out int count);

    /// <summary>
    /// The count returned here is the natural capacity for GetBankList, e.g. a count of 4 means
    /// storage for 4 Bank values.
    /// </summary>
    public static int GetBankCount(this FmodStudioSystem system)
    {
        Result __result;
        int count;
        __result = TryGetBankCount(system, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBankList")]
    public static partial Result TryGetBankList(this FmodStudioSystem system, out Bank array, int capacity, out int count);

    /// <summary>
    /// array is the address where native code writes up to capacity Bank handles, and count
    /// receives how many it wrote. The wrapper passes capacity through unchecked, so it must not
    /// exceed the storage that starts at array; passing out banks[0] with capacity banks.Length
    /// keeps the two in step.
    /// </summary>
    public static void GetBankList(this FmodStudioSystem system, out Bank array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetBankList(system, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterDescriptionCount")]
    public static partial Result TryGetParameterDescriptionCount(this FmodStudioSystem system, out int count);

    /// <summary>
    /// Counts the system's global parameter descriptions, which sizes the storage for
    /// GetParameterDescriptionList.
    /// </summary>
    public static int GetParameterDescriptionCount(this FmodStudioSystem system)
    {
        Result __result;
        int count;
        __result = TryGetParameterDescriptionCount(system, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetParameterDescriptionList")]
    public static partial Result TryGetParameterDescriptionList(this FmodStudioSystem system, out ParameterDescription array, int capacity, out int count);

    /// <summary>
    /// Same out-array contract as GetBankList, with ParameterDescription elements.
    /// </summary>
    public static void GetParameterDescriptionList(this FmodStudioSystem system, out ParameterDescription array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetParameterDescriptionList(system, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetCPUUsage")]
    public static partial Result TryGetCpuUsage(this FmodStudioSystem system, out StudioCpuUsage usage, out CpuUsage usageCore);

    /// <summary>
    /// Two outputs: the Studio-level usage and the core-level usage, each in its own struct type.
    /// </summary>
    public static void GetCpuUsage(this FmodStudioSystem system, out StudioCpuUsage usage, out CpuUsage usageCore)
    {
        Result __result;
        __result = TryGetCpuUsage(system, out usage, out usageCore);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetBufferUsage")]
    public static partial Result TryGetBufferUsage(this FmodStudioSystem system, out BufferUsage usage);

    /// <summary>
    /// Pairs with ResetBufferUsage, which sets back what this call reports.
    /// </summary>
    public static BufferUsage GetBufferUsage(this FmodStudioSystem system)
    {
        Result __result;
        BufferUsage usage;
        __result = TryGetBufferUsage(system, out usage);
        __result.Check();
        return usage;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_ResetBufferUsage")]
    public static partial Result TryResetBufferUsage(this FmodStudioSystem system);

    public static void ResetBufferUsage(this FmodStudioSystem system)
    {
        Result __result;
        __result = TryResetBufferUsage(system);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetCallback")]
    public static partial Result TrySetCallback(this FmodStudioSystem system, StudioSystemCallbackPtr callback, StudioSystemCallbackType callbackMask);

    /// <summary>
    /// callback and callbackMask are passed through; this class has no fields, so it keeps nothing
    /// that holds the callback's target alive, and that lifetime is the caller's to manage for as
    /// long as the system may invoke it.
    /// </summary>
    public static void SetCallback(this FmodStudioSystem system, StudioSystemCallbackPtr callback, StudioSystemCallbackType callbackMask)
    {
        Result __result;
        __result = TrySetCallback(system, callback, callbackMask);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_SetUserData")]
    public static partial Result TrySetUserData(this FmodStudioSystem system, nint userData);

    /// <summary>
    /// userData is a raw pointer-sized value stored by the native side and returned by GetUserData
    /// on the same handle; the wrapper neither allocates nor frees whatever it refers to.
    /// </summary>
    public static void SetUserData(this FmodStudioSystem system, nint userData)
    {
        Result __result;
        __result = TrySetUserData(system, userData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetUserData")]
    public static partial Result TryGetUserData(this FmodStudioSystem system, out nint userData);

    public static nint GetUserData(this FmodStudioSystem system)
    {
        Result __result;
        nint userData;
        __result = TryGetUserData(system, out userData);
        __result.Check();
        return userData;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_System_GetMemoryUsage")]
    public static partial Result TryGetMemoryUsage(this FmodStudioSystem system, out MemoryUsage memoryUsage);

    /// <summary>
    /// Returns a MemoryUsage for the whole system; the EventInstance and Bus overloads of
    /// GetMemoryUsage report the same struct for a single object.
    /// </summary>
    public static MemoryUsage GetMemoryUsage(this FmodStudioSystem system)
    {
        Result __result;
        MemoryUsage memoryUsage;
        __result = TryGetMemoryUsage(system, out memoryUsage);
        __result.Check();
        return memoryUsage;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetID")]
    public static partial Result TryGetId(this EventDescription eventDescription, out Guid id);

    /// <summary>
    /// The Guid returned can be fed back to GetEventById; the Bus, Vca and Bank overloads of GetId
    /// play the same role for their lookups.
    /// </summary>
    public static Guid GetId(this EventDescription eventDescription)
    {
        Result __result;
        Guid id;
        __result = TryGetId(eventDescription, out id);
        __result.Check();
        return id;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetPath")]
    public static unsafe partial Result TryGetPath(this EventDescription eventDescription, byte* path, int size, out int retrieved);

    /// <summary>
    /// Writes the event's path into size bytes at path and returns the retrieved count from native
    /// code; the buffer must be writable and, if managed, fixed for the duration of the call.
    /// </summary>
    public static unsafe int GetPath(this EventDescription eventDescription, byte* path, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetPath(eventDescription, path, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    /// <summary>
    /// Like the system version, this returns Bool32 directly; the other Bool32 queries on
    /// EventDescription instead return a Result with an out Bool32.
    /// </summary>
    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_IsValid")]
    public static partial Bool32 IsValid(this EventDescription eventDescription);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterDescriptionCount")]
    public static partial Result TryGetParameterDescriptionCount(this EventDescription eventDescription, out int count);

    /// <summary>
    /// Sets the bounds for the index-based parameter calls below: valid indices run from 0 to the
    /// count minus 1, e.g. a count of 3 allows 0, 1 and 2.
    /// </summary>
    public static int GetParameterDescriptionCount(this EventDescription eventDescription)
    {
        Result __result;
        int count;
        __result = TryGetParameterDescriptionCount(eventDescription, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterDescriptionByIndex")]
    public static partial Result TryGetParameterDescriptionByIndex(this EventDescription eventDescription, int index, out ParameterDescription parameter);

    /// <summary>
    /// index is not checked against GetParameterDescriptionCount here; an out-of-range value
    /// reaches native code and its failing status goes to Check.
    /// </summary>
    public static ParameterDescription GetParameterDescriptionByIndex(this EventDescription eventDescription, int index)
    {
        Result __result;
        ParameterDescription parameter;
        __result = TryGetParameterDescriptionByIndex(eventDescription, index, out parameter);
        __result.Check();
        return parameter;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterDescriptionByName")]
    public static partial Result TryGetParameterDescriptionByName(this EventDescription eventDescription, RefString8 name, out ParameterDescription parameter);

    /// <summary>
    /// Looks the parameter up by name within this one event, unlike the system overload, which
    /// searches global parameters.
    /// </summary>
    public static ParameterDescription GetParameterDescriptionByName(this EventDescription eventDescription, RefString8 name)
    {
        Result __result;
        ParameterDescription parameter;
        __result = TryGetParameterDescriptionByName(eventDescription, name, out parameter);
        __result.Check();
        return parameter;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterDescriptionByID")]
    public static partial Result TryGetParameterDescriptionById(this EventDescription eventDescription, ParameterId id, out ParameterDescription parameter);

    public static ParameterDescription GetParameterDescriptionById(this EventDescription eventDescription, ParameterId id)
    {
        Result __result;
        ParameterDescription parameter;
        __result = TryGetParameterDescriptionById(eventDescription, id, out parameter);
        __result.Check();
        return parameter;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterLabelByIndex")]
    public static unsafe partial Result TryGetParameterLabelByIndex(this EventDescription eventDescription, int index, int labelIndex, byte* label, int size, out int retrieved);

    /// <summary>
    /// Takes two indices: index picks the parameter, as in GetParameterDescriptionByIndex, and
    /// labelIndex picks one of its labels. The buffer rules are those of the other label getters.
    /// </summary>
    public static unsafe int GetParameterLabelByIndex(this EventDescription eventDescription, int index, int labelIndex, byte* label, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetParameterLabelByIndex(eventDescription, index, labelIndex, label, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterLabelByName")]
    public static unsafe partial Result TryGetParameterLabelByName(this EventDescription eventDescription, RefString8 name, int labelIndex, byte* label, int size, out int retrieved);

    public static unsafe int GetParameterLabelByName(this EventDescription eventDescription, RefString8 name, int labelIndex, byte* label, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetParameterLabelByName(eventDescription, name, labelIndex, label, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetParameterLabelByID")]
    public static unsafe partial Result TryGetParameterLabelById(this EventDescription eventDescription, ParameterId id, int labelIndex, byte* label, int size, out int retrieved);

    public static unsafe int GetParameterLabelById(this EventDescription eventDescription, ParameterId id, int labelIndex, byte* label, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetParameterLabelById(eventDescription, id, labelIndex, label, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetUserPropertyCount")]
    public static partial Result TryGetUserPropertyCount(this EventDescription eventDescription, out int count);

    /// <summary>
    /// Bounds GetUserPropertyByIndex the same way the parameter count bounds its index.
    /// </summary>
    public static int GetUserPropertyCount(this EventDescription eventDescription)
    {
        Result __result;
        int count;
        __result = TryGetUserPropertyCount(eventDescription, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetUserPropertyByIndex")]
    public static partial Result TryGetUserPropertyByIndex(this EventDescription eventDescription, int index, out UserProperty property);

    public static UserProperty GetUserPropertyByIndex(this EventDescription eventDescription, int index)
    {
        Result __result;
        UserProperty property;
        __result = TryGetUserPropertyByIndex(eventDescription, index, out property);
        __result.Check();
        return property;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetUserProperty")]
    public static partial Result TryGetUserProperty(this EventDescription eventDescription, RefString8 name, out UserProperty property);

    /// <summary>
    /// Fetches a user property by its name rather than by position.
    /// </summary>
    public static UserProperty GetUserProperty(this EventDescription eventDescription, RefString8 name)
    {
        Result __result;
        UserProperty property;
        __result = TryGetUserProperty(eventDescription, name, out property);
        __result.Check();
        return property;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetLength")]
    public static partial Result TryGetLength(this EventDescription eventDescription, out int length);

    /// <summary>
    /// length comes back as an int from the native side and is returned unchanged; no unit
    /// conversion is done here.
    /// </summary>
    public static int GetLength(this EventDescription eventDescription)
    {
        Result __result;
        int length;
        __result = TryGetLength(eventDescription, out length);
        __result.Check();
        return length;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetMinMaxDistance")]
    public static partial Result TryGetMinMaxDistance(this EventDescription eventDescription, out float min, out float max);

    /// <summary>
    /// Minimum and maximum distances come back through two out parameters, following the rule that
    /// two-output wrappers keep their outs.
    /// </summary>
    public static void GetMinMaxDistance(this EventDescription eventDescription, out float min, out float max)
    {
        Result __result;
        __result = TryGetMinMaxDistance(eventDescription, out min, out max);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetSoundSize")]
    public static partial Result TryGetSoundSize(this EventDescription eventDescription, out float size);

    public static float GetSoundSize(this EventDescription eventDescription)
    {
        Result __result;
        float size;
        __result = TryGetSoundSize(eventDescription, out size);
        __result.Check();
        return size;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_IsSnapshot")]
    public static partial Result TryIsSnapshot(this EventDescription eventDescription, out Bool32 snapshot);

    /// <summary>
    /// Unlike IsValid, this and the other Is and Has queries below report their flag through an out
    /// Bool32 alongside a Result, so a bad handle yields a failing status for Check instead of a
    /// false.
    /// </summary>
    public static Bool32 IsSnapshot(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 snapshot;
        __result = TryIsSnapshot(eventDescription, out snapshot);
        __result.Check();
        return snapshot;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_IsOneshot")]
    public static partial Result TryIsOneshot(this EventDescription eventDescription, out Bool32 oneshot);

    public static Bool32 IsOneshot(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 oneshot;
        __result = TryIsOneshot(eventDescription, out oneshot);
        __result.Check();
        return oneshot;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_IsStream")]
    public static partial Result TryIsStream(this EventDescription eventDescription, out Bool32 isStream);

    public static Bool32 IsStream(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 isStream;
        __result = TryIsStream(eventDescription, out isStream);
        __result.Check();
        return isStream;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_Is3D")]
    public static partial Result TryIs3d(this EventDescription eventDescription, out Bool32 is3d);

    public static Bool32 Is3d(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 is3d;
        __result = TryIs3d(eventDescription, out is3d);
        __result.Check();
        return is3d;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_IsDopplerEnabled")]
    public static partial Result TryIsDopplerEnabled(this EventDescription eventDescription, out Bool32 doppler);

    public static Bool32 IsDopplerEnabled(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 doppler;
        __result = TryIsDopplerEnabled(eventDescription, out doppler);
        __result.Check();
        return doppler;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_HasSustainPoint")]
    public static partial Result TryHasSustainPoint(this EventDescription eventDescription, out Bool32 sustainPoint);

    /// <summary>
    /// A sustain point is what KeyOff on an instance of this event acts on, so this answers whether
    /// KeyOff has anything to release.
    /// </summary>
    public static Bool32 HasSustainPoint(this EventDescription eventDescription)
    {
        Result __result;
        Bool32 sustainPoint;
        __result = TryHasSustainPoint(eventDescription, out sustainPoint);
        __result.Check();
        return sustainPoint;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_CreateInstance")]
    public static partial Result TryCreateInstance(this EventDescription eventDescription, out EventInstance instance);

    /// <summary>
    /// Each call creates a new EventInstance from this description; GetInstanceCount counts the
    /// live ones, and the instance's own Release ends it.
    /// </summary>
    public static EventInstance CreateInstance(this EventDescription eventDescription)
    {
        Result __result;
        EventInstance instance;
        __result = TryCreateInstance(eventDescription, out instance);
        __result.Check();
        return instance;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetInstanceCount")]
    public static partial Result TryGetInstanceCount(this EventDescription eventDescription, out int count);

    public static int GetInstanceCount(this EventDescription eventDescription)
    {
        Result __result;
        int count;
        __result = TryGetInstanceCount(eventDescription, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetInstanceList")]
    public static partial Result TryGetInstanceList(this EventDescription eventDescription, out EventInstance array, int capacity, out int count);

    /// <summary>
    /// Same out-array contract as GetBankList: capacity must not exceed the EventInstance storage
    /// starting at array, e.g. out instances[0] with capacity instances.Length, sized from
    /// GetInstanceCount.
    /// </summary>
    public static void GetInstanceList(this EventDescription eventDescription, out EventInstance array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetInstanceList(eventDescription, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_LoadSampleData")]
    public static partial Result TryLoadSampleData(this EventDescription eventDescription);

    /// <summary>
    /// Starts loading this event's sample data; loading can go on after the call returns, so
    /// GetSampleLoadingState reports progress and FlushSampleLoading on the system waits for it.
    /// </summary>
    public static void LoadSampleData(this EventDescription eventDescription)
    {
        Result __result;
        __result = TryLoadSampleData(eventDescription);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_UnloadSampleData")]
    public static partial Result TryUnloadSampleData(this EventDescription eventDescription);

    /// <summary>
    /// Undoes LoadSampleData for this event; the same loading state query reflects the change.
    /// </summary>
    public static void UnloadSampleData(this EventDescription eventDescription)
    {
        Result __result;
        __result = TryUnloadSampleData(eventDescription);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetSampleLoadingState")]
    public static partial Result TryGetSampleLoadingState(this EventDescription eventDescription, out LoadingState state);

    public static LoadingState GetSampleLoadingState(this EventDescription eventDescription)
    {
        Result __result;
        LoadingState state;
        __result = TryGetSampleLoadingState(eventDescription, out state);
        __result.Check();
        return state;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_ReleaseAllInstances")]
    public static partial Result TryReleaseAllInstances(this EventDescription eventDescription);

    /// <summary>
    /// Releases every instance created from this description at once, the bulk counterpart of
    /// Release on a single EventInstance.
    /// </summary>
    public static void ReleaseAllInstances(this EventDescription eventDescription)
    {
        Result __result;
        __result = TryReleaseAllInstances(eventDescription);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_SetCallback")]
    public static partial Result TrySetCallback(this EventDescription eventDescription, EventCallbackPtr callback, EventCallbackType callbackMask);

    /// <summary>
    /// A callback set on a description applies to instances created from it; as with every
    /// SetCallback here, nothing in this class keeps the callback alive.
    /// </summary>
    public static void SetCallback(this EventDescription eventDescription, EventCallbackPtr callback, EventCallbackType callbackMask)
    {
        Result __result;
        __result = TrySetCallback(eventDescription, callback, callbackMask);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_GetUserData")]
    public static partial Result TryGetUserData(this EventDescription eventDescription, out nint userData);

    public static nint GetUserData(this EventDescription eventDescription)
    {
        Result __result;
        nint userData;
        __result = TryGetUserData(eventDescription, out userData);
        __result.Check();
        return userData;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventDescription_SetUserData")]
    public static partial Result TrySetUserData(this EventDescription eventDescription, nint userData);

    public static void SetUserData(this EventDescription eventDescription, nint userData)
    {
        Result __result;
        __result = TrySetUserData(eventDescription, userData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetDescription")]
    public static partial Result TryGetDescription(this EventInstance eventInstance, out EventDescription description);

    /// <summary>
    /// Goes from an instance back to the EventDescription it was created from by CreateInstance.
    /// </summary>
    public static EventDescription GetDescription(this EventInstance eventInstance)
    {
        Result __result;
        EventDescription description;
        __result = TryGetDescription(eventInstance, out description);
        __result.Check();
        return description;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetSystem")]
    public static partial Result TryGetSystem(this EventInstance eventInstance, out FmodStudioSystem system);

    /// <summary>
    /// Returns the Studio system the instance belongs to, the same kind of handle SystemCreate
    /// produced.
    /// </summary>
    public static FmodStudioSystem GetSystem(this EventInstance eventInstance)
    {
        Result __result;
        FmodStudioSystem system;
        __result = TryGetSystem(eventInstance, out system);
        __result.Check();
        return system;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetVolume")]
    public static partial Result TryGetVolume(this EventInstance eventInstance, out float volume, out float finalVolume);

    /// <summary>
    /// volume is what was last set with SetVolume and finalVolume the level after other influences
    /// are combined; both are outs because there are two results.
    /// </summary>
    public static void GetVolume(this EventInstance eventInstance, out float volume, out float finalVolume)
    {
        Result __result;
        __result = TryGetVolume(eventInstance, out volume, out finalVolume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetVolume")]
    public static partial Result TrySetVolume(this EventInstance eventInstance, float volume);

    /// <summary>
    /// volume is forwarded without clamping; GetVolume reports it back as the first of its two
    /// outputs.
    /// </summary>
    public static void SetVolume(this EventInstance eventInstance, float volume)
    {
        Result __result;
        __result = TrySetVolume(eventInstance, volume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetPitch")]
    public static partial Result TryGetPitch(this EventInstance eventInstance, out float pitch, out float finalPitch);

    /// <summary>
    /// Pitch follows the same set-value and final-value split as volume.
    /// </summary>
    public static void GetPitch(this EventInstance eventInstance, out float pitch, out float finalPitch)
    {
        Result __result;
        __result = TryGetPitch(eventInstance, out pitch, out finalPitch);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetPitch")]
    public static partial Result TrySetPitch(this EventInstance eventInstance, float pitch);

    public static void SetPitch(this EventInstance eventInstance, float pitch)
    {
        Result __result;
        __result = TrySetPitch(eventInstance, pitch);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_Get3DAttributes")]
    public static partial Result TryGet3dAttributes(this EventInstance eventInstance, out Attributes3d attributes);

    /// <summary>
    /// Returns the instance's 3D position data as one Attributes3d; Set3dAttributes is the matching
    /// write.
    /// </summary>
    public static Attributes3d Get3dAttributes(this EventInstance eventInstance)
    {
        Result __result;
        Attributes3d attributes;
        __result = TryGet3dAttributes(eventInstance, out attributes);
        __result.Check();
        return attributes;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_Set3DAttributes")]
    public static partial Result TrySet3dAttributes(this EventInstance eventInstance, in Attributes3d attributes);

    /// <summary>
    /// attributes passes as in; the instance's 3D position is updated from it, and the change is
    /// processed at the next Update on the system.
    /// </summary>
    public static void Set3dAttributes(this EventInstance eventInstance, in Attributes3d attributes)
    {
        Result __result;
        __result = TrySet3dAttributes(eventInstance, in attributes);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetListenerMask")]
    public static partial Result TryGetListenerMask(this EventInstance eventInstance, out uint mask);

    /// <summary>
    /// The mask is read back as a plain uint in which bit n stands for listener index n, e.g. a
    /// mask of 5, binary 101, covers listeners 0 and 2.
    /// </summary>
    public static uint GetListenerMask(this EventInstance eventInstance)
    {
        Result __result;
        uint mask;
        __result = TryGetListenerMask(eventInstance, out mask);
        __result.Check();
        return mask;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetListenerMask")]
    public static partial Result TrySetListenerMask(this EventInstance eventInstance, uint mask);

    /// <summary>
    /// Limits which listeners this instance is heard by, using the bit layout described for
    /// GetListenerMask.
    /// </summary>
    public static void SetListenerMask(this EventInstance eventInstance, uint mask)
    {
        Result __result;
        __result = TrySetListenerMask(eventInstance, mask);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetProperty")]
    public static partial Result TryGetProperty(this EventInstance eventInstance, EventProperty index, out float value);

    /// <summary>
    /// index is an EventProperty enumeration value choosing which property to read; the float comes
    /// back unchanged.
    /// </summary>
    public static float GetProperty(this EventInstance eventInstance, EventProperty index)
    {
        Result __result;
        float value;
        __result = TryGetProperty(eventInstance, index, out value);
        __result.Check();
        return value;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetProperty")]
    public static partial Result TrySetProperty(this EventInstance eventInstance, EventProperty index, float value);

    public static void SetProperty(this EventInstance eventInstance, EventProperty index, float value)
    {
        Result __result;
        __result = TrySetProperty(eventInstance, index, value);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetReverbLevel")]
    public static partial Result TryGetReverbLevel(this EventInstance eventInstance, int index, out float level);

    /// <summary>
    /// index picks one of the core system's reverb instances; the level read is this instance's
    /// send to it.
    /// </summary>
    public static float GetReverbLevel(this EventInstance eventInstance, int index)
    {
        Result __result;
        float level;
        __result = TryGetReverbLevel(eventInstance, index, out level);
        __result.Check();
        return level;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetReverbLevel")]
    public static partial Result TrySetReverbLevel(this EventInstance eventInstance, int index, float level);

    public static void SetReverbLevel(this EventInstance eventInstance, int index, float level)
    {
        Result __result;
        __result = TrySetReverbLevel(eventInstance, index, level);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetPaused")]
    public static partial Result TryGetPaused(this EventInstance eventInstance, out Bool32 paused);

    /// <summary>
    /// Pausing keeps the instance's position, unlike Stop, so SetPaused with a false value
    /// continues from where it was.
    /// </summary>
    public static Bool32 GetPaused(this EventInstance eventInstance)
    {
        Result __result;
        Bool32 paused;
        __result = TryGetPaused(eventInstance, out paused);
        __result.Check();
        return paused;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetPaused")]
    public static partial Result TrySetPaused(this EventInstance eventInstance, Bool32 paused);

    public static void SetPaused(this EventInstance eventInstance, Bool32 paused)
    {
        Result __result;
        __result = TrySetPaused(eventInstance, paused);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_Start")]
    public static partial Result TryStart(this EventInstance eventInstance);

    /// <summary>
    /// Starts playback; an instance that is already playing is restarted, and the state reported by
    /// GetPlaybackState changes once the command has been processed by Update.
    /// </summary>
    public static void Start(this EventInstance eventInstance)
    {
        Result __result;
        __result = TryStart(eventInstance);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_Stop")]
    public static partial Result TryStop(this EventInstance eventInstance, StopMode mode);

    /// <summary>
    /// mode is a StopMode value choosing how the instance stops; the same type is used by
    /// StopAllEvents on a bus.
    /// </summary>
    public static void Stop(this EventInstance eventInstance, StopMode mode)
    {
        Result __result;
        __result = TryStop(eventInstance, mode);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetTimelinePosition")]
    public static partial Result TryGetTimelinePosition(this EventInstance eventInstance, out int position);

    /// <summary>
    /// The timeline position is an int from the native side, returned as is; SetTimelinePosition
    /// writes the same unit.
    /// </summary>
    public static int GetTimelinePosition(this EventInstance eventInstance)
    {
        Result __result;
        int position;
        __result = TryGetTimelinePosition(eventInstance, out position);
        __result.Check();
        return position;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetTimelinePosition")]
    public static partial Result TrySetTimelinePosition(this EventInstance eventInstance, int position);

    public static void SetTimelinePosition(this EventInstance eventInstance, int position)
    {
        Result __result;
        __result = TrySetTimelinePosition(eventInstance, position);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetPlaybackState")]
    public static partial Result TryGetPlaybackState(this EventInstance eventInstance, out PlaybackState state);

    /// <summary>
    /// The returned PlaybackState is how a caller sees the effect of Start, Stop and KeyOff once
    /// Update has processed them.
    /// </summary>
    public static PlaybackState GetPlaybackState(this EventInstance eventInstance)
    {
        Result __result;
        PlaybackState state;
        __result = TryGetPlaybackState(eventInstance, out state);
        __result.Check();
        return state;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetChannelGroup")]
    public static partial Result TryGetChannelGroup(this EventInstance eventInstance, out ChannelGroup group);

    /// <summary>
    /// Gives the core ChannelGroup the instance plays through, which core-level channel group
    /// wrappers can then operate on.
    /// </summary>
    public static ChannelGroup GetChannelGroup(this EventInstance eventInstance)
    {
        Result __result;
        ChannelGroup group;
        __result = TryGetChannelGroup(eventInstance, out group);
        __result.Check();
        return group;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetMinMaxDistance")]
    public static partial Result TryGetMinMaxDistance(this EventInstance eventInstance, out float min, out float max);

    public static void GetMinMaxDistance(this EventInstance eventInstance, out float min, out float max)
    {
        Result __result;
        __result = TryGetMinMaxDistance(eventInstance, out min, out max);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_Release")]
    public static partial Result TryRelease(this EventInstance eventInstance);

    /// <summary>
    /// Marks the instance for release; the caller's variable keeps the old handle, so IsValid is
    /// the way to test it later without a failing status.
    /// </summary>
    public static void Release(this EventInstance eventInstance)
    {
        Result __result;
        __result = TryRelease(eventInstance);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_IsValid")]
    public static partial Bool32 IsValid(this EventInstance eventInstance);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_IsVirtual")]
    public static partial Result TryIsVirtual(this EventInstance eventInstance, out Bool32 virtualState);

    /// <summary>
    /// virtualState is reported through an out Bool32; a virtual instance is tracked but not
    /// producing audio.
    /// </summary>
    public static Bool32 IsVirtual(this EventInstance eventInstance)
    {
        Result __result;
        Bool32 virtualState;
        __result = TryIsVirtual(eventInstance, out virtualState);
        __result.Check();
        return virtualState;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetParameterByName")]
    public static partial Result TryGetParameterByName(this EventInstance eventInstance, RefString8 name, out float value, out float finalValue);

    /// <summary>
    /// Reads a parameter of this instance by name; the system overload reads a global parameter
    /// instead.
    /// </summary>
    public static void GetParameterByName(this EventInstance eventInstance, RefString8 name, out float value, out float finalValue)
    {
        Result __result;
        __result = TryGetParameterByName(eventInstance, name, out value, out finalValue);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetParameterByName")]
    public static partial Result TrySetParameterByName(this EventInstance eventInstance, RefString8 name, float value, Bool32 ignoreSeekSpeed);

    public static void SetParameterByName(this EventInstance eventInstance, RefString8 name, float value, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByName(eventInstance, name, value, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetParameterByNameWithLabel")]
    public static partial Result TrySetParameterByNameWithLabel(this EventInstance eventInstance, RefString8 name, RefString8 label, Bool32 ignoreSeekSpeed);

    public static void SetParameterByNameWithLabel(this EventInstance eventInstance, RefString8 name, RefString8 label, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByNameWithLabel(eventInstance, name, label, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetParameterByID")]
    public static partial Result TryGetParameterById(this EventInstance eventInstance, ParameterId id, out float value, out float finalValue);

    public static void GetParameterById(this EventInstance eventInstance, ParameterId id, out float value, out float finalValue)
    {
        Result __result;
        __result = TryGetParameterById(eventInstance, id, out value, out finalValue);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetParameterByID")]
    public static partial Result TrySetParameterById(this EventInstance eventInstance, ParameterId id, float value, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// Sets one parameter of this instance by identifier, with ignoreSeekSpeed as in the system
    /// overload.
    /// </summary>
    public static void SetParameterById(this EventInstance eventInstance, ParameterId id, float value, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterById(eventInstance, id, value, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetParameterByIDWithLabel")]
    public static partial Result TrySetParameterByIdWithLabel(this EventInstance eventInstance, ParameterId id, RefString8 label, Bool32 ignoreSeekSpeed);

    public static void SetParameterByIdWithLabel(this EventInstance eventInstance, ParameterId id, RefString8 label, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParameterByIdWithLabel(eventInstance, id, label, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetParametersByIDs")]
    public static unsafe partial Result TrySetParametersByIDs(this EventInstance eventInstance, ParameterId* ids, float* values, int count, Bool32 ignoreSeekSpeed);

    /// <summary>
    /// Parallel-array contract as in the system overload: ids and values each need count entries,
    /// e.g. count 2 pairs ids[0] with values[0] and ids[1] with values[1].
    /// </summary>
    public static unsafe void SetParametersByIDs(this EventInstance eventInstance, ParameterId* ids, float* values, int count, Bool32 ignoreSeekSpeed)
    {
        Result __result;
        __result = TrySetParametersByIDs(eventInstance, ids, values, count, ignoreSeekSpeed);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_KeyOff")]
    public static partial Result TryKeyOff(this EventInstance eventInstance);

    /// <summary>
    /// Moves the instance past its sustain point; HasSustainPoint on the description says whether
    /// one exists.
    /// </summary>
    public static void KeyOff(this EventInstance eventInstance)
    {
        Result __result;
        __result = TryKeyOff(eventInstance);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetCallback")]
    public static partial Result TrySetCallback(this EventInstance eventInstance, EventCallbackPtr callback, EventCallbackType callbackMask);

    /// <summary>
    /// Instance callbacks take the same pointer and mask types as the description version; setting
    /// one here applies to this instance only.
    /// </summary>
    public static void SetCallback(this EventInstance eventInstance, EventCallbackPtr callback, EventCallbackType callbackMask)
    {
        Result __result;
        __result = TrySetCallback(eventInstance, callback, callbackMask);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetUserData")]
    public static partial Result TryGetUserData(this EventInstance eventInstance, out nint userData);

    /// <summary>
    /// Reads back the value given to SetUserData on this instance; it is the usual way a callback
    /// finds caller state from the instance it receives.
    /// </summary>
    public static nint GetUserData(this EventInstance eventInstance)
    {
        Result __result;
        nint userData;
        __result = TryGetUserData(eventInstance, out userData);
        __result.Check();
        return userData;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_SetUserData")]
    public static partial Result TrySetUserData(this EventInstance eventInstance, nint userData);

    public static void SetUserData(this EventInstance eventInstance, nint userData)
    {
        Result __result;
        __result = TrySetUserData(eventInstance, userData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetCPUUsage")]
    public static partial Result TryGetCpuUsage(this EventInstance eventInstance, out uint exclusive, out uint inclusive);

    /// <summary>
    /// exclusive and inclusive come back as two uint outs; exclusive covers this instance's own
    /// processing and inclusive adds the processing it triggers beneath it.
    /// </summary>
    public static void GetCpuUsage(this EventInstance eventInstance, out uint exclusive, out uint inclusive)
    {
        Result __result;
        __result = TryGetCpuUsage(eventInstance, out exclusive, out inclusive);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_EventInstance_GetMemoryUsage")]
    public static partial Result TryGetMemoryUsage(this EventInstance eventInstance, out MemoryUsage memoryUsage);

    public static MemoryUsage GetMemoryUsage(this EventInstance eventInstance)
    {
        Result __result;
        MemoryUsage memoryUsage;
        __result = TryGetMemoryUsage(eventInstance, out memoryUsage);
        __result.Check();
        return memoryUsage;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetID")]
    public static partial Result TryGetId(this Bus bus, out Guid id);

    /// <summary>
    /// Bus ID for GetBusById; ID and path access mirror the event description ones.
    /// </summary>
    public static Guid GetId(this Bus bus)
    {
        Result __result;
        Guid id;
        __result = TryGetId(bus, out id);
        __result.Check();
        return id;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetPath")]
    public static unsafe partial Result TryGetPath(this Bus bus, byte* path, int size, out int retrieved);

    /// <summary>
    /// Same buffer contract as the other GetPath overloads: size writable bytes at path, fixed if
    /// managed, and the retrieved count returned.
    /// </summary>
    public static unsafe int GetPath(this Bus bus, byte* path, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetPath(bus, path, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetVolume")]
    public static partial Result TryGetVolume(this Bus bus, out float volume, out float finalVolume);

    public static void GetVolume(this Bus bus, out float volume, out float finalVolume)
    {
        Result __result;
        __result = TryGetVolume(bus, out volume, out finalVolume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_SetVolume")]
    public static partial Result TrySetVolume(this Bus bus, float volume);

    /// <summary>
    /// Sets the bus volume as given, without clamping; VCA volume is a separate control with its
    /// own SetVolume.
    /// </summary>
    public static void SetVolume(this Bus bus, float volume)
    {
        Result __result;
        __result = TrySetVolume(bus, volume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetPaused")]
    public static partial Result TryGetPaused(this Bus bus, out Bool32 paused);

    public static Bool32 GetPaused(this Bus bus)
    {
        Result __result;
        Bool32 paused;
        __result = TryGetPaused(bus, out paused);
        __result.Check();
        return paused;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_SetPaused")]
    public static partial Result TrySetPaused(this Bus bus, Bool32 paused);

    public static void SetPaused(this Bus bus, Bool32 paused)
    {
        Result __result;
        __result = TrySetPaused(bus, paused);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetMute")]
    public static partial Result TryGetMute(this Bus bus, out Bool32 mute);

    public static Bool32 GetMute(this Bus bus)
    {
        Result __result;
        Bool32 mute;
        __result = TryGetMute(bus, out mute);
        __result.Check();
        return mute;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_SetMute")]
    public static partial Result TrySetMute(this Bus bus, Bool32 mute);

    /// <summary>
    /// Mute is independent of pause and of volume; each has its own getter and setter pair on the
    /// bus.
    /// </summary>
    public static void SetMute(this Bus bus, Bool32 mute)
    {
        Result __result;
        __result = TrySetMute(bus, mute);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_StopAllEvents")]
    public static partial Result TryStopAllEvents(this Bus bus, StopMode mode);

    /// <summary>
    /// Stops every event routed into this bus using mode, the same StopMode that Stop on a single
    /// instance takes.
    /// </summary>
    public static void StopAllEvents(this Bus bus, StopMode mode)
    {
        Result __result;
        __result = TryStopAllEvents(bus, mode);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetPortIndex")]
    public static partial Result TryGetPortIndex(this Bus bus, out PortIndex index);

    /// <summary>
    /// PortIndex values pass through unchanged in both directions; the bus's port index is read
    /// here and written by SetPortIndex.
    /// </summary>
    public static PortIndex GetPortIndex(this Bus bus)
    {
        Result __result;
        PortIndex index;
        __result = TryGetPortIndex(bus, out index);
        __result.Check();
        return index;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_SetPortIndex")]
    public static partial Result TrySetPortIndex(this Bus bus, PortIndex index);

    public static void SetPortIndex(this Bus bus, PortIndex index)
    {
        Result __result;
        __result = TrySetPortIndex(bus, index);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_LockChannelGroup")]
    public static partial Result TryLockChannelGroup(this Bus bus);

    /// <summary>
    /// Keeps the bus's core channel group in existence even when nothing plays through the bus, so
    /// GetChannelGroup can return it; each lock is meant to be matched by UnlockChannelGroup. The
    /// lock is carried out asynchronously, so the group may not exist until Update or FlushCommands
    /// has run.
    /// </summary>
    public static void LockChannelGroup(this Bus bus)
    {
        Result __result;
        __result = TryLockChannelGroup(bus);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_UnlockChannelGroup")]
    public static partial Result TryUnlockChannelGroup(this Bus bus);

    public static void UnlockChannelGroup(this Bus bus)
    {
        Result __result;
        __result = TryUnlockChannelGroup(bus);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetChannelGroup")]
    public static partial Result TryGetChannelGroup(this Bus bus, out ChannelGroup group);

    /// <summary>
    /// Returns the bus's core ChannelGroup; without a lock from LockChannelGroup the group can be
    /// absent when no events are playing through the bus, giving a failing status.
    /// </summary>
    public static ChannelGroup GetChannelGroup(this Bus bus)
    {
        Result __result;
        ChannelGroup group;
        __result = TryGetChannelGroup(bus, out group);
        __result.Check();
        return group;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetCPUUsage")]
    public static partial Result TryGetCpuUsage(this Bus bus, out uint exclusive, out uint inclusive);

    public static void GetCpuUsage(this Bus bus, out uint exclusive, out uint inclusive)
    {
        Result __result;
        __result = TryGetCpuUsage(bus, out exclusive, out inclusive);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_GetMemoryUsage")]
    public static partial Result TryGetMemoryUsage(this Bus bus, out MemoryUsage memoryUsage);

    public static MemoryUsage GetMemoryUsage(this Bus bus)
    {
        Result __result;
        MemoryUsage memoryUsage;
        __result = TryGetMemoryUsage(bus, out memoryUsage);
        __result.Check();
        return memoryUsage;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bus_IsValid")]
    public static partial Bool32 IsValid(this Bus bus);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_VCA_GetID")]
    public static partial Result TryGetId(this Vca vca, out Guid id);

    /// <summary>
    /// VCA Guid for GetVcaById.
    /// </summary>
    public static Guid GetId(this Vca vca)
    {
        Result __result;
        Guid id;
        __result = TryGetId(vca, out id);
        __result.Check();
        return id;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_VCA_GetPath")]
    public static unsafe partial Result TryGetPath(this Vca vca, byte* path, int size, out int retrieved);

    public static unsafe int GetPath(this Vca vca, byte* path, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetPath(vca, path, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_VCA_GetVolume")]
    public static partial Result TryGetVolume(this Vca vca, out float volume, out float finalVolume);

    public static void GetVolume(this Vca vca, out float volume, out float finalVolume)
    {
        Result __result;
        __result = TryGetVolume(vca, out volume, out finalVolume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_VCA_SetVolume")]
    public static partial Result TrySetVolume(this Vca vca, float volume);

    /// <summary>
    /// A VCA's volume scales the buses and events assigned to it, separately from their own volume
    /// settings.
    /// </summary>
    public static void SetVolume(this Vca vca, float volume)
    {
        Result __result;
        __result = TrySetVolume(vca, volume);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_VCA_IsValid")]
    public static partial Bool32 IsValid(this Vca vca);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetID")]
    public static partial Result TryGetId(this Bank bank, out Guid id);

    public static Guid GetId(this Bank bank)
    {
        Result __result;
        Guid id;
        __result = TryGetId(bank, out id);
        __result.Check();
        return id;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetPath")]
    public static unsafe partial Result TryGetPath(this Bank bank, byte* path, int size, out int retrieved);

    public static unsafe int GetPath(this Bank bank, byte* path, int size)
    {
        Result __result;
        int retrieved;
        __result = TryGetPath(bank, path, size, out retrieved);
        __result.Check();
        return retrieved;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_Unload")]
    public static partial Result TryUnload(this Bank bank);

    /// <summary>
    /// Unloads this bank; events, buses and VCAs from it stop being usable, and the caller's Bank
    /// variable still holds the old handle, testable with IsValid.
    /// </summary>
    public static void Unload(this Bank bank)
    {
        Result __result;
        __result = TryUnload(bank);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_LoadSampleData")]
    public static partial Result TryLoadSampleData(this Bank bank);

    /// <summary>
    /// Loads sample data for every event in the bank at once, the bank-wide counterpart of
    /// LoadSampleData on a single EventDescription.
    /// </summary>
    public static void LoadSampleData(this Bank bank)
    {
        Result __result;
        __result = TryLoadSampleData(bank);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_UnloadSampleData")]
    public static partial Result TryUnloadSampleData(this Bank bank);

    public static void UnloadSampleData(this Bank bank)
    {
        Result __result;
        __result = TryUnloadSampleData(bank);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetLoadingState")]
    public static partial Result TryGetLoadingState(this Bank bank, out LoadingState state);

    /// <summary>
    /// Reports the loading state of the bank's metadata, which a load with non-blocking flags
    /// leaves in progress after LoadBankFile returns; GetSampleLoadingState reports sample data
    /// separately.
    /// </summary>
    public static LoadingState GetLoadingState(this Bank bank)
    {
        Result __result;
        LoadingState state;
        __result = TryGetLoadingState(bank, out state);
        __result.Check();
        return state;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetSampleLoadingState")]
    public static partial Result TryGetSampleLoadingState(this Bank bank, out LoadingState state);

    public static LoadingState GetSampleLoadingState(this Bank bank)
    {
        Result __result;
        LoadingState state;
        __result = TryGetSampleLoadingState(bank, out state);
        __result.Check();
        return state;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetStringCount")]
    public static partial Result TryGetStringCount(this Bank bank, out int count);

    /// <summary>
    /// Gives the number of string table entries, bounding the index for GetStringInfo.
    /// </summary>
    public static int GetStringCount(this Bank bank)
    {
        Result __result;
        int count;
        __result = TryGetStringCount(bank, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetStringInfo")]
    public static unsafe partial Result TryGetStringInfo(this Bank bank, int index, out Guid id, byte* path, int size, out int retrieved);

    /// <summary>
    /// For index from 0 to GetStringCount minus 1, returns a Guid through id and writes the
    /// matching path into size bytes at path, with retrieved set from native code. All three
    /// outputs stay out or pointer parameters, so the method returns nothing.
    /// </summary>
    public static unsafe void GetStringInfo(this Bank bank, int index, out Guid id, byte* path, int size, out int retrieved)
    {
        Result __result;
        __result = TryGetStringInfo(bank, index, out id, path, size, out retrieved);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetEventCount")]
    public static partial Result TryGetEventCount(this Bank bank, out int count);

    public static int GetEventCount(this Bank bank)
    {
        Result __result;
        int count;
        __result = TryGetEventCount(bank, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetEventList")]
    public static partial Result TryGetEventList(this Bank bank, out EventDescription array, int capacity, out int count);

    /// <summary>
    /// Fills up to capacity EventDescription handles starting at array, sized from GetEventCount;
    /// capacity is not checked against the storage here.
    /// </summary>
    public static void GetEventList(this Bank bank, out EventDescription array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetEventList(bank, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetBusCount")]
    public static partial Result TryGetBusCount(this Bank bank, out int count);

    public static int GetBusCount(this Bank bank)
    {
        Result __result;
        int count;
        __result = TryGetBusCount(bank, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetBusList")]
    public static partial Result TryGetBusList(this Bank bank, out Bus array, int capacity, out int count);

    /// <summary>
    /// Same contract for Bus handles, sized from GetBusCount.
    /// </summary>
    public static void GetBusList(this Bank bank, out Bus array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetBusList(bank, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetVCACount")]
    public static partial Result TryGetVcaCount(this Bank bank, out int count);

    public static int GetVcaCount(this Bank bank)
    {
        Result __result;
        int count;
        __result = TryGetVcaCount(bank, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetVCAList")]
    public static partial Result TryGetVcaList(this Bank bank, out Vca array, int capacity, out int count);

    /// <summary>
    /// Same contract for Vca handles, sized from GetVcaCount.
    /// </summary>
    public static void GetVcaList(this Bank bank, out Vca array, int capacity, out int count)
    {
        Result __result;
        __result = TryGetVcaList(bank, out array, capacity, out count);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_GetUserData")]
    public static partial Result TryGetUserData(this Bank bank, out nint userData);

    public static nint GetUserData(this Bank bank)
    {
        Result __result;
        nint userData;
        __result = TryGetUserData(bank, out userData);
        __result.Check();
        return userData;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_SetUserData")]
    public static partial Result TrySetUserData(this Bank bank, nint userData);

    /// <summary>
    /// Bank user data follows the same rule as the other SetUserData overloads: the value is stored
    /// natively and nothing it refers to is managed here.
    /// </summary>
    public static void SetUserData(this Bank bank, nint userData)
    {
        Result __result;
        __result = TrySetUserData(bank, userData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_Bank_IsValid")]
    public static partial Bool32 IsValid(this Bank bank);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetSystem")]
    public static partial Result TryGetSystem(this CommandReplay replay, out FmodStudioSystem system);

    /// <summary>
    /// Returns the Studio system the replay runs against.
    /// </summary>
    public static FmodStudioSystem GetSystem(this CommandReplay replay)
    {
        Result __result;
        FmodStudioSystem system;
        __result = TryGetSystem(replay, out system);
        __result.Check();
        return system;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetLength")]
    public static partial Result TryGetLength(this CommandReplay replay, out float length);

    /// <summary>
    /// Length comes back as a float, unlike the int length of an EventDescription; the replay's
    /// time values used by SeekToTime and GetCommandAtTime share this float form.
    /// </summary>
    public static float GetLength(this CommandReplay replay)
    {
        Result __result;
        float length;
        __result = TryGetLength(replay, out length);
        __result.Check();
        return length;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetCommandCount")]
    public static partial Result TryGetCommandCount(this CommandReplay replay, out int count);

    /// <summary>
    /// Bounds commandIndex for GetCommandInfo, GetCommandString and SeekToCommand, whose valid
    /// values run from 0 to this count minus 1.
    /// </summary>
    public static int GetCommandCount(this CommandReplay replay)
    {
        Result __result;
        int count;
        __result = TryGetCommandCount(replay, out count);
        __result.Check();
        return count;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetCommandInfo")]
    public static partial Result TryGetCommandInfo(this CommandReplay replay, int commandIndex, out CommandInfo info);

    public static CommandInfo GetCommandInfo(this CommandReplay replay, int commandIndex)
    {
        Result __result;
        CommandInfo info;
        __result = TryGetCommandInfo(replay, commandIndex, out info);
        __result.Check();
        return info;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetCommandString")]
    public static unsafe partial Result TryGetCommandString(this CommandReplay replay, int commandIndex, byte* buffer, int length);

    /// <summary>
    /// Unlike the other buffer writers, no retrieved count comes back: length is the only size
    /// information and the wrapper returns nothing, so the caller relies on the buffer's contents
    /// alone.
    /// </summary>
    public static unsafe void GetCommandString(this CommandReplay replay, int commandIndex, byte* buffer, int length)
    {
        Result __result;
        __result = TryGetCommandString(replay, commandIndex, buffer, length);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetCommandAtTime")]
    public static partial Result TryGetCommandAtTime(this CommandReplay replay, float time, out int commandIndex);

    /// <summary>
    /// Maps a time on the replay's float timeline to the index of the command at that time;
    /// SeekToCommand accepts the same index.
    /// </summary>
    public static int GetCommandAtTime(this CommandReplay replay, float time)
    {
        Result __result;
        int commandIndex;
        __result = TryGetCommandAtTime(replay, time, out commandIndex);
        __result.Check();
        return commandIndex;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetBankPath")]
    public static partial Result TrySetBankPath(this CommandReplay replay, RefString8 bankPath);

    /// <summary>
    /// Sets the path prefix the replay uses when it loads banks named in the capture; bankPath is
    /// forwarded as RefString8.
    /// </summary>
    public static void SetBankPath(this CommandReplay replay, RefString8 bankPath)
    {
        Result __result;
        __result = TrySetBankPath(replay, bankPath);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_Start")]
    public static partial Result TryStart(this CommandReplay replay);

    /// <summary>
    /// Begins replaying the captured commands; GetPlaybackState and GetCurrentCommand report
    /// progress afterwards.
    /// </summary>
    public static void Start(this CommandReplay replay)
    {
        Result __result;
        __result = TryStart(replay);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_Stop")]
    public static partial Result TryStop(this CommandReplay replay);

    public static void Stop(this CommandReplay replay)
    {
        Result __result;
        __result = TryStop(replay);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SeekToTime")]
    public static partial Result TrySeekToTime(this CommandReplay replay, float time);

    /// <summary>
    /// Seeks by time; SeekToCommand does the same by command index, and GetCommandAtTime converts a
    /// time into that index.
    /// </summary>
    public static void SeekToTime(this CommandReplay replay, float time)
    {
        Result __result;
        __result = TrySeekToTime(replay, time);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SeekToCommand")]
    public static partial Result TrySeekToCommand(this CommandReplay replay, int commandIndex);

    public static void SeekToCommand(this CommandReplay replay, int commandIndex)
    {
        Result __result;
        __result = TrySeekToCommand(replay, commandIndex);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetPaused")]
    public static partial Result TryGetPaused(this CommandReplay replay, out Bool32 paused);

    public static Bool32 GetPaused(this CommandReplay replay)
    {
        Result __result;
        Bool32 paused;
        __result = TryGetPaused(replay, out paused);
        __result.Check();
        return paused;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetPaused")]
    public static partial Result TrySetPaused(this CommandReplay replay, Bool32 paused);

    public static void SetPaused(this CommandReplay replay, Bool32 paused)
    {
        Result __result;
        __result = TrySetPaused(replay, paused);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetPlaybackState")]
    public static partial Result TryGetPlaybackState(this CommandReplay replay, out PlaybackState state);

    public static PlaybackState GetPlaybackState(this CommandReplay replay)
    {
        Result __result;
        PlaybackState state;
        __result = TryGetPlaybackState(replay, out state);
        __result.Check();
        return state;
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetCurrentCommand")]
    public static partial Result TryGetCurrentCommand(this CommandReplay replay, out int commandIndex, out float currentTime);

    /// <summary>
    /// Two outputs, the index of the current command and the current replay time, so both stay out
    /// parameters.
    /// </summary>
    public static void GetCurrentCommand(this CommandReplay replay, out int commandIndex, out float currentTime)
    {
        Result __result;
        __result = TryGetCurrentCommand(replay, out commandIndex, out currentTime);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_Release")]
    public static partial Result TryRelease(this CommandReplay replay);

    /// <summary>
    /// Frees the replay; the caller's CommandReplay variable is left holding the old handle, which
    /// IsValid can test.
    /// </summary>
    public static void Release(this CommandReplay replay)
    {
        Result __result;
        __result = TryRelease(replay);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_IsValid")]
    public static partial Bool32 IsValid(this CommandReplay replay);

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetFrameCallback")]
    public static partial Result TrySetFrameCallback(this CommandReplay replay, CommandReplayFrameCallbackPtr callback);

    /// <summary>
    /// The frame callback, like the load-bank and create-instance callbacks after it, is forwarded
    /// without being kept by this class, so the caller keeps its target alive while the replay can
    /// call it.
    /// </summary>
    public static void SetFrameCallback(this CommandReplay replay, CommandReplayFrameCallbackPtr callback)
    {
        Result __result;
        __result = TrySetFrameCallback(replay, callback);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetLoadBankCallback")]
    public static partial Result TrySetLoadBankCallback(this CommandReplay replay, CommandReplayLoadBankCallbackPtr callback);

    /// <summary>
    /// Lets the caller take over bank loading while the replay runs, through the callback pointer
    /// type given.
    /// </summary>
    public static void SetLoadBankCallback(this CommandReplay replay, CommandReplayLoadBankCallbackPtr callback)
    {
        Result __result;
        __result = TrySetLoadBankCallback(replay, callback);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetCreateInstanceCallback")]
    public static partial Result TrySetCreateInstanceCallback(this CommandReplay replay, CommandReplayCreateInstanceCallbackPtr callback);

    /// <summary>
    /// Lets the caller step in when the replay creates an event instance.
    /// </summary>
    public static void SetCreateInstanceCallback(this CommandReplay replay, CommandReplayCreateInstanceCallbackPtr callback)
    {
        Result __result;
        __result = TrySetCreateInstanceCallback(replay, callback);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_SetUserData")]
    public static partial Result TrySetUserData(this CommandReplay replay, nint userData);

    public static void SetUserData(this CommandReplay replay, nint userData)
    {
        Result __result;
        __result = TrySetUserData(replay, userData);
        __result.Check();
    }

    [LibraryImport("fmodstudio", EntryPoint = "FMOD_Studio_CommandReplay_GetUserData")]
    public static partial Result TryGetUserData(this CommandReplay replay, out nint userData);

    /// <summary>
    /// Reads back the pointer-sized value set with SetUserData on this replay; a replay callback
    /// can use it to reach caller state.
    /// </summary>
    public static nint GetUserData(this CommandReplay replay)
    {
        Result __result;
        nint userData;
        __result = TryGetUserData(replay, out userData);
        __result.Check();
        return userData;
    }
}
