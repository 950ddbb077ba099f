using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

public static partial class Fmod
{
    #region DSP Unit

    /// <summary>
    /// Retrieves the type of a built-in unit.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetType")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetType(this Dsp dsp, out DspType type);

    /// <summary>
    /// Retrieves the type of a built-in unit.
    /// </summary>
    public static DspType GetType(this Dsp dsp)
    {
        // Each checked wrapper calls its Try form and passes the result to Check, which fails on
        // an error result. The out value is therefore returned only after a successful native
        // call. Use the Try form to handle errors without that failure.
        Result result;

        // Call this as Fmod.GetType(dsp). Written as dsp.GetType(), C# binds to object.GetType and
        // returns a System.Type, because an instance method always wins over an extension method
        // of the same name.
        result = TryGetType(dsp, out DspType type);

        // After a Try call returns an error, its out values carry no meaning. Check runs first, so
        // this wrapper never returns one.
        result.Check();

        return type;
    }

    /// <summary>
    /// Retrieves the idle state of the DSP node.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetIdle")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetIdle(this Dsp dsp, out Bool32 idle);

    /// <summary>
    /// Retrieves the idle state of the DSP node.
    /// </summary>
    public static Bool32 GetIdle(this Dsp dsp)
    {
        Result result;

        result = TryGetIdle(dsp, out Bool32 idle);

        result.Check();

        return idle;
    }

    /// <summary>
    /// Sets a user value that can be associated with this object.
    /// </summary>
    /// <remarks>
    /// Use GetUserData to retrieve the data again.
    /// </remarks>
    public static void SetUserData(this Dsp dsp, nint userData)
    {
        Result result;

        // The value is an opaque pointer-sized number stored with the object and handed back by
        // GetUserData. Nothing here allocates or frees whatever it may refer to.
        result = TrySetUserData(dsp, userData);

        result.Check();
    }

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetUserData")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetUserData(this Dsp dsp, out nint userData);

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    public static nint GetUserData(this Dsp dsp)
    {
        Result result;

        result = TryGetUserData(dsp, out nint userData);

        result.Check();

        return userData;
    }

    /// <summary>
    /// Sets the metering enabled context state.
    /// </summary>
    /// <remarks>
    /// Disabled by default
    /// </remarks>
    public static void SetMeteringEnabled(this Dsp dsp, Bool32 inputEnabled, Bool32 outputEnabled)
    {
        Result result;

        // Input and output metering are switched separately. Both start disabled, per the remarks,
        // so enable the side you need before reading GetMeteringInfo.
        result = TrySetMeteringEnabled(dsp, inputEnabled, outputEnabled);

        result.Check();
    }

    /// <summary>
    /// Retrieves the metering enabled context state.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetMeteringEnabled")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMeteringEnabled(this Dsp dsp, out Bool32 inputEnabled, out Bool32 outputEnabled);

    /// <summary>
    /// Retrieves the metering enabled context state.
    /// </summary>
    public static void GetMeteringEnabled(this Dsp dsp, out Bool32 inputEnabled, out Bool32 outputEnabled)
    {
        Result result;

        result = TryGetMeteringEnabled(dsp, out inputEnabled, out outputEnabled);

        result.Check();
    }

    /// <summary>
    /// Retrieves the metering information.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetMeteringInfo")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMeteringInfo(this Dsp dsp, out DspMeteringInfo inputInfo, out DspMeteringInfo outputInfo);

    /// <summary>
    /// Retrieves the metering information.
    /// </summary>
    public static void GetMeteringInfo(this Dsp dsp, out DspMeteringInfo inputInfo, out DspMeteringInfo outputInfo)
    {
        Result result;

        result = TryGetMeteringInfo(dsp, out inputInfo, out outputInfo);

        result.Check();
    }

    /// <summary>
    /// Retrieves the CPU usage information.
    /// </summary>
    /// <remarks>
    /// You can enable a persistent value for CPU usage which does not get reset every read/query, if
    /// System.SetAdvancedSettings() has enableSyncPointCPUUsage as true. Check the FMOD.ADVANCEDSETTINGS
    /// documentation for more details.
    /// </remarks>
    /// <example>
    /// DSP::getCPUUsage will return 0 for exclusive, for built in effects that do not exist in the mixer
    /// (like ChannelGroup, ChannelControl, ...), or DSP FFT unit for the following platforms: PlayStation
    /// 4, Xbox One, Universal Windows Platform, Switch.
    /// </example>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetCPUUsage")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetCpuUsage(this Dsp dsp, out uint exclusive, out uint inclusive);

