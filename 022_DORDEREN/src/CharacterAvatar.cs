/*
 * Builds a renderable character from a CharacterReference. It loads the skinned body glTF and
 * swaps in the reference's eye, head and body materials. It resolves eye, socket and mask bones
 * against the body skeleton, then fills the Core, Fur, Attachments, Animations and Expressions
 * structs that other code reads. The name and reference constructors and GetRandomCharacter all
 * funnel into InitalizeFromCharacterRef; GetRandomCharacter first assembles a reference by picking
 * one entry at random from each ModLibrary list. Assets are fetched through the Get* helpers,
 * which call GetOrLoad on the matching system of Program.Instance.CharacterRenderSystem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Numerics;
using RenderCore.Animation;
using DORDEREN.Rendering;
using Microsoft.Extensions.Logging;

namespace DORDEREN;

public class CharacterAvatar
{
    public enum CharacterState
    {
        Walking,
        Mmu,
        Cockpit
    }

    /// <summary>
    /// Base body data. Object-initializer syntax runs the parameterless constructor first, so Scale
    /// stays 0.01 and ScleraMeshIndices stays empty unless the initializer overrides them.
    /// </summary>
    public struct CharacterCore
    {
        public required AnimatedRenderable CharacterModel;
        public float Scale;
        public int MaxBones;
        public required CharacterState State;

        // Eyes
        public required int LeftEyeIndex;
        public required int RightEyeIndex;
        public List<int> ScleraMeshIndices;

        public CharacterCore()
        {
            // CharacterModel is null only until InitalizeFromCharacterRef rebuilds Core with the
            // body model.
            CharacterModel = null!;
            State = CharacterState.Walking;
            // Scale 0.01 feeds the fur: FurLodSpeed = 3 * (0.01 * 100) = 3, and the reference's
            // fur shell depth is multiplied by it.
            Scale = 0.01f;
            MaxBones = 256;
            LeftEyeIndex = 0;
            RightEyeIndex = 0;
            ScleraMeshIndices = [];
        }
    }

    /// <summary>
    /// Fur settings derived from a CharacterCore, so Core has to be assigned before this is
    /// constructed.
    /// </summary>
    public struct CharacterFur
    {
        public float FurLodSpeed;
        public int FurSubMesh;
        public float ShellDepth;
        public CatFurRenderable CatFurRenderable;

        public CharacterFur(CharacterCore characterCore)
        {
            CatFurRenderable = null!;
            // Scales with Core.Scale relative to 0.01: a Scale of 0.02 gives 3 * 2 = 6.
            FurLodSpeed = 3.0f * (characterCore.Scale * 100.0f);
            FurSubMesh = 0;
            // This field keeps 0.01; the depth actually given to CatFurRenderable is set
            // separately in InitalizeFromCharacterRef.
            ShellDepth = 0.01f;
        }
    }

    public struct AnimationMasks
    {
        /// <summary>
        /// Bone indices resolved from the reference's ear mask through AsIntList against the body
        /// skeleton.
        /// </summary>
        public List<int> EarsMask;

        public AnimationMasks()
        {
            EarsMask = [];
        }
    }

    public struct CharacterAttachments
    {
        public Helmet Helmet;
        public Mmu Mmu;
        public List<CosmeticAttachment> CosmeticAttachments;

        public CharacterAttachments()
        {
            // Set to default rather than new(), so Enabled is false and the meshes are null,
            // making HasAttachment false until SetupAttachmentsFromRenderRef replaces the whole
            // struct.
            Helmet = default;
            Mmu = default;
            CosmeticAttachments = [];
        }
    }

    public struct CosmeticAttachment
    {
        public bool Enabled;
        public StaticMeshRenderable Mesh;
        public int SocketIndex;
        public float4x4 Transform;

        public CosmeticAttachment()
        {
            Mesh = null!;
            SocketIndex = 0;
            Transform = new float4x4();
            Enabled = true;
        }

        /// <summary>
        /// True only when a mesh was loaded and the attachment has not been switched off.
        /// </summary>
        public readonly bool HasAttachment => Mesh != null && Enabled;
    }

    public struct Helmet
    {
        public bool Enabled;
        public StaticMeshRenderable HelmetMesh;
        public StaticMeshRenderable VisorMesh;
        public int SocketIndex;
        public float4x4 HelmetTransform;
        public float4x4 VisorTransform;

        public Helmet()
        {
            HelmetMesh = null!;
            VisorMesh = null!;
            SocketIndex = 0;
            HelmetTransform = new float4x4();
            VisorTransform = new float4x4();
            Enabled = true;
        }

        /// <summary>
        /// Both meshes are needed; a helmet whose visor did not load counts as absent.
        /// </summary>
        public readonly bool HasAttachment => HelmetMesh != null && VisorMesh != null && Enabled;
    }

    public struct Mmu
    {
        public bool Enabled;
        public AnimatedRenderable MmuMesh;
        /// <summary>
        /// Scrub sampler over the arm retract clip, created in InitalizeFromCharacterRef only when
        /// the MMU mesh and that clip both loaded; otherwise it stays null.
        /// </summary>
        public AnimationScrubSampler ArmScrub;
        public int SocketIndex;
        public float4x4 Transform;

        public Mmu()
        {
            MmuMesh = null!;
            ArmScrub = null!;
            SocketIndex = 0;
            Transform = new float4x4();
            Enabled = true;
        }

        public readonly bool HasAttachment => MmuMesh != null && Enabled;
    }


    public struct CharacterAnimations
    {
        public AnimationsMmu MmuAnimations;
        public AnimationsWalking WalkingAnimations;


        public AnimationMasks AnimationMasks;

        public AnimationAssetRef HelmetMaskAnim;
        public AnimationAssetRef BlinkAnim;


        public CharacterAnimations()
        {
            MmuAnimations = default;
            WalkingAnimations = default;
            AnimationMasks = default;
            HelmetMaskAnim = null!;
            BlinkAnim = null!;
        }
    }

    public struct CharacterExpressions
    {
        /// <summary>
        /// Filled with the bone index of the helmet socket, the same bone the helmet attaches to.
        /// </summary>
        public required int ExpressionRootIndex;
        public required int ExpressionCenterIndex;
        /// <summary>
        /// Each emotion list is null, not empty, when the reference lists no clips for that
        /// emotion.
        /// </summary>
        public List<AnimationAssetRef> Happy;
        public List<AnimationAssetRef> Angry;
        public List<AnimationAssetRef> Sad;
        public List<AnimationAssetRef> Scared;
        public List<AnimationAssetRef> Awe;

        public CharacterExpressions()
        {
            ExpressionRootIndex = 0;
            ExpressionCenterIndex = 0;
            Happy = null!;
            Angry = null!;
            Sad = null!;
            Scared = null!;
            Awe = null!;
        }
    }

    public struct AnimationsMmu
    {
        public AnimationAssetRef MmuIdleDefaultAnim;
        /// <summary>
        /// Null when the reference lists no idle actions.
        /// </summary>
        public List<AnimationAssetRef> MmuIdleActionsAnim;
        public AnimationAssetRef MmuMoveLeftLoopAnim;
        public AnimationAssetRef MmuMoveRightLoopAnim;
        public AnimationAssetRef MmuMoveForwardLoopAnim;
        public AnimationAssetRef MmuMoveBackwardLoopAnim;
        public AnimationAssetRef MmuMoveUpLoopAnim;
        public AnimationAssetRef MmuMoveDownLoopAnim;
        public AnimationAssetRef MmuArmRetractAnim;
    }

    public struct AnimationsWalking
    {
        public AnimationAssetRef WalkingAnim;
        public AnimationAssetRef RunningAnim;
    }

    public enum CharacterPersonality
    {
        Neutral = 0,
        Curious,
        Gruff,
        Woeful,
        Cheerful
    }

    /// <summary>
    /// Picks uniformly among all declared values with a fresh Random per call; with five
    /// CharacterPersonality values, each has a one-in-five chance.
    /// </summary>
    private static T GetRandomEnumValue<T>() where T : Enum
    {
        var random = new Random();
        var values = Enum.GetValues(typeof(T));
        return (T)values.GetValue(random.Next(values.Length))!;
    }

    public CharacterCore Core;
    public CharacterAttachments Attachments;
    public CharacterExpressions Expressions;
    public CharacterAnimations Animations;
    public CharacterFur Fur;

    /// <summary>
    /// Readonly and never set by any constructor, so every instance carries this name.
    /// </summary>
    public readonly string Name = "Stray Kitten";
    /// <summary>
    /// Chosen at construction; InitalizeFromCharacterRef overwrites it only when the reference
    /// names a personality.
    /// </summary>
    public CharacterPersonality Personality = GetRandomEnumValue<CharacterPersonality>();

    public CharacterAvatar()
    {
    }

    /// <summary>
    /// Fills a CharacterReference with uniformly random picks from the loaded mod libraries and
    /// initializes this avatar from it. Every pool picked from must be non-empty: random.Next(0)
    /// returns 0, and indexing an empty list then throws.
    /// </summary>
    public void GetRandomCharacter()
    {
        var characterReference = new CharacterReference();

        var helmetList = new List<CharacterAttachmentReference>();
        var visorList = new List<CharacterAttachmentReference>();
        var mmuList = new List<CharacterAttachmentReference>();
        var cosmeticList = new List<CharacterAttachmentReference>();

        // Attachments are sorted into pools by type so that the helmet, visor and MMU are each
        // drawn from their own pool; any other type is ignored.
        foreach (var r in ModLibrary.AllCharacterAttachments.GetList())
            switch (r.AttachmentType)
            {
                case CharacterAttachmentType.Helmet:
                    helmetList.Add(r);
                    break;
                case CharacterAttachmentType.Visor:
                    visorList.Add(r);
                    break;
                case CharacterAttachmentType.MMU:
                    mmuList.Add(r);
                    break;
                case CharacterAttachmentType.Cosmetic:
                    cosmeticList.Add(r);
                    break;
            }

        var blinkAnimations = new List<Gltf2Reference>();
        var helmetMaskAnimations = new List<Gltf2Reference>();
        // glTFs with any other Usage, or none, stay out of both animation pools.
        foreach (var r in ModLibrary.AllGltfs.GetList())
            switch (r.Usage)
            {
                case Gltf2Usage.BlinkAnimation:
                    blinkAnimations.Add(r);
                    break;
                case Gltf2Usage.HelmetMaskAnimation:
                    helmetMaskAnimations.Add(r);
                    break;
            }

        // Each pick is independent, so any core can be paired with any fur, textures and animation
        // sets.
        var random = new Random();
        characterReference.CharacterCore =
            ModLibrary.AllCharacterCores.GetList()[random.Next(ModLibrary.AllCharacterCores.GetList().Count)];
        characterReference.CharacterFur =
            ModLibrary.AllCharacterFurs.GetList()[random.Next(ModLibrary.AllCharacterFurs.GetList().Count)];
        characterReference.CharacterExpressions =
            ModLibrary.AllCharacterExpressions.GetList()[
                random.Next(ModLibrary.AllCharacterExpressions.GetList().Count)];
        characterReference.CharacterMMUAnimations =
            ModLibrary.AllCharacterMMUAnimations.GetList()[
                random.Next(ModLibrary.AllCharacterMMUAnimations.GetList().Count)];
        characterReference.CharacterGroundAnimations =
            ModLibrary.AllCharacterGroundAnimations.GetList()[
                random.Next(ModLibrary.AllCharacterGroundAnimations.GetList().Count)];
        characterReference.CharacterAnimationMasks =
            ModLibrary.AllCharacterAnimationMasks.GetList()[
                random.Next(ModLibrary.AllCharacterAnimationMasks.GetList().Count)];

        characterReference.CharacterTextures =
            ModLibrary.AllCharacterTextures.GetList()[random.Next(ModLibrary.AllCharacterTextures.GetList().Count)];

        // Helmet and visor are drawn separately, so any helmet can be combined with any visor.
        characterReference.CharacterHelmet = helmetList[random.Next(helmetList.Count)];
        characterReference.CharacterVisor = visorList[random.Next(visorList.Count)];
        characterReference.CharacterMMU = mmuList[random.Next(mmuList.Count)];

        characterReference.BlinkAnim = blinkAnimations[random.Next(blinkAnimations.Count)];
        characterReference.AnimHelmetMask = helmetMaskAnimations[random.Next(helmetMaskAnimations.Count)];

        // No cosmetics for random characters, so SetupAttachmentsFromRenderRef adds none.
        characterReference.CosmeticAttachments = new List<CharacterAttachmentReference>();

        InitalizeFromCharacterRef(characterReference);
    }


    /// <summary>
    /// Looks the reference up in ModLibrary by the asset name's string form and builds from it.
    /// </summary>
    public CharacterAvatar(Core.AssetName name)
    {
        var characterReference = ModLibrary.Get<CharacterReference>(name.ToString());
        InitalizeFromCharacterRef(characterReference);
    }


    public CharacterAvatar(CharacterReference characterReference)
    {
        InitalizeFromCharacterRef(characterReference);
    }

    /// <summary>
    /// Unwraps each reference's Value in order; null or empty input gives an empty list.
    /// </summary>
    public List<int> AsIntList(List<IntegerReference> integerReferences)
    {
        if (integerReferences == null || integerReferences.Count < 1) return [];

        var intList = new List<int>();
        foreach (var i in integerReferences) intList.Add(i.Value);
        return intList;
    }

    /// <summary>
    /// Resolves each entry to a bone index: a non-empty Name is looked up in the skeleton through
    /// BoneReference, otherwise the raw Value is used. For [{Name="ear"}, {Value=12}] the result is
    /// [index of ear, 12]. Null or empty input gives an empty list.
    /// </summary>
    public List<int> AsIntList(List<StringIntReference> stringIntReferences, Skeleton skeletonData)
    {
        if (stringIntReferences == null || stringIntReferences.Count < 1) return [];

        var intList = new List<int>();
        foreach (var i in stringIntReferences)
        {
            if (!string.IsNullOrEmpty(i.Name))
            {
                var bone = new BoneReference();
                bone.Name = i.Name;
                var index = bone.GetIndex(skeletonData);
                intList.Add(index);
            }
            else
            {
                intList.Add(i.Value);
            }
        }

        return intList;
    }

    /// <summary>
    /// Multiplies rotation, scale and translation matrices in that order. A null transform falls
    /// back to a default doubleQuat, unit scale and zero position.
    /// </summary>
    private float4x4 TransformToFloat4x4(Transform? transform)
    {
        return float4x4.CreateFromQuaternion(floatQuat.Pack(transform?.Rotation ?? new doubleQuat())) *
                      float4x4.CreateScale(float3.Pack(transform?.Scale ?? double3.One)) *
                      float4x4.CreateTranslation(float3.Pack(transform?.Position ?? double3.Zero));
    }

    /// <summary>
    /// Loads and wires every part of the avatar from the reference. The order matters: fur needs
    /// Core.CharacterModel and Core.Scale, and the MMU scrub step needs both Attachments and
    /// Animations. Throws when the body glTF cannot be resolved.
    /// </summary>
    public void InitalizeFromCharacterRef(CharacterReference characterReference)
    {
        var superMeshRenderSystem = Program.Instance.SuperMeshRenderSystem;

        //Setup Core and main model

        var gltfRecord = GetGltf(characterReference.CharacterCore.Get().BodySource, true);
        // The body is the only required part, and its skeleton resolves every bone and socket name
        // below.
        if (gltfRecord == null) throw new Exception("Character needs a body");

        Skeleton skeletonData = gltfRecord.Skeleton.SkeletonData;


        // Matching is exact and case-sensitive; an unrecognised string becomes Neutral, while a
        // null one keeps the random personality.
        if (characterReference.Personality != null)
        {
            switch (characterReference?.Personality)
            {
                case "Neutral":
                    Personality = CharacterPersonality.Neutral;
                    break;
                case "Curious":
                    Personality = CharacterPersonality.Curious;
                    break;
                case "Gruff":
                    Personality = CharacterPersonality.Gruff;
                    break;
                case "Woeful":
                    Personality = CharacterPersonality.Woeful;
                    break;
                case "Cheerful":
                    Personality = CharacterPersonality.Cheerful;
                    break;
                default:
                    Personality = CharacterPersonality.Neutral;
                    break;
            }
        }


        // Copies the glTF's materials into a pooled array so that slots 0 to 3 can be replaced,
        // which requires at least four material slots. Rent may hand back an array longer than
        // requested.
        var materials = System.Buffers.ArrayPool<GpuObjectAssetRef>.Shared.Rent(gltfRecord.Materials.Length);
        Array.Copy(gltfRecord.Materials, materials, gltfRecord.Materials.Length);
        // Slot mapping: 0 takes the eye material, 1 and 3 the head material, 2 the body material.
        materials[2] = GetMaterial(characterReference.CharacterTextures.Get().CharacterBodyMaterial!);
        materials[3] = GetMaterial(characterReference.CharacterTextures.Get().CharacterHeadMaterial!);
        materials[1] = GetMaterial(characterReference.CharacterTextures.Get().CharacterHeadMaterial!);
        materials[0] = GetMaterial(characterReference.CharacterTextures.Get().CharacterEyeMaterial!);


        // State starts as Mmu here. Eye indices come from named bones, while MaxBones and the
        // sclera mesh indices are taken as plain numbers.
        Core = new CharacterCore
        {
            CharacterModel = new AnimatedRenderable(superMeshRenderSystem.MeshRendererSkinnedPbr, gltfRecord,
                float4x4.Identity, materials, superMeshRenderSystem.MeshRendererSkinnedPrePass),
            State = CharacterState.Mmu,
            LeftEyeIndex = characterReference.CharacterCore.Get().LeftEyeBoneIndex.GetIndex(skeletonData),
            RightEyeIndex = characterReference.CharacterCore.Get().RightEyeBoneIndex.GetIndex(skeletonData),
            MaxBones = characterReference.CharacterCore.Get().MaxBoneCount.Value,
            ScleraMeshIndices = AsIntList(characterReference.CharacterCore.Get().ScleraMeshIndices)
        };

        // The array goes back to the shared pool cleared, because it held asset references.
        System.Buffers.ArrayPool<GpuObjectAssetRef>.Shared.Return(materials, true);


        // The fur material pairs the head material with the fur's mask texture.
        var gpuFurMaterial = Program.Instance.CharacterRenderSystem._resources.CreateFurMaterial(
            (characterReference.CharacterTextures.Get().CharacterHeadMaterial!),
            GetTexture(characterReference.CharacterFur.Get().FurMaskTexture!));

        // Built after Core so the constructor reads the final Scale. One mesh index serves as both
        // FurSubMesh and the only submesh the fur renderable draws. The reference's shell depth is
        // multiplied by Core.Scale, so 1.5 becomes 0.015 at the default scale.
        Fur = new CharacterFur(Core)
        {
            FurSubMesh = characterReference.CharacterFur.Get().FurMeshIndex!.Value,
            CatFurRenderable = new CatFurRenderable(Program.Instance.CharacterRenderResources.FurRenderer,
                Core.CharacterModel, [characterReference.CharacterFur.Get().FurMeshIndex!.Value],
                gpuFurMaterial, Program.Instance.CharacterRenderResources.FurPrePassRenderer)
            {
                ShellDepth = characterReference.CharacterFur.Get().FurShellDepth!.Value * Core.Scale
            }
        };

        //Setup Attachments
        SetupAttachmentsFromRenderRef(characterReference, skeletonData);

        //  Setup Animations
        Animations = new CharacterAnimations
        {
            WalkingAnimations = new AnimationsWalking
            {
                WalkingAnim = GetGltfAnim(characterReference.CharacterGroundAnimations.Get().AnimWalk!),
            },

            MmuAnimations = new AnimationsMmu
            {
                MmuIdleDefaultAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUIdleDefaultAnim!),
                MmuIdleActionsAnim = characterReference.CharacterMMUAnimations.Get().MMUIdleActionsAnim?.Select((e) => GetGltfAnim(e)!).ToList()!,
                MmuMoveLeftLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveLeftLoopAnim!),
                MmuMoveRightLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveRightLoopAnim!),
                MmuMoveForwardLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveForwardLoopAnim!),
                MmuMoveBackwardLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveBackwardLoopAnim!),
                MmuMoveUpLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveUpLoopAnim!),
                MmuMoveDownLoopAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUMoveDownLoopAnim!),
                MmuArmRetractAnim = GetGltfAnim(characterReference.CharacterMMUAnimations.Get().MMUArmRetractAnim!),
            },


            AnimationMasks = new AnimationMasks
            {
                EarsMask = AsIntList(characterReference.CharacterAnimationMasks.Get().EarMask, skeletonData)
            },

            BlinkAnim = GetGltfAnim(characterReference.BlinkAnim),
            HelmetMaskAnim = GetGltfAnim(characterReference.AnimHelmetMask)
        };

        // Scrubbing is hooked up only when an MMU mesh and a retract clip both loaded.
        // Attachments.Mmu is a struct field reached through a field, so assigning ArmScrub updates
        // the stored copy.
        if (Attachments.Mmu.MmuMesh != null)
        {
            if (Animations.MmuAnimations.MmuArmRetractAnim != null)
            {
                var scrub = new AnimationScrubSampler(Animations.MmuAnimations.MmuArmRetractAnim);
                Attachments.Mmu.ArmScrub = scrub;
                Attachments.Mmu.MmuMesh.SetAnimation(scrub, 0.2f);
            }
        }

        //  Setup Expressions
        Expressions = new CharacterExpressions
        {
            ExpressionCenterIndex =
                characterReference.CharacterExpressions.Get().ExpressionCenterIndex.GetIndex(skeletonData),
            ExpressionRootIndex = characterReference.CharacterHelmet.Get().Socket.GetIndex(skeletonData),
            Happy = characterReference.CharacterExpressions.Get().ExpressionHappy?.Select((e) => GetGltfAnim(e)!)
                .ToList()!,
            Sad = characterReference.CharacterExpressions.Get().ExpressionSad?.Select((e) => GetGltfAnim(e)!)
                .ToList()!,
            Scared = characterReference.CharacterExpressions.Get().ExpressionScared?.Select((e) => GetGltfAnim(e)!)
                .ToList()!,
            Angry = characterReference.CharacterExpressions.Get().ExpressionAngry?.Select((e) => GetGltfAnim(e)!)
                .ToList()!,
            Awe = characterReference.CharacterExpressions.Get().ExpressionAwe?.Select((e) => GetGltfAnim(e)!).ToList()!,
        };
    }

    /// <summary>
    /// Builds the helmet, MMU and cosmetic attachments, each anchored to a bone found in the body
    /// skeleton and given a local transform. A part whose glTF does not resolve is left out: the
    /// helmet and MMU fall back to enabled structs with null meshes, and cosmetics are skipped. The
    /// reference's material lists overwrite the loaded record's material slots by position, so they
    /// must be no longer than the glTF's own list.
    /// </summary>
    void SetupAttachmentsFromRenderRef(CharacterReference characterReference, Skeleton skeletonData)
    {
        var meshRendererStaticPbr = Program.Instance.SuperMeshRenderSystem.MeshRendererStaticPbr;
        var meshPrePass = Program.Instance.SuperMeshRenderSystem.MeshRendererStaticPrePass;
        var meshRendererStaticGlass = Program.Instance.CharacterRenderResources.GlassRenderer;

        //Helmet
        Helmet helmetAttachment;
        // The helmet needs both the helmet and visor glTFs, loaded as static meshes; if either is
        // missing, neither is shown.
        if (GetGltf(characterReference.CharacterHelmet.Get().Source, false) != null &&
            GetGltf(characterReference.CharacterVisor.Get().Source, false) != null)
        {
            var helmetGltf = GetGltf(characterReference.CharacterHelmet.Get().Source, false)!;
            for (var i = 0; i < characterReference.CharacterHelmet.Get().Materials.Count; i++)
                helmetGltf.Materials[i] = GetMaterial((characterReference.CharacterHelmet.Get().Materials[i]!));

            var visorGltf = GetGltf(characterReference.CharacterVisor.Get().Source, false)!;
            for (var i = 0; i < characterReference.CharacterVisor.Get().Materials.Count; i++)
                visorGltf.Materials[i] = GetMaterial((characterReference.CharacterVisor.Get().Materials[i]!));

            // The visor draws through the glass renderer with shadow casting off; the helmet uses
            // the static PBR renderer.
            helmetAttachment = new Helmet()
            {
                HelmetMesh = new StaticMeshRenderable((IMeshRenderer<InstanceData>)meshRendererStaticPbr,
                    helmetGltf.Id, meshPrePass, true),
                VisorMesh = new StaticMeshRenderable((IMeshRenderer<InstanceData>)meshRendererStaticGlass,
                    visorGltf.Id, meshPrePass, false){CastShadows = false},
                SocketIndex = characterReference.CharacterHelmet.Get().Socket.GetIndex(skeletonData),
                HelmetTransform = TransformToFloat4x4(characterReference.CharacterHelmet.Get().Transform?.Create()),
                VisorTransform = TransformToFloat4x4(characterReference.CharacterVisor.Get().Transform?.Create()),
            };
        }
        else
        {
            // Enabled but with null meshes, so HasAttachment is false.
            helmetAttachment = new Helmet();
        }

        //MMU
        Mmu mmuAttachment;

        // The MMU loads as a skinned mesh because it plays the arm retract clip.
        if (GetGltf(characterReference.CharacterMMU.Get().Source, true) != null)
        {
            var superMeshRenderSystem = Program.Instance.SuperMeshRenderSystem;
            var mmuGltf = GetGltf(characterReference.CharacterMMU.Get().Source, true)!;
            for (var i = 0; i < characterReference.CharacterMMU.Get().Materials.Count; i++)
                mmuGltf.Materials[i] = GetMaterial((characterReference.CharacterMMU.Get().Materials[i]));

            mmuAttachment = new Mmu()
            {
                MmuMesh = new AnimatedRenderable(superMeshRenderSystem.MeshRendererSkinnedPbr,
                    mmuGltf, float4x4.Identity, mmuGltf.Materials,
                    superMeshRenderSystem.MeshRendererSkinnedPrePass),
                SocketIndex = characterReference.CharacterMMU.Get().Socket.GetIndex(skeletonData),
                Transform = TransformToFloat4x4(characterReference.CharacterMMU.Get().Transform?.Create()),
            };
        }
        else
        {
            mmuAttachment = new Mmu();
        }

        //Cosmetics
        var cosmeticAttachments = new List<CosmeticAttachment>();

        // Cosmetics whose source does not resolve are dropped, so this list can be shorter than
        // the reference's.
        foreach (var attachmentReference in characterReference.CosmeticAttachments)
        {
            if (GetGltf(attachmentReference.Get().Source, false) != null)
            {
                var gltf = GetGltf(attachmentReference.Get().Source, false)!;
                for (var i = 0; i < attachmentReference.Get().Materials.Count; i++)
                    gltf.Materials[i] = GetMaterial((attachmentReference.Get().Materials[i]));

                cosmeticAttachments.Add(new CosmeticAttachment
                {
                    Mesh = new StaticMeshRenderable((IMeshRenderer<InstanceData>)meshRendererStaticPbr, gltf.Id,
                        meshPrePass, true),
                    SocketIndex = attachmentReference.Get().Socket.GetIndex(skeletonData),
                    Transform = TransformToFloat4x4(attachmentReference.Get().Transform?.Create()),
                });
            }
        }

        //Build Attachments
        Attachments = new CharacterAttachments
        {
            Helmet = helmetAttachment,
            Mmu = mmuAttachment,
            CosmeticAttachments = cosmeticAttachments,
        };
    }

    /// <summary>
    /// Returns null for a null reference. Otherwise it resolves the reference to its registered
    /// entry and loads that id from the skinned or the static glTF system.
    /// </summary>
    private GltfPbrAssetRef? GetGltf(Gltf2Reference? gltf, bool skinned)
    {
        if(gltf == null) return null;
        gltf = gltf.Get();
        if (skinned)
        {
            return Program.Instance.CharacterRenderSystem._meshRenderSystem.GltfSystemSkinned.GetOrLoad(gltf.Id);
        }
        else
        {
            return Program.Instance.CharacterRenderSystem._meshRenderSystem.GltfSystem.GetOrLoad(gltf.Id);
        }
    }

    /// <summary>
    /// Same pattern as GetGltf, resolving the reference and loading it from the material system.
    /// </summary>
    private GpuObjectAssetRef? GetMaterial(PbrMaterialReference pbrMaterial)
    {
        if(pbrMaterial == null) return null;
        pbrMaterial = pbrMaterial.Get();
        return Program.Instance.CharacterRenderSystem._meshRenderSystem.MaterialSystem.GetOrLoad(pbrMaterial.Id);
    }

    /// <summary>
    /// Same pattern as GetGltf, resolving the reference and loading it from the texture system.
    /// </summary>
    private GpuTextureAssetRef? GetTexture(TextureReference texture)
    {
        if(texture == null) return null;
        texture = texture.Get();
        return Program.Instance.CharacterRenderSystem._meshRenderSystem.TextureSystem.GetOrLoad(texture.Id);
    }

    /// <summary>
    /// Unlike the other helpers, this does not call Get(), so the clip is loaded by this
    /// reference's own Id wrapped in an AssetName.
    /// </summary>
    private AnimationAssetRef? GetGltfAnim(Gltf2Reference gltf)
    {
        if(gltf == null) return null;
        return Program.Instance.CharacterRenderSystem._meshRenderSystem.AnimationClipSystem.GetOrLoad(new Core.AssetName(gltf.Id));
    }
}
