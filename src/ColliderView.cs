/*
 * Each frame, Gui turns the game's own collider flag on or off to follow On, ages the touchdown
 * marks, and calls Draw, which draws wireframes of box and hull colliders for placed static
 * objects into the ImGui overlay. Read turns each object's collider templates into local-frame
 * corners, hull edges and bounding spheres once, and Cache keeps them per landmark. Draw's first
 * pass fills that cache and finds the nearest object; its second pass projects and draws. AddHit
 * queues touchdown points from any thread, and Gui drains them. A Harmony patch times the game's
 * collider drawing so both timings share one log line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using Brutal.Render.Mesh;
using HarmonyLib;
using KSA;
using RenderCore;

namespace LaunchCatapult;

/// Draws the colliders of every placed static object: its boxes and convex hulls, the nearest
/// object to the controlled craft lit, and one red mark where a body came down.
internal static class ColliderView
{
    /// <summary>
    /// Read on every Gui call; Gui sets it back to false if drawing throws.
    /// </summary>
    public static bool On;

    /// Nothing is drawn past this.
    const double Range = 1500;
    /// <summary>
    /// One step of travel, used with the craft's surface speed to size its reach.
    /// </summary>
    const double StepSeconds = 1.0 / 60;

    /// <summary>
    /// Idle and Active mark boxes of other objects and of the nearest one, InReach marks parts
    /// within the craft's next step, and Hit is the colour of the touchdown rings.
    /// </summary>
    static readonly byte4 Idle = new(170, 175, 190, 110);
    static readonly byte4 Active = new(80, 220, 120, 190);
    static readonly byte4 InReach = new(255, 165, 40, 240);
    static readonly byte4 Hit = new(255, 60, 60, 255);
    static readonly byte4 HullIdle = new(150, 190, 230, 130);
    static readonly byte4 HullActive = new(90, 190, 255, 210);

    /// Time spent in the game's own collider drawing, summed until the next log line.
    internal static double GameDrawMs;
    /// <summary>
    /// GameClock times the patched game method, and Clock times Draw.
    /// </summary>
    static readonly Stopwatch GameClock = new();
    static readonly Stopwatch Clock = new();

    /// One static object's colliders, read once and kept.
    sealed class Boxes
    {
        /// The ground underneath the object's own axis point, in the world.
        public double3 GroundCcf;

        /// The farthest corner or hull edge point from the object's origin.
        public double Extent;

        /// <summary>
        /// Eight corners per box, in box order, so box i owns Corners[8*i] to Corners[8*i+7].
        /// </summary>
        public double3[] Corners = [];

        /// Where each box stands, and how far its outer corner is from there.
        public double3[] Centres = [];
        /// <summary>
        /// Half the box diagonal, the radius of a sphere around the whole box.
        /// </summary>
        public double[] Radii = [];

        /// Edges of convex hulls, two endpoints each; HullStart cuts the edges into one
        /// hull's own, and each hull has its centre and outer radius.
        public double3[] HullEdges = [];
        /// <summary>
        /// Begins with 0 and gets one entry per kept hull, so hull i's edges run from HullStart[i]
        /// up to HullStart[i+1], and the array is one longer than HullCentres.
        /// </summary>
        public int[] HullStart = [];
        public double3[] HullCentres = [];
        public double[] HullRadii = [];
    }

    /// <summary>
    /// _now is the summed dt of every Gui call; _logAt is the _now of the last log line.
    /// </summary>
    static double _now, _drawMs, _logAt;
    static int _frames, _drawn;
    /// <summary>
    /// The craft radius is worked out again only when the controlled vehicle changes.
    /// </summary>
    static Vehicle _sizedFor;
    static double _craftRadius;

    [HarmonyPatch(typeof(ColliderDebugDraw), "Draw")]
    static class TimeGameDraw
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // Prefix and postfix wrap the game's Draw, so the time between them is that method's
            // own time.
            GameClock.Restart();
        }

        [HarmonyPostfix]
        static void Postfix()
        {
            GameDrawMs += GameClock.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>
    /// Entries are added and never removed.
    /// </summary>
    static readonly Dictionary<LandmarkReference, Boxes> Cache = new();

    /// Where a body came down, lit for three seconds.
    record struct Mark(double3 Ccf, float Depth, double Time);

    static readonly List<Mark> Marks = new();

    /// Where bodies came down and how hard, handed over to be drawn.
    static readonly ConcurrentQueue<(double3 Ccf, float Depth)> ContactQueue = new();

    /// <summary>
    /// Other threads can call this; the point waits in the queue until the next Gui call moves it
    /// into Marks.
    /// </summary>
    public static void AddHit(double3 ccf, float depth) => ContactQueue.Enqueue((ccf, depth));

    /// <summary>
    /// _wasOn holds On as it was on the last call, so the flag is touched only when On changes.
    /// </summary>
    static bool _gameFlagBefore, _wasOn;

    /// Switching the view on switches the game's own collider drawing on, and off restores
    /// the game's own setting, whatever that was.
    public static void Gui(double dt)
    {
        // When a failure switches On off, the next call takes this branch and restores the game's
        // flag.
        if (On != _wasOn)
        {
            if (On) { _gameFlagBefore = Program.DrawColliders; Program.DrawColliders = true; }
            else Program.DrawColliders = _gameFlagBefore;
            _wasOn = On;
        }

        _now += dt;
        // Marks are stamped with _now when they are drained, not when the hit was queued, and the
        // queue is drained even while the view is off.
        while (ContactQueue.TryDequeue(out var contact))
            Marks.Add(new Mark(contact.Ccf, contact.Depth, _now));
        // Drops marks older than three seconds of summed dt.
        Marks.RemoveAll(m => _now - m.Time > 3);
        if (!On || Sled.Earth is not { } earth) return;

        try
        {
            Clock.Restart();
            Draw(earth);
            _drawMs += Clock.Elapsed.TotalMilliseconds;
            // Logs after 300 frames or 10 seconds, whichever comes first; for example, 300 frames
            // in 5 s are logged as 60 frames a second.
            if (++_frames >= 300 || _now - _logAt > 10)
            {
                // Math.Max keeps the rate finite when no time has passed since the last log.
                Log.Info($"collision view: {_drawn} boxes drawn, {_drawMs / _frames:F2} ms per frame on the CPU; the game's craft collider drawing {GameDrawMs / _frames:F2} ms; {_frames / Math.Max(_now - _logAt, 1e-6):F0} frames a second");
                _drawMs = 0;
                GameDrawMs = 0;
                _frames = 0;
                _logAt = _now;
            }
        }
        catch (Exception e) { Log.Error($"collision view failed, switched off: {e}"); On = false; }
    }

    /// One box's eight corners: `LocationAsmb` is its centre in the object's local frame,
    /// and `Collider2Asmb` the rotation about that centre.
    static Boxes Read(LandmarkReference lm, StaticObject so, Celestial earth)
    {
        // Box corners, centres and radii.
        var corners = new List<double3>();
        var centres = new List<double3>();
        var radii = new List<double>();

        // Hulls in their own lists: only edges and the bounding sphere are kept.
        var hullEdges = new List<double3>();
        var hullStart = new List<int> { 0 };
        var hullCentres = new List<double3>();
        var hullRadii = new List<double>();
        foreach (var m in so.Template.Colliders)
        foreach (var c in m.Colliders)
            if (c is ConvexHullColliderTemplate hull)
            {
                try
                {
                    var p = HullPoints(hull);
                    // An empty mesh from HullPoints is skipped here too.
                    if (p.Length < 4) continue; // a flat cap or a sliver is not a face of anything.
                    double3 c0 = default;
                    foreach (var v in p) c0 += v;
                    // The hull centre is the mean of its vertices, and its radius is the distance
                    // to the farthest vertex.
                    c0 /= p.Length;
                    double r = 0;
                    foreach (var v in p) r = Math.Max(r, (v - c0).Length());
                    AddHullEdges(p, hullEdges);
                    // The end of this hull's edges is the start of the next hull's edges.
                    hullStart.Add(hullEdges.Count);
                    hullCentres.Add(c0);
                    hullRadii.Add(r);
                }
                catch (Exception e)
                {
                    Log.Warn($"collision view: hull {hull.Key} of {so.Template.Id} not drawn: {e.Message}");
                }
            }
            else if (c is BoxColliderTemplate b)
            {
                var rot = QuaternionEx.CreateFromXyzRadians(c.Collider2Asmb.ToDouble3());
                var c0 = c.LocationAsmb.ToDouble3();
                var half = new double3(b.LengthX / 2d, b.LengthY / 2d, b.LengthZ / 2d);
                // Bits 0, 1 and 2 of i pick the sign of X, Y and Z; for example, i = 5 (binary
                // 101) is (+X, -Y, +Z).
                for (int i = 0; i < 8; i++)
                {
                    var p = new double3((i & 1) != 0 ? half.X : -half.X,
                                        (i & 2) != 0 ? half.Y : -half.Y,
                                        (i & 4) != 0 ? half.Z : -half.Z);
                    corners.Add(c0 + Double3Ex.Transform(p, rot));
                }

                // For a 2×2×1 box, half is (1, 1, 0.5), so its radius is 1.5.
                centres.Add(c0);
                radii.Add(half.Length());
            }

        // GroundCcf is the terrain surface along the landmark's forward direction, and Extent is
        // the farthest stored point from the object's origin, which widens the range cut in Draw.
        return new Boxes
        {
            Corners = corners.ToArray(),
            Centres = centres.ToArray(),
            Radii = radii.ToArray(),
            HullEdges = hullEdges.ToArray(),
            HullStart = hullStart.ToArray(),
            HullCentres = hullCentres.ToArray(),
            HullRadii = hullRadii.ToArray(),
            GroundCcf = lm.ForwardCcf * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(lm.ForwardCcf, true)),
            Extent = Math.Max(corners.Count == 0 ? 0 : corners.Max(c => c.Length()), hullEdges.Count == 0 ? 0 : hullEdges.Max(e => e.Length())),
        };
    }

    /// Every vertex of a convex hull, in the module's own frame: the mesh positions times the
    /// hull's scale, rotated and moved to its place.
    static double3[] HullPoints(ConvexHullColliderTemplate hull)
    {
        var mesh = hull.Mesh?.Value;
        // A missing mesh gives no points, and Read then skips the hull.
        if (mesh?.HostPrimitives == null) return Array.Empty<double3>();
        var verts = mesh.HostMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Position);
        var rot = QuaternionEx.CreateFromXyzRadians(hull.Collider2Asmb.ToDouble3());
        var loc = hull.LocationAsmb.ToDouble3();
        var scale = hull.ScaleValue;
        var p = new double3[verts.Length];
        // Scale is applied per axis before rotation, and the offset after it.
        for (int i = 0; i < verts.Length; i++)
            p[i] = loc + Double3Ex.Transform(new double3(verts[i].X * scale.X, verts[i].Y * scale.Y, verts[i].Z * scale.Z), rot);
        return p;
    }

    /// Every edge of a convex hull: for each plane through three points with the rest of the
    /// hull on one side, each pair of points on that plane whose fellows on it all lie to one
    /// side of the line through them.
    static void AddHullEdges(double3[] p, List<double3> edges)
    {
        int n = p.Length;
        double size = 0;
        for (int i = 1; i < n; i++) size = Math.Max(size, (p[i] - p[0]).Length());
        // The tolerance grows with the hull's size; a hull 20 m across gets 0.002 m.
        double tol = Math.Max(1e-4 * size, 1e-4);
        // Keys s*n+t, with s<t, name one vertex pair each, so an edge found through another triple
        // or a neighbouring face is added only once.
        var seen = new HashSet<long>();
        var on = new List<int>();
        for (int a = 0; a < n; a++)
        for (int b = a + 1; b < n; b++)
        for (int c = b + 1; c < n; c++)
        {
            // Each vertex triple is tried as a face plane, which is O(n^4) work over the vertices.
            var cross = double3.Cross(p[b] - p[a], p[c] - p[a]);
            double len = cross.Length();
            // Skips nearly collinear triples, whose normal has no usable direction.
            if (len < tol * tol) continue;
            cross /= len;
            bool hi = false, lo = false;
            on.Clear();
            // Sorts every vertex by its side of the plane, and stops once both sides are seen.
            for (int d = 0; d < n && !(hi && lo); d++)
            {
                double dist = double3.Dot(p[d] - p[a], cross);
                if (dist > tol) hi = true;
                else if (dist < -tol) lo = true;
                else on.Add(d);
            }

            // What remains has every vertex on one side; `on` then holds the coplanar vertices in
            // ascending order, the triple's own included.
            if (hi && lo) continue; // not a supporting plane of the hull at all.
            for (int i = 0; i < on.Count; i++)
            for (int j = i + 1; j < on.Count; j++)
            {
                int s = on[i], t = on[j];
                long key = (long)s * n + t;
                if (seen.Contains(key)) continue;
                // A diagonal of a face has points of that face on both sides of it.
                var along = double3.Cross(p[t] - p[s], cross);
                // along lies in the plane, square to the pair's line; for a square face, the two
                // diagonals have face points on both sides and are dropped, so a cube gives 12
                // edges.
                bool aHi = false, aLo = false;
                foreach (int q in on)
                {
                    double slide = double3.Dot(p[q] - p[s], along);
                    if (slide > tol) aHi = true;
                    else if (slide < -tol) aLo = true;
                }

                if (aHi && aLo) continue;
                seen.Add(key);
                edges.Add(p[s]);
                edges.Add(p[t]);
            }
        }
    }

    /// <summary>
    /// The first loop fills Cache and picks the nearest object, and the second loop relies on it
    /// for every entry it reads.
    /// </summary>
    static void Draw(Celestial earth)
    {
        var viewport = ImGui.GetMainViewport();
        var viewportPos = viewport.Pos;
        var list = ImGuiHelper.GetMainOverlayDrawList();
        var ccf2Cce = earth.GetCcf2Cce();
        var cce2Ccf = earth.GetCce2Ccf();
        var cam = Program.GetMainCamera();
        // Ego takes a planet-fixed point through the planet's CCE frame and ecliptic position into
        // the camera's frame; Screen then adds the viewport origin.
        double3 Ego(double3 ccf) => cam.EclToEgo(earth.GetPositionEclFromCce(Double3Ex.Transform(ccf, ccf2Cce)));
        // A NaN X from the projection is taken below as not on screen.
        float2 Screen(double3 ego) => viewportPos + cam.EgoToScreen(ego, true);

        var ship = Program.ControlledVehicle;
        double3 shipEgo = default, fromCce = default;
        double reach = 0;
        LandmarkReference nearest = null;

        // With no controlled ship on this planet, fromCce stays at the planet's centre, about one
        // planet radius from any ground point, so no object comes within 300 m and none is lit.
        if (ship != null && ship.Parent == earth)
        {
            fromCce = Double3Ex.Transform(earth.GetPositionCceFromEcl(ship.GetPositionEcl()), cce2Ccf);
            shipEgo = Ego(fromCce);
            if (ship != _sizedFor)
            {
                var (min, max) = ship.Parts.ComputeBoundingBoxAsmb();
                // Half the diagonal of the parts' bounding box; for a 4×3×12 box, that is 6.5.
                _craftRadius = 0.5 * (max - min).Length();
                _sizedFor = ship;
            }

            // For example, 30 m/s × 1/60 s + 6.5 m gives 7 m.
            reach = ship.GetSurfaceSpeed() * StepSeconds + _craftRadius;
        }

        // A ship held by the sled gets no in-reach highlight and its own label.
        bool lofted = ship != null && ship == Sled.Held;
        var fwd = cam.GetForwardEcl();

        _drawn = 0;
        Span<float2> corners = stackalloc float2[8];

        // The placed object whose ground is nearest the ship is the one whose colliders draw lit.
        const double reachRadius = 300;
        double reachSq = reachRadius * reachRadius;
        foreach (var lm in StaticSites.Placed)
        {
            var so = lm.GetStaticObject();
            if (so == null) continue;
            // The static object is read only the first time its landmark is seen.
            if (!Cache.TryGetValue(lm, out var b)) Cache[lm] = b = Read(lm, so, earth);
            if (b.Centres.Length == 0 && b.HullCentres.Length == 0) continue;
            var d = b.GroundCcf - fromCce;
            var ds = d.LengthSquared();
            // Ground points are compared without GroundOffset, and only ground points under 300 m
            // away can win.
            if (ship != null && ds < reachSq) { reachSq = ds; nearest = lm; }
        }

        double3 upCcf = default, eastCcf = default, northCcf = default;
        foreach (var lm in StaticSites.Placed)
        {
            if (!Cache.TryGetValue(lm, out var boxes) || (boxes.Centres.Length == 0 && boxes.HullCentres.Length == 0)) continue;
            var so = lm.GetStaticObject();
            lm.GetAxesCcf(ref upCcf, ref eastCcf, ref northCcf);
            // The object's origin in the camera frame: its ground point raised GroundOffset along
            // the up axis.
            var origin = Ego(boxes.GroundCcf + upCcf * so.GroundOffset);
            // Extent lets an object count whose origin is past Range but whose parts reach inside
            // it.
            if (origin.Length() > Range + boxes.Extent) continue;

            // World to camera frame once per object: a rotation of its own basis and a translation.
            var u = Double3Ex.Transform(upCcf, ccf2Cce);
            var e = Double3Ex.Transform(eastCcf, ccf2Cce);
            var n = Double3Ex.Transform(northCcf, ccf2Cce);
            // Local X, Y and Z go along the object's up, east and north axes.
            double3 FromProp(double3 local) => origin + u * local.X + e * local.Y + n * local.Z;
            bool isNearest = lm == nearest;
            for (int i = 0; i < boxes.Centres.Length; i++)
            {
                var o = FromProp(boxes.Centres[i]);
                if (o.Length() > Range) continue;
                // The whole bounding sphere, plus 1 m, must be in front, so no corner is projected
                // from behind the camera.
                if (double3.Dot(o, fwd) < boxes.Radii[i] + 1) continue; // behind the camera.

                // Within the ship's next step of travel plus its own radius.
                bool hit = false;
                // A box is in reach when the gap between its sphere surface and the ship is under
                // reach.
                if (isNearest && !lofted) { var dd = o - shipEgo; hit = dd.Length() - boxes.Radii[i] < reach; }
                // InReach wins over Active, which wins over Idle.
                var color = hit ? InReach : isNearest ? Active : Idle;
                var thick = hit ? 2.5f : isNearest ? 1.5f : 1f;

                bool ok = true;
                for (int k = 0; k < 8 && ok; k++)
                {
                    corners[k] = Screen(FromProp(boxes.Corners[8 * i + k]));
                    // If any corner fails to project, the box is not drawn at all.
                    ok = !float.IsNaN(corners[k].X);
                }

                if (!ok) continue;
                ImGuiHelper.DrawWireBox(list, corners, color, thick);
                _drawn++;
            }

            // Convex hulls: each edge drawn, lit by the same two tests as a box.
            for (int i = 0; i < boxes.HullCentres.Length; i++)
            {
                var o = FromProp(boxes.HullCentres[i]);
                if (o.Length() > Range) continue;
                // Same cuts as for boxes: range first, then the sphere must be in front of the
                // camera.
                if (double3.Dot(o, fwd) < boxes.HullRadii[i] + 1) continue;
                bool hullHit = false;
                if (isNearest && !lofted) { var dd = o - shipEgo; hullHit = dd.Length() - boxes.HullRadii[i] < reach; }
                var color = hullHit ? InReach : isNearest ? HullActive : HullIdle;
                float thick = hullHit ? 2.5f : isNearest ? 1.5f : 1f;
                // Edges are stored as endpoint pairs, hence the step of two.
                for (int e0 = boxes.HullStart[i]; e0 < boxes.HullStart[i + 1]; e0 += 2)
                {
                    var pa = Screen(FromProp(boxes.HullEdges[e0]));
                    var pb = Screen(FromProp(boxes.HullEdges[e0 + 1]));
                    if (float.IsNaN(pa.X) || float.IsNaN(pb.X)) continue;
                    list.AddLine(pa, pb, color, thick);
                }

                // A hull counts as drawn even when none of its edges projected.
                _drawn++;
            }
        }

        foreach (var mark in Marks)
        {
            var p = Screen(Ego(mark.Ccf));
            // The ring radius grows with depth and stops at 46 px; for example, a depth of 0.5
            // gives 26 px.
            if (!float.IsNaN(p.X))
                ImGuiHelper.DrawCircle(list, p, 6 + 40 * Math.Min(mark.Depth, 1), Hit, 2.5f, 0);
        }

        // The label shows only while the ship is on the sled or touching terrain.
        if (ship != null && (lofted || ship.Situation.HasTerrainContact()))
        {
            var at = Screen(shipEgo);
            if (!float.IsNaN(at.X))
            {
                if (lofted)
                    list.AddText(at + new float2(12, -20), 0xFFFFFFFF, "on the sled: not collided");
                else
                    list.AddText(at + new float2(12, -20), 0xFF3C3CFF, "ground contact");
            }
        }
    }
}
