#version 330 core
##includeCommonVertFunctions##
uniform float time;
uniform float timeDelta;
uniform float simStartTime;
uniform int texWidth;
uniform int sphere_cnt;
uniform vec3 spherePositions[16];
uniform float sphereRadii[16];
uniform float walls[6];
uniform vec3 targetPos;
uniform sampler2D prevPosTex;
uniform sampler2D prevVelTex;
uniform sampler3D velFieldTex;
uniform sampler2D nnCountTex;
uniform sampler2D nnVelTex;
uniform sampler2D nnPosTex;
uniform int nnTexWidth;
uniform int cubeRes;

flat in int particleId;

layout(location = 0) out vec4 outPos;
layout(location = 1) out vec4 outVel;

const float maxSpeed = 1.5;

float hash(uint x)
{
    x ^= x >> 16u; x *= 0x7feb352du;
    x ^= x >> 15u; x *= 0x846ca68bu;
    x ^= x >> 16u;
    return float(x) / 4294967295.0;
}

void main()
{
    vec3 wallMin = vec3(walls[0], walls[2], walls[4]);
    vec3 wallMax = vec3(walls[1], walls[3], walls[5]);

    if (time < simStartTime)
    {
        // Start position from the index: a cloud spread through the lower middle of the room.
        uint id = uint(particleId) * 3u;
        vec3 r = vec3(hash(id), hash(id + 1u), hash(id + 2u));
        outPos = vec4(mix(vec3(-1.5, 0.1, -1.5), vec3(1.5, 0.4, 1.5), r), 1.0);
        outVel = vec4(0.0);
        return;
    }

    ivec2 texel = ivec2(gl_FragCoord.xy);
    vec3 pos = texelFetch(prevPosTex, texel, 0).xyz;
    vec3 vel = texelFetch(prevVelTex, texel, 0).xyz;
    float dt = min(timeDelta, 0.05);
    vec3 acc = vec3(0.0);

    // Flocking from the particle's grid cell.
    ivec2 cell = cellTexel(pos, cubeRes, nnTexWidth);
    float n = texelFetch(nnCountTex, cell, 0).r;
    if (n > 1.0)
    {
        vec3 meanPos = texelFetch(nnPosTex, cell, 0).xyz / n;
        vec3 meanVel = texelFetch(nnVelTex, cell, 0).xyz / n;
        vec3 away = pos - meanPos;
        acc += (meanPos - pos) * 2.0;                                     // cohesion
        acc += (meanVel - vel) * 1.5;                                     // alignment
        acc += away / (dot(away, away) + 0.0004) * 0.004 * min(n, 20.0);  // separation
    }

    // Steering toward the target.
    vec3 toTarget = targetPos - pos;
    acc += toTarget / (length(toTarget) + 0.1) * 0.8;

    // The velocity field, sampled at the position scaled into the walls' box.
    acc += texture(velFieldTex, (pos - wallMin) / (wallMax - wallMin)).xyz;

    vel += acc * dt;
    float speed = length(vel);
    if (speed > maxSpeed)
        vel *= maxSpeed / speed;
    pos += vel * dt;

    // No entry into the spheres: back onto the surface, inward velocity removed.
    for (int i = 0; i < sphere_cnt; i++)
    {
        vec3 d = pos - spherePositions[i];
        float dist = length(d);
        if (dist < sphereRadii[i])
        {
            vec3 normal = dist > 0.0 ? d / dist : vec3(0.0, 1.0, 0.0);
            pos = spherePositions[i] + normal * sphereRadii[i];
            vel -= normal * min(dot(vel, normal), 0.0);
        }
    }

    // Inside the walls: clamped, with the velocity into a wall reflected.
    vec3 clamped = clamp(pos, wallMin + 0.001, wallMax - 0.001);
    vel = mix(vel, -vel * 0.5, vec3(notEqual(clamped, pos)));
    pos = clamped;

    outPos = vec4(pos, 1.0);
    outVel = vec4(vel, 0.0);
}
