#version 330 core
in vec3 worldPos;

uniform vec3 lightPos;
uniform float far_plane;

void main()
{
    gl_FragDepth = length(worldPos - lightPos) / far_plane;
}
