/*
 * Holds GLSL source text for drawing each point light as a screen-facing glow. The vertex shader
 * turns vertex indices 0 to 3 into corners (-1,-1), (1,-1), (-1,1) and (1,1). It projects the glow
 * radius to pixels as radius × projection[1][1] × half screen height / clip.w and clamps it to
 * between the smallest radius and 160. It then offsets the corner by that many pixels times
 * clip.w, so the offset survives the perspective divide.
 */
namespace LaunchCatapult;

/// <summary>
/// GLSL the mod compiles at run time.
/// </summary>
internal static class LightPointShaders
{
    // One quad per light, its four corners made from the vertex index; its size follows the glow
    // radius on screen, clamped between the smallest radius and a largest one, in pixels
    public const string Vert = @"#version 450
#include ""Common/Global.glsl""

layout (location = 0) in vec4 inPosRadius;      // xyz: metres from the camera; w: glow radius, metres
layout (location = 1) in vec4 inColorMin;       // rgb: colour added at the middle; a: smallest radius, pixels

layout (location = 0) out vec3 outColor;
layout (location = 1) out vec2 outUv;

const float MAX_RADIUS_PX = 160.0;

void main()
{
    vec2 corner = vec2(float(gl_VertexIndex & 1), float(gl_VertexIndex >> 1)) * 2.0 - 1.0;
    vec4 clip = global.camera.viewProjection * vec4(inPosRadius.xyz, 1.0);
    float halfHeightPx = 0.5 * float(global.camera.screenHeight);
    float projected = inPosRadius.w * abs(global.camera.projection[1][1]) * halfHeightPx / max(clip.w, 1e-3);
    float radiusPx = clamp(projected, inColorMin.a, MAX_RADIUS_PX);
    vec2 pixel = vec2(2.0 / float(global.camera.screenWidth), 2.0 / float(global.camera.screenHeight));
    clip.xy += corner * radiusPx * pixel * clip.w;
    gl_Position = clip;
    outColor = inColorMin.rgb;
    outUv = corner;
}";

    /// <summary>
    /// Corners outside the unit circle are discarded. At r = 0.2 the core is exp(-1.12) ≈ 0.33 and
    /// the skirt 0.22 × 0.512 ≈ 0.11, and the skirt reaches 0 at the rim.
    /// </summary>
    public const string Frag = @"#version 450

layout (location = 0) in vec3 inColor;
layout (location = 1) in vec2 inUv;

layout (location = 0) out vec4 outColor;

void main()
{
    float r2 = dot(inUv, inUv);
    if (r2 >= 1.0)
        discard;
    float r = sqrt(r2);
    // a bright middle a fifth of the radius wide, and a faint skirt that reaches nothing at the rim
    float core = exp(-r2 * 28.0);
    float skirt = (1.0 - r) * (1.0 - r) * (1.0 - r) * 0.22;
    outColor = vec4(inColor * (core + skirt), 1.0);
}";
}
