// Stand-in for the OblateEarth mod: sea level on an ellipsoid with the Earth's flattening, against
// the body's mean sphere.
using Brutal.Numerics;
using KSA;

namespace OblateEarth;

public static class SeaLevel
{
    const double Flattening = 1 / 298.257223563;

    /// <summary>Sea level above the mean radius along a unit body-fixed direction, in metres.</summary>
    public static double OffsetM(object body, double3 dirCcf)
    {
        var r = ((Celestial)body).MeanRadius;
        // Equatorial radius a and polar radius b, with the ellipsoid's volume equal to the sphere's.
        var a = r / Math.Cbrt(1 - Flattening);
        var b = a * (1 - Flattening);
        double s = dirCcf.Z, c2 = dirCcf.X * dirCcf.X + dirCcf.Y * dirCcf.Y;
        return a * b / Math.Sqrt(b * b * c2 + a * a * s * s) - r;
    }
}
