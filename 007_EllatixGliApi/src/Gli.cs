/*
 * Wraps a native texture library behind a managed Texture class, with format, target and swizzle
 * enums whose numbers go to and from native calls unchanged. Each public Texture constructor asks
 * a PInvoke entry point for a native handle. The internal constructor then stores that handle in
 * Impl and sizes a per-level row-pitch array by querying the level count through the same handle.
 * Every PInvoke method that takes a Texture receives Impl through NativeTextureMarshaller, so the
 * handle must be set before any property is read, and it is zero after release. Properties return
 * a backing field when it holds a nonzero value and otherwise query native code, and only some of
 * them store the answer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

[module: SkipLocalsInit]

namespace Ellatix.GliApi
{
    public static unsafe partial class Gli
    {
        /// <summary>
        /// Member values cross into native code as plain integers, so renumbering or reordering
        /// members changes what native code receives. First and Last alias the lowest and highest
        /// real formats (1 and 209), so a check First &lt;= f &lt;= Last rejects only Undefined and
        /// out-of-range numbers.
        /// </summary>
        public enum Format
        {
            /// <summary>
            /// Zero is also the default of an unassigned field, and the Format property treats it
            /// as not yet known.
            /// </summary>
            Undefined = 0,
            First = 1,
            R4_G4_UNormPack8 = 1,
            R4_G4_B4_A4_UNormPack16 = 2,
            B4_G4_R4_A4_UNormPack16 = 3,
            R5_G6_B5_UNormPack16 = 4,
            B5_G6_R5_UNormPack16 = 5,
            R5_G5_B5_A1_UNormPack16 = 6,
            B5_G5_R5_A1_UNormPack16 = 7,
            A1_R5_G5_B5_UNormPack16 = 8,
            R8_UNorm = 9,
            R8_SNorm = 10,
            R8_USCaled = 11,
            R8_SSCaled = 12,
            R8_UInt = 13,
            R8_SInt = 14,
            R8_SRGB = 15,
            R8G8_UNorm = 16,
            R8G8_SNorm = 17,
            R8G8_USCaled = 18,
            R8G8_SSCaled = 19,
            R8G8_UInt = 20,
            R8G8_SInt = 21,
            R8G8_SRGB = 22,
            R8G8B8_UNorm = 23,
            R8G8B8_SNorm = 24,
            R8G8B8_USCaled = 25,
            R8G8B8_SSCaled = 26,
            R8G8B8_UInt = 27,
            R8G8B8_SInt = 28,
            R8G8B8_SRGB = 29,
            B8G8R8_UNorm = 30,
            B8G8R8_SNorm = 31,
            B8G8R8_USCaled = 32,
            B8G8R8_SSCaled = 33,
            B8G8R8_UInt = 34,
            B8G8R8_SInt = 35,
            B8G8R8_SRGB = 36,
            R8G8B8A8_UNorm = 37,
            R8G8B8A8_SNorm = 38,
            R8G8B8A8_USCaled = 39,
            R8G8B8A8_SSCaled = 40,
            R8G8B8A8_UInt = 41,
            R8G8B8A8_SInt = 42,
            R8G8B8A8_SRGB = 43,
            B8G8R8A8_UNorm = 44,
            B8G8R8A8_SNorm = 45,
            B8G8R8A8_USCaled = 46,
            B8G8R8A8_SSCaled = 47,
            B8G8R8A8_UInt = 48,
            B8G8R8A8_SInt = 49,
            B8G8R8A8_SRGB = 50,
            A8B8G8R8_UNormPack32 = 51,
            A8B8G8R8_SNormPack32 = 52,
            A8B8G8R8_USCalePack32 = 53,
            A8B8G8R8_SSCalePack32 = 54,
            A8B8G8R8_UIntPack32 = 55,
            A8B8G8R8_SIntPack32 = 56,
            A8B8G8R8_SRGBPack32 = 57,
            RGB10A2_UNorm_Pack32 = 58,
            RGB10A2_SNorm_Pack32 = 59,
            RGB10A2_UScaled_Pack32 = 60,
            RGB10A2_SScaled_Pack32 = 61,
            RGB10A2_UInt_Pack32 = 62,
            RGB10A2_SInt_Pack32 = 63,
            BGR10A2_UNorm_Pack32 = 64,
            BGR10A2_SNorm_Pack32 = 65,
            BGR10A2_UScaled_Pack32 = 66,
            BGR10A2_SScaled_Pack32 = 67,
            BGR10A2_UInt_Pack32 = 68,
            BGR10A2_SInt_Pack32 = 69,
            R16_UNorm = 70,
            R16_SNorm = 71,
            R16_USCaled = 72,
            R16_SSCaled = 73,
            R16_UInt = 74,
            R16_SInt = 75,
            R16_SFloat = 76,
            R16G16_UNorm = 77,
            R16G16_SNorm = 78,
            R16G16_USCaled = 79,
            R16G16_SSCaled = 80,
            R16G16_UInt = 81,
            R16G16_SInt = 82,
            R16G16_SFloat = 83,
            R16G16B16_UNorm = 84,
            R16G16B16_SNorm = 85,
            R16G16B16_USCaled = 86,
            R16G16B16_SSCaled = 87,
            R16G16B16_UInt = 88,
            R16G16B16_SInt = 89,
            R16G16B16_SFloat = 90,
            R16G16B16A16_UNorm = 91,
            R16G16B16A16_SNorm = 92,
            R16G16B16A16_USCaled = 93,
            R16G16B16A16_SSCaled = 94,
            R16G16B16A16_UInt = 95,
            R16G16B16A16_SInt = 96,
            R16G16B16A16_SFloat = 97,
            R32_UInt = 98,
            R32_SInt = 99,
            R32_SFloat = 100,
            R32G32_UInt = 101,
            R32G32_SInt = 102,
            R32G32_SFloat = 103,
            R32G32B32_UInt = 104,
            R32G32B32_SInt = 105,
            R32G32B32_SFloat = 106,
            R32G32B32A32_UInt = 107,
            R32G32B32A32_SInt = 108,
            R32G32B32A32_SFloat = 109,
            R64_UInt = 110,
            R64_SInt = 111,
            R64_SFloat = 112,
            R64G64_UInt = 113,
            R64G64_SInt = 114,
            R64G64_SFloat = 115,
            R64G64B64_UInt = 116,
            R64G64B64_SInt = 117,
            R64G64B64_SFloat = 118,
            R64G64B64A64_UInt = 119,
            R64G64B64A64_SInt = 120,
            R64G64B64A64_SFloat = 121,
            B10G11R11_UFloatPack32 = 122,
            E5B9G9R9_UFloatPack32 = 123,
            D16_UNorm = 124,
            X8_D24_UNormPack32 = 125,
            D32_SFloat = 126,
            S8_UInt = 127,
            D16_UNorm_S8_UInt = 128,
            D24_UNorm_S8_UInt = 129,
            D32_SFloat_S8_UInt = 130,
            RGB_DXT1_UNormBlock8 = 131,
            RGB_DXT1_SRGBBlock8 = 132,
            RGBA_DXT1_UNormBlock8 = 133,
            RGBA_DXT1_SRGBBlock8 = 134,
            RGBA_DXT3_UNormBlock16 = 135,
            RGBA_DXT3_SRGBBlock16 = 136,
            RGBA_DXT5_UNormBlock16 = 137,
            RGBA_DXT5_SRGBBlock16 = 138,
            R_ATI1N_UNormBlock8 = 139,
            R_ATI1N_SNormBlock8 = 140,
            RG_ATI2N_UNormBlock16 = 141,
            RG_ATI2N_SNormBlock16 = 142,
            RGB_BP_UFloat_Block16 = 143,
            RGB_BP_SFloat_Block16 = 144,
            RGBA_BP_UNorm_Block16 = 145,
            RGBA_BP_SRGB_Block16 = 146,
            RGBAETC2_UNORM_BLOCK = 147,
            RGBAETC2_SRGB_BLOCK = 148,
            RGBA_ETC2_UNorm_Block8 = 149,
            RGBA_ETC2_SRGB_Block8 = 150,
            RGBAETC2_UNormBlock16 = 151,
            RGBAETC2_SRGBBlock16 = 152,
            RGBAEACR11_UNormBlock16 = 153,
            RGBAEACR11_SNormBlock16 = 154,
            RGBAEACR11G11_UNormBlock16 = 155,
            RGBAEACR11G11_SNormBlock16 = 156,
            RGBA_ASTC4X4_UNormBlock16 = 157,
            RGBA_ASTC4X4_SRGBBlock16 = 158,
            RGBA_ASTC5X4_UNormBlock16 = 159,
            RGBA_ASTC5X4_SRGBBlock16 = 160,
            RGBA_ASTC5X5_UNormBlock16 = 161,
            RGBA_ASTC5X5_SRGBBlock16 = 162,
            RGBA_ASTC6X5_UNormBlock16 = 163,
            RGBA_ASTC6X5_SRGBBlock16 = 164,
            RGBA_ASTC6X6_UNormBlock16 = 165,
            RGBA_ASTC6X6_SRGBBlock16 = 166,
            RGBA_ASTC8X5_UNormBlock16 = 167,
            RGBA_ASTC8X5_SRGBBlock16 = 168,
            RGBA_ASTC8X6_UNormBlock16 = 169,
            RGBA_ASTC8X6_SRGBBlock16 = 170,
            RGBA_ASTC8X8_UNormBlock16 = 171,
            RGBA_ASTC8X8_SRGBBlock16 = 172,
            RGBA_ASTC10X5_UNormBlock16 = 173,
            RGBA_ASTC10X5_SRGBBlock16 = 174,
            RGBA_ASTC10X6_UNormBlock16 = 175,
            RGBA_ASTC10X6_SRGBBlock16 = 176,
            RGBA_ASTC10X8_UNormBlock16 = 177,
            RGBA_ASTC10X8_SRGBBlock16 = 178,
            RGBA_ASTC10X10_UNormBlock16 = 179,
            RGBA_ASTC10X10_SRGBBlock16 = 180,
            RGBA_ASTC12X10_UNormBlock16 = 181,
            RGBA_ASTC12X10_SRGBBlock16 = 182,
            RGBA_ASTC12X12_UNormBlock16 = 183,
            RGBA_ASTC12X12_SRGBBlock16 = 184,
            RGB_PVRTC1_8X8_UNorm_Block32 = 185,
            RGB_PVRTC1_8X8_SRGB_Block32 = 186,
            RGB_PVRTC1_16X8_UNorm_Block32 = 187,
            RGB_PVRTC1_16X8_SRGB_Block32 = 188,
            RGBA_PVRTC1_8X8_UNorm_Block32 = 189,
            RGBA_PVRTC1_8X8_SRGB_Block32 = 190,
            RGBA_PVRTC1_16X8_UNorm_Block32 = 191,
            RGBA_PVRTC1_16X8_SRGB_Block32 = 192,
            RGBA_PVRTC2_4X4_UNorm_Block8 = 193,
            RGBA_PVRTC2_4X4_SRGB_Block8 = 194,
            RGBA_PVRTC2_8X4_UNorm_Block8 = 195,
            RGBA_PVRTC2_8X4_SRGB_Block8 = 196,
            RGB_ETC_UNorm_Block8 = 197,
            RGB_ATC_UNorm_Block8 = 198,
            RGBA_ATCA_UNorm_Block16 = 199,
            RGBA_ATCI_UNorm_Block16 = 200,
            L8_UNorm_Pack8 = 201,
            A8_UNorm_Pack8 = 202,
            LA8_UNorm_Pack8 = 203,
            L16_UNorm_Pack16 = 204,
            A16_UNorm_Pack16 = 205,
            LA16_UNorm_Pack16 = 206,
            BGR8_UNorm_Pack32 = 207,
            BGR8_SRGB_Pack32 = 208,
            RG3B2_UNorm_Pack8 = 209,
            Last = 209
        }

        /// <summary>
        /// The numbers 0 through 8 are passed to and returned from native code as they are, so they
        /// must keep these values.
        /// </summary>
        public enum Target
        {
            Target1d = 0,
            Target1darray = 1,
            Target2d = 2,
            Target2darray = 3,
            Target3d = 4,
            Rect = 5,
            RectArray = 6,
            TargetCube = 7,
            TargetCubearray = 8
        }

        /// <summary>
        /// First and ChannelFirst alias Red (0), ChannelLast aliases Alpha (3), and Last aliases
        /// One (5). Red through Alpha pick a source channel, Zero and One pick constants, and
        /// First..Last spans every value.
        /// </summary>
        public enum Swizzle
        {
            Red = 0,
            Green = 1,
            Blue = 2,
            Alpha = 3,
            Zero = 4,
            One = 5,
            First = 0,
            ChannelFirst = 0,
            ChannelLast = 3,
            Last = 5
        }

        /// <summary>
        /// Passed by value to create, createFromExistingSubset and createFromExisting, so the order
        /// R, G, B, A and the size of each field are part of the native layout.
        /// </summary>
        public struct Swizzles
        {
            public Swizzle R;
            public Swizzle G;
            public Swizzle B;
            public Swizzle A;

            /// <summary>
            /// Runs for new Swizzles() but not for default(Swizzles) or a freshly allocated array.
            /// Those leave all four fields at 0, which is Red, so every channel reads red instead
            /// of the identity mapping.
            /// </summary>
            public Swizzles()
            {
                R = Swizzle.Red;
                G = Swizzle.Green;
                B = Swizzle.Blue;
                A = Swizzle.Alpha;
            }

            /// <summary>
            /// Builds a fresh value through the parameterless constructor on each access, giving
            /// R=Red, G=Green, B=Blue, A=Alpha.
            /// </summary>
            public static Swizzles Identity => new();
        }

        /// <summary>
        /// Routes every generated signature that takes or returns Texture through
        /// NativeTextureMarshaller, so native code only ever sees the raw handle.
        /// </summary>
        [NativeMarshalling(typeof(NativeTextureMarshaller))]
        public class Texture : INullable, IDisposable
        {
            /// <summary>
            /// Native handle. Zero means there is no texture or it has already been released, and
            /// Release sets it to zero so a later release does nothing.
            /// </summary>
            internal nint Impl;
            /// <summary>
            /// Holds the first non-null pointer from the native data query. Nothing in this class
            /// resets it, including Release.
            /// </summary>
            private byte* _data;
            private long _size;
            private int3 _extent;
            private Format _format;
            private long _layers;
            private long _levels;
            private long _faces;
            private Target _target;
            private int3 _blockExtent;
            /// <summary>
            /// Nullable so that a stored false can be told apart from a value that has not been
            /// asked for yet.
            /// </summary>
            private bool? _isCompressed;
            private long _blockSize;
            /// <summary>
            /// One slot per mip level, filled lazily by ImageRowPitch. A zero slot means that level
            /// has not been queried.
            /// </summary>
            private readonly int[] _rowPitch;

            /// <summary>
            /// Impl must be assigned before Levels is read, because Levels calls native levels()
            /// with this object and the marshaller passes Impl; in the other order native code
            /// would get 0. The array length is fixed at this point.
            /// </summary>
            internal Texture(nint impl)
            {
                Impl = impl;
                _rowPitch = new int[Levels];
            }

            /// <summary>
            /// Runs only when Dispose was not called, and releases through the same path Dispose
            /// uses.
            /// </summary>
            ~Texture() => Release();

            /// <summary>
            /// Each public constructor chains to the internal one, passing the handle its native
            /// call returns.
            /// </summary>
            public Texture() : this(PInvoke.createEmpty()) { }

            public Texture(string filePath) : this(PInvoke.load(filePath)) { }

            /// <summary>
            /// The span is passed as a pointer to its first byte for the duration of the call, with
            /// its int length widened to long.
            /// </summary>
            public Texture(ReadOnlySpan<byte> data) : this(PInvoke.loadFromMemory(data, data.Length)) { }

            public Texture(Target target, Format format, int3 extent, long layers, long faces, long levels, Swizzles swizzles)
                : this(PInvoke.create(target, format, extent, layers, faces, levels, swizzles)) { }

            /// <summary>
            /// The source texture crosses as its handle and is neither released nor disposed here,
            /// so the caller still owns it.
            /// </summary>
            public Texture(Texture texture, Target target, Format format, long baseLayer, long maxLayer, long baseFace,
                long maxFace, long baseLevel, long maxLevel, Swizzles swizzles)
                : this(PInvoke.createFromExistingSubset(texture, target, format, baseLayer, maxLayer, baseFace, maxFace,
                    baseLevel, maxLevel, swizzles)) { }

            public Texture(Texture texture, Target target, Format format, Swizzles swizzles)
                : this(PInvoke.createFromExisting(texture, target, format, swizzles)) { }

            /// <summary>
            /// True after Release, or when the native call that produced the handle returned zero.
            /// </summary>
            public bool IsNull() => Impl == 0;

            /// <summary>
            /// After Release, suppressing finalization stops the finalizer from running. A second
            /// Dispose finds Impl at zero and does nothing.
            /// </summary>
            public void Dispose()
            {
                Release();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Passes this to native release while Impl still holds the handle. Zeroing Impl
            /// afterward turns repeated calls into no-ops.
            /// </summary>
            private void Release()
            {
                if (Impl != 0)
                {
                    PInvoke.release(this);
                    Impl = 0;
                }
            }

            /// <summary>
            /// The assignment keeps the native pointer after first use. A null result is not kept,
            /// so the next access asks native code again.
            /// </summary>
            public byte* Data => _data = _data != null ? _data : PInvoke.data(this);

            /// <summary>
            /// Returns _size when it is nonzero, otherwise queries native code. The queried value
            /// is not stored.
            /// </summary>
            public long Size => (_size != 0) ? _size : PInvoke.size(this);

            /// <summary>
            /// The int arguments widen to the long parameters, and layer and face default to 0.
            /// </summary>
            public byte* ImageData(int level, int layer = 0, int face = 0) { return PInvoke.imagedata(this, level, layer, face); }

            public long ImageSize(int level) => PInvoke.levelsize(this, level);

            /// <summary>
            /// An extent of (0,0,0) counts as unknown and falls back to the native query, which
            /// uses its default level 0.
            /// </summary>
            public int3 Extent => (_extent != default) ? _extent : PInvoke.extent(this);
            /// <summary>
            /// Uses the same native entry point with an explicit level, so ImageExtent(0) asks the
            /// same question as Extent.
            /// </summary>
            public int3 ImageExtent(int level) => PInvoke.extent(this, level);

            /// <summary>
            /// Keeps each level's pitch in _rowPitch. The level must lie in 0..Levels-1, counted at
            /// construction, or the array index throws IndexOutOfRangeException. A pitch of 0 from
            /// native code is not kept and is asked again on the next call.
            /// </summary>
            public int ImageRowPitch(int level) =>
                _rowPitch[level] = _rowPitch[level] != 0 ? _rowPitch[level] : PInvoke.rowpitch(this, level);

            /// <summary>
            /// Stores the native int result in _blockSize on first use. The stored value only ever
            /// comes from that int, so the (int) cast on later reads loses nothing. A result of 0
            /// is queried again.
            /// </summary>
            public long BlockSize => _blockSize = _blockSize != 0 ? (int)_blockSize : PInvoke.blocksize(this);
            /// <summary>
            /// With ??=, native code is asked once, and the Bool8 answer is converted explicitly to
            /// bool and kept, whether true or false.
            /// </summary>
            public bool IsCompressed => _isCompressed ??= (bool)PInvoke.iscompressed(this);

            /// <summary>
            /// Kept after the first nonzero answer. A (0,0,0) result is treated as unknown and
            /// queried again on each access.
            /// </summary>
            public int3 BlockExtent =>
                _blockExtent = _blockExtent != default ? _blockExtent : PInvoke.blockextent(this);

            /// <summary>
            /// Format, Layers, Levels and Faces return the backing field when it is nonzero or not
            /// Undefined. Otherwise they query native code on every access without storing the
            /// result.
            /// </summary>
            public Format Format => _format != Format.Undefined ? _format : PInvoke.format(this);
            public long Layers => (_layers != 0) ? _layers : PInvoke.layers(this);
            public long Levels => (_levels != 0) ? _levels : PInvoke.levels(this);
            public long Faces => (_faces != 0) ? _faces : PInvoke.faces(this);
            /// <summary>
            /// The backing field is compared with 0, which is also Target1d. That value therefore always
            /// goes to the native query.
            /// </summary>
            public Target Target => _target != 0 ? _target : PInvoke.target(this);

            /// <summary>
            /// The path is passed as UTF-8, and the native Bool8 result is converted explicitly to
            /// the returned bool.
            /// </summary>
            public bool Save(string filePath) => (bool)PInvoke.save(this, filePath);
        }

        /// <summary>
        /// Stateless marshaller for the default mode that converts in both directions between a
        /// Texture and its handle.
        /// </summary>
        [CustomMarshaller(typeof(Texture), MarshalMode.Default, typeof(NativeTextureMarshaller))]
        internal static class NativeTextureMarshaller
        {
            /// <summary>
            /// A null Texture becomes handle 0. A released one also passes 0, because Release set
            /// Impl to zero.
            /// </summary>
            internal static nint ConvertToUnmanaged(Texture? managed) => managed?.Impl ?? 0;

            /// <summary>
            /// Wraps the handle in a new Texture through the internal constructor, which at once
            /// queries the level count on that handle. The new object releases the handle when it
            /// is disposed or finalized.
            /// </summary>
            internal static Texture ConvertToManaged(nint unmanaged) => new(unmanaged);
        }

        internal static partial class PInvoke
        {
            /// <summary>
            /// Source-generated imports from the native gli library. Each Texture argument crosses
            /// as its Impl handle, and each long parameter is passed as a 64-bit integer.
            /// </summary>
            [LibraryImport("gli")]
            public static partial nint createEmpty();

            [LibraryImport("gli")]
            public static partial nint create(Target target, Format format, int3 extent, long layers, long faces,
                long levels, Swizzles swizzles);

            /// <summary>
            /// The subset bounds are passed to native code as given, with no range checks on the
            /// managed side.
            /// </summary>
            [LibraryImport("gli")]
            public static partial nint createFromExistingSubset(
                Texture texture,
                /*Gli::target*/ Target target,
                /*Gli::format*/ Format format,
                /*gli::size_t*/ long baseLayer,
                /*gli::size_t*/ long maxLayer,
                /*gli::size_t*/ long baseFace,
                /*gli::size_t*/ long maxFace,
                /*gli::size_t*/ long baseLevel,
                /*gli::size_t*/ long maxLevel,
                /*gli::swizzles*/ Swizzles swizzles);

            [LibraryImport("gli")]
            public static partial nint createFromExisting(
                Texture texture,
                /*gli::target*/ Target target,
                /*gli::format*/ Format format,
                /*gli::swizzles*/ Swizzles swizzles);

            /// <summary>
            /// The string is marshalled as UTF-8 for the duration of the call, and the result comes
            /// back as Bool8, which callers convert with an explicit cast.
            /// </summary>
            [LibraryImport("gli", StringMarshalling = StringMarshalling.Utf8)]
            public static partial Bool8 save(
                Texture texture,
                /*const char**/ string filePath);

            [LibraryImport("gli")]
            public static partial void release(
                Texture texture);

            [LibraryImport("gli", StringMarshalling = StringMarshalling.Utf8)]
            public static partial nint load(
                /*const char*/ string fileName);

            /// <summary>
            /// The span marshals to a pointer to its first element and stays pinned only while the
            /// call runs. The size argument is supplied separately by the caller.
            /// </summary>
            [LibraryImport("gli")]
            public static partial nint loadFromMemory(
                /*const void*/ ReadOnlySpan<byte> data,
                /*size_t*/ long size);

            [LibraryImport("gli")]
            public static partial byte* data(
                Texture texture);

            /// <summary>
            /// Level, layer and face default to 0 here as well, matching the defaults of the
            /// managed ImageData wrapper.
            /// </summary>
            [LibraryImport("gli")]
            public static partial byte* imagedata(
                Texture texture,
                /*gli::size_t*/ long level,
                /*gli::size_t*/ long layer = 0,
                /*gli::size_t*/ long face = 0);

            [LibraryImport("gli")]
            public static partial /*gli::size_t*/ long size(
                Texture texture);

            [LibraryImport("gli")]
            public static partial /*gli::size_t*/ long levelsize(
                Texture texture,
                /*gli::size_t*/ long level = 0);

            /// <summary>
            /// The default level 0 lets Texture.Extent call this without passing a level.
            /// </summary>
            [LibraryImport("gli")]
            public static partial int3 extent(
                Texture texture,
                /*gli::size_t*/ long level = 0);

            [LibraryImport("gli")]
            public static partial Format format(
                Texture texture);

            [LibraryImport("gli")]
            public static partial long layers(
                Texture texture);

            [LibraryImport("gli")]
            public static partial long levels(
                Texture texture);

            [LibraryImport("gli")]
            public static partial long faces(
                Texture texture);

            [LibraryImport("gli")]
            public static partial Target target(
                Texture texture);

            /// <summary>
            /// Returns an int, unlike the size queries, which return long. ImageRowPitch stores the
            /// value in an int array to match.
            /// </summary>
            [LibraryImport("gli")]
            public static partial int rowpitch(
                Texture texture,
                /*gli::size_t*/ long level = 0);

            [LibraryImport("gli")]
            public static partial int blocksize(
                Texture texture);

            [LibraryImport("gli")]
            public static partial int3 blockextent(
                Texture texture);

            [LibraryImport("gli")]
            public static partial Bool8 iscompressed(
                Texture texture);
        }
    }
}