    /// <summary>
    /// Retrieves the CPU usage information.
    /// </summary>
    /// <remarks>
    /// You can enable a persistent value for CPU usage which does not get reset every read/query, if
    /// System.SetAdvancedSettings() has enableSyncPointCPUUsage as true. Check the FMOD.ADVANCEDSETTINGS
    /// documentation for more details.
    /// </remarks>
    /// <example>
    /// DSP::getCPUUsage will return 0 for exclusive, for built in effects that do not exist in the mixer
    /// (like ChannelGroup, ChannelControl, ...), or DSP FFT unit for the following platforms: PlayStation
    /// 4, Xbox One, Universal Windows Platform, Switch.
    /// </example>
    public static void GetCpuUsage(this Dsp dsp, out uint exclusive, out uint inclusive)
    {
        Result result;

        // Exclusive can be 0 in the cases listed in the example above, so a 0 there does not by
        // itself mean the unit costs nothing.
        result = TryGetCpuUsage(dsp, out exclusive, out inclusive);

        result.Check();
    }

    #endregion

    #region DSP Connection

    /// <summary>Retrieves the <see cref="Dsp"/> that is on the target side of the connection.</summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetInput")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetInput(this DspConnection dspConnection, out Dsp input);

    /// <summary>Retrieves the <see cref="Dsp"/> that is on the target side of the connection.</summary>
    public static Dsp GetInput(this DspConnection dspConnection)
    {
        Result result;

        result = TryGetInput(dspConnection, out Dsp input);

        result.Check();

        return input;
    }

    /// <summary>Retrieves the <see cref="Dsp"/> that is on the output side of the connection.</summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetOutput")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetOutput(this DspConnection dspConnection, out Dsp output);

    /// <summary>Retrieves the <see cref="Dsp"/> that is on the output side of the connection.</summary>
    public static Dsp GetOutput(this DspConnection dspConnection)
    {
        Result result;

        result = TryGetOutput(dspConnection, out Dsp output);

        result.Check();

        return output;
    }

    /// <summary>Sets the connection volume scale.</summary>
    public static void SetMix(this DspConnection dspConnection, float volume)
    {
        Result result;

        // This is a scale on the signal carried by this one connection. 1 leaves it unchanged and
        // 0 silences it.
        result = TrySetMix(dspConnection, volume);

        result.Check();
    }

    /// <summary>Retrieves the connection volume scale.</summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetMix")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMix(this DspConnection dspConnection, out float volume);

    /// <summary>Retrieves the connection volume scale.</summary>
    public static float GetMix(this DspConnection dspConnection)
    {
        Result result;

        result = TryGetMix(dspConnection, out float volume);

        result.Check();

        return volume;
    }

    /// <summary>Sets a <see cref="DspConnection"/>'s channel speaker mix. Defines how each input channel is mixed into the output channels.</summary>
    /// <remarks>
    /// Matrix is stored as [out][in], so for example to set the level of in channel 0's contribution  to out channel 1,
    /// you would look at matrix[1 * <paramref name="inChannelHop"/> + 0]. inChannelHop is typically the input
    /// channel count, but it can be set to larger numbers to set an identity or stereo matrix while using a
    /// transposed matrix, for instance setting matrix to:
    /// <code>
    /// float matrix[] = { 0, 1,
    ///                    1, 0 };
    /// </code>
    /// and inChannelHop to 8 (hop of the in matrix) could set a  8-in 2-out matrix that contains
    /// channels 0 and 1 swapped, with the other channels set up  to pass unchanged.
    /// </remarks>
    public static unsafe void SetMixMatrix(this DspConnection dspConnection, float* matrix, int outChannels, int inChannels, int inChannelHop)
    {
        Result result;

        // The engine reads matrix[o * inChannelHop + i] for every o < outChannels and i <
        // inChannels. The buffer therefore needs at least (outChannels - 1) * inChannelHop +
        // inChannels floats. Example: 2 out, 6 in and hop 6 need 12 floats, and in 4's level into
        // out 1 sits at matrix[1 * 6 + 4] = matrix[10]. The pointer must refer to pinned or native
        // memory for the length of the call.
        result = TrySetMixMatrix(dspConnection, matrix, outChannels, inChannels, inChannelHop);

        result.Check();
    }

