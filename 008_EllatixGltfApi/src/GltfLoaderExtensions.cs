/*
 * Mirrors, swaps axes of, and uniformly scales a loaded glTF model in place by writing floats
 * straight into the loader's buffer memory through the spans that GetAccessorBufferSpan returns.
 * Each public operation walks the same four areas in turn: node transforms, mesh primitive
 * accessors, skin inverse bind matrices, then node-targeted animation channels. Pointer helpers
 * rewrite one float at a fixed byte offset in every element. A pooled bool array indexed by
 * accessor number records which accessors this call has already changed, so an accessor shared by
 * several primitives, skins or channels is changed once. Mirrors and axis swaps also reverse
 * triangle winding in index accessors, and saving passes the JSON model to GltfUtility.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.GltfApi;

/// <summary> Axis / span mutators that operate in place on <see cref="GltfLoader.LoadedBuffers"/>. </summary>
public static partial class GltfLoaderExtensions
{
    #region Constants
    /// <summary>
    /// Byte offsets of float components within one vector element, 4 bytes per float, so X, Y, Z
    /// and W sit at 0, 4, 8 and 12.
    /// </summary>
    const int OffX = 0;
    const int OffY = 4; 
    const int OffZ = 8;
    const int OffW = 12;
    /// <summary>
    /// Tightly packed element sizes, used when a buffer view has no byteStride: 3 floats take 12
    /// bytes, 4 floats take 16 and a 4x4 matrix takes 64.
    /// </summary>
    const int StrideFloat3 = 12; 
    const int StrideFloat4 = 16; 
    const int StrideMatrix = 64;
    /// <summary>
    /// Matrix element Mrc sits at byte ((r-1)*4 + (c-1))*4 from M11, so M43 = (2*4... no, (3*4 +
    /// 2)*4 = 56. M44 has no constant because none of the operations here address it.
    /// </summary>
    const int M11 = 0;  const int M12 = 4;  const int M13 = 8;  const int M14 = 12;
    const int M21 = 16; const int M22 = 20; const int M23 = 24; const int M24 = 28;
    const int M31 = 32; const int M32 = 36; const int M33 = 40; const int M34 = 44;
    const int M41 = 48; const int M42 = 52; const int M43 = 56;
    #endregion

    /// <summary>
    /// Returns the bytes from the accessor's first element through the end of its last element.
    /// Interleaved elements are reached at the view's stride, and padding after the last element is
    /// left out. Example: Count 3, element size 12 and ByteStride 32 give a length of 2*32 + 12 =
    /// 76 bytes starting at ByteOffset. Count 0 gives an empty span, and an accessor without a
    /// buffer view throws.
    /// </summary>
    public static ReadOnlySpan<byte> GetAccessorBufferSpan(this IGltfLoader loader,int accessorIndex)
    {
        var accessor = loader.GltfJson.Accessors![accessorIndex];
        if (accessor.BufferView is null)
            throw new Exception("No bufferview assigned to accessor! Sparse accessors not supported");
        var view = loader.GltfJson.BufferViews![accessor.BufferView!.Value];
        var bufferSpan = loader.GetBufferView(accessor.BufferView!.Value);
        var elementSize = (int)accessor.ElementSize();
        // A missing byteStride means the elements are tightly packed, so the stride equals the
        // element size.
        var stride = view.ByteStride ?? elementSize;
        return bufferSpan.Slice(accessor.ByteOffset, accessor.Count == 0 ? 0 : (accessor.Count - 1) * stride + elementSize);
    }

    #region Saving

    /// <summary> Saves the loaded glTF model as a GLTF file. </summary>
    public static void SaveAsGltf(this IGltfLoader loader, string filePath) =>
        GltfUtility.SaveModel(loader.GltfJson, filePath);

    /// <summary> Saves the loaded glTF model as a GLTF file. </summary>
    public static void SaveAsGltf(this IGltfLoader loader, Stream stream) =>
        GltfUtility.SaveModel(loader.GltfJson, stream);

    #endregion

    #region Axis flip

    /// <summary> Flips the Z axis of the whole model (un-mirrors left-handed authored files into right-handed). </summary>
    public static void FlipHandedness(this GltfLoader loader) => FlipZAxis(loader);

    /// <summary> Mirrors the model across the XY plane (negates Z on positions, normals, tangents, inverse bind matrices, etc.). </summary>
    public static void FlipZAxis(this GltfLoader loader)
    {
        // Z mirror: negates the Z vector component and the quaternion X and Y parts. The six
        // listed offsets are negated both in node matrices and in every inverse bind matrix.
        FlipAxisImpl(loader,
            vecOff: OffZ, 
            quatOffA: OffX, quatOffB: OffY, 
            matOffsets: [M31, M32, M34, M13, M23, M43]);
    }
    
    /// <summary> Mirrors the model across the YZ plane (flips X axis on positions/animations/transforms). </summary>
    public static void FlipXAxis(this GltfLoader loader)
    {
        // X mirror: negates X in vectors, Y and Z in quaternions, and the six listed matrix
        // elements.
        FlipAxisImpl(loader,
            vecOff: OffX, 
            quatOffA: OffY, quatOffB: OffZ, 
            matOffsets: [M12, M13, M14, M21, M31, M41]);
    }

    /// <summary> Mirrors the model across the XZ plane (flips Y axis). </summary>
    public static void FlipYAxis(this GltfLoader loader)
    {
        // Y mirror: negates Y in vectors, X and Z in quaternions, and the six listed matrix
        // elements.
        FlipAxisImpl(loader,
            vecOff: OffY, 
            quatOffA: OffX, quatOffB: OffZ, 
            matOffsets: [M21, M23, M24, M12, M32, M42]);
    }

    /// <summary> Swaps the Y and Z axes </summary>
    public static void SwapYZAxes(this GltfLoader loader)
    {
        // matSwapPairs is read two entries at a time, giving six pairs here, for example (M12,
        // M13) and the diagonal pair (M22, M33).
        SwapAxesImpl(loader,
            vecOffA: OffY,      // source
            vecOffB: OffZ,      // destination
            matSwapPairs: [M12, M13,  M21, M31,  M22, M33,  M23, M32,  M24, M34,  M42, M43]);
    }

    /// <summary> Swaps the X and Y axes </summary>
    public static void SwapXYAxes(this GltfLoader loader)
    {
        // Six offset pairs, including the diagonal pair (M11, M22) and the translation pair (M41,
        // M42).
        SwapAxesImpl(loader,
            vecOffA: OffX, vecOffB: OffY,
            matSwapPairs: [
                M11, M22, M12, M21,  M13, M23,  M14, M24,
                M31, M32,  M41, M42]);
    }

    /// <summary> Swaps the X and Z axes </summary>
    public static void SwapXZAxes(this GltfLoader loader)
    {
        // Six offset pairs, including the diagonal pair (M11, M33) and the translation pair (M41,
        // M43).
        SwapAxesImpl(loader,
            vecOffA: OffX, vecOffB: OffZ,
            matSwapPairs: [
                M11, M33,  M12, M32,  M13, M31, M14, M34,
                M21, M23,  M41, M43]);
    }
    #endregion
    
    #region Scaling

    /// <summary> Uniformly scales the whole model when moving between unit systems. </summary>
    public static void Scale(this GltfLoader loader, float scale)
    {
        // Only distance-bearing values are multiplied: node translations, the translation elements
        // of node matrices, vertex positions, the translation part of inverse bind matrices and
        // translation keyframes. Rotations, normals and node scale stay as they are. Example: with
        // scale 0.01, a node translation of (100, 0, 50) becomes (1, 0, 0.5).
        var json = loader.GltfJson;

        // Safety guard: skip accessors already scaled via a different code path (e.g. shared
        // accessors, IBM) so nothing compounds twice.
        var scaled = ArrayPool<bool>.Shared.Rent(json.Accessors!.Length);
        // Rent can return a longer array that still holds old values, so the first
        // Accessors.Length slots are cleared, and those are the only slots indexed.
        Array.Clear(scaled, 0, json.Accessors.Length);

        // --- Node transforms (TRS and matrix) ---
        foreach (var node in json.Nodes!)
        {
            var t = node.Translation;
            node.Translation = new float3(t.X * scale, t.Y * scale, t.Z * scale);
            // Both the TRS translation and the matrix translation are updated, whichever of the
            // two the node actually uses.
            node.Matrix = ScaleMatrixTranslation(node.Matrix, scale);
        }

        // --- Mesh POSITION accessors ---
        foreach (var mesh in json.Meshes!)
        {
            foreach (var prim in mesh.Primitives!)
            {
                if (prim is null) continue;
                if (!prim.Attributes.TryGetValue("POSITION", out var posIdx)) continue;
                // Returns false for an accessor already handled in this call, so a POSITION
                // accessor shared by several primitives is scaled only once.
                if (!AddToSet(scaled, posIdx)) continue;

                var span = loader.GetAccessorBufferSpan(posIdx);
                // Falls back to 12 bytes for packed views, while interleaved views supply their
                // own byteStride.
                var stride = GetAccessorStride(loader, posIdx, StrideFloat3);
                ScaleComponent(span, stride, OffX, scale);
                ScaleComponent(span, stride, OffY, scale);
                ScaleComponent(span, stride, OffZ, scale);
            }
        }

        // --- Inverse bind matrices ---
        if (json.Skins is not null)
        {
            foreach (var skin in json.Skins)
            {
                if (!skin.InverseBindMatrices.HasValue) continue;
                if (!AddToSet(scaled, skin.InverseBindMatrices.Value)) continue;
                var span = loader.GetAccessorBufferSpan(skin.InverseBindMatrices.Value);
                // Only M41, M42 and M43 of each 64-byte matrix change.
                ScaleMatrixTranslationArray(span, scale);
            }
        }

        // --- Animation translation channels ---
        if (json.Animations is not null)
        {
            foreach (var anim in json.Animations)
            foreach (var ch in anim.Channels!)
            {
                if (ch.Target.Node is null) continue;
                var sampler = anim.Samplers![ch.Sampler];
                // Only translation outputs carry distances, so rotation, scale and weight
                // keyframes are skipped.
                if (ch.Target.Path != AnimationChannelTarget.PathEnum.Translation) continue;
                if (!AddToSet(scaled, sampler.Output)) continue;

                var span = loader.GetAccessorBufferSpan(sampler.Output);
                // Translation keyframes are walked at a fixed 12-byte stride, not the buffer
                // view's byteStride.
                ScaleComponent(span, StrideFloat3, OffX, scale);
                ScaleComponent(span, StrideFloat3, OffY, scale);
                ScaleComponent(span, StrideFloat3, OffZ, scale);
            }
        }

        // The array goes back to the pool uncleared, which is why every operation clears it right
        // after renting.
        ArrayPool<bool>.Shared.Return(scaled);
    }
    #endregion

    #region Binary Ops

    /// <summary> Negates a single float at <paramref name="componentByteOffset" /> in every element of the buffer. </summary>
    unsafe static void NegateComponent(ReadOnlySpan<byte> buffer, int elementByteStride, int componentByteOffset)
    {
        // Pins the span, then steps a pointer from the component offset toward the span's end one
        // element at a time. Example: length 76, stride 32 and offset 8 visit bytes 8, 40 and 72.
        // The span is read-only by type, but the writes go through the pointer, so the loader's
        // buffer changes in place.
        fixed (byte* pBase = &MemoryMarshal.GetReference(buffer))
        {
            var p = pBase + componentByteOffset;
            var end = pBase + buffer.Length;
            while (p < end)
            {
                *(float*)p = -*(float*)p;
                p += elementByteStride;
            }
        }
    }

    /// <summary> Multiplies a single float at <paramref name="componentByteOffset"/> in every element by <paramref name="scale"/>.</summary>
    unsafe static void ScaleComponent(ReadOnlySpan<byte> buffer, int elementByteStride, int componentByteOffset, float scale)
    {
        // Walks the buffer the same way as NegateComponent, multiplying instead of negating.
        fixed (byte* pBase = &MemoryMarshal.GetReference(buffer))
        {
            var p = pBase + componentByteOffset;
            var end = pBase + buffer.Length;
            while (p < end)
            {
                *(float*)p = (*(float*)p) * scale;
                p += elementByteStride;
            }
        }
    }

    /// <summary>
    /// Edits and returns a copy of the struct, so the caller must assign the result back. The three
    /// elements changed are the translation row in the offset layout above.
    /// </summary>
    static float4x4 ScaleMatrixTranslation(float4x4 m, float scale)
    {
        m.M41 *= scale;
        m.M42 *= scale;
        m.M43 *= scale;
        // m.M44 is intentionally untouched.
        return m;
    }

    /// <summary>
    /// Applies the same three-element scaling to every 64-byte matrix in an inverse bind matrix
    /// buffer.
    /// </summary>
    static void ScaleMatrixTranslationArray(ReadOnlySpan<byte> buffer, float scale)
    {
        ScaleComponent(buffer, StrideMatrix, M41, scale);
        ScaleComponent(buffer, StrideMatrix, M42, scale);
        ScaleComponent(buffer, StrideMatrix, M43, scale);
    }

    /// <summary>
    /// Shared body of the three mirrors. vecOff selects the vector component to negate, quatOffA
    /// and quatOffB select the two quaternion parts to negate, and matOffsets lists the matrix
    /// elements to negate in both node matrices and inverse bind matrices. One set covers every
    /// accessor category, so an accessor reached through two roles is changed only the first time.
    /// </summary>
    static void FlipAxisImpl(GltfLoader loader, int vecOff, int quatOffA, int quatOffB, ReadOnlySpan<int> matOffsets)
    {
        var json = loader.GltfJson;
        var flipped = ArrayPool<bool>.Shared.Rent(json.Accessors!.Length);
        // Cleared for the same reason as in Scale, since pooled arrays can hold earlier marks.
        Array.Clear(flipped, 0, json.Accessors.Length);

        // --- Node transforms (TRS and Matrix) ---
        foreach (var node in json.Nodes!)
        {
            node.Translation = NegateFloat3Component(node.Translation, vecOff);
            // W is kept and the two parts named by the offsets are negated. Example: a Z mirror
            // turns (x, y, z, w) into (-x, -y, z, w).
            node.Rotation = NegateQuatComponents(node.Rotation, quatOffA, quatOffB);
            node.Matrix = NegateMatrixElements(node.Matrix, matOffsets);
        }

        // --- Mesh accessors (POSITION, NORMAL, TANGENT, indices) ---
        foreach (var mesh in json.Meshes!)
        {
            foreach (var prim in mesh.Primitives!)
            {
                if (prim is null) continue;

                if (prim.Attributes.TryGetValue("POSITION", out var posIdx) && AddToSet(flipped, posIdx))
                    NegateComponent(loader.GetAccessorBufferSpan(posIdx), GetAccessorStride(loader, posIdx, StrideFloat3), vecOff);

                if (prim.Attributes.TryGetValue("NORMAL", out var nrmIdx) && AddToSet(flipped, nrmIdx))
                    NegateComponent(loader.GetAccessorBufferSpan(nrmIdx), GetAccessorStride(loader, nrmIdx, StrideFloat3), vecOff);

                if (prim.Attributes.TryGetValue("TANGENT", out var tanIdx) && AddToSet(flipped, tanIdx))
                {
                    // Tangents are four floats. Besides the mirrored axis component, W, which
                    // carries the tangent's handedness sign, is negated as well.
                    NegateComponent(loader.GetAccessorBufferSpan(tanIdx), GetAccessorStride(loader, tanIdx, StrideFloat4), vecOff);
                    NegateComponent(loader.GetAccessorBufferSpan(tanIdx), GetAccessorStride(loader, tanIdx, StrideFloat4), OffW);
                }

                // Reverses index order inside each triangle. Only Triangles mode with an index
                // accessor is touched, so non-indexed primitives, strips and fans keep their
                // order.
                if (prim.Mode == MeshPrimitive.ModeEnum.Triangles && prim.Indices.HasValue && AddToSet(flipped, prim.Indices.Value))
                    FlipTriangleWinding(loader.GetAccessorBufferSpan(prim.Indices.Value), json.Accessors[prim.Indices.Value].ComponentType);
            }
        }

        // --- Inverse bind matrices ---
        if (json.Skins is not null)
        {
            foreach (var skin in json.Skins)
            {
                if (!skin.InverseBindMatrices.HasValue) continue;
                if (!AddToSet(flipped, skin.InverseBindMatrices.Value)) continue;
                var span = loader.GetAccessorBufferSpan(skin.InverseBindMatrices.Value);
                // Every matrix in the buffer gets the same element negations as the node matrices.
                NegateMatrixElementsArray(span, matOffsets);
            }
        }

        // --- Animation channels (Translation / Rotation paths only) ---
        if (json.Animations is not null)
        {
            foreach (var anim in json.Animations)
            foreach (var ch in anim.Channels!)
            {
                if (ch.Target.Node is null) continue;
                var sampler = anim.Samplers![ch.Sampler];

                // Translation keyframes are read as packed float3 and rotation keyframes as packed
                // float4, so fixed strides of 12 and 16 are used. Scale and weight paths stay
                // unchanged.
                if (ch.Target.Path == AnimationChannelTarget.PathEnum.Translation &&
                    AddToSet(flipped, sampler.Output))
                    NegateComponent(loader.GetAccessorBufferSpan(sampler.Output), StrideFloat3, vecOff);
                else if (ch.Target.Path == AnimationChannelTarget.PathEnum.Rotation &&
                         AddToSet(flipped, sampler.Output))
                {
                    var s = loader.GetAccessorBufferSpan(sampler.Output);
                    NegateComponent(s, StrideFloat4, quatOffA);
                    NegateComponent(s, StrideFloat4, quatOffB);
                }
            }
        }

        ArrayPool<bool>.Shared.Return(flipped);
    }

    /// <summary>
    /// Any offset other than OffX or OffY negates Z, so OffW would also act on Z.
    /// </summary>
    static float3 NegateFloat3Component(float3 v, int off) => off switch
    {
        OffX => new float3(-v.X, v.Y, v.Z),
        OffY => new float3(v.X, -v.Y, v.Z),
        _ => new float3(v.X, v.Y, -v.Z)
    };

    /// <summary> Negates two quaternion float components at the given byte offsets (e.g. X and Y for YZ flip). </summary>
    static floatQuat NegateQuatComponents(floatQuat r, int offA, int offB) =>
        new(
            offA == OffX || offB == OffX ? -r.X : r.X,
            offA == OffY || offB == OffY ? -r.Y : r.Y,
            offA == OffZ || offB == OffZ ? -r.Z : r.Z,
            r.W);

    /// <summary> Negates matrix float components at the given byte offsets within a single float4x4. </summary>
    static unsafe float4x4 NegateMatrixElements(float4x4 m, ReadOnlySpan<int> byteOffsets)
    {
        // Takes the address of the by-value parameter, so the writes land in the local copy that
        // is returned. Offsets count bytes from M11.
        byte* raw = (byte*)&m;
        foreach (var off in byteOffsets)
            *(float*)(raw + off) = -*(float*)(raw + off);
        return m;
    }

    /// <summary> Negates matrix float components at the given byte offsets within each float4x4 in an IBM array. </summary>
    static void NegateMatrixElementsArray(ReadOnlySpan<byte> buffer, ReadOnlySpan<int> byteOffsets)
    {
        // Each pass negates one element across all matrices, so the buffer is walked once per
        // offset.
        foreach (var off in byteOffsets)
            NegateComponent(buffer, StrideMatrix, off);
    }
    
    /// <summary>
    /// Shared body of the axis swaps. The component pair vecOffA/vecOffB and the flat pair list
    /// matSwapPairs go to SwapComponents and SwapMatrixElements. This body also negates tangent W,
    /// negates quaternion W in node rotations and rotation keyframes, and reverses triangle
    /// winding, using the same once-per-accessor set as the mirror path.
    /// </summary>
    static void SwapAxesImpl(GltfLoader loader, int vecOffA, int vecOffB, ReadOnlySpan<int> matSwapPairs)
    {
        var json = loader.GltfJson;
        var swapped = ArrayPool<bool>.Shared.Rent(json.Accessors!.Length);
        Array.Clear(swapped, 0, json.Accessors.Length);

        foreach (var node in json.Nodes!)
        {
            node.Translation = SwapFloat3Components(node.Translation, vecOffA, vecOffB);
            // Both argument orders map to the same case. For the Y/Z swap, (x, y, z, w) becomes
            // (x, z, y, -w).
            node.Rotation    = SwapQuatComponentsNegateW(node.Rotation, vecOffA, vecOffB);
            node.Matrix      = SwapMatrixElements(node.Matrix, matSwapPairs);
        }

        foreach (var mesh in json.Meshes!)
        {
            foreach (var prim in mesh.Primitives!)
            {
                if (prim is null) continue;

                if (prim.Attributes.TryGetValue("POSITION", out var posIdx) && AddToSet(swapped, posIdx))
                    SwapComponents(loader.GetAccessorBufferSpan(posIdx), GetAccessorStride(loader, posIdx, StrideFloat3), vecOffA, vecOffB);

                if (prim.Attributes.TryGetValue("NORMAL", out var nrmIdx) && AddToSet(swapped, nrmIdx))
                    SwapComponents(loader.GetAccessorBufferSpan(nrmIdx), GetAccessorStride(loader, nrmIdx, StrideFloat3), vecOffA, vecOffB);

                if (prim.Attributes.TryGetValue("TANGENT", out var tanIdx) && AddToSet(swapped, tanIdx))
                {
                    SwapComponents(loader.GetAccessorBufferSpan(tanIdx), GetAccessorStride(loader, tanIdx, StrideFloat4), vecOffA, vecOffB);
                    // Tangent .W encodes handedness. Swapping the axes is equivalent to
                    // reflecting the cross-product by an odd permutation, so W must flip.
                    NegateComponent(loader.GetAccessorBufferSpan(tanIdx), GetAccessorStride(loader, tanIdx, StrideFloat4), OffW);
                }

                // Winding is reversed exactly as in FlipAxisImpl, for indexed Triangles primitives
                // only.
                if (prim.Mode == MeshPrimitive.ModeEnum.Triangles && prim.Indices.HasValue && AddToSet(swapped, prim.Indices.Value))
                    FlipTriangleWinding(loader.GetAccessorBufferSpan(prim.Indices.Value), json.Accessors[prim.Indices.Value].ComponentType);
            }
        }

        // --- Inverse bind matrices ---
        if (json.Skins is not null)
        {
            foreach (var skin in json.Skins)
            {
                if (!skin.InverseBindMatrices.HasValue) continue;
                if (!AddToSet(swapped, skin.InverseBindMatrices.Value)) continue;
                // Each offset pair is applied to every 64-byte matrix in the inverse bind matrix
                // buffer.
                SwapMatrixElementsArray(loader.GetAccessorBufferSpan(skin.InverseBindMatrices.Value), matSwapPairs);
            }
        }

        // --- Animation channels (Translation / Rotation only) ---
        if (json.Animations is not null)
        {
            foreach (var anim in json.Animations)
            foreach (var ch in anim.Channels!)
            {
                if (ch.Target.Node is null) continue;
                var sampler = anim.Samplers![ch.Sampler];

                if (ch.Target.Path == AnimationChannelTarget.PathEnum.Translation &&
                    AddToSet(swapped, sampler.Output))
                {
                    // Uses a fixed 12-byte stride, matching the mirror path.
                    SwapComponents(loader.GetAccessorBufferSpan(sampler.Output), StrideFloat3, vecOffA, vecOffB);
                }
                else if (ch.Target.Path == AnimationChannelTarget.PathEnum.Rotation &&
                         AddToSet(swapped, sampler.Output))
                {
                    // Rotation keyframes get the same component swap and W negation as node
                    // rotations, at a fixed 16-byte stride.
                    var s = loader.GetAccessorBufferSpan(sampler.Output);
                    SwapComponents(s, StrideFloat4, vecOffA, vecOffB);
                    NegateComponent(s, StrideFloat4, OffW);
                }
            }
        }

        ArrayPool<bool>.Shared.Return(swapped);
    }
    #endregion Binary Ops

    #region Axis-swap helpers

    /// <summary>
    /// Any pair other than X/Y or X/Z, including Y/Z, exchanges Y and Z.
    /// </summary>
    static float3 SwapFloat3Components(float3 v, int offA, int offB) => (offA, offB) switch
    {
        (OffX, OffY) or (OffY, OffX) => new float3(v.Y, v.X, v.Z),
        (OffX, OffZ) or (OffZ, OffX) => new float3(v.Z, v.Y, v.X),
        _ => new float3(v.X, v.Z, v.Y)
    };

    /// <summary> Swaps two quaternion float components and negates W (handedness correction). </summary>
    static floatQuat SwapQuatComponentsNegateW(floatQuat r, int offA, int offB) => (offA, offB) switch
    {
        (OffX, OffY) or (OffY, OffX) => new floatQuat(r.Y, r.X, r.Z, -r.W),
        (OffX, OffZ) or (OffZ, OffX) => new floatQuat(r.Z, r.Y, r.X, -r.W),
        _ => new floatQuat(r.X, r.Z, r.Y, -r.W),
    };

    /// <summary> Swaps matrix float component pairs within each float4x4 in an IBM array. </summary>
    static void SwapMatrixElementsArray(ReadOnlySpan<byte> buffer, ReadOnlySpan<int> swapPairs)
    {
        // The list must have even length, because swapPairs[i + 1] is read for every i. Each pair
        // is handed to SwapComponents with a 64-byte stride before the next pair starts.
        for (var i = 0; i < swapPairs.Length; i += 2)
            SwapComponents(buffer, StrideMatrix, swapPairs[i], swapPairs[i + 1]);
    }
    #endregion axis-swap helpers

    #region misc

    /// <summary>
    /// Swaps the second and third index of each consecutive triple, so (a, b, c) becomes (a, c, b):
    /// the first vertex is kept and the orientation is reversed. The condition t + 2 &lt; Length
    /// skips a trailing incomplete triple; with 7 indices, the triples at 0 and 3 change and index
    /// 6 is left alone. Any component type other than the three unsigned ones leaves the buffer
    /// unchanged.
    /// </summary>
    unsafe static void FlipTriangleWinding(ReadOnlySpan<byte> buffer, Accessor.ComponentTypeEnum componentType)
    {
        fixed (byte* pBase = &MemoryMarshal.GetReference(buffer))
        {
            switch (componentType)
            {
                case Accessor.ComponentTypeEnum.UnsignedInt:
                {
                    // The read-only span is rewrapped as a writable span over the pinned pointer
                    // and reinterpreted as 4-byte indices. A byte length that is not a multiple of
                    // 4 makes the cast throw.
                    var triangles = MemoryMarshal.Cast<byte, uint>(new Span<byte>(pBase, buffer.Length));
                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                        (triangles[t + 1], triangles[t + 2]) = (triangles[t + 2], triangles[t + 1]);

                    break;
                }
                case Accessor.ComponentTypeEnum.UnsignedShort:
                {
                    // Same rewrap, read as 2-byte indices.
                    var triangles = MemoryMarshal.Cast<byte, ushort>(new Span<byte>(pBase, buffer.Length));
                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                        (triangles[t + 1], triangles[t + 2]) = (triangles[t + 2], triangles[t + 1]);

                    break;
                }
                case Accessor.ComponentTypeEnum.UnsignedByte:
                {
                    var triangles = new Span<byte>(pBase, buffer.Length);
                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                        (triangles[t + 1], triangles[t + 2]) = (triangles[t + 2], triangles[t + 1]);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the buffer view's byteStride when it is set, otherwise the packed size from the
    /// caller. The accessor must have a buffer view.
    /// </summary>
    static int GetAccessorStride(IGltfLoader loader, int accessorIndex, int packedStride)
    {
        var accessor = loader.GltfJson.Accessors![accessorIndex];
        return loader.GltfJson.BufferViews![accessor.BufferView!.Value].ByteStride ?? packedStride;
    }

    /// <summary>
    /// Marks the index and returns true the first time it is seen, and returns false afterwards.
    /// This lets callers put the test and the action in one condition, with the action
    /// short-circuited for repeats.
    /// </summary>
    static bool AddToSet(Span<bool> set, int index)
    {
        if (set[index]) return false;
        set[index] = true;
        return true;
    }
    #endregion misc
}
