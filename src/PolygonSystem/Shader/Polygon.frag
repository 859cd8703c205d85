#version 330 core
in vec3 worldPos;
in vec3 worldNormal;
in vec2 texCoord;

uniform sampler2D diffuseTexture;
uniform samplerCube depthMap;
uniform sampler2D lightMaps[5];
uniform float fft[13];
uniform float far_plane;
uniform vec3 lightPos;
uniform vec3 cameraPos;
uniform vec3 lightAmbientIntensity;
uniform vec3 lightDiffuseIntensity;
uniform vec3 lightSpecularIntensity;
uniform vec3 materialAmbientReflectance;
uniform vec3 materialDiffuseReflectance;
uniform vec3 materialSpecularReflectance;
uniform float materialShininess;

out vec4 fragColor;

// 1 where the depth cube map sees something nearer the light than this fragment.
float shadow()
{
    vec3 fromLight = worldPos - lightPos;
    float closest = texture(depthMap, fromLight).r;
    return length(fromLight) / far_plane - 0.01 > closest ? 1.0 : 0.0;
}

void main()
{
    vec3 n = normalize(worldNormal);
    vec3 l = normalize(lightPos - worldPos);
    vec3 v = normalize(cameraPos - worldPos);
    vec3 r = reflect(-l, n);
    vec3 diffuse = lightDiffuseIntensity * materialDiffuseReflectance * max(dot(n, l), 0.0);
    vec3 specular = dot(n, l) > 0.0
        ? lightSpecularIntensity * materialSpecularReflectance * pow(max(dot(r, v), 0.0), materialShininess)
        : vec3(0.0);
    vec3 phong = lightAmbientIntensity * materialAmbientReflectance + (1.0 - shadow()) * (diffuse + specular);

    // Every band is read, so that none of the array's elements is dropped: the whole spectrum's
    // level lifts the ambient lightmap, and bands 0 to 3 scale lightmaps 0 to 3.
    float level = 0.0;
    for (int i = 0; i < 13; i++)
        level += fft[i];
    vec2 lmCoord = vec2(texCoord.x, 1.0 - texCoord.y);
    vec3 lightmap = texture(lightMaps[4], lmCoord).rgb * (0.8 + 0.4 * level / 13.0)
        + texture(lightMaps[0], lmCoord).rgb * fft[0]
        + texture(lightMaps[1], lmCoord).rgb * fft[1]
        + texture(lightMaps[2], lmCoord).rgb * fft[2]
        + texture(lightMaps[3], lmCoord).rgb * fft[3];

    fragColor = vec4(materialDiffuseReflectance * lightmap + phong, 1.0);
}