    /// <summary>Retrieves a <see cref="DspConnection"/>'s channel speaker mix, for an explicit source and target channel count.</summary>
    /// <remarks>
    /// It is important to specify how large the buffer is with respect to <paramref name="matrix"/>, as
    /// the operation will be a no-op if it exceeds the given array dimensions.
    /// <para>
    /// Matrix is stored as [out][in], so for example to get the level of in channel 0's contribution
    /// to out channel 1, you would look at matrix[1 * inchannel_hop + 0]. inchannel_hop is typically the
    /// input channel count, but it can be set to larger numbers to retrieve the matrix as an identity or stereo
    /// matrix while using a transposed matrix, for example reading  the matrix values to:
    /// <code>
    /// float matrix[] = { 0, 1,
    ///                    1, 0 };
    /// </code>
    /// and setting the inChannelHop to 8 (hop of the in matrix) can return a  8-in 2-out matrix that contains
    /// channels 0 and 1 swapped, with the other channels set up  to pass unchanged.
    /// </para>
    /// </remarks>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetMixMatrix")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMixMatrix(this DspConnection dspConnection, float* matrix, out int outChannels, out int inChannels, int inChannelHop);

    /// <summary>Retrieves a <see cref="DspConnection"/>'s channel speaker mix, for an explicit source and target channel count.</summary>
    /// <remarks>
    /// It is important to specify how large the buffer is with respect to <paramref name="matrix"/>, as
    /// the operation will be a no-op if it exceeds the given array dimensions.
    /// <para>
    /// Matrix is stored as [out][in], so for example to get the level of in channel 0's contribution
    /// to out channel 1, you would look at matrix[1 * inchannel_hop + 0]. inchannel_hop is typically the
    /// input channel count, but it can be set to larger numbers to retrieve the matrix as an identity or stereo
    /// matrix while using a transposed matrix, for example reading  the matrix values to:
    /// <code>
    /// float matrix[] = { 0, 1,
    ///                    1, 0 };
    /// </code>
    /// and setting the inChannelHop to 8 (hop of the in matrix) can return a  8-in 2-out matrix that contains
    /// channels 0 and 1 swapped, with the other channels set up  to pass unchanged.
    /// </para>
    /// </remarks>
    public static unsafe void GetMixMatrix(this DspConnection dspConnection, float* matrix, out int outChannels, out int inChannels, int inChannelHop)
    {
        Result result;

        // outChannels and inChannels come back from the engine, so size the buffer for the largest
        // layout you expect. Example: a 2-out, 8-in result with hop 8 fills indices 0 to 15, which
        // needs 16 floats.
        result = TryGetMixMatrix(dspConnection, matrix, out outChannels, out inChannels, inChannelHop);

        result.Check();
    }

    /// <summary>
    /// Reports the kind of link this connection is.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetType")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetType(this DspConnection dspConnection, out DspConnectionType type);

    /// <summary>
    /// As with the Dsp overload, call this as Fmod.GetType(connection), because
    /// connection.GetType() binds to object.GetType.
    /// </summary>
    public static DspConnectionType GetType(this DspConnection dspConnection)
    {
        Result result;

        result = TryGetType(dspConnection, out DspConnectionType type);

        result.Check();

        return type;
    }

    /// <summary>
    /// Same opaque user value as on Dsp, kept separately for each connection.
    /// </summary>
    public static void SetUserData(this DspConnection dspConnection, nint userData)
    {
        Result result;

        result = TrySetUserData(dspConnection, userData);

        result.Check();
    }

    /// <summary>
    /// Returns the value last stored by SetUserData on this connection.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSPConnection_GetUserData")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetUserData(this DspConnection dspConnection, out nint userData);

    public static nint GetUserData(this DspConnection dspConnection)
    {
        Result result;

        result = TryGetUserData(dspConnection, out nint userData);

        result.Check();

        return userData;
    }

