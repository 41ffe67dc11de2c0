/*
 * Places launch spots and runways on Earth once, from two text files. Tick allows a single
 * attempt. Add reads the spawn file, matches each row to a placed static site, turns its heading
 * into a direction on the local horizon and passes the point and axes to Runway.AddSpot. It then
 * calls AddRunways, which converts each strip's two ends to body-fixed points for Runway.AddStrip.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brutal.Numerics;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// Launch sites on Earth where a new craft is laid on its wheels, read once from
/// LaunchCatapultCapeSpawns.txt, one site a row, its name and its heading in
/// degrees:
///
///     eroded  270.0
///
/// followed by the runways in LaunchCatapultCapeRunways.txt, which are handed to
/// the automatic landing.
/// </summary>
internal static class Cape
{
    private static bool _done;

    public static void Tick(Celestial earth)
    {
        if (_done) return;
        // The flag is set before the attempt, so a throw is logged once and is not retried on
        // later frames.
        _done = true;
        try { Add(earth); } catch (Exception e) { Log.Error($"cape: launch sites failed: {e}"); }
    }

    private static void Add(Celestial earth)
    {
        var path = StaticSites.FindFile("LaunchCatapultCapeSpawns.txt");
        // Without the spawn file, or on a body other than Earth, nothing is placed, and the
        // runways are skipped too, since AddRunways is only called at the end of Add.
        if (path is null || earth.Id != "Earth") return;
        var culture = CultureInfo.InvariantCulture;
        int placed = 0, missing = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 2) continue;
            // A heading that fails to parse throws out of Add, so later rows and the runways are
            // not read.
            var site = StaticSites.Placed.FirstOrDefault(l => l.Key == StaticSites.KeyOf(t[0]));
            if (site?.GetStaticObject() is not { } asset)
            {
                missing++;
                Log.Warn($"cape: launch site '{t[0]}' is not placed (is it in LaunchCatapultCapeSites.txt and LaunchCatapultCape.xml?)");
                continue;
            }
            // The heading is in degrees, clockwise from north.
            var heading = double.Parse(t[1], culture) * Math.PI / 180.0;
            double3 up = default, east = default, north = default;
            site.GetAxesCcf(ref up, ref east, ref north);
            // The site's direction is scaled to the mean radius plus the terrain height there,
            // then lifted along the local up by the asset's ground offset.
            var spot = site.ForwardCcf
                * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(site.ForwardCcf, true))
                + up * asset.GroundOffset;
            // A heading of 270 degrees gives cos 0 and sin -1, so ahead points east negated, which
            // is west.
            var ahead = double3.Normalize(north * Math.Cos(heading) + east * Math.Sin(heading));
            Runway.AddSpot(earth, spot, ahead, up);
            placed++;
        }
        Log.Info($"cape: {placed} launch sites where a new craft is laid on its wheels, {missing} missing");
        AddRunways(earth);
    }

    /// <summary>
    /// The strips the automatic landing is handed.
    ///
    /// One strip a row, its name with underscores standing for spaces, then its
    /// two ends in latitude, longitude and height above sea level:
    ///
    ///     KSC_23  28.6200 -80.5900 88   28.6300 -80.5700 88
    /// </summary>
    private static void AddRunways(Celestial earth)
    {
        var path = StaticSites.FindFile("LaunchCatapultCapeRunways.txt");
        if (path is null) return;
        var inv = CultureInfo.InvariantCulture;
        double3 At(double latDeg, double lonDeg, double h)
        {
            var dir = earth.GetDirCcfFromLatLon(latDeg, lonDeg);
            // Heights in the file are above sea level, so the OblateEarth offset is added to the
            // mean radius; without that mod the offset is zero.
            return dir * (earth.MeanRadius + h + CatapultMod.SeaLevelOffset(earth, dir));
        }
        int handed = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            double D(int i) => double.Parse(t[i], inv);
            // Rows with fewer than seven tokens are skipped; D is only called after this check.
            if (t.Length < 7) continue;
            Runway.AddStrip(t[0].Replace('_', ' '), earth, At(D(1), D(2), D(3)), At(D(4), D(5), D(6)));
            handed++;
        }
        Log.Info($"cape: {handed} runways handed to the automatic landing");
    }
}
