#version 330 core
##includeCommonVertFunctions##
uniform int texWidth;

flat out int particleId;

void main()
{
    particleId = gl_VertexID;
    gl_Position = texelPosition(particleTexel(gl_VertexID, texWidth), texWidth);
}
