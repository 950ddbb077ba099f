/*
 * Declares the value layouts that mirror GPU buffers: planet matrices for the uniform buffer,
 * per-object LOD fade state, and ecotype placement settings. EcotypeData nests PlacementParams and
 * TextureHandles, and the other descriptor code sizes its bindings from these structs, so field
 * order and padding are the GPU layout.
 */
using Ellatix.Numerics;

using System.Runtime.CompilerServices;

namespace DORDEREN;

public partial class ClutterCubeCellGrid
{
    #region Structs
    public struct PlanetMatricesUbo
    {
        public float4x4 MeshRotationCcf;
        public float4x4 InverseMeshRotationCcf;
        public float4x4 CcfToEgoRotation;
        public float4x4 CcfToEgoMatrix;
        public float4x4 Cce2CcfMatrix;

        /// <summary>
        /// UpdateMatrices puts the float-rounded direction in Hi and the double remainder in Lo, so
        /// Hi + Lo is close to the double value; w is 0.
        /// </summary>
        public float4 MeshAnchorDirCcfHi;
        public float4 MeshAnchorDirCcfLo;
    }
    public struct LodFadeData
    {
        public uint PreviousLod;
        public float LodFadeProgress;
    }
    #endregion Structs

    #region Sub structs
    /// <summary>
    /// InlineArray stores five floats inline, reached by indexing the struct.
    /// </summary>
    [InlineArray(5)]
    public struct LodSplitsData
    {
        private float minScreenHeightPixels;
    }
    #endregion Sub structs

    #region GPU Structs
    public struct PlacementParams
    {
        /// <summary>
        /// Sixteen float4 entries (THREAD_GROUP_SIZE_GENERATE) take 16 * 16 = 256 bytes, so
        /// MinRotation starts at byte 256.
        /// </summary>
        public EcotypeScalesArray Scales; // 16*16=256

        public float MinRotation;
        public float MaxRotation;
        public float ObjectSeparation;
        public float GenerationRange;

        public uint OrientationMode; // Placement strategy
        public float DistributionTextureTiling;

        public uint UseObjectTypeTexture;
        public float ObjectTypeTextureTiling;
        public float ObjectTypeTextureJitter;

        public float SlopeMaskStrength;
        public float SlopeMaskContrast;
        public float SlopeMaskBias;

        public uint AltitudeCurveTextureId;
        /// <summary>
        /// With these pads, BiomeMask lands at byte 320, a multiple of 16.
        /// </summary>
        private uint _pad0, _pad1, _pad2;

        public uint BiomeMask;
        public uint ReservedForMoreBiomes0;
        public uint ReservedForMoreBiomes1;
        public uint ReservedForMoreBiomes2;

        /// <summary>
        /// Holds MAX_LAUNCH_PAD_EXCLUSION_ZONES (4) float4 entries, starting at byte 336.
        /// </summary>
        public ExclusionZoneArray ExclusionZones; // 4 × float4 = 64 bytes
    }

    public struct EcotypeData
    {
        public PlacementParams Placement;
        public TextureHandles TextureHandles;
        public uint NumObjects;
        public uint SnapToMesh;
        public float PlanetMinTerrainAltitude;
        public float PlanetMaxTerrainAltitude;
    }
    #endregion Structs

    #region Sub Structs
    /// <summary>
    /// Contains the per-object scales of <see cref="PlacementParams"/>
    /// </summary>
    [InlineArray(THREAD_GROUP_SIZE_GENERATE)]
    public struct EcotypeScalesArray
    {
        public float4 Scale;
    }

    /// <summary>
    /// Contains the launch pad exclusion zones.
    /// </summary>
    [InlineArray(MAX_LAUNCH_PAD_EXCLUSION_ZONES)]
    public struct ExclusionZoneArray
    {
        public float4 Zone;
    }

    /// <summary>
    /// Contains the texture ids used for placement.
    /// </summary>
    public struct TextureHandles
    {
        public uint DistributionId;
        public uint ObjectTypeDistributionId;
        /// <summary>
        /// The two padding fields make TextureHandles 16 bytes long.
        /// </summary>
        public uint Padding1;
        public uint Padding2;
    }
    #endregion Sub Structs
}