    #endregion

    #region Geometry
    /// <summary>
    /// Frees the native geometry. Afterwards, neither this handle nor any copy of its value may be
    /// passed to other calls.
    /// </summary>
    public static void Release(this Geometry geometry)
    {
        Result result;

        result = TryRelease(geometry);

        result.Check();
    }

    /// <summary>
    /// Adds a polygon to a <see cref="Geometry"/>.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_AddPolygon")]
    [SkipLocalsInit]
    public static unsafe partial Result TryAddPolygon(this Geometry geometry, float directOcclusion, float reverbOcclusion, Bool32 doubleSided, int numVertices, in float3 vertices, out int polygonIndex);

    /// <summary>
    /// Adds a polygon to a <see cref="Geometry"/>.
    /// </summary>
    public static int AddPolygon(this Geometry geometry, float directOcclusion, float reverbOcclusion, Bool32 doubleSided, int numVertices, in float3 vertices)
    {
        Result result;

        // vertices is taken by reference as the first of numVertices consecutive float3 values, so
        // pass the first element of an array or span that holds them all. The returned
        // polygonIndex is the index that the polygon-level calls below take.
        result = TryAddPolygon(geometry, directOcclusion, reverbOcclusion, doubleSided, numVertices, in vertices, out int polygonIndex);

        result.Check();

        return polygonIndex;
    }

    /// <summary>
    /// Retrieves the number of polygons in a <see cref="Geometry"/>.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetNumPolygons")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetNumPolygons(this Geometry geometry, out int numPolygons);

    /// <summary>
    /// Retrieves the number of polygons in a <see cref="Geometry"/>.
    /// </summary>
    public static int GetNumPolygons(this Geometry geometry)
    {
        Result result;

        result = TryGetNumPolygons(geometry, out int numPolygons);

        result.Check();

        return numPolygons;
    }

    /// <summary>
    /// Retrieves the maximum number of polygons and vertices allocated for this <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetMaxPolygons")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMaxPolygons(this Geometry geometry, out int maxPolygons, out int maxVertices);

    /// <summary>
    /// Retrieves the maximum number of polygons and vertices allocated for this <see cref="Geometry"/> object.
    /// </summary>
    public static void GetMaxPolygons(this Geometry geometry, out int maxPolygons, out int maxVertices)
    {
        Result result;

        // These are the capacities allocated for this object, not the current counts. Compare
        // GetNumPolygons with maxPolygons to see whether AddPolygon still has room.
        result = TryGetMaxPolygons(geometry, out maxPolygons, out maxVertices);

        result.Check();
    }

    /// <summary>
    /// Retrieves the number of vertices in a polygon within a <see cref="Geometry"/>  object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonNumVertices")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPolygonNumVertices(this Geometry geometry, int index, out int numVertices);

    /// <summary>
    /// Retrieves the number of vertices in a polygon within a <see cref="Geometry"/>  object.
    /// </summary>
    public static int GetPolygonNumVertices(this Geometry geometry, int index)
    {
        Result result;

        // index must be in the range [0, GetNumPolygons()), which is the range of indices
        // AddPolygon has returned.
        result = TryGetPolygonNumVertices(geometry, index, out int numVertices);

        result.Check();

        return numVertices;
    }

    /// <summary>
    /// Sets the world space position of a vertex in a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetPolygonVertex")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySetPolygonVertex(this Geometry geometry, int index, int vertexIndex, in float3 vertex);

    /// <summary>
    /// Sets the world space position of a vertex in a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    public static void SetPolygonVertex(this Geometry geometry, int index, int vertexIndex, in float3 vertex)
    {
        Result result;

        // vertexIndex must be below GetPolygonNumVertices(index) for that polygon.
        result = TrySetPolygonVertex(geometry, index, vertexIndex, in vertex);

        result.Check();
    }

    /// <summary>
    /// Retrieves the world space position of a vertex in a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonVertex")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPolygonVertex(this Geometry geometry, int index, int vertexIndex, out float3 vertex);

    /// <summary>
    /// Retrieves the world space position of a vertex in a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    public static float3 GetPolygonVertex(this Geometry geometry, int index, int vertexIndex)
    {
        Result result;

        result = TryGetPolygonVertex(geometry, index, vertexIndex, out float3 vertex);

        result.Check();

        return vertex;
    }

