/*
 * Clears ground clutter inside circles read from text files, working per instance slot rather than
 * per cell. Tick drives everything: on its first call it loads the circles and builds a spatial
 * bucket index. When the renderer or placement array changes, Attach builds or reuses one Mask per
 * ecotype and grid resolution and applies it. Apply narrows the placement's exclusion bits with
 * the mask's bits. Tick's sentinel check and the Reset postfix apply masks again when KSA drops
 * them, and the save postfix gives the cleared bits back before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// Ground clutter, cleared away from the build site, down to each plant's own
/// instance. The circles are read once, from LaunchCatapultClear.txt (and
/// LaunchCatapultCapeClear.txt where there is one), as latitude, longitude and
/// radius. Each instance slot whose direction falls inside a circle is cleared
/// in the placement data's per-cell exclusion bits. The exclusions are applied
/// again when KSA resets or drops them, and are kept out of the save.
/// </summary>
internal static partial class Clutter
{
    /// <summary>
    /// Slots per cell edge: a cell holds Edge × Edge = 256 instance slots, which exactly fills the
    /// eight 32-bit words of an exclusion record.
    /// </summary>
    private const int Edge = 16;
    /// <summary>
    /// Side of the cubic buckets, in metres, that Inside uses to find candidate circles without
    /// testing every circle.
    /// </summary>
    private const double BucketM = 32;

    /// <summary>
    /// Centre on the mean-radius sphere in body-centred metres, with the radius squared so Inside
    /// needs no square root.
    /// </summary>
    private readonly record struct Circle(double3 P, double R2);

    /// <summary>One ecotype's mask at one physics grid resolution.</summary>
    private sealed class Mask
    {
        /// <summary>
        /// Cells holds only cells with at least one excluded slot. Sentinel and SentinelBit name
        /// one slot this mask excludes, so Tick can spot lost exclusions with a single query.
        /// </summary>
        public int Resolution;
        public double CellM;
        public double SeparationM;

        public readonly Dictionary<CubeCellGrid.Cell, GroundClutterRenderer.ExclusionData> Cells = [];
        public CubeCellGrid.Cell Sentinel;
        public uint SentinelBit;
        public int Candidates;
        public int Slots;
        public string Ecotype = "";
        public bool Checked;
    }

    /// <summary>
    /// Ties one placement object, at its index in the body's placement array, to its mask. The
    /// index is what QueueExclusionUpload needs.
    /// </summary>
    private sealed class Applied
    {
        public GroundClutterPlacementData Placement;
        public int Index;
        public Mask Mask;
    }

    private static bool _loaded;
    private static bool _disabled;
    private static Celestial? _earth;
    private static Circle[] _circles = [];
    private static readonly Dictionary<long, List<int>> Buckets = [];
    /// <summary>
    /// Keyed by ecotype and resolution, so a new Attach reuses masks already built rather than
    /// scanning again.
    /// </summary>
    private static readonly Dictionary<(string Ecotype, int Resolution), Mask> Masks = [];
    private static GroundClutterRenderer? _renderer;
    private static GroundClutterPlacementData[]? _placements;
    private static readonly List<Applied> Live = [];
    private static double _nextCheck;
    private static readonly Stopwatch CheckClock = Stopwatch.StartNew();

    public static void Tick(Celestial earth)
    {
        if (_disabled) return;
        try
        {
            // _loaded is set before Load runs, so a failing or empty load is never retried. A
            // false result switches clearing off for the session.
            if (!_loaded)
            {
                _loaded = true;
                if (!Load(earth))
                {
                    _disabled = true;
                    return;
                }
            }

            var r = Program.GetPlanetRenderer()?.GroundClutterRenderer;
            if (r is null
                || !r.PlanetPlacementData.TryGetValue(earth.Hash, out var pds))
            {
                // No renderer or no placement data for this body yet: attach
                // again once there is.
                _renderer = null;
                return;
            }
            if (!ReferenceEquals(r, _renderer) || pds != _placements) Attach(r, pds);

            // Where the sentinel instance is included again, the exclusions
            // were dropped: put them back.
            foreach (var a in Live)
            {
                if (a.Mask.Cells.Count == 0) continue;
                if (a.Placement.IsInstanceIncluded(a.Mask.Sentinel,
                        a.Mask.SentinelBit))
                    Log.Info("clutter clearing: " + a.Mask.Ecotype + " had lost its"
                        + " exclusions; " + Apply(a) + " cells put back");
            }

            // _nextCheck starts at 0, so the first tick runs CheckPort. After that it runs at most
            // once every 2 seconds of stopwatch time.
            if (CheckClock.Elapsed.TotalSeconds >= _nextCheck)
            {
                _nextCheck = CheckClock.Elapsed.TotalSeconds + 2;
                CheckPort(r, earth);
            }
        }
        catch (Exception e)
        {
            // Any exception, including a bad number in a circle file, switches clearing off rather
            // than failing on every frame.
            _disabled = true;
            Log.Error("clutter clearing failed, switched off for this session: " + e);
        }
    }

    private static bool Load(Celestial earth)
    {
        string? path = StaticSites.FindFile("LaunchCatapultClear.txt");
        if (path is null)
        {
            Log.Info("no LaunchCatapultClear.txt beside the mod: ground clutter left"
                + " as it is");
            return false;
        }
        if (earth.Id != "Earth")
        {
            Log.Warn("the home body is '" + earth.Id + "', not Earth: ground clutter"
                + " left as it is");
            return false;
        }

        _earth = earth;
        var inv = CultureInfo.InvariantCulture;
        // A second list, for the cape, is read where there is one.
        var list = new List<Circle>();
        string? capePath = StaticSites.FindFile("LaunchCatapultCapeClear.txt");
        string[] capeLines = capePath is null ? [] : File.ReadAllLines(capePath);
        foreach (string raw in File.ReadAllLines(path).Concat(capeLines))
        {
            string s = raw.Trim();
            if (s.Length == 0 || s[0] == '#') continue;
            // A null separator array splits on any whitespace. Lines with fewer than three fields
            // are skipped, and fields past the third are ignored.
            string[] f = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3) continue;
            double lat = double.Parse(f[0], inv);
            double lon = double.Parse(f[1], inv);
            double r = double.Parse(f[2], inv);
            // The centre sits on the mean-radius sphere. The radius is squared in the same metres,
            // so a line "lat lon 50" stores R2 = 2500.
            list.Add(new Circle(
                earth.GetDirCcfFromLatLon(lat, lon) * earth.MeanRadius, r * r));
        }
        _circles = [.. list];

        // Each circle is registered in every bucket its bounding cube touches. Example: a circle
        // at x = 100 with radius 40 spans 60..140, which is buckets 1..4 on that axis. Any point
        // inside the circle therefore lands in a bucket that lists it.
        for (int i = 0; i < _circles.Length; i++)
        {
            double rr = Math.Sqrt(_circles[i].R2);
            var lo = _circles[i].P - new double3(rr, rr, rr);
            var hi = _circles[i].P + new double3(rr, rr, rr);
            for (long bx = B(lo.X); bx <= B(hi.X); bx++)
            for (long by = B(lo.Y); by <= B(hi.Y); by++)
            for (long bz = B(lo.Z); bz <= B(hi.Z); bz++)
            {
                long key = Key(bx, by, bz);
                if (!Buckets.TryGetValue(key, out var l)) Buckets[key] = l = new List<int>(8);
                l.Add(i);
            }
        }
        // With no usable lines there are no circles, and Tick then disables clearing.
        return _circles.Length != 0;
    }

    private static long B(double v) => (long)Math.Floor(v / BucketM);

    /// <summary>
    /// Packs the low 21 bits of each bucket coordinate into one 63-bit key.
    /// </summary>
    private static long Key(long x, long y, long z) =>
        ((x & 0x1FFFFF) << 42) | ((y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);

    /// <summary>Metres from the body's centre.</summary>
    private static bool Inside(double3 p)
    {
        // Only the point's own bucket is searched, which is enough because of how Load registers
        // circles. The test is straight-line distance in 3D against the squared radius.
        if (!Buckets.TryGetValue(
                Key(B(p.X), B(p.Y), B(p.Z)), out var l)) return false;
        foreach (int i in l)
            if ((p - _circles[i].P).LengthSquared() < _circles[i].R2) return true;
        return false;
    }

    private static void Attach(GroundClutterRenderer r, GroundClutterPlacementData[] pds)
    {
        _renderer = r;
        _placements = pds;
        Live.Clear();
        var sw = Stopwatch.StartNew();
        var sb = new StringBuilder();
        int cells = 0;
        long slots = 0;
        for (int i = 0; i < pds.Length; i++)
        {
            GroundClutterPlacementData? pd = pds[i];
            if (pd is null) continue;
            ClutterEcotypePhysicalData ph =
                r.PlanetPhysicalData[_earth!.Hash][i];
            // Masks are built on the physics grid's resolution. A differing render grid is only
            // warned about.
            int res = ph.VesselGrid.GridResolution;
            int render = r.PlanetEcotypeRenderData[_earth.Hash][i]
                .CubeCellGrid.GridResolution;
            if (render != res)
                Log.Warn("clutter clearing: " + pd.EcotypeId + " render grid " + render
                    + " cells a face, physics grid " + res + "; using the physics grid");
            var key = (pd.EcotypeId, res);
            if (!Masks.TryGetValue(key, out Mask? m))
                Masks[key] = m = Build(pd.EcotypeId, res, ph.VesselGrid.ObjectSeparation);
            var a = new Applied { Placement = pd, Index = i, Mask = m };
            Live.Add(a);
            // Apply runs once at attach time. From then on, the Tick sentinel check and the Reset
            // postfix keep the exclusions in place.
            Apply(a);
            cells += m.Cells.Count;
            slots += m.Slots;
            sb.Append("; " + m.Ecotype + " (cell " + m.CellM.ToString("F1")
                + " m, " + (Edge * Edge) + " instances a cell): "
                + m.Slots.ToString("N0") + " instances in " + m.Cells.Count.ToString("N0")
                + " of " + m.Candidates.ToString("N0") + " cells");
        }
        Log.Info("clutter clearing: " + _circles.Length.ToString("N0")
            + " circles from LaunchCatapultClear.txt, per-instance exclusion "
            + "(CPU copy of the shader's placement); "
            + slots.ToString("N0") + " instance slots in " + cells.ToString("N0")
            + " cells excluded" + sb + "; " + sw.Elapsed.TotalMilliseconds.ToString("F0")
            + " ms. A slot is a place a plant may grow; most hold nothing "
            + "(distribution texture, biome, slope).");
    }

    private static Mask Build(string ecotype, int res, double separation)
    {
        Celestial earth = _earth!;
        var m = new Mask
        {
            Ecotype = ecotype,
            Resolution = res,
            SeparationM = separation,
            CellM = CubeCellGrid.GetCellWidth(earth.MeanRadius * 2 * Math.PI, separation)
        };
        // Candidate cells come from a per-face bounding box of cells. The box is taken around 17
        // points: the circle's centre plus 16 points on a ring set out by radius plus object
        // separation plus 1 m. A ring that crosses a cube edge adds boxes on each face it touches.
        var candidates = new HashSet<CubeCellGrid.Cell>();
        const int ring = Edge;
        Span<int> lx = stackalloc int[6]; Span<int> hx = stackalloc int[6];
        Span<int> ly = stackalloc int[6]; Span<int> hy = stackalloc int[6];
        int face = 0;
        foreach (Circle s in _circles)
        {
            lx.Fill(int.MaxValue); ly.Fill(int.MaxValue);
            hx.Fill(int.MinValue); hy.Fill(int.MinValue);
            double3 ax = double3.Normalize(s.P);
            // The helper axis is Z unless the centre direction is within about 25 degrees of Z. In
            // that case X is used, so the cross product never degenerates.
            double3 t = double3.Normalize(double3.Cross(ax,
                Math.Abs(ax.Z) < 0.9 ? new double3(0, 0, 1) : new double3(1, 0, 0)));
            double3 u = double3.Cross(ax, t);
            double rr = Math.Sqrt(s.R2) + separation + 1;
            for (var v = -1; v < ring; v++)
            {
                // v = -1 takes the centre itself. v = 0..15 steps the angle by π/8, so the 16 ring
                // points close the full circle.
                double3 p = v < 0 ? s.P
                    : s.P + (t * Math.Cos(v * Math.PI / (ring / 2))
                        + u * Math.Sin(v * Math.PI / (ring / 2))) * rr;
                // DirectionToQscUv updates face through the ref argument, and the box bounds for
                // that face are then widened.
                var c = CubeCellGrid.GetCellOnFace(CubeCellGrid.DirectionToQscUv(p, ref face), res);
                lx[face] = Math.Min(lx[face], c.X); hx[face] = Math.Max(hx[face], c.X);
                ly[face] = Math.Min(ly[face], c.Y); hy[face] = Math.Max(hy[face], c.Y);
            }
            for (int f = 0; f < 6; f++)
                for (int a = Math.Max(0, lx[f]); a <= Math.Min(res - 1, hx[f]); a++)
                    for (int b = Math.Max(0, ly[f]); b <= Math.Min(res - 1, hy[f]); b++)
                        candidates.Add(new CubeCellGrid.Cell(a, b, f));
        }
        m.Candidates = candidates.Count;

        double r = earth.MeanRadius;
        bool first = true;
        foreach (CubeCellGrid.Cell cell in candidates)
        {
            var e = GroundClutterRenderer.ExclusionData.AllIncluded;
            int n = 0;
            for (uint k = 0; k < Edge * Edge; k++)
            {
                // A slot is excluded when its direction scaled to the mean radius is inside any
                // circle. Its bit is cleared in word k/32, bit k%32; slot 37, for instance, clears
                // word 1, bit 5.
                if (Inside(InstanceDir(cell, k, res) * r))
                {
                    ref uint w = ref e[(int)(k / 32)];
                    w &= ~(1u << (int)(k % 32));
                    n++;
                    // The sentinel is the first excluded slot met in the candidate set's
                    // enumeration order.
                    if (first)
                    {
                        first = false;
                        m.Sentinel = cell;
                        m.SentinelBit = k;
                    }
                }
            }
            // Cells with no slot inside a circle are left out of the mask entirely.
            if (n == 0) continue;
            m.Cells[cell] = e;
            m.Slots += n;
        }
        return m;
    }

    private static int Apply(Applied a)
    {
        int n = 0;
        foreach ((CubeCellGrid.Cell cell, GroundClutterRenderer.ExclusionData x)
            in a.Mask.Cells)
        {
            bool had = a.Placement.HasExclusions(cell);
            var cur = a.Placement.GetExclusionData(cell);
            // A cell with no exclusions yet is always written. Otherwise it is written only when
            // ANDing removes a bit, so calling Apply again on intact data writes nothing.
            bool changed = !had;
            for (int i = 0; i < 8; i++)
            {
                // Additive: instances KSA already excludes stay excluded.
                uint v = cur[i] & x[i];
                if (v != cur[i]) changed = true;
                cur[i] = v;
            }
            if (!changed) continue;
            a.Placement.ExcludeCell(cell, cur);
            // Each changed cell is queued for upload under the body hash and this placement's
            // index. The return value counts cells written, which is what Tick logs.
            _renderer!.QueueExclusionUpload(_earth!.Hash, a.Index, cell);
            n++;
        }
        return n;
    }

    /// <summary>Where one instance slot of a cell points: the slots form a
    /// 16 by 16 grid across the cell, each jittered by a hash of the cell and
    /// the slot.</summary>
    internal static double3 InstanceDir(CubeCellGrid.Cell cell, uint subCellId, int res)
    {
        // Slot k sits in column k % 16 and row k / 16, so slot 37 is column 5, row 2. Its position
        // is the centre of that sub-square plus a hashed offset of (random − 0.5) × 2/16. The
        // cell-local UV is then scaled by the face resolution, with Y measured down from the
        // cell's top edge.
        uint col = subCellId % Edge, row = subCellId / Edge;
        uint seed = (uint)(cell.X * 0x1F123BB5 ^ cell.Y * 0x5BD1E995);
        uint vx = (col * 0x11 + row * 0x83) ^ seed;
        uint vy = (col * 0x10D + row * 0x17) ^ (seed * 0x9E3779B9);
        float random1 = Pcg32(vx ^ 0x7F4A7C15, vy ^ 0x7F4A7C15) * 2.3283064E-10f;
        float random2 = Pcg32(vx ^ 0x2545F491, vy ^ 0x2545F491) * 2.3283064E-10f;
        float jx = (col + 0.5f) / Edge + (random1 - 0.5f) / Edge * 2;
        float jy = (row + 0.5f) / Edge + (random2 - 0.5f) / Edge * 2;
        double cellX = (cell.X + (double)jx) / res;
        double cellY = (cell.Y + 1 - (double)jy) / res;
        return CubeCellGrid.QscUvToDirection(cell.FaceId, new double2(cellX, cellY));
    }

    private static uint Pcg32(uint vx, uint vy)
    {
        uint rot = ((vx >> 28) + (vy >> 2)) & 31u;
        uint s = vx * 1664525u + 1013904223u;
        s ^= s >> 16;
        s *= 2246822519u;
        return (s << (int)rot) | (s >> (32 - (int)rot));
    }

    [HarmonyPatch(typeof(GroundClutterPlacementData), "Reset")]
    private static class AfterReset
    {
        [HarmonyPostfix]
        private static void Postfix(GroundClutterPlacementData __instance)
        {
            // After Reset clears a placement's data, its mask is applied again. Nothing is done
            // until a renderer is attached, since Apply queues uploads on it.
            try
            {
                foreach (var a in Live)
                {
                    // A failure here is logged but does not switch clearing off, unlike one in
                    // Tick.
                    if (ReferenceEquals(a.Placement, __instance) && _renderer is not null)
                        Apply(a);
                }
            }
            catch (Exception e)
            {
                Log.Error("clutter clearing after a reset failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(GroundClutterPlacementData), "SerializeSave")]
    private static class KeepOutOfSave
    {
        [HarmonyPostfix]
        private static void Postfix(GroundClutterPlacementData __instance, ClutterEcotypeSaveData data)
        {
            try
            {
                Mask? mask = null;
                foreach (var a in Live)
                {
                    // A placement not attached by this mod has no mask and its save is left
                    // untouched.
                    if (ReferenceEquals(a.Placement, __instance)) mask = a.Mask;
                }
                if (mask is null) return;

                // Give back the instances this mod cleared; a cell left with
                // nothing excluded is dropped from the save.
                for (int i = data.Excluded.Count - 1; i >= 0; i--)
                {
                    ClutterEcotypeSaveData.Cell saved = data.Excluded[i];
                    if (!mask.Cells.TryGetValue(
                            new CubeCellGrid.Cell(saved.X, saved.Y, saved.FaceId), out var ours))
                        continue;
                    bool allIncluded = true;
                    for (int k = 0; k < 8; k++)
                    {
                        // ORing with the complement of our bits marks every slot this mod cleared
                        // as included again. Slots excluded by other means stay excluded.
                        saved.ExclusionData[k] |= ~ours[k];
                        allIncluded &= saved.ExclusionData[k] == uint.MaxValue;
                    }
                    // A cell whose eight words are all ones excludes nothing, so it is dropped
                    // from the save.
                    if (allIncluded) data.Excluded.RemoveAt(i);
                    else data.Excluded[i] = saved;
                }
            }
            catch (Exception e)
            {
                Log.Error("keeping the clutter clearing out of the save failed (the save"
                    + " holds it, harmlessly in this build): " + e);
            }
        }
    }
}
