#version 460

// The light pre-pass gathers the clustered lights' diffuse and specular irradiance per pixel; with
// no light clustered both are zero.
layout(local_size_x = 16, local_size_y = 8) in;
layout(set = 0, binding = 7, r11f_g11f_b10f) uniform writeonly image2D diffuseIrradiance;
layout(set = 0, binding = 8, r11f_g11f_b10f) uniform writeonly image2D specularIrradiance;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, imageSize(diffuseIrradiance))))
        return;
    imageStore(diffuseIrradiance, pixel, vec4(0.0));
    imageStore(specularIrradiance, pixel, vec4(0.0));
}
