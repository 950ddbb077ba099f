/*
 * Turns a loaded glTF document into engine data: a Skeleton from the first skin, a
 * SkeletalAnimClip from the first animation, a packed SceneGraph from one scene, and MeshAssets
 * per primitive. ExtractSkeleton fills a node-to-bone dictionary, which SetSkinIndicesToSkeleton
 * and ExtractAnimation then read, so it has to run first on the same loader. Both hierarchies are
 * stored packed: every entry holds its parent index and one contiguous run of child indices, and
 * index 0 is the root. Vertex and index data are copied as raw bytes after stride and type checks.
 * Missing vertex attributes are padded with default values.
 */
using Ellatix;
using Ellatix.Collections;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using Ellatix.TextureApi;
using Ellatix.TextureApi.Stb;
using CommunityToolkit.HighPerformance;
using DORDEREN;
using RenderCore.Animation;
using System.Runtime.CompilerServices;

namespace RenderCore.Gltf;

public static partial class GltfUtils
{
    /// <summary>
    /// Reads only the first skin. Returns null when there are no skins or no joint can be reached
    /// from a parentless node. If outMappedNodes is null, a local map is used and then dropped.
    /// </summary>
    public static Skeleton? ExtractSkeleton(this GltfLoader loader, Dictionary<Node, int>? outMappedNodes)
    {
        var gltf = loader.GltfJson;
        if (gltf.Skins == null || gltf.Skins.Length == 0) return null;
        
        // parentArr[n] is the node that lists n as a child, or -1 if no node does; if several
        // nodes list n, the last one wins.
        var parentArr = new int[gltf.Nodes.Length];
        Array.Fill(parentArr, -1);
        for (var i = 0; i < gltf.Nodes.Length; i++)
        {
            var node = gltf.Nodes[i];
            if (node.Children == null)
                continue;
            
            foreach (var child in node.Children)
                parentArr[child] = i;
        }

        var skin = gltf.Skins[0];
        // Maps a node index to its slot in skin.Joints; below it is only used to test whether a
        // node is a joint.
        var jointToIndex = new Dictionary<int, int>(skin.Joints.Length);
        for (var i = 0; i < skin.Joints.Length; i++)
        {
            var jointIdx = skin.Joints[i];
            jointToIndex[jointIdx] = i;
        }

        // Find a root child
        var skeletonRoot = -1;
        var stack = new Stack<int>();
        // Seeds a depth-first search with every parentless node. The stack pops the highest-index
        // root and the last-listed child first, so the chosen root is the first joint met in that
        // order, not necessarily skin.Joints[0].
        for (var i = 0; i < gltf.Nodes.Length; i++)
        {
            if (parentArr[i] == -1)
                stack.Push(i);
        }
        while (stack.Count > 0)
        {
            var idx = stack.Pop();
            ref var node = ref gltf.Nodes[idx];
            if (jointToIndex.ContainsKey(idx))
            {
                skeletonRoot = idx;
                break;
            }

            if (node.Children == null)
                continue;
            
            foreach (var child in node.Children)
                stack.Push(child);
        }

        
        if (skeletonRoot == -1)
            return null;
        
        // create the node mapping
        var gltfNodeToNativeIndex = outMappedNodes ?? new Dictionary<Node, int>(skin.Joints.Length);

        var boneNames = new List<string>(skin.Joints.Length);
        var skeleton = new Skeleton(skin.Joints.Length);
        // Counts are reset so the bones below are appended from index 0 upward.
        skeleton.BoneInfoList.Count = 0;
        skeleton.LocalTransformList.Count = 0;
        var defaultLocalPose = new NativeList<float4x4>(skin.Joints.Length);
        // The skeleton root always gets an identity local pose and its own node transform is not
        // used; only its descendants take their node transforms.
        defaultLocalPose.Add(float4x4.Identity);
        skeleton.BoneInfoList.Add(new TransformNodeInfo { ParentIndex = -1, ChildStartIndex = -1});
        
        boneNames.Add(gltf.Nodes[skeletonRoot].Name ?? "root");
        
        // Each entry pairs a glTF node index with the bone index already reserved for it.
        var boneStack = new Stack<Tuple<int, int>>();
        boneStack.Push(Tuple.Create(skeletonRoot, 0));

        // Every node under the root becomes a bone, joint or not. Example: root R has children A
        // and B, and A has child C; popping R gives A=1 and B=2, then B pops, then A gives C=3.
        while (boneStack.Count > 0)
        {
            var tup = boneStack.Pop();
            var nodeIdx = tup.Item1;
            var boneIdx = tup.Item2;
            ref var node = ref gltf.Nodes[nodeIdx];
            gltfNodeToNativeIndex.Add(node, boneIdx);
            if (node.Children != null)
            {
                // A bone's children get consecutive indices, starting at the current count, so
                // every child's index is above its parent's.
                var childStartIndex = skeleton.BoneInfoList.Count;
                var b = skeleton.BoneInfoList[boneIdx];
                b.ChildCount = node.Children.Length;
                b.ChildStartIndex = childStartIndex;
                skeleton.BoneInfoList[boneIdx] = b;
                
                for (var i = 0; i < node.Children.Length; i++)
                {
                    var child = node.Children[i];

                    boneStack.Push(Tuple.Create(child, (int)skeleton.BoneInfoList.Count));
                        
                    skeleton.BoneInfoList.Add(new TransformNodeInfo
                    {
                        ParentIndex = boneIdx,
                        ChildStartIndex = -1
                    });
                    boneNames.Add(gltf.Nodes[child].Name ?? "unnamed_bone");
                    defaultLocalPose.Add(ExtractLocalMatrix(gltf.Nodes[child]));
                }
            }
        }

        skeleton.DefaultLocalPose = defaultLocalPose;
        skeleton.LocalTransformList.Count = defaultLocalPose.Count;
        // DefaultLocalPose is assigned and LocalTransformList is resized before SetDefaultPose, so
        // the list has one slot per bone to take the pose.
        skeleton.SetDefaultPose();

        skeleton.UpdateBoneCount();
        // World transforms are computed once from bone 0 with an identity parent, so the skeleton
        // starts in its bind layout.
        skeleton.UpdateWorldTransforms(0, float4x4.Identity);
        
        skeleton.BoneNames = boneNames;
        
        // set up inverse bind matrices
        if (skin.InverseBindMatrices is { } acc)
        {
            // The raw accessor bytes are read as 4x4 float matrices; entry i belongs to
            // skin.Joints[i].
            var ibms = loader.GetAccessorBufferSpan(acc).Cast<byte, float4x4>();

            var invBinds = new NativeList<float4x4>(skeleton.BoneCount);
            invBinds.Count = skeleton.BoneCount;
            // Bones with no matching matrix, including nodes that are not joints, keep the
            // identity.
            invBinds.AsSpan().Fill(float4x4.Identity);
            
            // Only as many entries as both the matrix buffer and the joint list hold are read.
            var ibmCount = Math.Min(ibms.Length, skin.Joints.Length);
            for (var i = 0; i < ibmCount; i++)
            {
                var jointIdx = skin.Joints[i];
                // The unsigned compare rejects negative and too-large node indices in one test.
                if ((uint)jointIdx >= (uint)gltf.Nodes.Length)
                    continue;
                if (gltfNodeToNativeIndex.TryGetValue(gltf.Nodes[jointIdx], out var nativeIndex)
                    && (uint)nativeIndex < (uint)invBinds.Count)
                    invBinds[nativeIndex] = ibms[i];
            }

            skeleton.InverseBindPose = invBinds;
        }
        return skeleton;
    }

