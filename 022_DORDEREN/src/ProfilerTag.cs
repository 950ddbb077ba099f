/*
 * Names a profiled region by its UTF-8 bytes, capped at 128. From these it derives a KeyHash, a
 * palette color and, through Profiler.Register at the end of construction, a registry Index. A
 * second tag with the same name text therefore throws ProfilerException.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class ProfilerTag
    {
        /// <summary>
        /// Holds sixteen colors. A tag picks one by KeyHash.Code modulo the count, so distinct
        /// names can share a color.
        /// </summary>
        static readonly byte4[] PALETTE =
        {
            byte4.Rgb(78, 159, 232),
            byte4.Rgb(232, 120, 62),
            byte4.Rgb(95, 201, 138),
            byte4.Rgb(232, 93, 110),
            byte4.Rgb(169, 139, 232),
            byte4.Rgb(232, 195, 78),
            byte4.Rgb(78, 201, 201),
            byte4.Rgb(232, 111, 184),
            byte4.Rgb(143, 191, 78),
            byte4.Rgb(110, 139, 232),
            byte4.Rgb(232, 155, 110),
            byte4.Rgb(78, 168, 143),
            byte4.Rgb(201, 125, 232),
            byte4.Rgb(191, 169, 110),
            byte4.Rgb(110, 201, 232),
            byte4.Rgb(176, 196, 143),
        };

        public const    int     MAX_NAME_LENGTH = 128;
        private readonly byte[] _data;

        public KeyHash KeyHash;

        public uint        Flags { get; }
        public int         Index { get; set; }
        public ImString    Id    => new((ReadOnlySpan<byte>)_data);
        public byte4       Color { get; }
        public float4      ColorF4 { get; }
        
        public ReadOnlySpan<byte> RawBytes => _data;

        public ProfilerTag(ReadOnlySpan<byte> value, uint flags = Profiler.Flags.NONE)
        {
            // Truncation counts bytes, so a multi-byte character at the cut is split. The 128-char
            // buffer below suffices because 128 UTF-8 bytes never decode to more than 128 chars.
            if (value.Length > MAX_NAME_LENGTH) _data = value.Slice(0, MAX_NAME_LENGTH).ToArray();
            else _data = value.ToArray();

            Span<char> chars = stackalloc char[MAX_NAME_LENGTH];
            var len = System.Text.Encoding.UTF8.GetChars(_data, chars);

            KeyHash = KeyHash.Make(chars.Slice(0, len));
            Flags   = flags;

            Color = PALETTE[KeyHash.Code % PALETTE.Length];
            // Scales each 0–255 channel to 0–1 with opaque alpha; for example, 232 becomes about
            // 0.91.
            ColorF4 = new float4((float)Color.X / 255.0f, (float)Color.Y / 255.0f, (float)Color.Z / 255.0f, 1.0f);

            // Runs last because Register reads KeyHash and sets Index.
            Profiler.Register(this);
        }
    }
}
