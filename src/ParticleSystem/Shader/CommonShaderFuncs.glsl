// The nearest neighbour grid: cubeRes cells a side over a cube around the room's walls.
const vec3 gridMin = vec3(-2.0, -1.5, -2.0);
const float gridSize = 4.0;

ivec3 gridCell(vec3 pos, int cubeRes)
{
    vec3 t = clamp((pos - gridMin) / gridSize, 0.0, 0.99999);
    return ivec3(t * float(cubeRes));
}

// Cell (x, y, z) is number x + cubeRes * (y + cubeRes * z), stored row by row in the texture.
ivec2 cellTexel(vec3 pos, int cubeRes, int texWidth)
{
    ivec3 cell = gridCell(pos, cubeRes);
    int c = cell.x + cubeRes * (cell.y + cubeRes * cell.z);
    return ivec2(c % texWidth, c / texWidth);
}

// Particle id's state is the texel (id mod w, id div w) of a texture w wide.
ivec2 particleTexel(int id, int w)
{
    return ivec2(id % w, id / w);
}

// Point position that lands on the centre of a texel of a w by w viewport.
vec4 texelPosition(ivec2 texel, int w)
{
    return vec4((vec2(texel) + 0.5) / float(w) * 2.0 - 1.0, 0.0, 1.0);
}
