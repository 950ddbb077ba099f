// The light clustering passes (depth downsample, coarse and fine tile rasters, compaction, list
// resolve, evaluation stats): in this plain form no light is clustered, so the tile masks, lists
// and indirect dispatch stay as the system zero-fills them each frame.
layout(local_size_x = 8, local_size_y = 8) in;

void main()
{
}
