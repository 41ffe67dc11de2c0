// Stand-in for the game's maths library (Brutal.Numerics): vectors, quaternions and matrices,
// computed for real, with the members that the mod and the host use.
using System.Numerics;

namespace Brutal.Numerics;

/// <summary>
/// Vector, quaternion and 4x4 matrix structs whose operators work component by component, and whose
/// double3.Transform rotates a vector by a unit quaternion using two cross products. Quaternion
/// products compose right to left. CreateFromAxes turns an orthonormal basis into a quaternion: it
/// uses the trace when that is positive, and otherwise branches on the largest diagonal term.
/// QuaternionEx and Double3Ex are static helpers built on these structs.
/// </summary>
public struct double2(double x, double y)
{
    public double X = x, Y = y;
}

public struct double3(double x, double y, double z)
{
    public double X = x, Y = y, Z = z;

    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    public static double3 operator *(double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double3 operator *(double s, double3 a) => a * s;
    public static double3 operator /(double3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public readonly double LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly double Length() => Math.Sqrt(LengthSquared());
    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double3 Cross(double3 a, double3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double3 Normalize(double3 a) => a / a.Length();

    /// <summary>This vector rotated by q.</summary>
    public readonly double3 Transform(doubleQuat q)
    {
        var u = new double3(q.X, q.Y, q.Z);
        var t = Cross(u, this) * 2;
        return this + t * q.W + Cross(u, t);
    }

    public override readonly string ToString() => $"({X:F3}, {Y:F3}, {Z:F3})";
}

public struct float2(float x, float y)
{
    public float X = x, Y = y;
    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static float2 operator *(float2 a, float s) => new(a.X * s, a.Y * s);
}

public struct float3(float x, float y, float z)
{
    public float X = x, Y = y, Z = z;
    public static float3 operator +(float3 a, float3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static float3 operator *(float3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public readonly double3 ToDouble3() => new(X, Y, Z);
}

public struct float4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
}

public struct byte4(byte r, byte g, byte b, byte a)
{
    public byte R = r, G = g, B = b, A = a;
}

public struct doubleQuat(double x, double y, double z, double w)
{
    public double X = x, Y = y, Z = z, W = w;
    public static doubleQuat Identity => new(0, 0, 0, 1);
    public readonly doubleQuat Conjugate() => new(-X, -Y, -Z, W);

    /// <summary>a after b: rotating by the product rotates by b, then by a.</summary>
    public static doubleQuat operator *(doubleQuat a, doubleQuat b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static doubleQuat CreateFromAxisAngle(double3 axis, double angle)
    {
        var s = Math.Sin(angle / 2);
        var n = double3.Normalize(axis);
        return new(n.X * s, n.Y * s, n.Z * s, Math.Cos(angle / 2));
    }

    /// <summary>The rotation that takes the unit axes X, Y and Z to x, y and z, which must be
    /// orthonormal and right-handed.</summary>
    public static doubleQuat CreateFromAxes(double3 x, double3 y, double3 z)
    {
        double m00 = x.X, m11 = y.Y, m22 = z.Z, tr = m00 + m11 + m22;
        if (tr > 0)
        {
            var s = Math.Sqrt(tr + 1) * 2;
            return new((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4);
        }
        if (m00 > m11 && m00 > m22)
        {
            var s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
            return new(s / 4, (y.X + x.Y) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s);
        }
        if (m11 > m22)
        {
            var s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
            return new((y.X + x.Y) / s, s / 4, (z.Y + y.Z) / s, (z.X - x.Z) / s);
        }
        var t = Math.Sqrt(1 + m22 - m00 - m11) * 2;
        return new((z.X + x.Z) / t, (z.Y + y.Z) / t, t / 4, (x.Y - y.X) / t);
    }
}

public struct double4x4(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24,
    double m31, double m32, double m33, double m34, double m41, double m42, double m43, double m44)
{
    public double M11 = m11, M12 = m12, M13 = m13, M14 = m14, M21 = m21, M22 = m22, M23 = m23, M24 = m24,
        M31 = m31, M32 = m32, M33 = m33, M34 = m34, M41 = m41, M42 = m42, M43 = m43, M44 = m44;
}

public static class QuaternionEx
{
    /// <summary>Rotations about X, then Y, then Z, by the angles in radians.</summary>
    public static doubleQuat CreateFromXyzRadians(double3 r) =>
        doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), r.Z)
        * doubleQuat.CreateFromAxisAngle(new double3(0, 1, 0), r.Y)
        * doubleQuat.CreateFromAxisAngle(new double3(1, 0, 0), r.X);
}

public static class Double3Ex
{
    public static double3 Transform(double3 v, doubleQuat q) => v.Transform(q);
    public static double3 Normalized(double3 v) => double3.Normalize(v);
    public static double3 FromBepu(Vector3 v) => new(v.X, v.Y, v.Z);
}