    /// <summary>
    /// Sets the attributes of a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    /// <remarks>
    /// The direct occlusion value should be in the range [0, 1]. 0 means the geometry will not occlude (or attenuate)
    /// the direct sound, whereas 1 means the polygon will block the direct path completely. Values between 0 and 1
    /// will behave as a volume fade, so the value 0.5 will reduce the sound by 50%.
    /// <para>
    /// The reverb occlusion value should be in the range [0, 1]. 0 means the geometry will not occlude the reverb
    /// signal, whereas 1 means the polygon will block the reverb signal.
    /// </para>
    /// </remarks>
    public static void SetPolygonAttributes(this Geometry geometry, int index, float directOcclusion, float reverbOcclusion, Bool32 doubleSided)
    {
        Result result;

        // Following the remarks, directOcclusion 0.25 lets 75% of the direct sound through, and 1
        // blocks it completely.
        result = TrySetPolygonAttributes(geometry, index, directOcclusion, reverbOcclusion, doubleSided);

        result.Check();
    }

    /// <summary>
    /// Retrieves the attributes of a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetPolygonAttributes")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPolygonAttributes(this Geometry geometry, int index, out float directOcclusion, out float reverbOcclusion, out Bool32 doubleSided);

    /// <summary>
    /// Retrieves the attributes of a polygon within a <see cref="Geometry"/> object.
    /// </summary>
    public static void GetPolygonAttributes(this Geometry geometry, int index, out float directOcclusion, out float reverbOcclusion, out Bool32 doubleSided)
    {
        Result result;

        result = TryGetPolygonAttributes(geometry, index, out directOcclusion, out reverbOcclusion, out doubleSided);

        result.Check();
    }

    /// <summary>
    /// Sets whether a <see cref="Geometry"/> object is active or not.
    /// </summary>
    public static void SetActive(this Geometry geometry, Bool32 active)
    {
        Result result;

        result = TrySetActive(geometry, active);

        result.Check();
    }

    /// <summary>
    /// Retrieves the active state of the <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetActive")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetActive(this Geometry geometry, out Bool32 active);

    /// <summary>
    /// Retrieves the active state of the <see cref="Geometry"/> object.
    /// </summary>
    public static Bool32 GetActive(this Geometry geometry)
    {
        Result result;

        result = geometry.TryGetActive(out Bool32 active);

        result.Check();

        return active;
    }

    /// <summary>
    /// Sets the rotation of a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetRotation")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySetRotation(this Geometry geometry, in float3 forward, in float3 up);

    /// <summary>
    /// Sets the rotation of a <see cref="Geometry"/> object.
    /// </summary>
    /// <remarks>
    /// The rotation is expressed as a 3D orientation where <paramref name="forward"/> is a vector pointing ahead
    /// and <paramref name="up"/> is a vector pointing upwards.
    /// <para>
    /// A forward vector of ( 0, 0, 1 ) and <paramref name="up"/> vector of ( 0, 1, 0 ) (that would be left-handed)
    /// is the default rotation where +X is right, +Y is up and +Z is forwards.
    /// </para>
    /// <para>
    /// Another example is a forward vector of ( 0, 0, -1 ) and <paramref name="up"/> vector ( 0, 1, 0 ) (which
    /// is right-handed), so +X is right, +Y is up and +Z is backwards.
    /// </para>
    /// </remarks>
    public static void SetRotation(this Geometry geometry, in float3 forward, in float3 up)
    {
        Result result;

        // Give forward and up as unit-length, perpendicular vectors, like the examples in the
        // remarks.
        result = TrySetRotation(geometry, in forward, in up);

        result.Check();
    }

    /// <summary>
    /// Retrieves the rotation of a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetRotation")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetRotation(this Geometry geometry, out float3 forward, out float3 up);

    /// <summary>
    /// Retrieves the rotation of a <see cref="Geometry"/> object.
    /// </summary>
    public static void GetRotation(this Geometry geometry, out float3 forward, out float3 up)
    {
        Result result;

        result = TryGetRotation(geometry, out forward, out up);

        result.Check();
    }

    /// <summary>
    /// Sets the position of a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetPosition")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySetPosition(this Geometry geometry, in float3 position);

