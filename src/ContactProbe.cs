/*
 * Harmony postfixes on PartContactLoad's BeginPass and Report run on the physics thread. BeginPass
 * finds the body handle of the vehicle the collider overlay shows and of the sled's watched
 * target, and queues pose snapshots of the target and of its static collider. Report then filters
 * each contact against those stored handles and their sims, forwarding overlaps on the shown body to ColliderView
 * and queuing hits on the watched body. Drain runs on the render thread, empties the three
 * concurrent queues and writes them to the log in track and launcher coordinates. BeginPass has to
 * run first in a pass, because Report only acts on handles it left behind.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuUtilities;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

// Records the Bepu body of whichever vehicle the debug drawing is shown for, and every
// contact against it, so the overlay can draw the collider where the physics actually
// has it instead of where the state sim says the drawing is.
internal static class ContactProbe
{
    /// <summary>
    /// One overlap: the summed depth, the contact point in the CCF frame, the normal in the physics
    /// frame, the same point in the body's local frame, and a label for what was touched.
    /// </summary>
    private record struct Hit(float Depth, double3 PointCcf, Vector3 NormalPhys, Vector3 PointBody, string Other);

    // Every call arrives on the physics thread; the render thread only ever reads the
    // static it left last frame.
    private static int _body = -1;
    /// <summary>
    /// Handle value of the shown vehicle's body, or -1 while the overlay is off or there is no
    /// controlled vehicle.
    /// </summary>
    private static int _shown = -1;
    private static readonly ConcurrentQueue<Hit> Hits = new();

    private record struct Pad(double3 PositionCcf, doubleQuat Orientation);

    /// <summary>
    /// A body handle is only meaningful inside the sim it came from, so each stored handle keeps
    /// its ConstraintSim.
    /// </summary>
    private static ConstraintSim _sim;
    private static ConstraintSim _shownSim;
    /// <summary>
    /// The sim of the pass now running, so Report can tell another sim's equal handle values apart.
    /// </summary>
    private static ConstraintSim _pass;
    /// <summary>
    /// Overlaps seen on the watched body; Report stops queuing once this passes 30, and it resets
    /// only when no target is watched.
    /// </summary>
    private static int _hits;
    private static readonly ConcurrentQueue<Pad> Pads = new();
    /// <summary>
    /// Pairs the physics body's pose and bounding box with the state sim's pose, so a drift between
    /// the two shows up in one log line.
    /// </summary>
    private record struct BodyPose(double3 BepuCcf, doubleQuat BepuQ, double3 StateCcf, doubleQuat StateQ, double3 BoxMin, double3 BoxMax, bool Awake);

    private static readonly ConcurrentQueue<BodyPose> Bodies = new();
    /// <summary>
    /// Position of the last queued static collider; a new pad is queued only when it is more than 1
    /// m from this.
    /// </summary>
    private static double3 _lastPad;
    /// <summary>
    /// Caps the pose snapshots at six per watched target.
    /// </summary>
    private static int _poses;

    // Rotates an axis by the captured CCF orientation and expresses it in track
    // directions, which are what the log is read in.
    internal static double3 TrackAxis(doubleQuat q, double3 v)
        => Sled.TrackDir(Double3Ex.Transform(v, q));

    // Runs on the render thread: reports what the buffers from the physics step say,
    // so a placed object and its collider can be compared in the log.
    public static void Drain(Celestial c)
    {
        while (Pads.TryDequeue(out var p))
        {
            // Which placed launcher this pad belongs to, by where its emplacement is.
            LandmarkReference best = null;
            // Sites are matched by direction alone: each ForwardCcf is compared with the pad's
            // normalized position, and the nearest wins; with no placed sites nothing is logged.
            var bestD = double.MaxValue;
            foreach (var l in StaticSites.Placed)
            {
                var d = (l.ForwardCcf - double3.Normalize(p.PositionCcf)).Length();
                if (d < bestD) { bestD = d; best = l; }
            }
            var o = best?.GetStaticObject();
            if (o is not null)
            {
                double3 up = default, east = default, north = default;
                best.GetAxesCcf(ref up, ref east, ref north);
                // Ground point under the site, at mean radius plus terrain height along the site's
                // direction, raised by the object's GroundOffset; the pad offset is then split
                // along up, east and north.
                var bedCenter = best.ForwardCcf * (c.MeanRadius + c.GetTerrainHeightFromDirCcf(best.ForwardCcf, true))
                              + up * o.GroundOffset;
                var d0 = p.PositionCcf - bedCenter;
                var axisX = Double3Ex.Transform(new double3(1, 0, 0), p.Orientation);
                // The dot product is clamped so rounding can't push Acos out of range; a dot of
                // 0.9998 gives about 1.15 deg.
                Log.Info($"probe: track boxes of {best.Key} placed {double3.Dot(d0, up):F2} m up, " +
                         $"{double3.Dot(d0, east):F2} m east, {double3.Dot(d0, north):F2} m north of the drawn object; " +
                         $"its x axis is {Math.Acos(Math.Clamp(double3.Dot(axisX, up), -1, 1)) * 180 / Math.PI:F2} deg off up");
            }
        }

        while (Bodies.TryDequeue(out var b))
        {
            // Track coordinates: along, left, up.
            var xC = Sled.TrackCoords(b.BepuCcf);
            var xS = Sled.TrackCoords(b.StateCcf);
            // Comparing the x and z axes of the physics pose and the state pose in track
            // directions exposes a rotation mismatch.
            var axB = TrackAxis(b.BepuQ, new double3(1, 0, 0));
            var azB = TrackAxis(b.BepuQ, new double3(0, 0, 1));
            var axS = TrackAxis(b.StateQ, new double3(1, 0, 0));
            var azS = TrackAxis(b.StateQ, new double3(0, 0, 1));
            var lo = double.MaxValue;
            var hi = double.MinValue;
            // Bit 0, 1 and 2 of i pick min or max for X, Y and Z, so i = 5 takes max X, min Y, max
            // Z; only each corner's up coordinate is kept, giving the box's height span.
            for (var i = 0; i < 8; i++)
            {
                var corner = new double3(
                    (i & 1) == 0 ? b.BoxMin.X : b.BoxMax.X,
                    (i & 2) == 0 ? b.BoxMin.Y : b.BoxMax.Y,
                    (i & 4) == 0 ? b.BoxMin.Z : b.BoxMax.Z);
                var up = Sled.TrackCoords(corner).Z;
                lo = Math.Min(lo, up);
                hi = Math.Max(hi, up);
            }
            Log.Info($"probe: physics body at {xC.X:F2} m past the release, {xC.Y:F2} m left, {xC.Z:F2} m up, " +
                     $"x axis (along, left, up) ({axB.X:F3}, {axB.Y:F3}, {axB.Z:F3}), " +
                     $"z axis ({azB.X:F3}, {azB.Y:F3}, {azB.Z:F3}), awake {b.Awake}, its box corners {lo:F2} to {hi:F2} m up; " +
                     $"vehicle state at {xS.X:F2}, {xS.Y:F2}, {xS.Z:F2} m, x axis ({axS.X:F3}, {axS.Y:F3}, {axS.Z:F3}), z axis ({azS.X:F3}, {azS.Y:F3}, {azS.Z:F3})");
        }

        while (Hits.TryDequeue(out var h))
        {
            var p = Sled.TrackCoords(h.PointCcf);
            Log.Info($"probe: overlap {h.Depth:F3} m with {h.Other} at {p.X:F1} m past the release, {p.Y:F2} m left, {p.Z:F2} m above the guideway underside; " +
                     $"normal ({h.NormalPhys.X:F2}, {h.NormalPhys.Y:F2}, {h.NormalPhys.Z:F2}), point on the craft ({h.PointBody.X:F2}, {h.PointBody.Y:F2}, {h.PointBody.Z:F2})");
        }
    }

    [HarmonyPatch(typeof(PartContactLoad), "BeginPass")]
    private static class Begin
    {
        [HarmonyPostfix]
        private static void Postfix(ConstraintSim sim)
        {
            // Exceptions are logged here instead of escaping into the physics pass.
            try
            {
                _pass = sim;
                // The vehicle whose collider is being drawn, wherever the sled is.
                var v = ColliderView.On ? Program.ControlledVehicle : null;
                // The scan matches by reference and stops at the first hit; if the vehicle is not
                // in this sim, _shown and _shownSim keep their last values.
                if (v is null) _shown = -1;
                else foreach (var (h, state) in sim.HandleToState)
                        if (ReferenceEquals(state.ReadOnlyVehicle, v)) { _shownSim = sim; _shown = h.Value; break; }
                var target = Sled.Watched;
                if (target is null)
                {
                    // Clearing the counters here lets the next watched target get a fresh six
                    // poses and 30 hits.
                    _body = -1;
                    _sim = null;
                    _poses = 0;
                    Interlocked.Exchange(ref _hits, 0);
                    return;
                }
                foreach (var (h, state) in sim.HandleToState)
                {
                    if (!ReferenceEquals(state.ReadOnlyVehicle, target)) continue;
                    _sim = sim;
                    _body = h.Value;
                    if (_poses < 6)
                    {
                        _poses++;
                        // Physics positions are relative to the vehicle's origin, so each is
                        // offset by PositionBub to match the frame of the state position.
                        var body = sim.Simulation.Bodies[h];
                        var p = body.Pose;
                        var o = p.Orientation;
                        var b = body.BoundingBox;
                        Bodies.Enqueue(new BodyPose(
                            state.Origin.PositionBub + Double3Ex.FromBepu(p.Position),
                            new doubleQuat(o.X, o.Y, o.Z, o.W),
                            state.Origin.PositionBub + state.Kinematic.PositionPhys,
                            state.Kinematic.Body2Phys,
                            state.Origin.PositionBub + Double3Ex.FromBepu(b.Min),
                            state.Origin.PositionBub + Double3Ex.FromBepu(b.Max),
                            body.Awake));
                    }
                    // A pad that stays put is queued once; it logs again only after moving more
                    // than a metre.
                    if (state.BepuHandles.StaticObjectCollider is { } sh)
                    {
                        var pose = sim.Simulation.Statics[sh].Pose;
                        var pos = state.Origin.PositionBub + Double3Ex.FromBepu(pose.Position);
                        if ((pos - _lastPad).Length() > 1.0)
                        {
                            _lastPad = pos;
                            var o = pose.Orientation;
                            Pads.Enqueue(new Pad(pos, new doubleQuat(o.X, o.Y, o.Z, o.W)));
                        }
                    }
                    // Only the first state holding the target is used.
                    break;
                }
            }
            catch (Exception e) { Log.Error("contact probe: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(PartContactLoad), "Report")]
    private static class Report
    {
        [HarmonyPostfix]
        private static void Postfix(CollidablePair pair, BodyHandle body, float summedDepth, Vector3 normalPhys, Vector3 pointBody)
        {
            try
            {
                // The drawing's own vehicle: record every overlap, count them all.
                if (summedDepth > 0f && body.Value == _shown && _shownSim is not null && _shownSim == _pass &&
                    _shownSim.HandleToState.TryGetValue(body, out var sv))
                {
                    var bp = _shownSim.Simulation.Bodies[body].Pose;
                    ColliderView.AddHit(
                        sv.Origin.PositionBub + Double3Ex.FromBepu(bp.Position + Vector3.Transform(pointBody, bp.Orientation)),
                        summedDepth);
                }
                // A summed depth of zero or less is not an overlap and is ignored.
                if (body.Value != _body || _sim is null || _sim != _pass || summedDepth <= 0f) return;
                // The count rises before the state lookup, so the 31st report and all later ones
                // return here even if earlier lookups failed.
                if (Interlocked.Increment(ref _hits) > 30) return;
                if (!_sim.HandleToState.TryGetValue(body, out var state)) return;
                var p = _sim.Simulation.Bodies[body].Pose;
                var pt = p.Position + Vector3.Transform(pointBody, p.Orientation);
                // The other side is B when A is a non-static collidable with this handle, else A;
                // the static check keeps a static's handle from being read as a body handle.
                var other = pair.A.Mobility != CollidableMobility.Static && pair.A.BodyHandle.Value == body.Value
                    ? pair.B : pair.A;
                // A static is named by comparing its handle with the vehicle's own static collider
                // and terrain handles.
                var otherName = other.Mobility != CollidableMobility.Static ? "a body"
                    : state.BepuHandles.StaticObjectCollider is { } sc && sc.Value == other.StaticHandle.Value ? "the track boxes"
                    : state.BepuHandles.Terrain is { } ter && ter.Value == other.StaticHandle.Value ? "the terrain"
                    : "another static";
                Hits.Enqueue(new Hit(summedDepth,
                    state.Origin.PositionBub + Double3Ex.FromBepu(pt), normalPhys, pointBody, otherName));
            }
            catch (Exception e) { Log.Error("contact probe: " + e.Message); }
        }
    }
}
