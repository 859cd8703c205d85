#version 330 core
layout(location = 0) in vec4 position;
layout(location = 1) in vec2 uv;
layout(location = 2) in vec3 normal;

uniform mat4 modelViewProjectionMatrix;
uniform mat4 modelMatrix;

out vec3 worldPos;
out vec3 worldNormal;
out vec2 texCoord;

void main()
{
    worldPos = (modelMatrix * position).xyz;
    worldNormal = mat3(modelMatrix) * normal;
    texCoord = uv;
    gl_Position = modelViewProjectionMatrix * position;
}
