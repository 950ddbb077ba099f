// BloomRenderer's Gaussian passes: the scene's colour and the blur image (set 1, both storage) and
// its data (BloomRendererData, a dynamic uniform block in set 2). A pass blurs along one axis
// with a Gaussian whose standard deviation is a third of BlurSize pixels, in 33 taps; the first
// reads the scene keeping only its light above BlurThreshold, by luminance.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform image2D Scene;
layout(set = 1, binding = 1, rgba16f) uniform image2D Blur;
layout(set = 2, binding = 0) uniform BloomData
{
    float BlurSize;
    float BlurScalar;
    float BlurOriginalScalar;
    float BlurThreshold;
    int BlurView;
} Bloom;

vec3 Blurred(ivec2 texel, ivec2 axis, bool fromScene)
{
    float sigma = max(Bloom.BlurSize / 3.0, 1.0);
    float spacing = max(Bloom.BlurSize / 16.0, 1.0);
    ivec2 size = imageSize(Scene);
    vec3 sum = vec3(0.0);
    float weights = 0.0;
    for (int i = -16; i <= 16; i++)
    {
        float x = float(i) * spacing;
        ivec2 at = clamp(texel + axis * int(round(x)), ivec2(0), size - 1);
        vec3 color;
        if (fromScene)
        {
            color = imageLoad(Scene, at).rgb;
            float luminance = dot(color, vec3(0.2126, 0.7152, 0.0722));
            color *= max(luminance - Bloom.BlurThreshold, 0.0) / max(luminance, 1e-4);
        }
        else
            color = imageLoad(Blur, at).rgb;
        float weight = exp(-0.5 * x * x / (sigma * sigma));
        sum += color * weight;
        weights += weight;
    }
    return sum / weights;
}
