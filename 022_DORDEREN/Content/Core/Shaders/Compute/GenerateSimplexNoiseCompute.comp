#version 460

// MilkyWayRenderer's noise image: fractal value noise of five octaves, 8 to 128 cells across,
// each wrapping round the image so that it tiles; 0 to 1.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, r16f) uniform writeonly image2D Noise;

float Hash(ivec2 cell, int period)
{
    uvec2 wrapped = uvec2((cell % period + period) % period);
    uint h = wrapped.x * 374761393u + wrapped.y * 668265263u + uint(period) * 2246822519u;
    h = (h ^ (h >> 13)) * 1274126177u;
    return float(h ^ (h >> 16)) / 4294967295.0;
}

float ValueNoise(vec2 position, int period)
{
    ivec2 cell = ivec2(floor(position));
    vec2 f = fract(position);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(Hash(cell, period), Hash(cell + ivec2(1, 0), period), f.x),
               mix(Hash(cell + ivec2(0, 1), period), Hash(cell + ivec2(1, 1), period), f.x), f.y);
}

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(Noise);
    if (any(greaterThanEqual(texel, size)))
        return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    float noise = 0.0;
    float amplitude = 0.5;
    for (int period = 8; period <= 128; period *= 2)
    {
        noise += ValueNoise(uv * float(period), period) * amplitude;
        amplitude *= 0.5;
    }
    imageStore(Noise, texel, vec4(noise / 0.96875));
}