    /// <summary>
    /// Rewrites each vertex's four joint indices, which index skin.Joints, into skeleton bone
    /// indices using the map filled by ExtractSkeleton. Example: X=2, skin.Joints[2]=7, node 7
    /// mapped to bone 4, so X becomes 4. A joint node missing from the map gets 0, because
    /// TryGetValue writes the default on failure.
    /// </summary>
    public static void SetSkinIndicesToSkeleton(GltfLoader loader, Span<int4> siBuffer, Dictionary<Node, int> mappedNodes)
    {
        var gltf = loader.GltfJson;
        var skin = gltf.Skins[0];
        for (var i = 0; i < siBuffer.Length; i++)
        {
            var oldIdx = siBuffer[i];
            mappedNodes.TryGetValue(gltf.Nodes[skin.Joints[oldIdx.X]], out oldIdx.X);
            mappedNodes.TryGetValue(gltf.Nodes[skin.Joints[oldIdx.Y]], out oldIdx.Y);
            mappedNodes.TryGetValue(gltf.Nodes[skin.Joints[oldIdx.Z]], out oldIdx.Z);
            mappedNodes.TryGetValue(gltf.Nodes[skin.Joints[oldIdx.W]], out oldIdx.W);

            siBuffer[i] = oldIdx;
        }
    }

