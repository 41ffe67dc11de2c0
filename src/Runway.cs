/*
 * Finds the airfield's runway pieces on a body and measures their deck height by casting rays
 * against each piece's collision compound. It then adds a launch site on that deck at a fixed
 * point along the strip. Tick runs this set-up once and stores the site point and the strip's up,
 * forward and left axes in static fields, which Ends and the per-step patch read. Other code can
 * register more spots and strips in static lists. A Harmony prefix on Vehicle.PrepareWorker hands
 * each craft to Step before its constraints are prepared, but only once the site is ready or a
 * spot exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.Trees;
using BepuUtilities.Memory;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// The runway launch site. The runway is built from placed pieces whose keys start with
/// <see cref="PiecePrefix"/>. Two things are done here. A launch site is set on the deck of those
/// pieces. Craft are laid down on the strip, or on any other registered spot, before the game
/// prepares their constraints for a step.
/// </summary>
internal static partial class Runway
{
    public const string SiteId = "Kilimanjaro Runway";
    const string PiecePrefix = "LC_Airfield_Runway_";
    const string GearPrefix = "ProcAeroParts_Gear_";

    /// <summary>Positions along the strip and the length of one runway piece, in metres.</summary>
    const double TaxiU = -1320;
    const double FirstMiddleU = -1950;
    const double PieceLength = 300;

    const double CaptureRadius = 40;

    /// <summary>Clearances kept above the deck, in metres.</summary>
    const double SpawnGap = 0.5;
    const double LayGap = 0.15;

    static readonly HashSet<Vehicle> Seen = [];

    /// <summary>
    /// Set on the first Tick, before Init runs, so a failed set-up is never tried again.
    /// </summary>
    static bool _initTried;
    static Celestial _earth;
    /// <summary>
    /// Shared scratch memory for the ray casts in TopOver.
    /// </summary>
    static readonly BepuUtilities.Memory.BufferPool RayPool = new(16384, 16);

    /// <summary>
    /// True only once Init has run to its end; an early return or an exception leaves it false.
    /// </summary>
    public static bool Ready => _earth != null;

    /// <summary>Registers another spot on which craft are laid down as well.</summary>
    public static void AddSpot(Celestial body, double3 at, double3 fwd, double3 up) =>
        Spots.Add((body, at, fwd, double3.Cross(up, fwd), up));

    /// <summary>
    /// Each spot stores its left axis as Cross(up, fwd), with the same handedness as _left on the
    /// main strip.
    /// </summary>
    static readonly List<(Celestial body, double3 at, double3 fwd, double3 left, double3 up)> Spots = [];

    /// <summary>Registers another runway by its two ends.</summary>
    public static void AddStrip(string name, Celestial body, double3 a, double3 b) =>
        ExtraStrips.Add((name, body, a, b));

    static readonly List<(string name, Celestial body, double3 a, double3 b)> ExtraStrips = [];

    /// <summary>The other strips on record, for the airfield report.</summary>
    public static List<(string name, Celestial body, double3 a, double3 b)> Strips => ExtraStrips;

    /// <summary>The two ends of the strip as points, for the airfield report.</summary>
    public static (Celestial body, double3 from, double3 to)? Ends => _earth == null
        ? null
        : (_earth, _spot - _fwd * 780, _spot + _fwd * 3420);

    public static void Tick(Celestial earth)
    {
        // Only the first call does any work, whatever body later calls pass.
        if (_initTried) return;
        _initTried = true;
        try { Init(earth); }
        catch (Exception e) { Log.Error($"runway set-up failed: {e}"); _earth = null; }
    }

    /// <summary>
    /// The height of a runway piece's deck over the raw terrain in a direction, found by casting a
    /// ray down through the piece's collision shape. Null where the piece has no shape or the ray
    /// finds nothing.
    /// </summary>
    static double? TopOver(Celestial earth, LandmarkReference piece, double3 dir)
    {
        var obj = piece.GetStaticObject();
        if (obj?.CollisionShape.Exists != true) return null;
        double3 x = default, y = default, z = default;
        piece.GetAxesCcf(ref x, ref y, ref z);
        // The piece's reference point is its direction scaled to the terrain radius there, raised
        // by the object's ground offset along x, the axis the ray below treats as the piece's up.
        var origin = piece.ForwardCcf
                   * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(piece.ForwardCcf, true))
                   + x * obj.GroundOffset;
        // The ray's start lies 400 m above the raw terrain in dir, taken relative to the piece's
        // reference point.
        var offset = dir * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(dir, true) + 400) - origin;
        ref var compound = ref ConstraintSim.ReadOnlyShapes
                                 .GetShape<BigCompound>(obj.CollisionShape.Index);
        const float cast = 450;
        var pose = RigidPose.Identity;
        // The offset is put into the piece's own axes and the ray points down local x, so the
        // compound can be tested with an identity pose.
        var ray = new RayData
        {
            Origin = new System.Numerics.Vector3((float)double3.Dot(offset, x), (float)double3.Dot(offset, y), (float)double3.Dot(offset, z)),
            Direction = new System.Numerics.Vector3(-1, 0, 0),
        };
        float tMax = cast;
        var nearest = new Nearest { T = float.MaxValue };
        compound.RayTest(ref pose, ref ray, ref tMax, ConstraintSim.ReadOnlyShapes, RayPool, ref nearest);
        // A hit T metres down puts the deck 400 − T over the raw ground; T = 392 gives 8 m. With
        // no hit, T stays at float.MaxValue and the result is null.
        return nearest.T > cast ? null : 400 - nearest.T;
    }

    // Keeps the nearest hit of the ray among the compound's children.
    struct Nearest : IShapeRayHitHandler
    {
        public float T;
        public bool AllowTest(int childIndex) => true;
        public void OnRayHit(in RayData ray, ref float maximumT, float t, System.Numerics.Vector3 normal, int childIndex)
        {
            // Hits at the very start of the ray are ignored.
            if (t <= 0.0001f) return;
            if (t < T) T = t;
            // Lowering maximumT lets the test skip children that lie beyond the best hit so far.
            if (t < maximumT) maximumT = t;
        }
    }

    static void Init(Celestial earth)
    {
        var body = earth.BodyTemplate;
        var pieces = body.Locations.OfType<LandmarkReference>()
                         .Where(l => l.Key.StartsWith(PiecePrefix, StringComparison.Ordinal))
                         .OrderBy(l => l.Key, StringComparer.Ordinal)
                         .ToList();
        // With fewer than four pieces the site is not set and Ready stays false.
        if (pieces.Count < 4)
        {
            Log.Warn($"runway: only {pieces.Count} runway pieces are placed; no runway launch site");
            return;
        }

        // Where the site sits along the strip, in piece indices.
        var i = (TaxiU - FirstMiddleU) / PieceLength;
        // Worked: (−1320 − (−1950)) / 300 = 2.1, so k = 2 and t = 0.1, and up is 90% piece 2's
        // direction and 10% piece 3's. The clamp keeps k + 1 a valid index.
        var k = Math.Clamp((int)Math.Floor(i), 0, pieces.Count - 2);
        var t = i - k;
        var up = double3.Normalize(pieces[k].ForwardCcf * (1 - t) + pieces[k + 1].ForwardCcf * t);

        // The strip's heading, flattened into the plane of the deck.
        var along = pieces[^1].ForwardCcf - pieces[0].ForwardCcf;
        _up = up;
        // Removing the part along up makes fwd tangent to the deck at the site.
        _fwd = double3.Normalize(along - double3.Dot(along, up) * up);
        _left = double3.Cross(_up, _fwd);

        // Takes the higher deck of the two neighbouring pieces; Max over nullable values yields
        // null when both casts miss.
        var surface = new[] { pieces[k], pieces[k + 1] }
                      .Select(p => TopOver(earth, p, up)).Where(h => h != null).Max();
        if (surface == null)
        {
            Log.Warn("runway: no runway surface found under the launch point; no runway launch site");
            return;
        }
        var terrain = earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(up, true);
        // The site point is the raw terrain radius along up plus the deck height.
        _spot = up * (terrain + surface.Value);

        // An existing location with this key is left as it is, so no second site is added; the
        // stored point and axes are still set below.
        if (!body.Locations.Any(l => l.Key == SiteId))
        {
            var reference = new LandmarkReference
            {
                Key = SiteId,
                IsLaunchPad = true,
                StaticObjectReference = StaticSites.Ref("LC_RunwaySite"),
                Latitude = new RadianReference { Radians = Math.Asin(up.Z) },
                Longitude = new RadianReference { Radians = Math.Atan2(up.Y, up.X) },
            };
            reference.OnDataLoad(body.Mod);
            if (StaticSites.Resolve(reference))
            {
                // The site object's surface height is the deck height plus the 0.5 m SpawnGap.
                reference.GetStaticObject().Template.SurfaceHeight =
                    new DistanceReference(surface.Value + SpawnGap);
            }
            else
            {
                Log.Warn("runway: LC_RunwaySite is not loaded; a craft will spawn on the ground under " +
                         "the runway and be lifted from there");
            }
            // Inserted at index 0, so the site comes ahead of the body's other locations.
            body.Locations.Insert(0, reference);
            StaticSites.Register(body, reference);
        }

        // Set last, so Ready turns true only after every step above has succeeded.
        _earth = earth;
        Log.Info($"runway launch site '{SiteId}' at {Math.Asin(up.Z) * 180 / Math.PI:F6}, " +
                 $"{Math.Atan2(up.Y, up.X) * 180 / Math.PI:F6}: " +
                 $"deck {surface.Value:F2} m over the raw ground, between pieces {pieces[k].Key} and {pieces[k + 1].Key}; " +
                 $"{780:F0} m of runway behind, {pieces.Count * PieceLength - 780:F0} m ahead");
    }

    static double3 _spot, _fwd, _left, _up;

    /// <summary>
    /// Lays a craft down before the game prepares its constraints for a step.
    /// </summary>
    [HarmonyPatch(typeof(Vehicle), nameof(Vehicle.PrepareWorker))]
    static class Lay
    {
        [HarmonyPrefix]
        static void Prefix(Vehicle __instance, SimStep simStep)
        {
            if (!Ready && Spots.Count == 0) return;
            // The prefix returns void, so the original PrepareWorker always runs; an exception
            // from Step is logged and does not reach the game's step.
            try { Runway.Step(__instance, simStep); }
            catch (Exception e) { Log.Error($"runway: laying a craft down failed: {e}"); }
        }
    }
}
