/*
 * Holds a colour in three bytes and converts it both ways: From turns a float4 into bytes, and A
 * adds an alpha byte to make an ImGui colour.
 */
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace LaunchCatapult;

/// <summary>An 8-bit colour without alpha. A(alpha) turns it into an ImGui colour with the
/// alpha that is given.</summary>
internal readonly struct Rgb
{
    public readonly byte R;
    public readonly byte G;
    public readonly byte B;

    public Rgb(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// The alpha is rounded and clamped: 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    public ImColor8 A(float alpha)
        => new(R, G, B, (byte)Math.Clamp((int)MathF.Round(alpha * 255f), 0, 255));

    /// <summary>
    /// Truncates and clamps each channel: 0.999 gives 254, and values above 1 give 255.
    /// </summary>
    public static Rgb From(float4 c)
        => new((byte)Math.Clamp((int)(c.X * 255f), 0, 255),
               (byte)Math.Clamp((int)(c.Y * 255f), 0, 255),
               (byte)Math.Clamp((int)(c.Z * 255f), 0, 255));
}
