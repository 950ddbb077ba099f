#version 460

// Composites the HDR scene for display (CompositeData): exposure, the tone curve TonemapperIndex
// picks (GameSettings.Tonemapper's order; Hable is the filmic curve whose toe, linear part and
// shoulder HableFilmicToneCurve fits), then the display gamma. The curves whose published form
// ends display-encoded (AgX, Filmic, RomBinDaHouse) are taken back to linear before it.
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(push_constant) uniform Composite
{
    vec4 HableSegments[6];
    float HableInvW;
    float HableX0;
    float HableX1;
    float HablePad;
    uint TonemapperIndex;
    float TonemapExposure;
    float TonemapGamma;
    float Pad;
} composite;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

float Luminance(vec3 color)
{
    return dot(color, vec3(0.2126, 0.7152, 0.0722));
}

vec3 Uncharted(vec3 x)
{
    const float A = 0.15, B = 0.50, C = 0.10, D = 0.20, E = 0.02, F = 0.30;
    return (x * (A * x + C * B) + D * E) / (x * (A * x + B) + D * F) - E / F;
}

vec3 Agx(vec3 color)
{
    const mat3 inset = mat3(0.842479062253094, 0.0423282422610123, 0.0423756549057051,
                            0.0784335999999992, 0.878468636469772, 0.0784336,
                            0.0792237451477643, 0.0791661274605434, 0.879142973793104);
    const mat3 outset = mat3(1.19687900512017, -0.0528968517574562, -0.0529716355144438,
                             -0.0980208811401368, 1.15190312990417, -0.0980434501171241,
                             -0.0990297440797205, -0.0989611768448433, 1.15107367264116);
    const float minEv = -12.47393, maxEv = 4.026069;
    vec3 x = (clamp(log2(max(inset * color, vec3(1e-10))), minEv, maxEv) - minEv) / (maxEv - minEv);
    vec3 x2 = x * x;
    vec3 x4 = x2 * x2;
    x = 15.5 * x4 * x2 - 40.14 * x4 * x + 31.96 * x4 - 6.868 * x2 * x + 0.4298 * x2 + 0.1191 * x - 0.00232;
    return pow(max(outset * x, vec3(0.0)), vec3(2.2));
}

vec3 AcesFitted(vec3 color)
{
    const mat3 toAces = mat3(0.59719, 0.07600, 0.02840, 0.35458, 0.90834, 0.13383, 0.04823, 0.01566, 0.83777);
    const mat3 fromAces = mat3(1.60475, -0.10208, -0.00327, -0.53108, 1.10813, -0.07276, -0.07367, -0.00605, 1.07602);
    vec3 v = toAces * color;
    return fromAces * ((v * (v + 0.0245786) - 0.000090537) / (v * (0.983729 * v + 0.4329510) + 0.238081));
}

vec3 Aces(vec3 x)
{
    x *= 0.6;
    return (x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14);
}

vec3 Filmic(vec3 color)
{
    vec3 x = max(color - 0.004, 0.0);
    return pow((x * (6.2 * x + 0.5)) / (x * (6.2 * x + 1.7) + 0.06), vec3(2.2));
}

vec3 GranTurismo(vec3 x)
{
    const float P = 1.0, a = 1.0, m = 0.22, l = 0.4, c = 1.33, b = 0.0;
    float l0 = (P - m) * l / a;
    float S0 = m + l0;
    float S1 = m + a * l0;
    float C2 = a * P / (P - S1);
    vec3 w0 = 1.0 - smoothstep(0.0, m, x);
    vec3 w2 = step(m + l0, x);
    vec3 w1 = 1.0 - w0 - w2;
    vec3 T = m * pow(x / m, vec3(c)) + b;
    vec3 S = P - (P - S1) * exp(-C2 * (x - S0) / P);
    vec3 L = m + a * (x - m);
    return T * w0 + L * w1 + S * w2;
}

float Hable(float x)
{
    float normalized = x * composite.HableInvW;
    int index = normalized < composite.HableX0 ? 0 : (normalized < composite.HableX1 ? 1 : 2);
    vec4 scale = composite.HableSegments[index * 2];
    vec4 power = composite.HableSegments[index * 2 + 1];
    float x0 = (normalized - scale.x) * scale.z;
    float y0 = x0 > 0.0 ? exp(power.x + power.y * log(x0)) : 0.0;
    return y0 * scale.w + scale.y;
}

void main()
{
    vec3 color = max(texture(scene, inUv).rgb, 0.0) * max(composite.TonemapExposure, 0.0);
    switch (composite.TonemapperIndex)
    {
        case 0u: color = Uncharted(2.0 * color) / Uncharted(vec3(11.2)); break;
        case 1u: color = Agx(color); break;
        case 2u: color = AcesFitted(color); break;
        case 3u: color = Aces(color); break;
        case 4u: color = Filmic(color); break;
        case 5u: color = pow(exp(-1.0 / (2.72 * color + 0.15)), vec3(2.2)); break;
        case 6u: color = color / (1.0 + color); break;
        case 7u: color = color / (1.0 + Luminance(color)); break;
        case 8u: color = GranTurismo(color); break;
        case 9u: break;
        default: color = vec3(Hable(color.r), Hable(color.g), Hable(color.b)); break;
    }
    color = pow(clamp(color, 0.0, 1.0), vec3(1.0 / max(composite.TonemapGamma, 0.01)));
    outColor = vec4(color, 1.0);
}