    /// <summary>
    /// Only the first animation is read. Channels are kept only when their node is a mapped
    /// skeleton bone other than bone 0.
    /// </summary>
    public static SkeletalAnimClip? ExtractAnimation(GltfLoader loader, Dictionary<Node, int> inMappedNodes)
    {
        var gltf = loader.GltfJson;
        if (gltf.Animations == null || gltf.Animations.Length == 0) return null;
            
        // just grab the first animation
        var gltfClip = gltf.Animations[0];
        var animClip = new SkeletalAnimClip();

        foreach (var channel in gltfClip.Channels)
        {
            // Channels without a target node carry nothing to apply to a bone.
            if (!channel.Target.Node.HasValue) 
                continue;
            
            if (!inMappedNodes.TryGetValue(gltf.Nodes[channel.Target.Node!.Value], out var targetBoneIndex))
                continue;
            
            // skip structural root
            if (targetBoneIndex == 0) continue; 

            var sampler = gltfClip.Samplers[channel.Sampler];
            // The input accessor holds keyframe times; the output bytes are reinterpreted per
            // path, as float3 for translation and scale and as quaternions for rotation. Any other
            // path is ignored.
            var inputTimes = loader.GetAccessorBufferSpan(sampler.Input).Cast<byte, float>();
            var outputData = loader.GetAccessorBufferSpan(sampler.Output);

            if (channel.Target.Path == AnimationChannelTarget.PathEnum.Translation)
            {
                var values = outputData.Cast<byte, float3>();
                var timeline = new AnimTimeline<float3>(targetBoneIndex, values.Length);
                timeline.AddSpans(inputTimes, values);
                animClip.TranslationAnims.Add(timeline);
            }
            else if (channel.Target.Path == AnimationChannelTarget.PathEnum.Rotation)
            {
                var values = outputData.Cast<byte, floatQuat>();
                var timeline = new AnimTimeline<floatQuat>(targetBoneIndex, values.Length);
                timeline.AddSpans(inputTimes, values);
                animClip.RotationAnims.Add(timeline);
            }
            else if (channel.Target.Path == AnimationChannelTarget.PathEnum.Scale)
            {
                var values = outputData.Cast<byte, float3>();
                var timeline = new AnimTimeline<float3>(targetBoneIndex, values.Length);
                timeline.AddSpans(inputTimes, values);
                animClip.ScaleAnims.Add(timeline);
            }
        }

        // Timing is computed only after every timeline has been added, so it covers all channels.
        animClip.ComputeTiming();
        return animClip;
    }
    
