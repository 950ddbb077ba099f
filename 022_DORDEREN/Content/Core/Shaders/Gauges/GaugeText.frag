#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaugeInstance.glsl"

// Digits and labels (GaugeCharacterReference): the cell's back colour (second word of Data1),
// and for a digit (its binding's words in Data0.zw: the mode in the low 3 bits of z, the roll state
// above it, the binding's second word in w) a glyph of the font atlas (set 1: the 64 glyph codes in
// 8×8 cells, each a signed distance field, 0.5 on the outline) in the text colour, inside its
// border (width in Data1.w's second byte, colour in Data1.z). A value digit rolls by its state from
// the digit below towards the one above (three 6-bit codes in w); a sign shows '-' when w is 1; a
// unit shows its letter (z's bits 3-8) after the prefix of w's magnitude (k, M, G); a time unit
// (w 1-6: s, min, h, d, mo, y) and a distance unit (w 1-7: mm, cm, m, km, Gm, AU, ly) their
// names; a disabled digit '-' in the disabled colour. A label's text is drawn over it by the
// canvas's window.
layout(set = 1, binding = 0) uniform sampler2D fontAtlas;
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

const uint CHAR_MINUS = 36u;
const uint CHAR_SPACE = 39u;

float Ink(uint glyph, vec2 uv)
{
    if (glyph == CHAR_SPACE)
        return 0.0;
    vec2 cell = vec2(glyph % 8u, glyph / 8u);
    float distance = texture(fontAtlas, (cell + clamp(uv, 0.0, 1.0)) / 8.0).r;
    // The atlas's distance falls by 0.5 over a tenth of its cell: smoothed over about a pixel.
    float width = 2.5 * max(fwidth(inUv.x), fwidth(inUv.y));
    return smoothstep(0.5 - width, 0.5 + width, distance);
}

void main()
{
    vec4 color = unpackUnorm4x8(inData1.y);
    if (inData0.x == 0u && inData0.y == 0u)
    {
        uint mode = inData0.z & 7u;
        uint value = inData0.w;
        vec3 textColor = unpackUnorm4x8(inData1.x).rgb;
        float ink = 0.0;
        if (mode == 0u)
        {
            float roll = float((inData0.z >> 3) & 0xFFFFu) / 65535.0 * 2.0 - 1.0;
            float y = inUv.y + roll;
            uint glyph = (value >> (y < 0.0 ? 0u : y < 1.0 ? 6u : 12u)) & 63u;
            ink = Ink(glyph, vec2(inUv.x, fract(y)));
        }
        else if (mode == 1u)
            ink = value == 1u ? Ink(CHAR_MINUS, inUv) : 0.0;
        else if (mode == 2u)
        {
            uint glyph = (inData0.z >> 3) & 63u;
            uint prefix = value == 1u ? 54u : value == 2u ? 22u : value == 3u ? 16u : CHAR_SPACE;
            ink = prefix == CHAR_SPACE ? Ink(glyph, inUv)
                : inUv.x < 0.5 ? Ink(prefix, vec2(inUv.x * 2.0, inUv.y)) : Ink(glyph, vec2(inUv.x * 2.0 - 1.0, inUv.y));
        }
        else if (mode == 3u)
            ink = value >= 1u && value <= 6u ? Ink(47u + value, inUv) : 0.0;
        else if (mode == 4u)
        {
            textColor = vec3(unpackUnorm4x8(inData1.x).a, unpackUnorm4x8(inData1.w).zw);
            ink = Ink(CHAR_MINUS, inUv);
        }
        else if (mode == 5u)
            ink = value >= 1u && value <= 7u ? Ink(40u + value, inUv) : 0.0;
        color = mix(color, vec4(textColor, 1.0), ink);

        float border = float((inData1.w >> 8) & 0xFFu) / 255.0;
        if (any(lessThan(inUv, vec2(border))) || any(greaterThan(inUv, vec2(1.0 - border))))
            color = unpackUnorm4x8(inData1.z);
    }
    outColor = color * Gauge.Tint;
}
