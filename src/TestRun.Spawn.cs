/*
 * The test run's spawning and reporting: Spawn puts the test craft on the ground at a latitude and
 * longitude and makes it the controlled vehicle; Report logs one line on it in track coordinates.
 */
using System;
using KSA;

namespace LaunchCatapult;

internal static partial class TestRun
{
    static void Spawn(Celestial earth, double lat, double lon)
    {
        _vehicle = Vehicle.Spawn(_craft, earth, lat, lon)
                   ?? throw new InvalidOperationException($"the game has no craft '{_craft}'");
        Program.ControlledVehicle = _vehicle;
    }

    static void Report(Celestial earth, string what)
    {
        if (_vehicle is not { } v) { Log.Info($"TEST {what}: no craft"); return; }
        var p = Sled.TrackCoords(v.PositionCcf);
        var ground = v.PositionCcf.Length() - earth.MeanRadius - earth.GetTerrainHeightFromDirCcf(v.PositionCcf, true);
        Log.Info($"TEST {what}: {p.X:F1} m past the release, {p.Y:F2} m left, {p.Z:F2} m up; " +
                 $"{v.GetSurfaceSpeed():F1} m/s, {ground:F1} m above the ground, {(Sled.Held == v ? "held" : "free")}");
    }
}