    /// <summary>
    /// Sets the position of a <see cref="Geometry"/> object.
    /// </summary>
    public static void SetPosition(this Geometry geometry, in float3 position)
    {
        Result result;

        result = TrySetPosition(geometry, in position);

        result.Check();
    }

    /// <summary>
    /// Retrieves the position of a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetPosition")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPosition(this Geometry geometry, out float3 position);

    /// <summary>
    /// Retrieves the position of a <see cref="Geometry"/> object.
    /// </summary>
    public static float3 GetPosition(this Geometry geometry)
    {
        Result result;

        result = TryGetPosition(geometry, out float3 position);

        result.Check();

        return position;
    }

    /// <summary>
    /// Sets the scale of a <see cref="Geometry"/> object.
    /// </summary>
    /// <remarks>
    /// This scale is in addition to the polygon attributes; it can be used to dynamically resize the object.
    /// <para>
    /// The default scale is (1, 1, 1).
    /// </para>
    /// </remarks>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_SetScale")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySetScale(this Geometry geometry, in float3 scale);

    /// <summary>
    /// Sets the scale of a <see cref="Geometry"/> object.
    /// </summary>
    public static void SetScale(this Geometry geometry, in float3 scale)
    {
        Result result;

        // The scale applies per axis, so (2, 1, 1) doubles the object's extent along X only. (1,
        // 1, 1) is the default.
        result = TrySetScale(geometry, in scale);

        result.Check();
    }

    /// <summary>
    /// Retrieves the scale of a <see cref="Geometry"/> object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetScale")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetScale(this Geometry geometry, out float3 scale);

    /// <summary>
    /// Retrieves the scale of a <see cref="Geometry"/> object.
    /// </summary>
    public static float3 GetScale(this Geometry geometry)
    {
        Result result;

        result = TryGetScale(geometry, out float3 scale);

        result.Check();

        return scale;
    }

    /// <summary>
    /// Saves the geometry state into a block of memory.
    /// </summary>
    /// <remarks>
    /// If passing null for data, the return value will be the number of bytes needed to be allocated for the save.
    /// <para>
    /// Call it again with the data pointer returned, and the function will return the actual saved data and 0 for the size.
    /// </para>
    /// </remarks>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_Save")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySave(this Geometry geometry, nint data, out int dataSize);

    /// <summary>
    /// Saves the geometry state into a block of memory.
    /// </summary>
    /// <remarks>
    /// If passing null for data, the return value will be the number of bytes needed to be allocated for the save.
    /// <para>
    /// Call it again with the data pointer returned, and the function will return the actual saved data and 0 for the size.
    /// </para>
    /// </remarks>
    public static int Save(this Geometry geometry, nint data)
    {
        Result result;
        // Saving takes two calls. First pass data = 0 to get the number of bytes needed. Then pass
        // a buffer of at least that size. The native side writes through data, so the memory must
        // stay allocated and must not move during the call.
        result = TrySave(geometry, data, out int dataSize);
        result.Check();
        return dataSize;
    }

    /// <summary>
    /// Sets a user value that can be associated with this object.
    /// </summary>
    /// <remarks>
    /// Use GetUserData to retrieve the data again.
    /// </remarks>
    public static void SetUserData(this Geometry geometry, nint userData)
    {
        Result result;

        result = TrySetUserData(geometry, userData);

        result.Check();
    }

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Geometry_GetUserData")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetUserData(this Geometry geometry, out nint userData);

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    public static nint GetUserData(this Geometry geometry)
    {
        Result result;

        result = TryGetUserData(geometry, out nint userData);

        result.Check();

        return userData;
    }
#endregion

    #region Reverb3D
    /// <summary>
    /// Frees the native reverb. Afterwards, neither this handle nor any copy of its value may be
    /// passed to other calls.
    /// </summary>
    public static void Release(this Reverb3d reverb3d)
    {
        Result result;

        result = TryRelease(reverb3d);

        result.Check();
    }

    /// <summary>
    /// Sets the position and minimum/maximum distances for the 3D reverb.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_Set3DAttributes")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySet3dAttributes(this Reverb3d reverb3d, in float3 position, float minDistance, float maxDistance);