    /// <summary>
    /// Flattens one scene into a SceneGraph that has a synthetic root at 0. A glTF mesh with a
    /// single primitive is attached to its node directly. A mesh with several primitives gets one
    /// identity-transform child node per primitive. Nodes not reachable from the chosen roots are
    /// left out.
    /// </summary>
    public static SceneGraph ExtractSceneGraph(this GltfLoader loader, int? sceneIndex = null)
    {
        var gltf = loader.GltfJson;
        // collect roots
        int[]? roots = null;
        // Scene choice order: the argument, then the document's default scene, then a computed
        // root if the document has no scenes, otherwise scene 0.
        sceneIndex ??= gltf.Scene;
        if (sceneIndex == null)
        {
            if (gltf.Scenes == null || gltf.Scenes.Length == 0)
            {
                // Holy hell it doesn't even have scenes so let's calculate it!!!
                var parentArr = new int[gltf.Nodes.Length];
                Array.Fill(parentArr, -1);
                for (var i = 0; i < gltf.Nodes.Length; i++)
                {
                    var node = gltf.Nodes[i];
                    if (node.Children == null) continue;

                    foreach (var child in node.Children)
                        parentArr[child] = i;
                }

                // Only one root is kept, so other parentless trees are not imported.
                var rootIndex = -1;
                for (var i = 0; i < gltf.Nodes.Length; i++)
                {
                    if (parentArr[i] == -1)
                        rootIndex = i; // Yes we know it doesn't have to be the last one lol
                }

                // This only happens when every node is listed as some node's child.
                if (rootIndex == -1)
                    throw new Exception("No root node found");

                roots = [rootIndex];
            }
            else
            {
                sceneIndex = 0;
            }
        }

        if (sceneIndex != null && roots == null)
        {
            if (gltf.Scenes == null || gltf.Scenes.Length == 0) 
                throw new Exception("No scene found");
            
            var gltfScene = gltf.Scenes[sceneIndex.Value];
            roots = new int[gltfScene.Nodes.Length];
            for (var i = 0; i < gltfScene.Nodes.Length; i++)
                roots[i] = gltfScene.Nodes[i];
        }
        
        if (roots == null) throw new Exception("No root nodes found");
        
        // Map mesh primitives to a flat primitive index
        var primitiveToBaseVertex = new Dictionary<MeshPrimitive, int>();
        // Primitives get consecutive numbers across meshes in document order. Example: mesh 0 with
        // two primitives gives 0 and 1, and mesh 1 with one primitive gives 2.
        var i0 = 0;
        foreach (var mesh in gltf.Meshes)
        {
            foreach (var prim in mesh.Primitives)
            {
                if (prim is null)
                    continue;

                primitiveToBaseVertex[prim] = i0;
                i0++;
            }
        }
        
        // Tree traverse
        var scene = new SceneGraph(gltf.Nodes.Length + 1);
        
        // -1 marks an entry with no primitive; the size of node count plus one leaves room for the
        // synthetic root.
        scene.Meshes.AsSpan().Fill(-1);
        
        scene.NodeInfoList.Count = 0;
        scene.LocalTransformList.Count = 0;
        scene.LocalTransformList.Add(float4x4.Identity);
        // The synthetic root has an identity transform, and its children are the scene roots at
        // indices 1 through roots.Length.
        scene.NodeInfoList.Add(new TransformNodeInfo { ParentIndex = -1, ChildStartIndex = 1, ChildCount = roots.Length});
        
        var stack = new Stack<Tuple<int, int>>();
        
        for (var i = 0; i < roots.Length; i++)
        {
            scene.LocalTransformList.Add(ExtractLocalMatrix(gltf.Nodes[roots[i]]));
            scene.NodeInfoList.Add(new TransformNodeInfo { ParentIndex = 0, ChildStartIndex = -1});

            // Each stack entry holds a glTF node index and the scene index already reserved for
            // it, although the variable is named parentIdx.
            stack.Push(Tuple.Create(roots[i], i + 1));
        }
        
        while (stack.Count > 0)
        {
            var tup = stack.Pop();
            var nodeIdx = tup.Item1;
            var parentIdx = tup.Item2;
            
            ref var node = ref gltf.Nodes[nodeIdx];
            if (node.Mesh is not null)
            {
                ref var mesh = ref gltf.Meshes[node.Mesh.Value];
                // Meshes must reach past the primitive child nodes that may be appended next.
                var needed = scene.NodeInfoList.Count + mesh.Primitives.Length;
                if(scene.Meshes.Count < needed) 
                {
                    var oldMeshCount = (int)scene.Meshes.Count;
                    scene.Meshes.Count = needed;
                    scene.Meshes.AsSpan().Slice(oldMeshCount).Fill(-1);
                }
                
                // Flat mesh when primitives amount = 1
                if (mesh.Primitives.Length == 1)
                {
                    scene.Meshes[parentIdx] = primitiveToBaseVertex[mesh.Primitives[0]];
                }
                else
                {
                    // Example: node at scene index 3 with two primitives while the count is 7;
                    // entries 7 and 8 are added, and node 3 gets ChildStartIndex 7 and ChildCount
                    // 2.
                    var oldNodeCount = (int)scene.NodeInfoList.Count;
                    var pb = scene.NodeInfoList[parentIdx];
                    pb.ChildStartIndex = oldNodeCount;
                    pb.ChildCount = mesh.Primitives.Length;
                    scene.NodeInfoList[parentIdx] = pb;
                    for (var i = 0; i < mesh.Primitives.Length; i++)
                    {
                        scene.NodeInfoList.Add(new TransformNodeInfo { ParentIndex = parentIdx, ChildStartIndex = -1, ChildCount = 0 });
                        scene.LocalTransformList.Add(float4x4.Identity);
                        scene.Meshes[oldNodeCount + i] = primitiveToBaseVertex[mesh.Primitives[i]];
                    }
                }
            }
            
            if (node.Children is not null)
            {
                var childStartIndex = scene.NodeInfoList.Count;
                var b = scene.NodeInfoList[parentIdx];
                // Primitive children were appended just before, in this same pass, so node
                // children follow them directly and the run stays contiguous; in the example
                // above, one child would take index 9 and give ChildCount 3.
                if (b.ChildCount == 0)
                    b.ChildStartIndex = childStartIndex;
                b.ChildCount += node.Children.Length;
                scene.NodeInfoList[parentIdx] = b;

                for (var i = 0; i < node.Children.Length; i++)
                {
                    var child = node.Children[i];
                    stack.Push(Tuple.Create(child, (int)scene.NodeInfoList.Count));

                    scene.NodeInfoList.Add(new TransformNodeInfo
                    {
                        ParentIndex = parentIdx,
                        ChildStartIndex = -1
                    });
                    scene.LocalTransformList.Add(ExtractLocalMatrix(gltf.Nodes[child]));
                }
            }
        }

        // The size is taken before UpdateBoneCount so the entries it adds can be told apart.
        var meshCount = (int)scene.Meshes.Count;
        scene.UpdateBoneCount();
        // Mesh entries grown by UpdateBoneCount belong to meshless nodes.
        scene.Meshes.AsSpan().Slice(Math.Min(meshCount, scene.NodeCount)).Fill(-1);
        // Every index is filled in by now, so world transforms can be computed from the root.
        scene.UpdateWorldTransforms(0, float4x4.Identity);
        return scene;
    }

