#version 330 core
##includeCommonVertFunctions##
uniform sampler2D posTex;
uniform sampler2D velTex;
uniform sampler2D nnCountTex;
uniform mat4 mvp;
uniform int nnTexWidth;
uniform int cubeRes;

out vec3 color;

void main()
{
    ivec2 texel = particleTexel(gl_VertexID, textureSize(posTex, 0).x);
    vec3 pos = texelFetch(posTex, texel, 0).xyz;
    float speed = length(texelFetch(velTex, texel, 0).xyz);
    float crowd = texelFetch(nnCountTex, cellTexel(pos, cubeRes, nnTexWidth), 0).r;

    // Slow particles blue, fast ones orange; crowded cells a little whiter.
    color = mix(vec3(0.1, 0.3, 0.9), vec3(1.0, 0.5, 0.1), clamp(speed / 1.5, 0.0, 1.0));
    color = (color + vec3(clamp(crowd / 50.0, 0.0, 0.5))) * 0.25;
    gl_Position = mvp * vec4(pos, 1.0);
}
