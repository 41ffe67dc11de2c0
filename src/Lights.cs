/*
 * Loads the lamp lists once and, for every rendered view, lights the placed sites at night. Tick
 * runs first: it retries the bridge registration and, once sites are placed, calls Load, which
 * fills Sites and sets _earth. Until then the Harmony postfix on Universe.UpdateRenderData returns
 * early. After that it calls Frame, which turns the Sun's angle into a level and submits real
 * lights for every view. For the main view only, it also adds glows to LightPoints. Command reads
 * and writes the Tune fields through reflection, and reports the counters that Frame and Load
 * leave in the static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using KSA.Rendering.Lighting;
using StarMap.API;

namespace LaunchCatapult;

/// <summary>Lights at night for the placed sites. The lamp lists come from text files beside
/// the mod. Each lamp is drawn as a glow through LightPoints. Close up, the lamps that have
/// strength also become real KSA lights. Farther out, each group of floods becomes one real
/// light.
///
/// Each line of a lamp list reads "name kind colour x y z dx dy dz size a b [runway]". The
/// position and the direction are in the site's own axes.</summary>
internal static class Lights
{
    /// <summary>The settings that the lights command reads and changes.</summary>
    public static class Tune
    {
        /// <summary>Force below 0 means the Sun decides. Otherwise Force is the level itself,
        /// from 0 (off) to 1 (on). When the Sun decides, the lights fade in as the Sun drops
        /// from OnBelowDeg to FullBelowDeg degrees above the site's horizon.</summary>
        public static float Force = -1, OnBelowDeg = 4, FullBelowDeg = -1;
        /// <summary>
        /// Gain scales every glow, EyeComp is the power applied to the exposure ratio in Frame, and
        /// MinPx is passed through as the last argument of LightPoints.Add.
        /// </summary>
        public static float Gain = 40, EyeComp = 1, MinPx = 2;
        /// <summary>
        /// Per class, a glow keeps full area up to this distance and then falls as the square of
        /// reach over distance: a taxi lamp (450) seen from 900 m gets 0.25.
        /// </summary>
        public static float RunwayReach = 2200, TaxiReach = 450, ObstacleReach = 1400,
            FloodReach = 3000, LampReach = 500, BeaconReach = 8000;
        /// <summary>
        /// Passed as the brightness argument of LightPoints.Add; the flood values are further
        /// scaled by Size / 0.47.
        /// </summary>
        public static float RunwayGlow = 0.5f, TaxiGlow = 0.3f, ObstacleGlow = 1,
            FloodGlow = 1.8f, LampGlow = 0.5f, BeaconGlow = 2.5f;
        /// <summary>
        /// Group lights fade in between 0.7 and 1 times RealRange (630 to 900 m) and fade out
        /// between 0.7 and 1 times FarRange. RealMax caps the near real lights per view and is
        /// truncated to an int.
        /// </summary>
        public static float RealRange = 900, RealMax = 96, FarRange = 12000;
        /// <summary>
        /// LightScale multiplies the strength of every real light, RangeScale their range, and
        /// FarScale the group lights only.
        /// </summary>
        public static float LightScale = 1, RangeScale = 1, FarScale = 0.6f;
    }

    /// <summary>
    /// Class picks the reach and glow pair that Frame uses for a lamp's glow.
    /// </summary>
    private enum Class : byte { Runway, Taxi, Obstacle, Flood, Lamp, Beacon }

    /// <summary>
    /// Parsed without regard to case from the second field; it picks the glow's aiming or flashing,
    /// and only Spot and Lamp get a strength.
    /// </summary>
    private enum Kind : byte { Omni, Dir, Spot, Lamp, Guard, Flash, Papi, Beacon }

    /// <summary>The lamp colours. LampColor is the colour of the real lights.</summary>
    private static readonly float3 White = new(1f, 0.95f, 0.84f),
        Red = new(1f, 0.06f, 0.03f), Green = new(0.08f, 1f, 0.3f),
        Yellow = new(1f, 0.72f, 0.06f), Blue = new(0.1f, 0.25f, 1f),
        LampColor = new(1f, 0.94f, 0.84f);

    /// <summary>
    /// One lamp. A and B depend on the kind: Guard uses A as a phase offset, Flash uses A as its
    /// period in seconds and B as a phase, and Papi uses A as its path angle and B as its side
    /// angle in degrees. Group stays -1 except for floods.
    /// </summary>
    private struct Lamp
    {
        public Kind Kind;
        public Class Class;
        public float3 Color;
        /// <summary>
        /// Frame maps X, Y and Z onto the site axes ax, ay and az; ground offset and group-light
        /// lift go along ax, and grouping uses Y and Z.
        /// </summary>
        public double3 Pos, Dir;
        public float Size, A, B, Bias;
        /// <summary>
        /// Strength stays 0 for kinds without a real light; Outer and Inner are cone angles in
        /// radians, set only for floods.
        /// </summary>
        public float Strength, Range, Outer, Inner;
        public int Group;
    }

    private sealed class Site
    {
        public required LandmarkReference Landmark;
        public required string Id;
        public Lamp[] Lights = [];
        public Group[] Groups = [];
    }

    /// <summary>The floods of a site, grouped by 120 m cells. Far away, a group becomes one
    /// real spot light above its centre, with the group's total strength. It fades in over
    /// the last part of RealRange. The group's own lights fade out over the same distance.</summary>
    private sealed class Group
    {
        public double3 Centre;
        public float Strength, Range;
        public double W;
        public readonly List<int> Members = [];
    }

    /// <summary>
    /// Filled once by Load and emptied when a frame throws.
    /// </summary>
    private static readonly List<Site> Sites = [];
    /// <summary>
    /// A single clock for all lamps, so that flashes of the same period and phase stay in step.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Tick(Celestial earth)
    {
        // The counter check passes on calls 1, 61, ..., 541, so the bridge is tried at most 10
        // times.
        if (!_bridgeDone && _bridgeTries++ < 600 && _bridgeTries % 60 == 1) Bridge();
        // _loaded is set before Load runs, so a Load that throws is not repeated.
        if (_loaded || StaticSites.Placed.Count == 0) return;
        _loaded = true;
        try { Load(earth); }
        catch (Exception e) { Log.Error($"lights failed to load: {e}"); }
    }

    /// <summary>
    /// Set at the end of Load; Frame does nothing while it is null.
    /// </summary>
    private static Celestial? _earth;
    private static bool _loaded;
    /// <summary>
    /// _total only grows in Load; _real and _far are reset and counted by the main view each frame.
    /// </summary>
    private static int _total, _real, _far;
    private static int _bridgeTries;
    private static bool _bridgeDone;

    private static void Load(Celestial earth)
    {
        // Two files can sit beside the mod: the main lamp list and the Cape's extras. With
        // neither of them there is nothing to light, so the log says so.
        var file = StaticSites.FindFile("LaunchCatapultLights.txt");
        var extras = StaticSites.FindFile("LaunchCatapultCapeLights.txt");
        if (file is null && extras is null) {
            Log.Info("no LaunchCatapultLights.txt or LaunchCatapultCapeLights.txt beside the mod: the lights stay dark (tools/make_ksa_lights.py and tools/make_cape_extras.py write them)");
            return;
        }
        // The invariant culture makes "1.5" parse the same in every locale.
        var inv = CultureInfo.InvariantCulture;
        // Keyed by the first field, so the main list and the extras for the same object merge into
        // one list, the main file's lamps first.
        var byObject = new Dictionary<string, List<Lamp>>(StringComparer.Ordinal);
        int bad = 0;
        var all = new List<string>();
        if (file is not null) all.AddRange(File.ReadAllLines(file));
        if (extras is not null) all.AddRange(File.ReadAllLines(extras));
        foreach (string raw in all) {
            string t = raw.Trim();
            if (t.Length == 0 || t[0] == '#') continue;
            // A null separator splits on any whitespace, and runs of spaces give no empty fields.
            string[] p = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A number that will not parse throws out of Load rather than counting as bad, and
            // Tick logs it.
            float f(int i) => float.Parse(p[i], inv);
            // Lines with fewer than 12 fields or an unknown kind are counted and skipped.
            if (p.Length < 12 || !Enum.TryParse(p[1], true, out Kind kind)) { bad++; continue; }
            var l = new Lamp {
                Kind = kind,
                Color = p[2] switch { "red" => Red, "green" => Green, "yellow" => Yellow, "blue" => Blue, _ => White },
                Pos = new double3(f(3), f(4), f(5)),
                Dir = new double3(f(6), f(7), f(8)),
                Size = f(9), A = f(10), B = f(11), Group = -1
            };
            // A lamp counts as a runway lamp by its site's name, or by an optional 13th
            // field that reads "runway".
            bool runway = p[0].StartsWith("LC_Airfield_Runway", StringComparison.Ordinal)
                          || (p.Length > 12 && p[12] == "runway");
            bool red = p[2] == "red";
            // The order of the cases matters: the kind cases come first, and a red lamp of size
            // 0.15 or more is an obstacle even on a runway. A red Omni of size 0.2 is Obstacle,
            // while one of size 0.1 on a runway is Runway.
            l.Class = kind switch
            {
                Kind.Spot => Class.Flood,
                Kind.Lamp => Class.Lamp,
                Kind.Beacon => Class.Beacon,
                Kind.Flash or Kind.Papi => Class.Runway,
                Kind.Guard => Class.Taxi,
                _ when red && l.Size >= 0.15f => Class.Obstacle,
                _ when runway => Class.Runway,
                _ when p[2] == "white" => Class.Lamp,
                _ => Class.Taxi,
            };
            // How far the glow is pulled off the fitting, toward the eye. Floods move 5 cm,
            // lamps 10 or 25 cm by their size, and all other lamps move in proportion to
            // their size.
            l.Bias = kind == Kind.Spot ? 0.05f
                : kind == Kind.Lamp ? (l.Size < 0.45f ? 0.1f : 0.25f)
                : l.Size * 0.62f + 0.03f;
            // Size 0.4 gives 5000 × 0.0256 = 128 and a range of 6 × √128 ≈ 67.9. Size 0.6 gives
            // 648, which is capped at 320, and a range of about 107.3.
            if (kind == Kind.Spot) {
                // The strength grows with the fitting's size, up to a cap.
                l.Strength = MathF.Min(5000f * MathF.Pow(l.Size, 4), 320f);
                // The range follows the square root of the strength, within limits.
                l.Range = Math.Clamp(6f * MathF.Sqrt(l.Strength), 10, 110);
                // A flood aimed almost straight down along -X gets the wider 72°/40° cone instead
                // of 62°/30°.
                bool taper = l.Dir.X < -0.95;
                l.Outer = (taper ? 72f : 62f) * MathF.PI / 180;
                l.Inner = (taper ? 40f : 30f) * MathF.PI / 180;
            } else if (kind == Kind.Lamp) {
                // Size 0.3 gives 20.25 with a range of 27. Size 0.4 gives 64, capped at 60, and a
                // range of 46.5, clamped to 46.
                l.Strength = MathF.Min(2500f * MathF.Pow(l.Size, 4), 60f);
                l.Range = Math.Clamp(6f * MathF.Sqrt(l.Strength), 6, 46);
            }
            // Names that match no placed object stay in the dictionary and are only counted in the
            // log.
            if (!byObject.TryGetValue(p[0], out var list)) byObject[p[0]] = list = [];
            list.Add(l);
        }
        int groups = 0, real = 0;
        // Only placed landmarks with a lamp list become sites.
        foreach (var lm in StaticSites.Placed) {
            if (!byObject.TryGetValue(lm.Key, out var ls)) continue;
            var s = new Site { Landmark = lm, Id = lm.Key, Lights = [.. ls] };
            s.Groups = MakeGroups(s.Lights);
            groups += s.Groups.Length;
            // Only floods are counted here, although Lamp kinds get real lights too.
            real += s.Lights.Count(x => x.Kind == Kind.Spot);
            _total += s.Lights.Length;
            Sites.Add(s);
        }
        _earth = earth;
        Log.Info($"lights: {_total} on {Sites.Count} objects ({real} light the ground, in {groups} groups)"
                 + (bad > 0 ? $"; {bad} lines not understood" : "")
                 + (byObject.Count > Sites.Count ? $"; {byObject.Count - Sites.Count} objects of the list are not placed" : ""));
    }

    /// <summary>
    /// Puts the floods into 120 m cells of Y and Z. Each group gets the mean position as its centre
    /// and the sum of the strengths as its strength. Its range is the largest horizontal spread
    /// from the centre plus 1.3 times the largest member range. Two floods at Y = 10 and Y = 50
    /// with ranges 60 and 80 give centre 30 and range 20 + 104 = 124.
    /// </summary>
    private static Group[] MakeGroups(Lamp[] lights)
    {
        // The loop indexes the array, so each group number goes into the stored lamp and
        // not into a copy.
        var cell = new Dictionary<(int, int), Group>();
        var groups = new List<Group>();
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i].Kind != Kind.Spot) continue;
            // Floor rather than a cast, so -1 m falls into cell -1 and not into cell 0.
            var key = ((int)Math.Floor(lights[i].Pos.Y / 120), (int)Math.Floor(lights[i].Pos.Z / 120));
            if (!cell.TryGetValue(key, out var g)) { cell[key] = g = new Group(); groups.Add(g); }
            // Groups are added in creation order, so this index matches the order of the returned
            // array.
            lights[i].Group = groups.IndexOf(g);
            g.Members.Add(i);
        }
        foreach (var g in groups)
        {
            double3 c = default;
            float s = 0;
            foreach (int m in g.Members) { c += lights[m].Pos; s += lights[m].Strength; }
            // A group is created only when its first member is added, so the count is never zero.
            c /= g.Members.Count;
            double rr = 0, reach = 0;
            foreach (int m in g.Members)
            {
                var d = lights[m].Pos - c;
                rr = Math.Max(rr, Math.Sqrt(d.Y * d.Y + d.Z * d.Z));
                reach = Math.Max(reach, lights[m].Range);
            }
            g.Centre = c;
            g.Strength = s;
            g.Range = (float)(rr + reach * 1.3);
        }
        return [.. groups];
    }

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, and an S-curve between. With a = -1, b = 4 and
    /// x = 1.5, t = 0.5 and the result is 0.5.
    /// </summary>
    private static double Smooth(double a, double b, double x)
    {
        double t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// The postfix runs after every UpdateRenderData call, once for each viewport that is rendered.
    /// </summary>
    [HarmonyPatch(typeof(Universe), nameof(Universe.UpdateRenderData))]
    private static class EachView
    {
        [HarmonyPostfix]
        private static void Postfix(IViewport viewport, int frameIndex)
        {
            if (_earth is null || Sites.Count == 0) return;
            using var z = Perf.Zone(Perf.Lights);
            // After an error the sites are emptied for good, because _loaded keeps Load from
            // running again.
            try { Frame(viewport, viewport == Program.MainViewport); }
            catch (Exception e) { Log.Error($"lights switched off: {e}"); Sites.Clear(); LightPoints.Clear(); }
        }
    }

    /// <summary>
    /// Candidate real lights from all sites, with their distance from the camera; rebuilt every
    /// frame.
    /// </summary>
    private static readonly List<(double Dist, Light L)> Near = [];
    /// <summary>
    /// Taken from the site nearest the main camera and reported by Command.
    /// </summary>
    private static double _sunDeg, _level;

    private static void Frame(IViewport viewport, bool main)
    {
        var earth = _earth!;
        // Only the main view resets the glows and counters; the other views only add real lights.
        if (main) { LightPoints.Clear(); _real = 0; _far = 0; }
        var cam = viewport.GetCamera();
        var qCcf2Cce = earth.GetCcf2Cce();
        double exp = GameSettings.Current.Graphics.TonemapExposure;
        // The ratio of the exposure setting to the current tonemap exposure, clamped to [0.05, 1]
        // and raised to EyeComp. A setting of 1 against a current value of 4 gives 0.25.
        double comp = exp > 1e-4 ? Math.Pow(Math.Clamp(exp / Math.Max(Program.TonemapData.TonemapExposure, 1e-4), 0.05, 1), Tune.EyeComp) : 1;
        // Each site finds day or night from its own Sun angle. The level is the smoothed
        // on/off value.
        double3 toSun = -Double3Ex.Normalized(earth.GetPositionEcl());
        double near = double.MaxValue;
        double t = Clock.Elapsed.TotalSeconds;
        Near.Clear();
        foreach (var s in Sites)
        {
            var so = s.Landmark.GetStaticObject();
            if (so is null) continue;
            // The site's ForwardCcf, turned into CCE, is both its up direction and the surface
            // point that it gives.
            double3 up = Double3Ex.Transform(s.Landmark.ForwardCcf, qCcf2Cce);
            double3 egoU = cam.EclToEgo(earth.GetSurfacePositionEclFromCce(up, true));
            double dg = egoU.Length();
            // Sites more than 250 km from the camera are skipped and do not count for the nearest
            // site.
            if (dg > 250000) continue;
            // The Sun's elevation above the site's horizon: a dot product of 0.0698 gives about
            // 4°.
            double deg = Math.Asin(Math.Clamp(double3.Dot(up, toSun), -1, 1)) * 180 / Math.PI;
            double level = Tune.Force >= 0
                ? Math.Clamp(Tune.Force, 0, 1)
                : 1 - Smooth(Tune.FullBelowDeg, Tune.OnBelowDeg, deg);
            // The nearest site sets the readouts even when its level is zero.
            if (main && dg < near) { near = dg; _sunDeg = deg; _level = level; }
            if (level <= 0.001) continue;
            double3 ux = default, uy = default, uz = default;
            s.Landmark.GetAxesCcf(ref ux, ref uy, ref uz);
            double3 ax = Double3Ex.Transform(ux, qCcf2Cce), ay = Double3Ex.Transform(uy, qCcf2Cce), az = Double3Ex.Transform(uz, qCcf2Cce);
            // Lifts the site origin by the object's ground offset along ax; all lamp positions are
            // measured from here.
            egoU += ax * so.GroundOffset;
            foreach (var g in s.Groups)
            {
                double3 gp = egoU + ax * g.Centre.X + ay * g.Centre.Y + az * g.Centre.Z;
                double gd = gp.Length();
                // The group light fades in between 70% of RealRange and RealRange.
                g.W = Smooth(Tune.RealRange * 0.7, Tune.RealRange, gd);
                if (g.W <= 0 || gd >= Tune.FarRange) continue;
                double fade = 1 - Smooth(Tune.FarRange * 0.7, Tune.FarRange, gd);
                float strength = (float)(g.Strength * Tune.FarScale * Tune.LightScale * level * g.W * fade);
                // Group lights weaker than 0.5 are not created.
                if (strength <= 0.5f) continue;
                // The spot sits 12 m above the centre and points down along -ax; its range grows
                // by the same 12 m so that it reaches the ground.
                Program.LightSystem.CreateLightInstance(Light.CreateSpotLight(gp + ax * 12, -ax, g.Range * Tune.RangeScale + 12f, 1.5f, 1.1f, LampColor, strength, 0), viewport);
                if (main) _far++;
            }
            // Each lamp with strength gets a real light. Only the nearest RealMax of them
            // are kept.
            foreach (var lamp in s.Lights)
            {
                double3 p = egoU + ax * lamp.Pos.X + ay * lamp.Pos.Y + az * lamp.Pos.Z;
                double dl = p.Length();
                // This also keeps the division on the next line well away from zero.
                if (dl < 0.2) continue;
                double3 d = p * (-1 / dl);              // light -> eye
                // The light's axis is the lamp's own direction, in world axes.
                double3 dir = ax * lamp.Dir.X + ay * lamp.Dir.Y + az * lamp.Dir.Z;
                if (lamp.Strength > 0)
                {
                    // Floods follow their group's W, which the group loop above has just set for
                    // this frame; other lamps fade out between 180 and 260 m.
                    double nearWeight = lamp.Group >= 0 ? (1 - s.Groups[lamp.Group].W) : 1 - Smooth(180, 260, dl);
                    float str = (float)(lamp.Strength * Tune.LightScale * level * nearWeight);
                    if (str > 0.05f) Near.Add((dl, lamp.Kind == Kind.Spot
                        ? Light.CreateSpotLight(p + dir * 0.05, dir, lamp.Range * Tune.RangeScale, lamp.Outer, lamp.Inner, LampColor, str, 0)
                        : Light.CreatePointLight(p, lamp.Range * Tune.RangeScale, LampColor, str, 0)));
                }
                // Only the main camera draws the glows.
                if (!main) continue;
                // Flash with A = 2 is lit at 3× for 0.08 s every 2 s. Beacon shows its own colour
                // for 0.2 s and then white for 0.2 s, half a 2.5 s cycle later. Guard is lit for
                // half of each second.
                double mul = 1;
                float3 col = lamp.Color;
                switch (lamp.Kind)
                {
                    case Kind.Dir: mul = Smooth(-0.05, 0.3, double3.Dot(dir, d)); break;
                    case Kind.Spot: mul = Smooth(-0.02, 0.45, double3.Dot(dir, d)); break;
                    case Kind.Guard: mul = Frac(t + lamp.A) < 0.5 ? 1 : 0; break;
                    case Kind.Flash: { double per = Math.Max(lamp.A, 0.1); mul = Frac(t / per - lamp.B) * per < 0.08 ? 3 : 0; break; }
                    case Kind.Beacon: { double ph = Frac(t / 2.5); mul = ph < 0.08 || (ph >= 0.5 && ph < 0.58) ? 1 : 0; if (ph >= 0.5) col = White; break; }
                    case Kind.Papi:
                        // Red below the nominal path, white above: the colour of the lamp you see.
                        double ang = Math.Asin(Math.Clamp(double3.Dot(d, ax), -1, 1)) * 180 / Math.PI;
                        // The colour turns over ±0.025° around A. With A = 3, 2.99° gives w = 0.3,
                        // mostly red.
                        float w = (float)Math.Clamp((ang - lamp.A) / 0.05 + 0.5, 0, 1);
                        col = Red * (1 - w) + White * w;
                        // The unit shows only to the side that it faces. That side lies B
                        // degrees from z toward y.
                        double ar = lamp.B * Math.PI / 180;
                        double3 side = az * Math.Cos(ar) + ay * Math.Sin(ar);
                        // Full at 1.5 when the lamp-to-eye direction has 0.3 or more along -side;
                        // nothing at 0.1 or less.
                        mul = Smooth(0.1, 0.3, double3.Dot(d, -side)) * 1.5; break;
                }
                if (mul <= 0) continue;
                // For floods, reach and glow scale with Size / 0.47, so size 0.94 doubles both.
                var (reach, glow) = lamp.Class switch
                {
                    Class.Runway => (Tune.RunwayReach, Tune.RunwayGlow),
                    Class.Taxi => (Tune.TaxiReach, Tune.TaxiGlow),
                    Class.Obstacle => (Tune.ObstacleReach, Tune.ObstacleGlow),
                    Class.Flood => (Tune.FloodReach * (lamp.Size / 0.47f), Tune.FloodGlow * (lamp.Size / 0.47f)),
                    Class.Beacon => (Tune.BeaconReach, Tune.BeaconGlow),
                    _ => (Tune.LampReach, Tune.LampGlow),
                };
                // The area is 1 inside reach, then reach² / dist²: at twice the reach it is 0.25.
                double area = Math.Min(1, reach * reach / (dl * dl));
                float gain = (float)(Tune.Gain * comp * level * mul * area);
                // Glows whose gain is below 0.004 are dropped.
                if (gain < 0.004f) continue;
                // The glow moves toward the eye by Bias, but never more than half the distance to
                // the lamp.
                double3 lit = p + d * Math.Min(lamp.Bias, dl * 0.5);
                LightPoints.Add(new float3((float)lit.X, (float)lit.Y, (float)lit.Z), glow, col * gain, Tune.MinPx);
            }
        }
        if (Near.Count > 0)
        {
            // Nearest first, across all sites together, so RealMax keeps the closest lamps
            // wherever they are.
            Near.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            int n = Math.Min(Near.Count, (int)Tune.RealMax);
            for (int i = 0; i < n; i++) Program.LightSystem.CreateLightInstance(Near[i].L, viewport);
            if (main) _real = n;
        }
    }

    /// <summary>The fractional part of x. The flashing lamps use it for their phase.</summary>
    private static double Frac(double x) => x - Math.Floor(x);

    /// <summary>Registers the lights command with KsaBridge, if that mod is loaded. Until it
    /// loads, Tick tries again every 60 frames, for as long as the try count stays under 600.</summary>
    private static void Bridge()
    {
        // Looks the type up by assembly name among the loaded assemblies, so the mod does not need
        // a reference to KsaBridge.
        var bridge = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "KsaBridge")?.GetType("KsaBridge.Bridge");
        if (bridge is null) return;   // not loaded yet: the load order is luck
        // Marked done before the registration attempt, so a failed registration is not retried.
        _bridgeDone = true;
        try
        {
            // Only an overload with exactly this signature matches.
            var register = bridge.GetMethod("Register",
                [typeof(string), typeof(Func<JsonObject, JsonObject>), typeof(string)]);
            if (register is null) { Log.Warn("KsaBridge has no Register(string, Func, string): the lights command is not offered"); return; }
            register.Invoke(null, ["lights", (Func<JsonObject, JsonObject>)Command,
                "LaunchCatapult site lights: with no args reads their state; any Tune name sets it, e.g. Force (1 on, 0 off, -1 by the Sun), Gain, MinPx, RunwayReach, FloodGlow, RealRange, RealMax, LightScale, RangeScale, FarScale, FarRange"]);
            Log.Info("KsaBridge found: lights registered");
        }
        catch (Exception e) { Log.Error($"KsaBridge registration failed: {(e.InnerException ?? e).Message}"); }
    }

    /// <summary>
    /// Each argument is matched to a Tune field by name without regard to case and set from its
    /// JSON number as a float. Unknown names, nulls and values that are not numbers go into
    /// not_understood. With no arguments nothing changes, and {"force": 1} sets Force to 1. It
    /// always returns the current state.
    /// </summary>
    private static JsonObject Command(JsonObject args)
    {
        var notUnderstood = new JsonArray();
        foreach (var (name, node) in args)
        {
            var field = typeof(Tune).GetFields(BindingFlags.Public | BindingFlags.Static)
                                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (field is null || node is null) notUnderstood.Add(name);
            else
                try { field.SetValue(null, (float)node.GetValue<double>()); }
                catch (Exception) { notUnderstood.Add(name); }
        }
        var now = new JsonObject();
        foreach (var f in typeof(Tune).GetFields(BindingFlags.Public | BindingFlags.Static))
            now[f.Name] = Math.Round((float)f.GetValue(null)!, 3);
        var read = new JsonObject
        {
            ["objects"] = Sites.Count, ["lights"] = _total,
            ["sun_deg"] = Math.Round(_sunDeg, 1), ["level"] = Math.Round(_level, 2),
            ["glows_drawn"] = LightPoints.Drawn, ["glow_drawing"] = LightPoints.State,
            ["real_lights"] = _real, ["group_lights"] = _far,
            ["tune"] = now
        };
        // The list is added only when some names failed.
        if (notUnderstood.Count > 0) read["not_understood"] = notUnderstood;
        return read;
    }
}
