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
        /// The numbers are passed straight to the native library, so each value must keep its
        /// numeric value. First and Last mark the valid range 1 to 209, and Undefined is 0.
        /// </summary>
        public enum Format
        {
            Undefined = 0,
            First = 1,
            RG4_UNorm_Pack8 = 1,
            RGBA4_UNorm_Pack16 = 2,
            BGRA4_UNorm_Pack16 = 3,
            R5G6B5_UNorm_Pack16 = 4,
            B5G6R5_UNorm_Pack16 = 5,
            RGB5A1_UNorm_Pack16 = 6,
            BGR5A1_UNorm_Pack16 = 7,
            A1RGB5_UNorm_Pack16 = 8,
            R8_UNorm_Pack8 = 9,
            R8_SNorm_Pack8 = 10,
            R8_UScaled_Pack8 = 11,
            R8_SScaled_Pack8 = 12,
            R8_UInt_Pack8 = 13,
            R8_SInt_Pack8 = 14,
            R8_SRGB_Pack8 = 15,
            RG8_UNorm_Pack8 = 16,
            RG8_SNorm_Pack8 = 17,
            RG8_UScaled_Pack8 = 18,
            RG8_SScaled_Pack8 = 19,
            RG8_UInt_Pack8 = 20,
            RG8_SInt_Pack8 = 21,
            RG8_SRGB_Pack8 = 22,
            RGB8_UNorm_Pack8 = 23,
            RGB8_SNorm_Pack8 = 24,
            RGB8_UScaled_Pack8 = 25,
            RGB8_SScaled_Pack8 = 26,
            RGB8_UInt_Pack8 = 27,
            RGB8_SInt_Pack8 = 28,
            RGB8_SRGB_Pack8 = 29,
            BGR8_UNorm_Pack8 = 30,
            BGR8_SNorm_Pack8 = 31,
            BGR8_UScaled_Pack8 = 32,
            BGR8_SScaled_Pack8 = 33,
            BGR8_UInt_Pack8 = 34,
            BGR8_SInt_Pack8 = 35,
            BGR8_SRGB_Pack8 = 36,
            RGBA8_UNorm_Pack8 = 37,
            RGBA8_SNorm_Pack8 = 38,
            RGBA8_UScaled_Pack8 = 39,
            RGBA8_SScaled_Pack8 = 40,
            RGBA8_UInt_Pack8 = 41,
            RGBA8_SInt_Pack8 = 42,
            RGBA8_SRGB_Pack8 = 43,
            BGRA8_UNorm_Pack8 = 44,
            BGRA8_SNorm_Pack8 = 45,
            BGRA8_UScaled_Pack8 = 46,
            BGRA8_SScaled_Pack8 = 47,
            BGRA8_UInt_Pack8 = 48,
            BGRA8_SInt_Pack8 = 49,
            BGRA8_SRGB_Pack8 = 50,
            RGBA8_UNorm_Pack32 = 51,
            RGBA8_SNorm_Pack32 = 52,
            RGBA8_UScaled_Pack32 = 53,
            RGBA8_SScaled_Pack32 = 54,
            RGBA8_UInt_Pack32 = 55,
            RGBA8_SInt_Pack32 = 56,
            RGBA8_SRGB_Pack32 = 57,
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
            R16_UNorm_Pack16 = 70,
            R16_SNorm_Pack16 = 71,
            R16_UScaled_Pack16 = 72,
            R16_SScaled_Pack16 = 73,
            R16_UInt_Pack16 = 74,
            R16_SInt_Pack16 = 75,
            R16_SFloat_Pack16 = 76,
            RG16_UNorm_Pack16 = 77,
            RG16_SNorm_Pack16 = 78,
            RG16_UScaled_Pack16 = 79,
            RG16_SScaled_Pack16 = 80,
            RG16_UInt_Pack16 = 81,
            RG16_SInt_Pack16 = 82,
            RG16_SFloat_Pack16 = 83,
            RGB16_UNorm_Pack16 = 84,
            RGB16_SNorm_Pack16 = 85,
            RGB16_UScaled_Pack16 = 86,
            RGB16_SScaled_Pack16 = 87,
            RGB16_UInt_Pack16 = 88,
            RGB16_SInt_Pack16 = 89,
            RGB16_SFloat_Pack16 = 90,
            RGBA16_UNorm_Pack16 = 91,
            RGBA16_SNorm_Pack16 = 92,
            RGBA16_UScaled_Pack16 = 93,
            RGBA16_SScaled_Pack16 = 94,
            RGBA16_UInt_Pack16 = 95,
            RGBA16_SInt_Pack16 = 96,
            RGBA16_SFloat_Pack16 = 97,
            R32_UInt_Pack32 = 98,
            R32_SInt_Pack32 = 99,
            R32_SFloat_Pack32 = 100,
            RG32_UInt_Pack32 = 101,
            RG32_SInt_Pack32 = 102,
            RG32_SFloat_Pack32 = 103,
            RGB32_UInt_Pack32 = 104,
            RGB32_SInt_Pack32 = 105,
            RGB32_SFloat_Pack32 = 106,
            RGBA32_UInt_Pack32 = 107,
            RGBA32_SInt_Pack32 = 108,
            RGBA32_SFloat_Pack32 = 109,
            R64_UInt_Pack64 = 110,
            R64_SInt_Pack64 = 111,
            R64_SFloat_Pack64 = 112,
            RG64_UInt_Pack64 = 113,
            RG64_SInt_Pack64 = 114,
            RG64_SFloat_Pack64 = 115,
            RGB64_UInt_Pack64 = 116,
            RGB64_SInt_Pack64 = 117,
            RGB64_SFloat_Pack64 = 118,
            RGBA64_UInt_Pack64 = 119,
            RGBA64_SInt_Pack64 = 120,
            RGBA64_SFloat_Pack64 = 121,
            RG11B10_UFloat_Pack32 = 122,
            RGB9E5_UFloat_Pack32 = 123,
            D16_UNorm_Pack16 = 124,
            D24_UNorm_Pack32 = 125,
            D32_SFloat_Pack32 = 126,
            S8_UInt_Pack8 = 127,
            D16_UNorm_S8_UInt_Pack32 = 128,
            D24_UNorm_S8_UInt_Pack32 = 129,
            D32_SFloat_S8_UInt_Pack64 = 130,
            RGB_DXT1_UNorm_Block8 = 131,
            RGB_DXT1_SRGB_Block8 = 132,
            RGBA_DXT1_UNorm_Block8 = 133,
            RGBA_DXT1_SRGB_Block8 = 134,
            RGBA_DXT3_UNorm_Block16 = 135,
            RGBA_DXT3_SRGB_Block16 = 136,
            RGBA_DXT5_UNorm_Block16 = 137,
            RGBA_DXT5_SRGB_Block16 = 138,
            R_ATI1N_UNorm_Block8 = 139,
            R_ATI1N_SNorm_Block8 = 140,
            RG_ATI2N_UNorm_Block16 = 141,
            RG_ATI2N_SNorm_Block16 = 142,
            RGB_BP_UFloat_Block16 = 143,
            RGB_BP_SFloat_Block16 = 144,
            RGBA_BP_UNorm_Block16 = 145,
            RGBA_BP_SRGB_Block16 = 146,
            RGB_ETC2_UNorm_Block8 = 147,
            RGB_ETC2_SRGB_Block8 = 148,
            RGBA_ETC2_UNorm_Block8 = 149,
            RGBA_ETC2_SRGB_Block8 = 150,
            RGBA_ETC2_UNorm_Block16 = 151,
            RGBA_ETC2_SRGB_Block16 = 152,
            R_EAC_UNorm_Block8 = 153,
            R_EAC_SNorm_Block8 = 154,
            RG_EAC_UNorm_Block16 = 155,
            RG_EAC_SNorm_Block16 = 156,
            RGBA_ASTC_4X4_UNorm_Block16 = 157,
            RGBA_ASTC_4X4_SRGB_Block16 = 158,
            RGBA_ASTC_5X4_UNorm_Block16 = 159,
            RGBA_ASTC_5X4_SRGB_Block16 = 160,
            RGBA_ASTC_5X5_UNorm_Block16 = 161,
            RGBA_ASTC_5X5_SRGB_Block16 = 162,
            RGBA_ASTC_6X5_UNorm_Block16 = 163,
            RGBA_ASTC_6X5_SRGB_Block16 = 164,
            RGBA_ASTC_6X6_UNorm_Block16 = 165,
            RGBA_ASTC_6X6_SRGB_Block16 = 166,
            RGBA_ASTC_8X5_UNorm_Block16 = 167,
            RGBA_ASTC_8X5_SRGB_Block16 = 168,
            RGBA_ASTC_8X6_UNorm_Block16 = 169,
            RGBA_ASTC_8X6_SRGB_Block16 = 170,
            RGBA_ASTC_8X8_UNorm_Block16 = 171,
            RGBA_ASTC_8X8_SRGB_Block16 = 172,
            RGBA_ASTC_10X5_UNorm_Block16 = 173,
            RGBA_ASTC_10X5_SRGB_Block16 = 174,
            RGBA_ASTC_10X6_UNorm_Block16 = 175,
            RGBA_ASTC_10X6_SRGB_Block16 = 176,
            RGBA_ASTC_10X8_UNorm_Block16 = 177,
            RGBA_ASTC_10X8_SRGB_Block16 = 178,
            RGBA_ASTC_10X10_UNorm_Block16 = 179,
            RGBA_ASTC_10X10_SRGB_Block16 = 180,
            RGBA_ASTC_12X10_UNorm_Block16 = 181,
            RGBA_ASTC_12X10_SRGB_Block16 = 182,
            RGBA_ASTC_12X12_UNorm_Block16 = 183,
            RGBA_ASTC_12X12_SRGB_Block16 = 184,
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
        /// The numeric values cross to native code unchanged and must not be renumbered.
        /// </summary>
        public enum Target
        {
            _1D = 0,
            _1DArray = 1,
            _2D = 2,
            _2DArray = 3,
            _3D = 4,
            Rect = 5,
            RectArray = 6,
            Cube = 7,
            CubeArray = 8
        }

        /// <summary>
        /// Zero and One are constant channel sources, not colour channels. ChannelFirst to
        /// ChannelLast, 0 to 3, cover only the real channels.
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
        /// The struct is passed by value to native code, so the field order R, G, B, A is part of
        /// the layout.
        /// </summary>
        public struct Swizzles
        {
            public Swizzle R;
            public Swizzle G;
            public Swizzle B;
            public Swizzle A;

            /// <summary>
            /// Only this constructor and Identity give R,G,B,A. default(Swizzles) and zeroed arrays
            /// skip it and leave all four fields at 0, which is Red, so every channel reads red.
            /// </summary>
            public Swizzles()
            {
                R = Swizzle.Red;
                G = Swizzle.Green;
                B = Swizzle.Blue;
                A = Swizzle.Alpha;
            }

            public static Swizzles Identity => new();
        }

        [NativeMarshalling(typeof(NativeTextureMarshaller))]
        public class Texture : INullable, IDisposable
        {
            internal nint Impl;
            private byte* _data;
            private long _size;
            private int3 _extent;
            private Format _format;
            private long _layers;
            private long _levels;
            private long _faces;
            private Target _target;
            private int3 _blockExtent;
            private bool? _isCompressed;
            private long _blockSize;
            private readonly int[] _rowPitch;

            internal Texture(nint impl)
            {
                Impl = impl;
                // Levels queries the native texture through Impl, so Impl must be assigned first.
                // The array holds one cached row pitch per mip level, e.g. 10 levels gives indices
                // 0 to 9.
                _rowPitch = new int[Levels];
            }

            /// <summary>
            /// This runs only for textures that were never disposed, so their native memory is
            /// still freed when the object is collected.
            /// </summary>
            ~Texture() => Release();

            /// <summary>
            /// Builds an empty native texture. The finalizer and Dispose free it like any other.
            /// </summary>
            public Texture() : this(PInvoke.createEmpty()) { }

            /// <summary>
            /// The native loader reads the file. IsNull reports a zero handle from a failed load.
            /// </summary>
            public Texture(string filePath) : this(PInvoke.load(filePath)) { }

            /// <summary>
            /// The span's length in bytes goes along as the size, so the whole span is parsed and
            /// nothing past its end.
            /// </summary>
            public Texture(ReadOnlySpan<byte> data) : this(PInvoke.loadFromMemory(data, data.Length)) { }

            /// <summary>
            /// Layers, faces and levels are counts, e.g. a cube map uses 6 faces.
            /// </summary>
            public Texture(Target target, Format format, int3 extent, long layers, long faces, long levels, Swizzles swizzles)
                : this(PInvoke.create(target, format, extent, layers, faces, levels, swizzles)) { }

            /// <summary>
            /// This makes a view of part of another texture. Layer, face and level ranges run from
            /// the base index to the max index, and the source must still be alive.
            /// </summary>
            public Texture(Texture texture, Target target, Format format, long baseLayer, long maxLayer, long baseFace,
                long maxFace, long baseLevel, long maxLevel, Swizzles swizzles)
                : this(PInvoke.createFromExistingSubset(texture, target, format, baseLayer, maxLayer, baseFace, maxFace,
                    baseLevel, maxLevel, swizzles)) { }

            /// <summary>
            /// This reinterprets a whole existing texture with a new target, format and swizzle.
            /// The source must be alive when the call is made.
            /// </summary>
            public Texture(Texture texture, Target target, Format format, Swizzles swizzles)
                : this(PInvoke.createFromExisting(texture, target, format, swizzles)) { }

            /// <summary>
            /// True for a failed native create or load, and also after Dispose, since Release
            /// zeroes Impl.
            /// </summary>
            public bool IsNull() => Impl == 0;

            public void Dispose()
            {
                Release();
                // The native texture is already released at this point, so the finalizer would
                // have nothing to do.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Zeroing Impl after the native release makes a second call a no-op, so Dispose
            /// followed by the finalizer, or Dispose called twice, frees the native texture only
            /// once.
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
            /// The pointer is fetched once and then reused. It points into memory owned by the
            /// native texture, so it must not be used after Dispose or finalization.
            /// </summary>
            public byte* Data => _data = _data != null ? _data : PInvoke.data(this);

            public long Size => (_size != 0) ? _size : PInvoke.size(this);

            /// <summary>
            /// The pointer refers to native memory for one image, chosen by level, layer and face.
            /// It is valid only while the texture lives.
            /// </summary>
            public byte* ImageData(int level, int layer = 0, int face = 0) { return PInvoke.imagedata(this, level, layer, face); }

            public long ImageSize(int level) => PInvoke.levelsize(this, level);

            public int3 Extent => (_extent != default) ? _extent : PInvoke.extent(this);
            public int3 ImageExtent(int level) => PInvoke.extent(this, level);

            /// <summary>
            /// Each level's pitch is fetched once and then kept; zero counts as not yet fetched.
            /// The level must lie in [0, Levels). Otherwise the array index throws before the
            /// native call is made.
            /// </summary>
            public int ImageRowPitch(int level) =>
                _rowPitch[level] = _rowPitch[level] != 0 ? _rowPitch[level] : PInvoke.rowpitch(this, level);

            public long BlockSize => _blockSize = _blockSize != 0 ? (int)_blockSize : PInvoke.blocksize(this);
            /// <summary>
            /// A nullable bool lets a false result be cached as well. Null means the native side
            /// has not been asked yet.
            /// </summary>
            public bool IsCompressed => _isCompressed ??= (bool)PInvoke.iscompressed(this);

            /// <summary>
            /// An all-zero extent counts as not fetched, so it is fetched again on each access
            /// until the native side returns a non-zero value.
            /// </summary>
            public int3 BlockExtent =>
                _blockExtent = _blockExtent != default ? _blockExtent : PInvoke.blockextent(this);

            /// <summary>
            /// Undefined counts as not yet known, and the native format is queried instead.
            /// </summary>
            public Format Format => _format != Format.Undefined ? _format : PInvoke.format(this);
            /// <summary>
            /// Zero counts as not yet known, and the native value is returned instead.
            /// </summary>
            public long Layers => (_layers != 0) ? _layers : PInvoke.layers(this);
            public long Levels => (_levels != 0) ? _levels : PInvoke.levels(this);
            public long Faces => (_faces != 0) ? _faces : PInvoke.faces(this);
            /// <summary>
            /// The backing field is compared with 0, which is also _1D. That value therefore always
            /// goes to the native query.
            /// </summary>
            public Target Target => _target != 0 ? _target : PInvoke.target(this);

            /// <summary>
            /// The native boolean result is converted to a managed bool.
            /// </summary>
            public bool Save(string filePath) => (bool)PInvoke.save(this, filePath);
        }

        [CustomMarshaller(typeof(Texture), MarshalMode.Default, typeof(NativeTextureMarshaller))]
        internal static class NativeTextureMarshaller
        {
            /// <summary>
            /// A null Texture reaches the native side as a zero handle.
            /// </summary>
            internal static nint ConvertToUnmanaged(Texture? managed) => managed?.Impl ?? 0;

            /// <summary>
            /// The wrapper created here owns the handle and releases it on Dispose or finalization.
            /// </summary>
            internal static Texture ConvertToManaged(nint unmanaged) => new(unmanaged);
        }

        internal static partial class PInvoke
        {
            [LibraryImport("gli")]
            public static partial nint createEmpty();

            [LibraryImport("gli")]
            public static partial nint create(Target target, Format format, int3 extent, long layers, long faces,
                long levels, Swizzles swizzles);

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
            /// The path is marshalled as UTF-8 so non-ASCII file names reach the native side
            /// intact.
            /// </summary>
            [LibraryImport("gli", StringMarshalling = StringMarshalling.Utf8)]
            public static partial Bool8 save(
                Texture texture,
                /*const char**/ string filePath);

            [LibraryImport("gli")]
            public static partial void release(
                Texture data);

            [LibraryImport("gli", StringMarshalling = StringMarshalling.Utf8)]
            public static partial nint load(
                /*const char*/ string fileName);

            /// <summary>
            /// An int span length widens to the long size parameter.
            /// </summary>
            [LibraryImport("gli")]
            public static partial nint loadFromMemory(
                /*const void*/ ReadOnlySpan<byte> data,
                /*size_t*/ long size);

            [LibraryImport("gli")]
            public static partial byte* data(
                Texture texture);

            /// <summary>
            /// Level, layer and face are zero-based. Layer and face default to 0 for plain 2D
            /// textures.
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
            /// The native row pitch is returned as an int and cached per level by ImageRowPitch.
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