    /// <summary>
    /// Returns an accessor's raw bytes only when its element size equals expectedStride and its
    /// buffer view is tightly packed, so the bytes can be copied straight into a buffer with that
    /// stride.
    /// </summary>
    private static ReadOnlySpan<byte> GetGltfBufferWithStride(this GltfLoader loader, int accessorIdx, ByteSize expectedStride)
    {
        var gltf = loader.GltfJson;
        ref var accessor = ref gltf.Accessors[accessorIdx];
        var elementSize = accessor.ElementSize();
        
        // make sure the stride is the same as in our GPU buffer
        if (elementSize != expectedStride)
            throw new Exception($"Unexpected accessor stride: {elementSize} != {expectedStride}");
        
        if (accessor.BufferView is null)
            throw new Exception("Accessor has no buffer view");
        
        // A buffer view with no byte stride counts as packed at the element size.
        if ((gltf.BufferViews[accessor.BufferView.Value].ByteStride ?? (int)elementSize) != (int)elementSize)
            throw new Exception("Accessor's buffer view has unexpected stride");

        return loader.GetAccessorBufferSpan(accessorIdx);
    }

    /// <summary>
    /// Images are always decoded to RGBA with 8 bits per channel.
    /// </summary>
    public static TextureAsset LoadImageData(GltfLoader loader, int index)
    {
        return new TextureAsset(loader.GetOrLoadImage(index, Ellatix.TextureApi.Stb.Loader.LoadSettings.ForceRgba8), "");
    }

    /// <summary>
    /// Maps engine attributes to glTF attribute names; an attribute missing here cannot be
    /// imported.
    /// </summary>
    private static readonly Dictionary<MeshAttribute, string> GltfAttributeNames = new()
    {
        [MeshAttribute.Position] = "POSITION",
        [MeshAttribute.Normal] = "NORMAL",
        [MeshAttribute.Tangent] = "TANGENT",
        [MeshAttribute.Uv0] = "TEXCOORD_0",
        [MeshAttribute.Uv1] = "TEXCOORD_1",
        [MeshAttribute.Color0] = "COLOR_0",
        [MeshAttribute.SkinWeights] = "WEIGHTS_0",
        [MeshAttribute.SkinIndices] = "JOINTS_0"
    };

    /// <summary>
    /// Multiplies the node's matrix by its scale, rotation and translation, in that order, into one
    /// local transform.
    /// </summary>
    private static float4x4 ExtractLocalMatrix(this Node node)
    {
        return node.Matrix
               * float4x4.CreateScale(node.Scale)
               * float4x4.CreateFromQuaternion(node.Rotation)
               * float4x4.CreateTranslation(node.Translation);
    }