    /// <summary>
    /// Sets the position and minimum/maximum distances for the 3D reverb.
    /// </summary>
    public static void Set3dAttributes(this Reverb3d reverb3d, in float3 position, float minDistance, float maxDistance)
    {
        Result result;

        // Within minDistance of position the reverb applies fully, and it fades out by
        // maxDistance. minDistance should therefore not exceed maxDistance.
        result = TrySet3dAttributes(reverb3d, in position, minDistance, maxDistance);

        result.Check();
    }

    /// <summary>
    /// Retrieves the position and minimum/maximum distances for the 3D reverb.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_Get3DAttributes")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dAttributes(this Reverb3d reverb3d, out float3 position, out float minDistance, out float maxDistance);

    /// <summary>
    /// Retrieves the position and minimum/maximum distances for the 3D reverb.
    /// </summary>
    public static void Get3dAttributes(this Reverb3d reverb3d, out float3 position, out float minDistance, out float maxDistance)
    {
        Result result;

        result = TryGet3dAttributes(reverb3d, out position, out minDistance, out maxDistance);

        result.Check();
    }

    /// <summary>
    /// Sets the environmental properties for the 3D reverb.
    /// </summary>
    /// <remarks>
    /// This allows you to define how the reverb sound responds with physical attributes.
    /// <para>
    /// Because it is modeling a real world characteristic, it should be defined the same way a REVERB_PROPERTIES
    /// structure might be defined for a real world environment.
    /// </para>
    /// </remarks>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_SetProperties")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySetProperties(this Reverb3d reverb3d, in ReverbProperties properties);

    /// <summary>
    /// Sets the environmental properties for the 3D reverb.
    /// </summary>
    /// <remarks>
    /// This allows you to define how the reverb sound responds with physical attributes.
    /// <para>
    /// Because it is modeling a real world characteristic, it should be defined the same way a REVERB_PROPERTIES
    /// structure might be defined for a real world environment.
    /// </para>
    /// </remarks>
    public static void SetProperties(this Reverb3d reverb3d, in ReverbProperties properties)
    {
        Result result;

        result = TrySetProperties(reverb3d, in properties);

        result.Check();
    }

    /// <summary>
    /// Retrieves the environmental properties for the 3D reverb.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetProperties")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetProperties(this Reverb3d reverb3d, out ReverbProperties properties);

    /// <summary>
    /// Retrieves the environmental properties for the 3D reverb.
    /// </summary>
    public static ReverbProperties GetProperties(this Reverb3d reverb3d)
    {
        Result result;

        result = TryGetProperties(reverb3d, out ReverbProperties properties);

        result.Check();

        return properties;
    }

    /// <summary>
    /// Sets the active state of a 3D reverb.
    /// </summary>
    /// <remarks>
    /// A Reverb3D object is active by default once created.
    /// </remarks>
    public static void SetActive(this Reverb3d reverb3d, Bool32 active)
    {
        Result result;

        // Reverb objects start active, so this call is needed only to switch one off or back on.
        result = TrySetActive(reverb3d, active);

        result.Check();
    }

    /// <summary>
    /// Retrieves the active state of a 3D reverb.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetActive")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetActive(this Reverb3d reverb3d, out Bool32 active);

    /// <summary>
    /// Retrieves the active state of a 3D reverb.
    /// </summary>
    public static Bool32 GetActive(this Reverb3d reverb3d)
    {
        Result result;

        result = TryGetActive(reverb3d, out Bool32 active);

        result.Check();

        return active;
    }

    /// <summary>
    /// Sets a user value that can be associated with this object.
    /// </summary>
    /// <remarks>
    /// Use GetUserData to retrieve the data again.
    /// </remarks>
    public static void SetUserData(this Reverb3d reverb3d, nint userData)
    {
        Result result;

        result = TrySetUserData(reverb3d, userData);

        result.Check();
    }

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Reverb3D_GetUserData")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetUserData(this Reverb3d reverb3d, out nint userData);

    /// <summary>
    /// Retrieves the user value associated with this object.
    /// </summary>
    public static nint GetUserData(this Reverb3d reverb3d)
    {
        Result result;

        result = TryGetUserData(reverb3d, out nint userData);

        result.Check();

        return userData;
    }
    #endregion
}
