#version 330 core
in vec3 worldPos;
in vec3 worldNormal;
in vec2 texCoord;

uniform sampler2D diffuseTexture;
uniform samplerCube depthMap;
uniform float fft;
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
    vec3 base = materialDiffuseReflectance * texture(diffuseTexture, texCoord).rgb;
    vec3 diffuse = lightDiffuseIntensity * base * max(dot(n, l), 0.0);
    vec3 specular = dot(n, l) > 0.0
        ? lightSpecularIntensity * materialSpecularReflectance * pow(max(dot(r, v), 0.0), materialShininess)
        : vec3(0.0);
    vec3 phong = lightAmbientIntensity * materialAmbientReflectance + (1.0 - shadow()) * (diffuse + specular);

    // The sphere glows with its band.
    fragColor = vec4(phong + base * fft, 1.0);
}
