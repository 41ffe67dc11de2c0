/*
 * Places launch sites read from two text files on the home body as launch-pad landmarks, and draws
 * the nearby ones while the body itself is reported as not visible. StaticSites.Tick has to run
 * before DrawHidden does anything, because Add is what sets _earth and fills Ours. Add also enters
 * each site in the body's location lookup and stores how far the game's ground lies from the
 * file's modelled height. TestRun is a state machine advanced once per Tick and started by a
 * request file. It warps to daylight, spawns a craft, waits for pickup, launches, watches the
 * flight and opens the editor, taking screenshots and timing each stage by wall clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// Places the launch sites listed in the mod's site files on Earth, and draws them while the body
/// itself is not drawn.
/// </summary>
internal static class StaticSites
{
    /// <summary>
    /// Landmarks added by Add, in file order; _fixed is indexed in parallel with this list.
    /// </summary>
    static readonly List<LandmarkReference> Ours = new();
    static bool _done;
    /// <summary>
    /// Cached body-fixed ground points, one per entry in Ours.
    /// </summary>
    static double3[] _fixed = Array.Empty<double3>();
    /// <summary>
    /// Stays null unless Add found the site file and the body is Earth, so DrawHidden returns at
    /// once.
    /// </summary>
    static Celestial? _earth;

    /// <summary>
    /// The sites we put in the world.
    /// </summary>
    internal static IReadOnlyList<LandmarkReference> Placed => Ours;

    /// <summary>
    /// Draws each site within reach of the camera at its own ground while its body is not drawn.
    /// </summary>
    public static void DrawHidden(IViewport viewport, int frameIndex)
    {
        // Each site passes two range tests and a visibility test, then gets a local-to-world
        // matrix built from its outward, east and north axes.
        var earth = _earth;
        if (earth == null || Ours.Count == 0) return;
        var camera = viewport.GetCamera();
        var ccf2cce = earth.GetCcf2Cce();
        // each site's ground point in the body-fixed frame, worked out once
        if (_fixed.Length != Ours.Count)
        {
            // The cache is rebuilt only when its length no longer matches Ours. In the shown code
            // Ours only grows, so adding a site triggers a rebuild.
            _fixed = new double3[Ours.Count];
            for (var k = 0; k < _fixed.Length; k++)
            {
                var lm = Ours[k];
                // Direction times (mean radius + terrain height): a radius of 1000 and a height of
                // 3 put the point 1003 along the site's unit direction.
                _fixed[k] = lm.ForwardCcf * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(lm.ForwardCcf, true));
            }
        }
        // The camera is moved into the same body-fixed frame, ecliptic to CCE to CCF, so its
        // distance to _fixed is meaningful.
        var cam = earth.GetPositionCceFromEcl(camera.PositionEcl).Transform(earth.GetCce2Ccf());
        for (var i = 0; i < Ours.Count; i++)
        {
            // Compares squared lengths so no square root is taken; a site farther than 160000 is
            // skipped before any other work.
            if ((cam - _fixed[i]).LengthSquared() > MaxRange2) continue;
            var lm = Ours[i];
            var site = lm.GetStaticObject();
            if (site == null) continue;
            var up = lm.ForwardCcf.Transform(ccf2cce);
            // only when the body goes undrawn
            if (camera.IsVisibleTo(up, earth)) continue;
            // The surface point is made camera-relative, then checked against the tighter
            // DrawnRange.
            var sea = camera.EclToEgo(earth.GetSurfacePositionEclFromCce(up, true));
            if (sea.Length() > DrawnRange) continue;
            double3 uc = default, ec = default, nc = default;
            lm.GetAxesCcf(ref uc, ref ec, ref nc);
            var outward = uc.Transform(ccf2cce);
            var east = ec.Transform(ccf2cce);
            var north = nc.Transform(ccf2cce);
            sea += outward * site.GroundOffset;
            // The first three rows carry the outward, east and north axes and the last row the
            // camera-relative position.
            double4x4 ltw = new(outward.X, outward.Y, outward.Z, 0, east.X, east.Y, east.Z, 0, north.X, north.Y, north.Z, 0,
                sea.X, sea.Y, sea.Z, 1);
            site.UpdateRenderData(viewport, frameIndex, ref ltw);
        }
    }

    /// <summary>
    /// Joins DrawHidden to every rendered view, as Lights joins its own work.
    /// </summary>
    [HarmonyPatch(typeof(Universe), nameof(Universe.UpdateRenderData))]
    private static class EachView
    {
        [HarmonyPostfix]
        private static void Postfix(IViewport viewport, int frameIndex) => DrawHidden(viewport, frameIndex);
    }

    /// <summary>
    /// Stored squared, 2.56e10, for the squared-distance test in DrawHidden.
    /// </summary>
    const double MaxRange2 = 160000.0 * 160000.0;

    /// <summary>
    /// Limit on the distance from the camera to the site's surface point, applied after the coarser
    /// MaxRange2 cull.
    /// </summary>
    const double DrawnRange = 150000.0;

    /// <summary>
    /// Places the sites once, the first time it is called.
    /// </summary>
    public static void Tick(Celestial earth)
    {
        // _done is set before Add runs, so a throwing Add is logged once and never retried.
        if (_done) return;
        _done = true;
        try { Add(earth); }
        catch (Exception e)
        {
            Log.Error($"static sites failed: {e}");
        }
    }

    /// <summary>
    /// Reads the site files and adds each listed site to the body as a launch pad, logging how far the
    /// game's ground lies from the modelled ground.
    /// </summary>
    private static void Add(Celestial earth)
    {
        // Without the site file or an Earth body nothing is placed and _earth stays null.
        var file = FindFile("LaunchCatapultSites.txt");
        if (file == null)
        {
            Log.Info("no LaunchCatapultSites.txt beside the mod: no static objects placed");
            return;
        }
        if (earth.Id != "Earth")
        {
            Log.Warn("the home body is '" + earth.Id + "', not Earth: no static objects placed");
            return;
        }
        _earth = earth;
        var body = earth.BodyTemplate;
        // ResolveStaticObject is found by reflection, public or not; if it is absent, no site is
        // placed.
        var resolve = typeof(LocationReference).GetMethod("ResolveStaticObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (resolve == null)
        {
            Log.Error("LocationReference.ResolveStaticObject not found: the game changed, nothing placed");
            return;
        }
        // The invariant culture makes '.' the decimal point whatever the system locale.
        var invariant = CultureInfo.InvariantCulture;
        var placed = 0;
        var missing = 0;
        // worst keeps the signed offset of largest magnitude, and cumulative the sum used for the
        // mean.
        double worst = 0, cumulative = 0, worstError = 0;
        var worstId = "";
        // ours first; what Cape Canaveral adds by the same principle is listed after them
        var capeList = FindFile("LaunchCatapultCapeSites.txt");
        // The Cape file is optional and its lines come after ours, so when both files list a key
        // the earlier line wins through the duplicate check below.
        var lines = capeList != null ? File.ReadAllLines(capeList) : Array.Empty<string>();
        foreach (var raw in File.ReadAllLines(file).Concat(lines))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // Splits on any whitespace, collapsing runs, so columns may be aligned with spaces or
            // tabs.
            var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // id, latitude, longitude, and the ground height the model gives there
            if (p.Length < 4) continue;
            // Fields past the fourth are ignored. A malformed number makes double.Parse throw,
            // which ends Add for all remaining lines; sites already added stay, and Tick logs the
            // error.
            var id = p[0];
            double lat = double.Parse(p[1], invariant), lon = double.Parse(p[2], invariant),
                modelHere = double.Parse(p[3], invariant);
            var key = KeyOf(id);
            // A key already among the body's locations, from game data or an earlier line, is
            // skipped.
            if (body.Locations.Any(l => l.Key == key)) continue;
            var lm = new LandmarkReference
            {
                Key = key,
                IsLaunchPad = true,
                StaticObjectReference = Ref(id),
                Latitude = new RadianReference { Degrees = lat },
                Longitude = new RadianReference { Degrees = lon }
            };
            lm.OnDataLoad(body.Mod);
            // Resolution runs on the new landmark; if it yields no static object, the line counts
            // as missing and nothing is added.
            resolve.Invoke(lm, null);
            if (lm.GetStaticObject() == null)
            {
                missing++;
                Log.Warn("static object '" + id + "' is not loaded (is it in LaunchCatapultAssets.xml or LaunchCatapultCape.xml, and that file in mod.toml?)");
                continue;
            }
            // Each site goes into three places: the body's list, the body's lookup dictionary and
            // Ours.
            body.Locations.Add(lm);
            Register(body, lm);
            Ours.Add(lm);
            placed++;
            var dir = earth.GetDirCcfFromLatLon(lat, lon);
            // Game ground is the terrain height minus the sea-level offset; game 12.5 against a
            // modelled 10.0 gives an offset of +2.5.
            var gameHere = earth.GetTerrainHeightFromDirCcf(dir, true) - CatapultMod.SeaLevelOffset(earth, dir);
            var offset = gameHere - modelHere;
            var underneath = earth.GetTerrainHeightFromDirCcf(dir, true) - CatapultMod.SeaLevelOffset(earth, dir);
            // the difference between what the colliders sit on and what the body draws
            worstError = Math.Max(worstError, Math.Abs(underneath - gameHere));
            // Stored negated, so the +2.5 example becomes a GroundOffset of -2.5.
            lm.GetStaticObject()!.Template.GroundOffset = new DistanceReference(-offset);
            cumulative += offset;
            // The strict comparison keeps the first site when two share the same largest
            // magnitude.
            if (Math.Abs(offset) > Math.Abs(worst)) { worst = offset; worstId = id; }
            Log.Info($"placed {id} at {lat.ToString("F6", invariant)}, {lon.ToString("F6", invariant)}: game ground {gameHere:F2} m, " +
                $"modelled {modelHere:F2} m, difference {offset:+0.00;-0.00} m");
        }
        // The mean and worst figures are left out when nothing was placed, so there is no division
        // by zero.
        Log.Info($"static sites: {placed} placed, {missing} missing" +
            (placed > 0
                ? $"; ground against the model: mean {cumulative / placed:+0.00;-0.00} m, worst {worst:+0.00;-0.00} m at {worstId}; " +
                  $"colliders sit on the raw ground, up to {worstError:F2} m from the drawn ground"
                : ""));
    }

    /// <summary>
    /// Where our files are: beside the mod.toml while the game runs, or the installed mod's own folder.
    /// </summary>
    public static string? FindFile(string name)
    {
        // When mod.toml lies beside the assembly, only that folder is searched; otherwise
        // Documents/mods/LaunchCatapult is tried after it. The first existing file wins, and null
        // means none was found.
        var here = Path.GetDirectoryName(typeof(StaticSites).Assembly.Location);
        var dirs = !string.IsNullOrEmpty(here) && File.Exists(Path.Combine(here, "mod.toml"))
            ? new[] { here }
            : new[] { here, Path.Combine(Constants.DocumentsFolderPath, "mods", "LaunchCatapult") };
        foreach (var dir in dirs)
        {
            // GetDirectoryName may give null or empty; such a folder is passed over.
            if (string.IsNullOrEmpty(dir)) continue;
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// A reference to the static object template with the given id.
    /// </summary>
    public static DataReference<StaticObjectTemplate> Ref(string id) => new()
    {
        Ref = id,
        Value = StaticObject.Find(id)?.Template
    };

    /// <summary>
    /// The body's template finds its locations through a lookup dictionary built once, so a site added
    /// later is entered in that dictionary here.
    /// </summary>
    public static void Register(CelestialTemplate template, LocationReference lm)
    {
        // The key is the KeyHash of the location key, and indexer assignment overwrites any entry
        // with the same hash. Any failure only warns, and the site stays in the body's location
        // list.
        try
        {
            var lookup = typeof(CelestialTemplate).GetField("_locationLookup", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(template) as Dictionary<KeyHash, LocationReference>;
            if (lookup != null) lookup[KeyHash.Make(lm.Key.AsSpan())] = lm;
            else Log.Warn($"could not reach the body's location lookup; '{lm.Key}' may not launch from the menu");
        }
        catch (Exception e)
        {
            Log.Warn($"could not enter '{lm.Key}' in the body's location lookup: {e.Message}");
        }
    }

    /// <summary>
    /// The location key for a site id: an id with the LC_ prefix is used as it is, in any other each
    /// underscore becomes a space.
    /// </summary>
    public static string KeyOf(string id) => id.StartsWith("LC_", StringComparison.Ordinal) ? id : id.Replace('_', ' ');

    /// <summary>
    /// Resolves the location's static object; true when it is found.
    /// </summary>
    public static bool Resolve(LocationReference lm)
    {
        // The method is looked up on every call; if it is absent, ?. skips the invoke and the
        // result rests on whatever GetStaticObject already returns.
        typeof(LocationReference).GetMethod("ResolveStaticObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(lm, null);
        return lm.GetStaticObject() != null;
    }
}

/// <summary>
/// A scripted test of the catapult, started by a request file.
/// </summary>
internal static partial class TestRun
{
    /// <summary>
    /// The request the test reads and clears, written by hand to the Documents folder while the game is
    /// open. Its words: the craft name, then optionally "manual" or "colliders".
    /// </summary>
    static readonly string RequestPath = Path.Combine(Constants.DocumentsFolderPath, "logs", "launchcatapult_test.txt");
    /// <summary>
    /// Starts Idle; only a request file read on the first Tick moves it on.
    /// </summary>
    static Stage _stage = Stage.Idle;
    /// <summary>
    /// Used when the request file holds no words.
    /// </summary>
    static string _craft = "CatapultTestRocket";
    /// <summary>
    /// Every stage time in Step is wall-clock seconds from this stopwatch, started when the request
    /// is read, not simulation time.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch Wall = new();
    /// <summary>
    /// The request file is looked for once only, so a file written after the first Tick is never
    /// seen.
    /// </summary>
    static bool _checked;
    /// <summary>
    /// _mark is the wall time a stage began or may next act; _nextLog is the next whole second to
    /// report at.
    /// </summary>
    static double _mark, _nextLog;
    /// <summary>
    /// The shot count doubles as progress within Hold and Editor, so each shot is taken only once.
    /// </summary>
    static int _shots;
    static int _editorShots;
    /// <summary>
    /// Simulation time in seconds that the last one-hour warp aims for.
    /// </summary>
    static double _warpTo;
    // "manual" in the request leaves the launch to the player
    static bool _manual;
    static Vehicle? _vehicle;

    public static void Tick(Celestial earth)
    {
        if (!_checked)
        {
            _checked = true;
            if (!File.Exists(RequestPath)) return;
            var words = File.ReadAllText(RequestPath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 0) _craft = words[0];
            _manual = words.Contains("manual");
            if (words.Contains("colliders")) ColliderView.On = true;
            // The request is deleted after reading so it does not start the test again later.
            File.Delete(RequestPath);
            _stage = Stage.Daylight;
            Wall.Start();
            Log.Info("TEST requested with craft '" + _craft + "'");
        }
        if (_stage is Stage.Idle or Stage.Done) return;
        try { Step(earth); }
        catch (Exception e)
        {
            // Any exception from a stage, the timeouts included, ends the test with TEST END.
            Log.Error($"TEST failed: {e}");
            Log.Info("TEST END");
            _stage = Stage.Done;
        }
    }

    /// <summary>
    /// Takes a screenshot through the game's console and logs what it shows.
    /// </summary>
    static void Shot(string what)
    {
        Program.TerminalInterface.Execute("screenshot 1 ui");
        Log.Info($"TEST screenshot {++_shots}: {what}");
    }

    private enum Stage { Idle, Daylight, Spawn, WaitPickup, Hold, Run, Fly, Editor, Done }

    static void Step(Celestial earth)
    {
        var t = Wall.Elapsed.TotalSeconds;
        switch (_stage)
        {
            case Stage.Daylight:
                // Daylight waits for the sled to be ready, at least 5 s after the start, and the
                // one-second recheck mark.
                if (!Sled.Ready || t < 5 || t < _mark) return;
                var elevation = SunElevationDeg(earth);
                var now = Universe.GetNextSimStep().NextTime;
                // The sun must be at least 40 degrees up, and any warp still running must have
                // reached its target.
                if (elevation >= 40.0 && now.Seconds() >= _warpTo)
                {
                    Log.Info($"TEST sun {elevation:F0} deg above the horizon at the site");
                    _stage = Stage.Spawn;
                    _mark = t + 5;
                    break;
                }
                // warp an hour at a time, once the last warp has arrived
                if (now.Seconds() >= _warpTo)
                {
                    // Warps again only after the previous target time has passed, so warps never
                    // stack.
                    _warpTo = now.Seconds() + 3600;
                    Universe.AutoWarpTo(now + 3600.0, 0.0, false);
                    Log.Info($"TEST sun {elevation:F0} deg: warping an hour");
                }
                _mark = t + 1.0;
                break;
            case Stage.Spawn:
                if (t < _mark) return;
                var (lat, lon) = Sled.SiteLatLon();
                Spawn(earth, lat, lon);
                Log.Info($"TEST spawned '{_craft}' at {lat:F6}, {lon:F6}");
                _stage = Stage.WaitPickup;
                // The mark is reset so the 60 s pickup timeout counts from the spawn.
                _mark = t;
                break;
            case Stage.WaitPickup:
                if (Sled.Held != null)
                {
                    _vehicle = Sled.Held;
                    Log.Info($"TEST picked up after {t - _mark:F1} s");
                    _stage = Stage.Hold;
                    _mark = t;
                    break;
                }
                if (t - _mark > 60) throw new TimeoutException("the sled never picked the craft up");
                break;
            case Stage.Hold:
                // One shot after 6 s; the _shots == 0 test keeps it from repeating.
                if (t - _mark > 6 && _shots == 0) Shot("held on the sled");
                if (_manual)
                {
                    // waiting is the point in this case, so nothing timed out
                    if (t - _mark > 7) { Log.Info("TEST manual: craft on the sled, waiting for the player to press Launch"); Log.Info("TEST END"); _stage = Stage.Done; }
                }
                else if (t - _mark > 9)
                {
                    // Without "manual", launch is pressed after 9 s, after the 6 s shot.
                    Sled.RequestLaunch();
                    Log.Info("TEST launch pressed");
                    _stage = Stage.Run;
                    _mark = t;
                    _nextLog = 0;
                }
                break;
            case Stage.Run:
                // Reports once per wall second, with screenshots when the whole-second counter
                // reaches 4, 10 and 15.
                if (t - _mark >= _nextLog)
                {
                    Report(earth, $"run t={t - _mark:F1}");
                    if (_nextLog is 4 or 10 or 15) Shot($"run at {_nextLog:F0} s");
                    _nextLog += 1;
                }
                // Release is seen when the sled no longer holds a craft; 90 s without it is a
                // timeout.
                if (Sled.Held == null)
                {
                    Log.Info($"TEST released after {t - _mark:F1} s of wall time");
                    _stage = Stage.Fly;
                    _mark = t;
                    _nextLog = 0;
                    break;
                }
                if (t - _mark > 90) throw new TimeoutException("the run never released");
                break;
            case Stage.Fly:
                if (t - _mark >= _nextLog)
                {
                    Report(earth, $"flight t={t - _mark:F0}");
                    // Flight shots at 1 and 8 s; after 20 s the vehicle editor is opened.
                    if (_nextLog is 1 or 8) Shot($"flight at {_nextLog:F0} s");
                    _nextLog += 1;
                }
                if (t - _mark > 20)
                {
                    Program.EditorFlag = true;
                    // Baseline shot count; each Editor step is chosen by how many shots have been
                    // taken since.
                    _editorShots = _shots;
                    Log.Info("TEST opening the vehicle editor");
                    _stage = Stage.Editor;
                    _mark = t;
                }
                break;
            // Each pass runs one branch: at 6 s a shot with the ghost shown, then it is hidden; at
            // 8 s a shot with it hidden, then it is shown again; at 9 s the end; at 30 s a
            // timeout.
            case Stage.Editor:
                // shown, then hidden, so the ghost's drawing in the editor is judged by eye
                if (t - _mark > 6 && _shots == _editorShots) { Log.Info("TEST editor sled on: " + EditorGhost.StatusLine); Shot("vehicle editor, sled shown"); EditorGhost.On = false; }
                else if (t - _mark > 8 && _shots == _editorShots + 1) { Shot("vehicle editor, sled hidden"); EditorGhost.On = true; }
                else if (t - _mark > 9 && _shots == _editorShots + 2) { Log.Info("TEST END"); _stage = Stage.Done; }
                else if (t - _mark > 30) throw new TimeoutException("the vehicle editor step never finished");
                break;
        }
    }

    /// <summary>
    /// Asin of the dot product of the site's up vector and the unit direction to the sun; a dot of
    /// 0.643 gives about 40 degrees. The clamp keeps rounding from passing ±1, and with no sun 90
    /// is returned, so Daylight passes at once.
    /// </summary>
    static double SunElevationDeg(Celestial earth)
    {
        // the sun of the site's world
        var sun = Universe.WorldSun;
        if (sun == null) return 90;
        var (lat, lon) = Sled.SiteLatLon();
        var up = earth.GetDirCcfFromLatLon(lat, lon).Transform(earth.GetCcf2Cce());
        var toSun = double3.Normalize(earth.GetPositionCceFromEcl(sun.GetPositionEcl()));
        return Math.Asin(Math.Clamp(double3.Dot(up, toSun), -1, 1)) * 180.0 / Math.PI;
    }
}
