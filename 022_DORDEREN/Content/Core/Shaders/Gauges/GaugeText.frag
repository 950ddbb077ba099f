#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaugeInstance.glsl"

// Digits and labels (GaugeCharacterReference): the cell's back colour (second word of Data1),
// and for a digit in value mode (its binding's words in Data0.zw) its glyph from the font atlas
// (set 1, the 64 glyph codes in 8×8 cells) in the text colour, rolled by the digit's state
// towards the digit below or above, inside its border (width in Data1.w's second byte, colour in
// Data1.z). A label's text is drawn over it by the canvas's window.
layout(set = 1, binding = 0) uniform sampler2D fontAtlas;
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 color = unpackUnorm4x8(inData1.y);
    bool digit = inData0.x == 0u && inData0.y == 0u && (inData0.z & 7u) == 0u;
    if (digit)
    {
        float roll = float((inData0.z >> 3) & 0xFFFFu) / 65535.0 * 2.0 - 1.0;
        float y = inUv.y + roll;
        uint glyph = (inData0.w >> (y < 0.0 ? 0u : y < 1.0 ? 6u : 12u)) & 63u;
        vec2 cell = vec2(glyph % 8u, glyph / 8u);
        float ink = texture(fontAtlas, (cell + vec2(inUv.x, fract(y))) / 8.0).r;
        color = mix(color, vec4(unpackUnorm4x8(inData1.x).rgb, 1.0), ink);

        float border = float((inData1.w >> 8) & 0xFFu) / 255.0;
        if (any(lessThan(inUv, vec2(border))) || any(greaterThan(inUv, vec2(1.0 - border))))
            color = unpackUnorm4x8(inData1.z);
    }
    outColor = color * Gauge.Tint;
}
