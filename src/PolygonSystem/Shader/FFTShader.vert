#version 330 core
layout(location = 0) in vec4 position;
layout(location = 1) in vec2 uv;
layout(location = 2) in vec3 normal;

uniform mat4 modelViewProjectionMatrix;
uniform mat4 modelMatrix;
uniform float fft;

out vec3 worldPos;
out vec3 worldNormal;
out vec2 texCoord;

void main()
{
    // The sphere swells with its band, up to 40 % larger.
    vec4 swollen = vec4(position.xyz * (1.0 + 0.4 * fft), 1.0);
    worldPos = (modelMatrix * swollen).xyz;
    worldNormal = mat3(modelMatrix) * normal;
    texCoord = uv;
    gl_Position = modelViewProjectionMatrix * swollen;
}
