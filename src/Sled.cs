/*
 * The catapult: a sled on the launcher's guideway. Tick sets the guideway up once the launcher
 * site is placed, picks up the first craft near the loading end, runs it along the guideway at a
 * constant acceleration in sim time after a launch request and lets it go at the release point.
 * Gui draws the sled's window with its state, the Launch button, the view checkboxes and the
 * airfield report.
 */
using System;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// Carries a craft along the guideway of the launcher "LC_Catapult" and lets it go at the release
/// point.
/// </summary>
internal static class Sled
{
    const string LauncherKey = "LC_Catapult";
    /// <summary>Release point along the launcher's north axis, metres from the loading end.</summary>
    const double Release = 600;
    const double RunSeconds = 15;
    /// <summary>Constant acceleration that covers the guideway in RunSeconds: 2 × 600 / 15² = 5.33 m/s².</summary>
    const double Accel = 2 * Release / (RunSeconds * RunSeconds);
    const double CaptureRadius = 30;
    /// <summary>Height of the sled's top above the guideway underside, where the craft's lowest point rests.</summary>
    const double SledTop = 1.0;
    const double WatchSeconds = 20;

    static double3 _load, _along, _left, _up;
    static double _lift, _runStart = double.NaN, _watchUntil;
    static bool _launch, _released;

    public static Celestial? Earth { get; private set; }
    public static bool Ready => Earth != null;
    public static Vehicle? Held { get; private set; }
    public static Vehicle? Watched { get; private set; }

    /// <summary>The loading end's latitude and longitude in degrees.</summary>
    public static (double lat, double lon) SiteLatLon()
    {
        var n = double3.Normalize(_load);
        return (Math.Asin(n.Z) * 180 / Math.PI, Math.Atan2(n.Y, n.X) * 180 / Math.PI);
    }

    public static void RequestLaunch()
    {
        if (Held == null) { Log.Info("sled: launch requested with no craft held; dropped"); return; }
        _launch = true;
    }

    /// <summary>(metres past the release, metres left, metres above the guideway underside).</summary>
    public static double3 TrackCoords(double3 ccf)
    {
        var d = ccf - _load;
        return new(double3.Dot(d, _along) - Release, double3.Dot(d, _left), double3.Dot(d, _up));
    }

    /// <summary>A direction in (along, left, up) components.</summary>
    public static double3 TrackDir(double3 dir) => new(double3.Dot(dir, _along), double3.Dot(dir, _left), double3.Dot(dir, _up));

    public static void Tick(Celestial earth)
    {
        try
        {
            if (!Ready && !SetUp(earth)) return;
            var now = Universe.GetNextSimStep().NextTime.Seconds();
            if (Watched != null && Held == null && now > _watchUntil) Watched = null;
            if (Held == null)
            {
                Held = Vehicle.All.FirstOrDefault(v => (v.PositionCcf - _load).Length() < CaptureRadius);
                if (Held == null) return;
                Watched = Held;
                _released = false;
                _lift = -Held.Parts.ComputeBoundingBoxAsmb().min.Z;
                Log.Info($"sled: picked up '{Held.Id}' at the loading end");
            }
            if (_launch && double.IsNaN(_runStart))
            {
                _launch = false;
                _runStart = now;
                Log.Info($"sled: launch of '{Held.Id}', {Accel:F2} m/s² over {Release:F0} m");
            }
            var t = double.IsNaN(_runStart) ? 0 : now - _runStart;
            var s = Math.Min(0.5 * Accel * t * t, Release);
            var speed = s >= Release ? Math.Sqrt(2 * Accel * Release) : Accel * t;
            Held.SetStateCcf(_load + _along * s + _up * (SledTop + _lift), _along * speed,
                doubleQuat.CreateFromAxes(_along, _left, _up));
            if (s < Release) return;
            Log.Info($"sled: released '{Held.Id}' at {speed:F1} m/s; the sled goes back to the loading end");
            Held = null;
            _released = true;
            _runStart = double.NaN;
            _watchUntil = now + WatchSeconds;
        }
        catch (Exception e) { Log.Error($"sled failed: {e}"); Held = null; _runStart = double.NaN; }
    }

    /// <summary>Sets the guideway up in the launcher's axes; false while the launcher is not placed.</summary>
    static bool SetUp(Celestial earth)
    {
        var site = StaticSites.Placed.FirstOrDefault(l => l.Key == LauncherKey);
        if (site?.GetStaticObject() is not { } asset) return false;
        double3 up = default, east = default, north = default;
        site.GetAxesCcf(ref up, ref east, ref north);
        // The ground point raised by the asset's ground offset, as Cape does.
        _load = site.ForwardCcf * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(site.ForwardCcf, true))
                + up * asset.GroundOffset;
        (_along, _up) = (north, up);
        _left = double3.Cross(up, north);
        Earth = earth;
        var (lat, lon) = SiteLatLon();
        Log.Info($"sled: guideway set up at {lat:F6}, {lon:F6}, {Release:F0} m north to the release");
        return true;
    }

    public static void Gui()
    {
        if (!ImGui.Begin("Launch catapult")) { ImGui.End(); return; }
        var runT = Universe.GetNextSimStep().NextTime.Seconds() - _runStart;
        ImGui.Text(!Ready ? "no launcher placed"
            : Held == null ? (_released ? "released; waiting for a craft" : "waiting for a craft")
            : double.IsNaN(_runStart) ? $"holding '{Held.Id}'"
            : $"running: {Accel * runT:F1} m/s, {Release - 0.5 * Accel * runT * runT:F0} m to the release");
        if (Held != null && double.IsNaN(_runStart) && ImGui.Button("Launch")) RequestLaunch();
        ImGui.Checkbox("Colliders", ref ColliderView.On);
        var ghost = EditorGhost.On;
        if (ImGui.Checkbox("Editor ghost", ref ghost)) EditorGhost.On = ghost;
        if (Runway.Ends is { } e) ImGui.Text($"{Runway.SiteId}: {(e.to - e.from).Length():F0} m");
        foreach (var s in Runway.Strips) ImGui.Text($"{s.name}: {(s.b - s.a).Length():F0} m");
        EditorGhost.Draw();
        ImGui.End();
    }
}