    /// <summary>
    /// Appends one attribute of the primitive to outBuffer, one element of type T per vertex.
    /// </summary>
    private static unsafe void AddPrimitiveDataToBuffer<T>(GltfLoader loader, MeshPrimitive prim, NativeStrideList outBuffer, string attribName, T defaultValue = default) where T : unmanaged
    {
        var elementSize = ByteSize.Of<T>();
        if (prim.Attributes.TryGetValue(attribName, out var position))
        {
            // trust that GLTF is the correct format, and just add the data. no conversions!
            var gltfBuffer = GetGltfBufferWithStride(loader, position, elementSize);

            outBuffer.AddData(NativeStrideSpan.FromSpan<byte>(gltfBuffer).WithStride(elementSize));
        }
        else
        {
            // The vertex count for padding comes from POSITION, so every attribute list ends up
            // with as many entries as there are positions.
            if (!prim.Attributes.TryGetValue("POSITION", out position))
                throw new Exception("No position data present? How did this happen!??");
            
            // if the primitive lacks this attribute, just push fake data
            ref var posAccessor = ref loader.GltfJson.Accessors[position];
            // The old byte length is taken before Count grows; it is where the new elements start.
            var oldLen = ByteSize.Of(outBuffer);
            outBuffer.Count += posAccessor.Count;
            // The pointer is taken after the resize, so it refers to the buffer's current storage.
            var ptr = (T*)((byte*)outBuffer.Ptr + oldLen);
            var count = posAccessor.Count;
            for (uint i = 0; i < count; i++)
                ptr[i] = defaultValue;
        }
    }

    public static void AddPrimitiveDataToMesh<T>(GltfLoader loader, MeshPrimitive sourcePrim, MeshAsset outputMesh, MeshAttribute attrib, T defaultValue = default) where T : unmanaged
    {
        if (!GltfAttributeNames.TryGetValue(attrib, out var attribName))
            throw new Exception($"Unsupported attribute {attrib}");

        // The vertex buffer stride is the size of T, which the stride check in
        // GetGltfBufferWithStride must match.
        var buffer = outputMesh.EnsureVertexBuffer<MeshAttribute>(attrib, 0, ByteSize.Of<T>());
        
        AddPrimitiveDataToBuffer(loader, sourcePrim, buffer, attribName, defaultValue);
    }

    /// <summary>
    /// Bit flags that choose which optional vertex attributes LoadMeshAssetForPrim imports; ReadAll
    /// sets every bit.
    /// </summary>
    [Flags]
    public enum VertexImportFlags
    {
        None = 0,
        Positions = 1 << 0,
        Normals = 1 << 1,
        Tangents = 1 << 2,
        UVs = 1 << 3,
        VertexColors = 1 << 4,
        Skinning = 1 << 5,
        ReadAll = ~0
    }

