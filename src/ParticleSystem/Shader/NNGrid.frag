#version 330 core
in vec3 particlePos;
in vec3 particleVel;

// Additive blending sums these over the particles of a cell.
layout(location = 0) out float count;
layout(location = 1) out vec4 velSum;
layout(location = 2) out vec4 posSum;

void main()
{
    count = 1.0;
    velSum = vec4(particleVel, 0.0);
    posSum = vec4(particlePos, 1.0);
}
