// The transparencies' multisampled colour (binding 0) and transmittance (binding 1), laid over
// the scene's multisampled colour sample by sample.
layout(set = 0, binding = 0) uniform sampler2DMS transparenciesColor;
layout(set = 0, binding = 1) uniform sampler2DMS transparenciesTransmittance;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;
