// Tubes along sampled centrelines (SplineRenderer): binding 0 of the instance set holds every
// tube's samples, binding 1 each tube's colour, first sample, sample count, radius and segments.
struct Sample { vec3 Position; float Pad; vec4 Rotation; };
struct Tube { vec4 Color; vec2 UvScale; int SampleOffset; int SampleCount; float Radius; int RadialSegments; };
layout(set = TUBE_SET, binding = 0) readonly buffer Samples { Sample samples[]; };
layout(set = TUBE_SET, binding = 1) readonly buffer Tubes { Tube tubes[]; };

// Vertex v of the tube: six per quad, RadialSegments quads round each step between two samples,
// wound counter-clockwise seen from outside.
vec3 TubeVertex(Tube tube, int v, out vec3 normal, out vec2 uv)
{
    int quadIndex = v / 6;
    int step = quadIndex / tube.RadialSegments;
    int segment = quadIndex % tube.RadialSegments;
    const ivec2 corners[6] = ivec2[](ivec2(0, 0), ivec2(0, 1), ivec2(1, 0), ivec2(1, 0), ivec2(0, 1), ivec2(1, 1));
    ivec2 corner = corners[v % 6];
    int sampleIndex = tube.SampleOffset + step + corner.x;
    vec3 start = samples[tube.SampleOffset + step].Position;
    vec3 end = samples[tube.SampleOffset + step + 1].Position;
    vec3 along = normalize(end - start + vec3(1e-9, 0.0, 0.0));
    vec3 side = normalize(cross(along, abs(along.y) < 0.9 ? vec3(0, 1, 0) : vec3(1, 0, 0)));
    vec3 up = cross(along, side);
    float angle = float(segment + corner.y) / float(tube.RadialSegments) * 6.28318531;
    normal = cos(angle) * side + sin(angle) * up;
    uv = vec2(float(step + corner.x), float(segment + corner.y) / float(tube.RadialSegments)) * tube.UvScale;
    return samples[sampleIndex].Position + normal * tube.Radius;
}
