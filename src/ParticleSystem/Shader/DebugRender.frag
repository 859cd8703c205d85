#version 330 core
uniform sampler2D ptex;
uniform sampler2D vtex;
uniform sampler2D nntex;
in vec2 uv;
out vec4 fragColor;

// Left third: positions; middle: velocities; right: the nearest neighbour grid.
void main()
{
    vec2 local = vec2(fract(uv.x * 3.0), uv.y);
    if (uv.x < 1.0 / 3.0)
        fragColor = vec4(abs(texture(ptex, local).xyz) * 0.5, 1.0);
    else if (uv.x < 2.0 / 3.0)
        fragColor = vec4(abs(texture(vtex, local).xyz), 1.0);
    else
        fragColor = vec4(abs(texture(nntex, local).xyz), 1.0);
}
