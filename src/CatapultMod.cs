/*
 * Entry point the mod host calls: after all mods load it applies the Harmony patches in the
 * assembly, each GUI frame it draws the sled and collider windows, and each frame it ticks the
 * subsystems with the home body. It also serves two file requests, a list of points and a square
 * grid, polling each file at most once a second and sampling about 20 ms of terrain per frame, so
 * a large request is spread over many frames. A finished request writes raw float32 heights and a
 * JSON summary to the exports folder and deletes its request file. A failure logs, drops the
 * request and deletes the file as well.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Brutal.Numerics;
using KSA;
using StarMap.API;

namespace LaunchCatapult;

[StarMapMod]
public sealed class CatapultMod
{
    private static readonly string UserDir = Constants.DocumentsFolderPath;
    // A terrain request reads 'name lat0 lon0 half_m res_m'; the grid it asks for
    // is sampled a few milliseconds a frame and written to OutDir.
    private static readonly string RequestPath =
        Path.Combine(UserDir, "logs", "launchcatapult_terrain_request.txt");

    private static readonly string OutDir =
        Path.Combine(UserDir, "exports", "LaunchCatapult");

    /// <summary>
    /// A points request reads 'name file', the file holding latitude and longitude
    /// pairs as doubles; the height above sea level at each is written to OutDir.
    /// </summary>
    private static readonly string PointsPath =
        Path.Combine(UserDir, "logs", "launchcatapult_points_request.txt");

    private static string _pointsName = "";
    /// <summary>
    /// Latitude and longitude interleaved, so point k sits at 2k and 2k+1; null while no points
    /// request is in progress.
    /// </summary>
    private static double[]? _points;
    private static float[] _pointsAsl = Array.Empty<float>();
    /// <summary>
    /// Index of the next point to sample; sampling resumes here each frame.
    /// </summary>
    private static int _pointsNext;
    private static readonly Stopwatch _pointsTook = new();

    /// <summary>
    /// Shared clock behind both once-a-second polls.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double _nextPoll;
    /// <summary>
    /// The grid request in progress, or null while the request file is only being polled.
    /// </summary>
    private static Job? _job;
    private Harmony? _harmony;

    [StarMapAllModsLoaded]
    public void OnAllModsLoaded()
    {
        Log.Info($"LaunchCatapult {typeof(CatapultMod).Assembly.GetName().Version} loaded; " +
                 $"terrain requests are read from {RequestPath}");
        try
        {
            _harmony = new Harmony("launchcatapult");
            _harmony.PatchAll(typeof(CatapultMod).Assembly);
            foreach (var m in _harmony.GetPatchedMethods())
                Log.Info("patched " + m.DeclaringType?.Name + "." + m.Name);
        }
        catch (Exception e) { Log.Error($"patching failed: {e}"); }
    }

    // Each is logged once, the first time it runs.
    private static bool _frameSeen, _guiSeen;

    [StarMapAfterGui]
    public void AfterGui(double dt)
    {
        Perf.OnMainThread();
        if (!_guiSeen) { _guiSeen = true; Log.Info("first GUI frame"); }
        try { Sled.Gui(); ColliderView.Gui(dt); }
        catch (Exception e) { Log.Error($"catapult window failed: {e}"); }
    }

    [StarMapAfterOnFrame]
    public void AfterFrame(double t, double dt)
    {
        if (!_frameSeen)
        {
            _frameSeen = true;
            Log.Info("first frame; home body " + (Universe.CurrentSystem?.HomeBody?.GetType().Name ?? "none"));
        }
        // The subsystems run only while the home body is a Celestial, and before any request work
        // on this frame.
        if (Universe.CurrentSystem?.HomeBody is Celestial homeBody)
        {
            StaticSites.Tick(homeBody);
            Clutter.Tick(homeBody);
            Sled.Tick(homeBody);
            Runway.Tick(homeBody);
            Cape.Tick(homeBody);
            Lights.Tick(homeBody);
            ContactProbe.Drain(homeBody);
            TestRun.Tick(homeBody);
        }
        try
        {
            if (Universe.CurrentSystem?.HomeBody is Celestial pb) Points(pb);
        }
        catch (Exception e)
        {
            Log.Error($"reading the ground at points failed: {e}");
            _points = null;
            // The request file is removed so a bad request is not read again a second later.
            try { File.Delete(PointsPath); } catch { }
        }
        try
        {
            if (_job is null)
            {
                // A return here ends the frame, as nothing follows the grid work.
                if (Clock.Elapsed.TotalSeconds < _nextPoll) return;
                _nextPoll = Clock.Elapsed.TotalSeconds + 1.0;
                if (!File.Exists(RequestPath)) return;
                if (Universe.CurrentSystem?.HomeBody is not Celestial) return;
                _job = Read();
                if (_job is null) return;
                Log.Info($"terrain '{_job.Name}': {_job.N} x {_job.N} samples at {_job.Res:F0} m round " +
                         $"{_job.Lat0.ToString(CultureInfo.InvariantCulture)}, " +
                         $"{_job.Lon0.ToString(CultureInfo.InvariantCulture)}");
            }
            // A freshly read job starts sampling on the same frame it was read.
            Step(_job, (Celestial)Universe.CurrentSystem!.HomeBody);
        }
        catch (Exception e)
        {
            Log.Error($"terrain sampling failed: {e}");
            _job = null;
            try { File.Delete(RequestPath); } catch { }
        }
    }

    private static void Points(Celestial earth)
    {
        if (_points is null)
        {
            if (Clock.Elapsed.TotalSeconds < _pointsPoll) return;
            _pointsPoll = Clock.Elapsed.TotalSeconds + 1.0;
            if (!File.Exists(PointsPath)) return;
            // Splitting into at most two tokens keeps the rest of the text, spaces included, as
            // the file path, which is trimmed below.
            var t = File.ReadAllText(PointsPath).Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 2) throw new InvalidDataException("the points request needs: name file");
            var bytes = File.ReadAllBytes(t[1].Trim());
            _pointsName = t[0];
            // Rounds down to whole pairs of 8-byte doubles: 40 bytes hold 5 doubles, which make 2
            // pairs or 4 doubles, and the last 8 bytes are ignored.
            _points = new double[bytes.Length / 8 / 2 * 2];
            // BlockCopy takes the bytes in the machine's own byte order.
            Buffer.BlockCopy(bytes, 0, _points, 0, _points.Length * 8);
            _pointsAsl = new float[_points.Length / 2];
            _pointsNext = 0;
            _pointsTook.Restart();
            Log.Info($"ground at points '{_pointsName}': {_pointsAsl.Length} points");
        }
        var sw = Stopwatch.StartNew();
        // Batches of 256 points run until 20 ms have passed; the time is checked only between
        // batches, so a frame may run slightly over.
        while (_pointsNext < _pointsAsl.Length && sw.Elapsed.TotalMilliseconds < 20)
        {
            int done = 0;
            while (done++ < 256 && _pointsNext < _pointsAsl.Length)
            {
                var dir = earth.GetDirCcfFromLatLon(_points[2 * _pointsNext], _points[2 * _pointsNext + 1]);
                _pointsAsl[_pointsNext] = (float)(earth.GetTerrainHeightFromDirCcf(dir, true) - SeaLevelOffset(earth, dir));
                _pointsNext++;
            }
        }
        // An empty points file gives zero points and is written out at once.
        if (_pointsNext < _pointsAsl.Length) return;
        Directory.CreateDirectory(OutDir);
        WriteFloats(Path.Combine(OutDir, _pointsName + ".f32"), _pointsAsl);
        var c = CultureInfo.InvariantCulture;
        // The oblate_earth flag reports whether SeaLevelOffset bound OblateEarth's method. With
        // zero points it may not have been looked up yet, and then it reads false.
        File.WriteAllText(Path.Combine(OutDir, _pointsName + ".json"),
            $"{{\"name\": \"{_pointsName}\", \"points\": {_pointsAsl.Length}, " +
            $"\"mean_radius_m\": {earth.MeanRadius.ToString("R", c)}, " +
            $"\"oblate_earth\": {(_seaLevel is null ? "false" : "true")}, " +
            $"\"body\": \"{earth.Id}\", " +
            $"\"seconds\": {_pointsTook.Elapsed.TotalSeconds.ToString("F1", c)}, " +
            $"\"layout\": \"height above sea level per point, float32 metres\"}}",
            Encoding.UTF8);
        File.Delete(PointsPath);
        Log.Info($"ground at points '{_pointsName}' written to {OutDir}: {_pointsAsl.Length} points, " +
                 $"{_pointsTook.Elapsed.TotalSeconds:F0} s");
        // Clearing the points lets the next poll pick up a new request.
        _points = null;
    }

    private static double _pointsPoll;

    private static Job? Read()
    {
        var t = File.ReadAllText(RequestPath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A short request is logged and deleted here. A number that fails to parse throws instead,
        // and the caller's catch deletes the file.
        if (t.Length < 5)
        {
            Log.Error("terrain request needs: name lat0 lon0 half_m res_m");
            File.Delete(RequestPath);
            return null;
        }
        var c = CultureInfo.InvariantCulture;
        var j = new Job
        {
            Name = t[0],
            Lat0 = double.Parse(t[1], c),
            Lon0 = double.Parse(t[2], c),
            Half = double.Parse(t[3], c),
            Res = double.Parse(t[4], c),
        };
        // Cells a side: half 5000 m at res 100 m gives N = 100 and 10,000 samples.
        j.N = (int)Math.Round(2.0 * j.Half / j.Res);
        j.Asl = new float[j.N * j.N];
        j.Sphere = new float[j.N * j.N];
        return j;
    }

    private static void Step(Job j, Celestial earth)
    {
        // Longitude spacing uses the cosine of the centre latitude for the whole grid.
        var coslat = Math.Cos(j.Lat0 * Math.PI / 180.0);
        var sw = Stopwatch.StartNew();
        int total = j.N * j.N;
        while (j.Next < total && sw.Elapsed.TotalMilliseconds < 20)
        {
            int done = 0;
            while (done < 256 && j.Next < total)
            {
                // Next walks the grid row by row: gi is the row and gj the column.
                int gi = j.Next / j.N, gj = j.Next % j.N;
                // x runs north to south and y west to east, in metres from the centre. With half
                // 5000 and res 100, cell (0, 0) sits 4950 m north and 4950 m west, about 0.0445
                // degrees of latitude at 111320 m a degree.
                double x = j.Half - (gi + 0.5) * j.Res;
                double y = -j.Half + (gj + 0.5) * j.Res;
                double lat = j.Lat0 + x / 111320.0;
                double lon = j.Lon0 + y / (111320.0 * coslat);
                var dir = earth.GetDirCcfFromLatLon(lat, lon);
                double surface = earth.GetTerrainHeightFromDirCcf(dir, true);
                double asl = surface - SeaLevelOffset(earth, dir);
                // Sphere keeps the raw terrain height and Asl the same minus the sea-level offset;
                // min and max track Asl only.
                j.Sphere[j.Next] = (float)surface;
                j.Asl[j.Next] = (float)asl;
                if (asl < j.Min) j.Min = asl;
                if (asl > j.Max) j.Max = asl;
                done++;
                j.Next++;
            }
        }
        if (j.Next < total) return;
        Directory.CreateDirectory(OutDir);
        WriteFloats(Path.Combine(OutDir, j.Name + ".f32"), j.Asl);
        WriteFloats(Path.Combine(OutDir, j.Name + "_sphere.f32"), j.Sphere);
        var c = CultureInfo.InvariantCulture;
        var summary = "{" +
            $"\"name\": \"{j.Name}\", \"lat0\": {j.Lat0.ToString("R", c)}, \"lon0\": {j.Lon0.ToString("R", c)}, " +
            $"\"half\": {j.Half.ToString("R", c)}, \"res\": {j.Res.ToString("R", c)}, \"n\": {j.N}, " +
            $"\"min_asl_m\": {j.Min.ToString("F2", c)}, \"max_asl_m\": {j.Max.ToString("F2", c)}, " +
            $"\"mean_radius_m\": {earth.MeanRadius.ToString("R", c)}, " +
            $"\"oblate_earth\": {(_seaLevel is null ? "false" : "true")}, " +
            $"\"body\": \"{earth.Id}\", \"seconds\": {j.Took.Elapsed.TotalSeconds.ToString("F1", c)}, " +
            "\"layout\": \"row 0 north, column 0 west, cell centres, float32 metres\"}";
        File.WriteAllText(Path.Combine(OutDir, j.Name + ".json"), summary, Encoding.UTF8);
        // The request is deleted and the job cleared only once all three outputs are written.
        File.Delete(RequestPath);
        Log.Info($"terrain '{j.Name}' written to {OutDir}: {j.Min:F0} to {j.Max:F0} m above sea level, " +
                 $"{j.Took.Elapsed.TotalSeconds:F0} s");
        _job = null;
    }

    /// <summary>
    /// Four bytes per float in the machine's byte order, with no header, so the file size alone
    /// gives the count.
    /// </summary>
    private static void WriteFloats(string path, float[] data)
    {
        var bytes = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// OblateEarth's sea level over a direction, zero when that mod is absent. The
    /// class is bound once by reflection and not referenced, so this mod loads
    /// without it.
    /// </summary>
    internal static double SeaLevelOffset(Celestial body, double3 dirCcf)
    {
        // The lookup happens once, and the flag is set before the attempt, so a binding failure is
        // warned once and heights fall back to the mean sphere.
        if (!_seaLevelLooked)
        {
            _seaLevelLooked = true;
            try
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "OblateEarth")?.GetType("OblateEarth.SeaLevel");
                // An OffsetM that cannot be bound as a Func taking object and double3 and
                // returning double throws here and lands in the catch.
                _seaLevel = type?.GetMethod("OffsetM")?
                    .CreateDelegate<Func<object, double3, double>>();
                Log.Info(_seaLevel is not null
                    ? "OblateEarth found: heights are measured from its sea level"
                    : "OblateEarth not found: heights are measured from the mean sphere");
            }
            catch (Exception e) { Log.Warn("OblateEarth's sea level could not be bound: " + e.Message); }
        }
        return _seaLevel is null ? 0.0 : _seaLevel(body, dirCcf);
    }
    private static Func<object, double3, double>? _seaLevel;
    private static bool _seaLevelLooked;

    /// <summary>
    /// One grid request's settings, outputs and progress.
    /// </summary>
    private sealed class Job
    {
        public double Lat0, Lon0, Half, Res;
        public int N, Next;
        public string Name = "";
        public float[] Asl = Array.Empty<float>();
        public float[] Sphere = Array.Empty<float>();
        /// <summary>
        /// Started when the job is created in Read, so the reported seconds cover the whole run.
        /// </summary>
        public readonly Stopwatch Took = Stopwatch.StartNew();
        /// <summary>
        /// Start at the extremes so the first sample sets both.
        /// </summary>
        public double Min = double.MaxValue, Max = double.MinValue;
    }
}
