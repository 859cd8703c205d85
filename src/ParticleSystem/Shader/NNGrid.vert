#version 330 core
##includeCommonVertFunctions##
uniform sampler2D posTex;
uniform sampler2D velTex;
uniform int texWidth;
uniform int cubeRes;

out vec3 particlePos;
out vec3 particleVel;

void main()
{
    ivec2 texel = particleTexel(gl_VertexID, textureSize(posTex, 0).x);
    particlePos = texelFetch(posTex, texel, 0).xyz;
    particleVel = texelFetch(velTex, texel, 0).xyz;
    gl_Position = texelPosition(cellTexel(particlePos, cubeRes, texWidth), texWidth);
}