    /// <summary>
    /// Builds a MeshAsset for one primitive. Positions are always read. Each flagged attribute is
    /// read or padded with its default value, for example opaque white (float4.One) for vertex
    /// colours.
    /// </summary>
    public static MeshAsset LoadMeshAssetForPrim(GltfLoader loader, MeshPrimitive prim, VertexImportFlags vertexFlags = VertexImportFlags.None)
    {
        var gltf = loader.GltfJson;
        var meshData = new MeshAsset();

        // positions are ALWAYS there
        AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.Position, float3.Zero);
        if (vertexFlags.HasFlag(VertexImportFlags.VertexColors))
            AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.Color0, float4.One);
        if (vertexFlags.HasFlag(VertexImportFlags.Normals))
            AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.Normal, float3.Zero);
        if (vertexFlags.HasFlag(VertexImportFlags.Tangents))
            AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.Tangent, float4.Zero);
        if (vertexFlags.HasFlag(VertexImportFlags.UVs))
            AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.Uv0, float2.Zero);
        if (vertexFlags.HasFlag(VertexImportFlags.Skinning))
        {
            AddPrimitiveDataToMesh(loader, prim, meshData, MeshAttribute.SkinWeights, float4.Zero);
            // The skin index buffer is created whenever Skinning is set, but it is only filled
            // when the primitive has JOINTS_0.
            var siBuffer = meshData.EnsureVertexBuffer<MeshAttribute>(MeshAttribute.SkinIndices, 0, ByteSize.Of<int4>());

            if (prim.Attributes.TryGetValue("JOINTS_0", out var idxIndex))
            {
                if (gltf.Accessors[idxIndex].Type != Accessor.TypeEnum.Vec4)
                    throw new Exception("Unexpected vector type");
                // Joint indices are stored as uint and still index skin.Joints;
                // SetSkinIndicesToSkeleton converts them to bone indices.
                AddIntsToBuffer(loader, Accessor.ComponentTypeEnum.UnsignedInt, idxIndex, siBuffer);
            }
        }


        // Indices are always stored as 32-bit uint, whatever their source width.
        if (prim.Indices is { } indicesIdx)
        {
            var opBuffer = meshData.EnsureIndexBuffer(0, ByteSize.Of<int>());
            AddIntsToBuffer(loader, Accessor.ComponentTypeEnum.UnsignedInt, indicesIdx, opBuffer);
        }

        // The vertex count is taken from the position list, which is always present.
        meshData.VertexCount = (int)meshData.GetVertexList(MeshAttribute.Position).Count;
        return meshData;
    }

    /// <summary>
    /// Appends integer data from an accessor to outBuffer as expectedType. Matching types are
    /// copied as raw bytes; the four listed pairs are converted; any other pair throws.
    /// </summary>
    public static void AddIntsToBuffer(GltfLoader loader, Accessor.ComponentTypeEnum expectedType, int accessorIdx, NativeStrideList outBuffer)
    {
        var gltf = loader.GltfJson;
        var buffer = loader.GetAccessorBufferSpan(accessorIdx);
        
        // verify the data type is what we expect to store it as. the primitive path is expected to do the conversion
        ref var accessor = ref gltf.Accessors[accessorIdx];
        if (accessor.ComponentType == expectedType)
        {
            var primIndices = NativeStrideSpan.FromSpan<byte>(buffer);
            // The source bytes are read with the destination stride, so a matching type copies
            // element for element.
            outBuffer.AddData(primIndices.WithStride(outBuffer.Stride));
        }
        else if (accessor.ComponentType == Accessor.ComponentTypeEnum.UnsignedInt && expectedType == Accessor.ComponentTypeEnum.UnsignedShort)
        {
            ConvertThenAdd<uint, ushort>(buffer, outBuffer);
        }
        else if (accessor.ComponentType == Accessor.ComponentTypeEnum.UnsignedShort && expectedType == Accessor.ComponentTypeEnum.UnsignedInt)
        {
            ConvertThenAdd<ushort, uint>(buffer, outBuffer);
        }
        else if (accessor.ComponentType == Accessor.ComponentTypeEnum.UnsignedByte && expectedType == Accessor.ComponentTypeEnum.UnsignedInt)
        {
            ConvertThenAdd<byte, uint>(buffer, outBuffer);
        }
        else
        {
            throw new Exception("Unsupported conversion");
        }
    }
    
    /// <summary>
    /// Merges the POSITION min and max values of every primitive into the mesh bounds. If no
    /// primitive has positions, the output is left unchanged.
    /// </summary>
    public static void AddPositionExtremes(MeshAsset output, GltfLoader loader, Ellatix.GltfApi.Mesh mesh)
    {
        if (!GltfAttributeNames.TryGetValue(MeshAttribute.Position, out var attribName))
            return;
        
        var first = true;
        foreach (var prim in mesh.Primitives)
        {
            if (!prim.Attributes.TryGetValue(attribName, out var accessorIdx))
                continue;
            
            var accessor = loader.GltfJson.Accessors[accessorIdx];
            // glTF POSITION accessors carry per-component min and max values; only x, y and z are
            // read.
            var max = new double3(accessor.Max[0], accessor.Max[1], accessor.Max[2]);
            var min = new double3(accessor.Min[0], accessor.Min[1], accessor.Min[2]);
            // Each later primitive widens the bounds of the ones before it.
            output.PositionMaximum = first ? max : double3.Max(output.PositionMaximum, max);
            output.PositionMinimum = first ? min : double3.Min(output.PositionMinimum, min);
            first = false;
        }
    }
}
