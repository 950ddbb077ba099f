#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Models/ModelInputs.glsl"

// The Sun's sphere (SunRenderer): the mesh placed and scaled by its instance's model matrix.
void main()
{
    gl_Position = Technique.Projection * Technique.View * InstanceModel() * vec4(inPosition, 1.0);
}
