// Part models' instances (PartModel.PerInstanceData), one per instance of the draw.
struct PartInstance { mat4 Model; int StateBitFlag; uint EmissiveColor; int Packing; float Wetness; };
layout(set = PART_INSTANCE_SET, binding = 0) readonly buffer PartInstances { PartInstance partInstances[]; };
