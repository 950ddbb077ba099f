#version 460

// Shadow passes keep depth only.
void main()
{
}
