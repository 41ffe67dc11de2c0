// Stand-in for the game's world (KSA): a turning Earth going round a sun at the origin, its
// terrain, locations, static objects loaded from asset XML, vehicles, sim time and the program's
// switches, with the members that the mod and the host use. The maths is computed for real.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using BepuPhysics.Collidables;
using Brutal.Numerics;
using Brutal.VulkanApi;
using KSA.Rendering.Lighting;
using SVector3 = System.Numerics.Vector3;

namespace StarMap.API
{
    /// <summary>
    /// Simulates a small world for the mod and host to run against, with real maths throughout. A
    /// body turns about its Z axis and circles the origin, both driven by Universe.Now, and its
    /// terrain height is a flat plain plus a Gaussian peak plus an optional Datum offset.
    /// GetNextSimStep uses a 1/60 s step, or steps of up to 60 s while an AutoWarpTo target lies
    /// ahead. Spawn looks a craft up in a fixed table and sets it so its lowest bounding-box face
    /// meets the terrain; Move then applies 9.81 m/s² toward the centre and, when a box corner ends
    /// below ground, lifts the craft and zeroes its velocity. LoadAssets reads static objects from
    /// XML, registers their boxes as one compound shape, and LandmarkReference resolves objects by
    /// that Id; the location lists show the home body's launch pads, and the camera projects with a
    /// pinhole that gives NaN behind it. Several hook methods have empty bodies or only count their
    /// calls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class StarMapModAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAllModsLoadedAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAfterGuiAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAfterOnFrameAttribute : Attribute;
}

namespace Core { internal static class Marker { } }

namespace KSA
{
    public static class Constants
    {
        public static string DocumentsFolderPath { get; set; } =
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public readonly struct SimTime(double seconds)
    {
        readonly double _s = seconds;
        public double Seconds() => _s;
        public static SimTime operator +(SimTime t, double s) => new(t._s + s);
    }

    public sealed class SimStep
    {
        public SimTime Time, NextTime;
        public double Dt;
    }

    public sealed class CelestialSystem { public object? HomeBody; }

    public class Body
    {
        public virtual double3 GetPositionEcl() => default;
    }

    public static class Universe
    {
        public static CelestialSystem? CurrentSystem;
        public static Body? WorldSun;
        public static SimTime Now;
        public static double Dt = 1.0 / 60;
        static double _warpTo;

        /// <summary>The step about to run: from now, one frame on, faster while a warp runs.</summary>
        public static SimStep GetNextSimStep()
        {
            var dt = Now.Seconds() < _warpTo ? Math.Min(60, _warpTo - Now.Seconds()) : Dt;
            return new SimStep { Time = Now, NextTime = Now + dt, Dt = dt };
        }

        public static void AutoWarpTo(SimTime target, double margin, bool stop) => _warpTo = target.Seconds() - margin;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateRenderData(IViewport viewport, int frameIndex) { }
    }

    public readonly record struct KeyHash(string Key)
    {
        public static KeyHash Make(ReadOnlySpan<char> key) => new(key.ToString());
    }

    public sealed class Mod { public string Id = "Core"; }

    public sealed class CelestialTemplate
    {
        public readonly List<LocationReference> Locations = [];
        public Mod Mod = new();
        readonly Dictionary<KeyHash, LocationReference> _locationLookup = [];
        public LocationReference? Find(string key) => _locationLookup.GetValueOrDefault(KeyHash.Make(key));
    }

    public class Celestial : Body
    {
        public string Id = "Earth";
        public double MeanRadius = 6371000;
        public CelestialTemplate BodyTemplate = new();
        public BodyHash Hash => new(Id);
        /// <summary>Radians a second the body turns about its Z axis, and its orbit round the sun.</summary>
        public double Spin = 2 * Math.PI / 86164, OrbitRadius = 1.496e11, Year = 3.156e7;
        /// <summary>A broad mountain: its peak direction, height and width in radians.</summary>
        public double3 Peak = DirFromLatLon(-3.0674, 37.3556);
        public double PeakHeight = 4000, PeakWidth = 0.01, Plain = 300;
        /// <summary>Sea level over the mean sphere along a direction, where a mod (OblateEarth) reshapes the body.</summary>
        public Func<double3, double>? Datum;

        public static double3 DirFromLatLon(double latDeg, double lonDeg)
        {
            double la = latDeg * Math.PI / 180, lo = lonDeg * Math.PI / 180;
            return new(Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la));
        }

        public double3 GetDirCcfFromLatLon(double latDeg, double lonDeg) => DirFromLatLon(latDeg, lonDeg);

        public double GetTerrainHeightFromDirCcf(double3 dirCcf, bool raw)
        {
            var a = Math.Acos(Math.Clamp(double3.Dot(double3.Normalize(dirCcf), Peak), -1, 1)) / PeakWidth;
            return (Datum?.Invoke(double3.Normalize(dirCcf)) ?? 0) + Plain + PeakHeight * Math.Exp(-a * a);
        }

        public doubleQuat GetCcf2Cce() =>
            doubleQuat.CreateFromAxisAngle(new double3(0, 0, 1), Spin * Universe.Now.Seconds());
        public doubleQuat GetCce2Ccf() => GetCcf2Cce().Conjugate();

        public override double3 GetPositionEcl()
        {
            var a = 2 * Math.PI * Universe.Now.Seconds() / Year;
            return new double3(Math.Cos(a), Math.Sin(a), 0) * OrbitRadius;
        }

        public double3 GetPositionEclFromCce(double3 cce) => GetPositionEcl() + cce;
        public double3 GetPositionCceFromEcl(double3 ecl) => ecl - GetPositionEcl();
        public double3 GetPositionEclFromCcf(double3 ccf) => GetPositionEclFromCce(ccf.Transform(GetCcf2Cce()));

        public double3 GetSurfacePositionEclFromCce(double3 dirCce, bool raw) =>
            GetPositionEclFromCce(dirCce * (MeanRadius + GetTerrainHeightFromDirCcf(dirCce.Transform(GetCce2Ccf()), raw)));

        /// <summary>Up, east and north at a body-fixed direction.</summary>
        public static (double3 up, double3 east, double3 north) Axes(double3 dir)
        {
            var up = double3.Normalize(dir);
            var east = double3.Cross(new double3(0, 0, 1), up);
            east = east.LengthSquared() < 1e-12 ? new double3(0, 1, 0) : double3.Normalize(east);
            return (up, east, double3.Cross(up, east));
        }
    }

    public class KeyedTemplate { public string Key { get; set; } = ""; }

    public class LocationReference : KeyedTemplate
    {
        protected StaticObject? _object;
        public int DrawnUi;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawUi() => DrawnUi++;

        public virtual void OnDataLoad(Mod mod) { }
        public StaticObject? GetStaticObject() => _object;
        protected virtual void ResolveStaticObject() { }
    }

    public sealed class LandmarkReference : LocationReference
    {
        public bool IsLaunchPad;
        public DataReference<StaticObjectTemplate>? StaticObjectReference;
        public RadianReference Latitude = new(), Longitude = new();

        public double3 ForwardCcf => Celestial.DirFromLatLon(Latitude.Degrees, Longitude.Degrees);

        public void GetAxesCcf(ref double3 up, ref double3 east, ref double3 north) =>
            (up, east, north) = Celestial.Axes(ForwardCcf);

        protected override void ResolveStaticObject() =>
            _object = StaticObjectReference?.Ref is { } id ? StaticObject.Find(id) : null;
    }

    public sealed class RadianReference
    {
        public double Radians;
        public double Degrees { get => Radians * 180 / Math.PI; set => Radians = value * Math.PI / 180; }
    }

    public sealed class DistanceReference(double metres) { public double Metres = metres; }

    public sealed class DataReference<T>
    {
        public string Ref = "";
        public T? Value;
    }

    public struct CollisionShapeRef { public bool Exists; public int Index; }

    /// <summary>A static object of the loaded assets, one per template.</summary>
    public sealed class StaticObject
    {
        static readonly Dictionary<string, StaticObject> Loaded = [];
        public StaticObjectTemplate Template = new();
        public CollisionShapeRef CollisionShape;
        public int RenderCalls;
        public double GroundOffset => Template.GroundOffset?.Metres ?? 0;

        public static StaticObject? Find(string id) => Loaded.GetValueOrDefault(id);

        public void UpdateRenderData(IViewport viewport, int frameIndex, ref double4x4 localToWorld) => RenderCalls++;

        /// <summary>Loads the static objects of an asset file: each &lt;StaticObject Id&gt; with
        /// &lt;Box X Y Z LengthX LengthY LengthZ [RX RY RZ]/&gt; colliders in its own axes (X up,
        /// Y east, Z north) and &lt;Hull Key X Y Z Scale Vertices="x,y,z;..."/&gt;.</summary>
        public static void LoadAssets(string path)
        {
            static float F(XElement e, string n) => float.Parse((string?)e.Attribute(n) ?? "0", CultureInfo.InvariantCulture);
            foreach (var so in XDocument.Load(path).Root!.Elements("StaticObject"))
            {
                var module = new ColliderModule();
                var boxes = new List<CompoundBox>();
                foreach (var c in so.Elements())
                {
                    ColliderTemplate t = c.Name.LocalName == "Box"
                        ? new BoxColliderTemplate { LengthX = F(c, "LengthX"), LengthY = F(c, "LengthY"), LengthZ = F(c, "LengthZ") }
                        : new ConvexHullColliderTemplate
                        {
                            Key = (string?)c.Attribute("Key") ?? "",
                            ScaleValue = new float3(F(c, "Scale"), F(c, "Scale"), F(c, "Scale")),
                            Mesh = new() { Value = new MeshData(((string?)c.Attribute("Vertices") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                                .Select(v => v.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray())
                                .Select(v => new float3(v[0], v[1], v[2])).ToArray()) },
                        };
                    t.LocationAsmb = new float3(F(c, "X"), F(c, "Y"), F(c, "Z"));
                    t.Collider2Asmb = new float3(F(c, "RX"), F(c, "RY"), F(c, "RZ"));
                    module.Colliders.Add(t);
                    if (t is BoxColliderTemplate b)
                    {
                        var q = QuaternionEx.CreateFromXyzRadians(t.Collider2Asmb.ToDouble3());
                        boxes.Add(new CompoundBox(new SVector3(t.LocationAsmb.X, t.LocationAsmb.Y, t.LocationAsmb.Z),
                            new System.Numerics.Quaternion((float)q.X, (float)q.Y, (float)q.Z, (float)q.W),
                            new SVector3(b.LengthX, b.LengthY, b.LengthZ)));
                    }
                }
                var obj = new StaticObject { Template = new StaticObjectTemplate { Id = (string)so.Attribute("Id")! } };
                obj.Template.Colliders.Add(module);
                if (boxes.Count > 0)
                    obj.CollisionShape = new CollisionShapeRef { Exists = true, Index = ConstraintSim.ReadOnlyShapes.Add(new BigCompound(boxes)) };
                Loaded[obj.Template.Id] = obj;
            }
        }
    }

    public sealed class StaticObjectTemplate
    {
        public string Id = "";
        public readonly List<ColliderModule> Colliders = [];
        public DistanceReference? SurfaceHeight, GroundOffset;
    }

    public sealed class ColliderModule { public readonly List<ColliderTemplate> Colliders = []; }

    public abstract class ColliderTemplate { public float3 Collider2Asmb, LocationAsmb; }

    public sealed class BoxColliderTemplate : ColliderTemplate { public float LengthX, LengthY, LengthZ; }

    public sealed class ConvexHullColliderTemplate : ColliderTemplate
    {
        public string Key = "";
        public float3 ScaleValue;
        public DataReference<MeshData>? Mesh;
    }

    public sealed class MeshData(float3[] vertices)
    {
        public object? HostPrimitives = vertices;
        public HostMesh HostMesh = new(vertices);
    }

    public sealed class HostMesh(float3[] vertices)
    {
        public ReadOnlySpan<T> GetVertexSpan<T>(RenderCore.MeshAttribute attribute) where T : unmanaged =>
            System.Runtime.InteropServices.MemoryMarshal.Cast<float3, T>(vertices);
    }

    public sealed class Part
    {
        public string Id = "";
        public double3 MinAsmb, MaxAsmb;
    }

    public sealed class VehicleParts : List<Part>
    {
        public (double3 min, double3 max) ComputeBoundingBoxAsmb()
        {
            double3 min = new(double.MaxValue, double.MaxValue, double.MaxValue), max = min * -1;
            foreach (var p in this)
            {
                min = new(Math.Min(min.X, p.MinAsmb.X), Math.Min(min.Y, p.MinAsmb.Y), Math.Min(min.Z, p.MinAsmb.Z));
                max = new(Math.Max(max.X, p.MaxAsmb.X), Math.Max(max.Y, p.MaxAsmb.Y), Math.Max(max.Z, p.MaxAsmb.Z));
            }
            return (min, max);
        }
    }

    public sealed class VehicleSituation(Vehicle v)
    {
        /// <summary>True while the craft's lowest point is within half a metre of the ground.</summary>
        public bool HasTerrainContact() => v.HeightAboveGround() < 0.5;
    }

    public sealed class Vehicle
    {
        public static readonly List<Vehicle> All = [];
        /// <summary>The crafts the game has: a name and its parts, craft axes X forward, Y left, Z up.</summary>
        public static readonly Dictionary<string, Func<IEnumerable<Part>>> Crafts = new()
        {
            ["CatapultTestRocket"] = () => [new Part { Id = "Body", MinAsmb = new(-6, -1, -1), MaxAsmb = new(6, 1, 1.5) }],
            ["TestPlane"] = () =>
            [
                new Part { Id = "Fuselage", MinAsmb = new(-5, -1, 0.8), MaxAsmb = new(5, 1, 2.5) },
                new Part { Id = "ProcAeroParts_Gear_Nose", MinAsmb = new(3, -0.2, -0.2), MaxAsmb = new(3.4, 0.2, 0.8) },
                new Part { Id = "ProcAeroParts_Gear_Main", MinAsmb = new(-1, -2, -0.2), MaxAsmb = new(-0.6, 2, 0.8) },
            ],
        };

        public string Id = "";
        public Celestial Parent = null!;
        public double3 PositionCcf, VelocityCcf;
        public doubleQuat Body2Ccf = doubleQuat.Identity;
        public readonly VehicleParts Parts = [];
        public VehicleSituation Situation;

        public Vehicle() => Situation = new(this);

        public static Vehicle? Spawn(string craft, Celestial body, double latDeg, double lonDeg)
        {
            if (!Crafts.TryGetValue(craft, out var parts)) return null;
            var v = new Vehicle { Id = craft, Parent = body };
            v.Parts.AddRange(parts());
            var dir = body.GetDirCcfFromLatLon(latDeg, lonDeg);
            var (up, east, north) = Celestial.Axes(dir);
            var ground = dir * (body.MeanRadius + body.GetTerrainHeightFromDirCcf(dir, true));
            v.SetStateCcf(ground - up * v.Parts.ComputeBoundingBoxAsmb().min.Z, default,
                doubleQuat.CreateFromAxes(north, double3.Cross(up, north), up));
            All.Add(v);
            return v;
        }

        public void SetStateCcf(double3 positionCcf, double3 velocityCcf, doubleQuat body2Ccf) =>
            (PositionCcf, VelocityCcf, Body2Ccf) = (positionCcf, velocityCcf, body2Ccf);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareWorker(SimStep simStep) { }

        /// <summary>Height of the craft's lowest corner above the terrain.</summary>
        public double HeightAboveGround()
        {
            var (min, max) = Parts.ComputeBoundingBoxAsmb();
            var low = double.MaxValue;
            for (var k = 0; k < 8; k++)
            {
                var p = PositionCcf + new double3((k & 1) == 0 ? min.X : max.X, (k & 2) == 0 ? min.Y : max.Y, (k & 4) == 0 ? min.Z : max.Z).Transform(Body2Ccf);
                low = Math.Min(low, p.Length() - Parent.MeanRadius - Parent.GetTerrainHeightFromDirCcf(p, true));
            }
            return low;
        }

        /// <summary>The game's motion for one step: gravity, then the ground stops a falling craft.</summary>
        public void Move(double dt)
        {
            var up = double3.Normalize(PositionCcf);
            VelocityCcf += up * (-9.81 * dt);
            PositionCcf += VelocityCcf * dt;
            var h = HeightAboveGround();
            if (h < 0) { PositionCcf += up * -h; VelocityCcf = default; }
        }

        public double3 GetPositionEcl() => Parent.GetPositionEclFromCcf(PositionCcf);
        public double GetSurfaceSpeed() => VelocityCcf.Length();
    }

    public interface IViewport
    {
        Camera GetCamera();
        RenderTarget OffscreenTarget { get; }
        ViewportShaderSlot ShaderSlot { get; }
    }

    public sealed class Viewport : IViewport
    {
        public Camera Camera = new();
        public Camera GetCamera() => Camera;
        public RenderTarget OffscreenTarget { get; set; } = new();
        public ViewportShaderSlot ShaderSlot => default;
    }

    /// <summary>A pinhole camera looking along Forward with Up, 1000 px focal length, centre (960, 540).</summary>
    public sealed class Camera
    {
        public double3 PositionEcl, Forward = new(1, 0, 0), Up = new(0, 0, 1);
        /// <summary>Whether the body is drawn as seen from here.</summary>
        public bool BodyVisible = true;

        public double3 EclToEgo(double3 ecl) => ecl - PositionEcl;
        public double3 GetForwardEcl() => Forward;
        public bool IsVisibleTo(double3 dirCce, Celestial body) => BodyVisible;

        public float2 EgoToScreen(double3 ego, bool clip)
        {
            var z = double3.Dot(ego, Forward);
            if (z <= 0) return new float2(float.NaN, float.NaN);
            var right = double3.Cross(Forward, Up);
            return new float2((float)(960 + 1000 * double3.Dot(ego, right) / z), (float)(540 - 1000 * double3.Dot(ego, Up) / z));
        }
    }

    public static class Program
    {
        public static bool DrawColliders, EditorFlag;
        public static Vehicle? ControlledVehicle { get; set; }
        public static Viewport MainViewportImpl = new();
        public static IViewport MainViewport => MainViewportImpl;
        public static Renderer? Renderer = new();
        public static RenderTarget? OffscreenTarget => MainViewportImpl.OffscreenTarget;
        public static LightSystem LightSystem = new();
        public static TonemapData TonemapData = new();
        public static Terminal TerminalInterface = new();

        public static PlanetRenderer? GetPlanetRenderer() => PlanetRenderer.Current;
        public static Camera GetMainCamera() => MainViewportImpl.Camera;
        public static Renderer? GetRenderer() => Renderer;
        public static void SetViewport(CommandBuffer commandBuffer) { }
    }

    public sealed class LocationSituation { public string? LocationId; }
    public sealed class LocationObject { public LocationSituation? Situation; }

    /// <summary>The launch-site lists of the editor, the launch menu and the start-up popup.</summary>
    public abstract class LocationList
    {
        protected static List<LocationObject> Launchable() =>
            (Universe.CurrentSystem?.HomeBody as Celestial)?.BodyTemplate.Locations.OfType<LandmarkReference>()
                .Where(l => l.IsLaunchPad).Select(l => new LocationObject { Situation = new() { LocationId = l.Key } }).ToList() ?? [];
    }

    public sealed class VehicleEditor : LocationList
    {
        List<LocationObject> _locationObjects = [];
        public IReadOnlyList<LocationObject> Shown => _locationObjects;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocations() => _locationObjects = Launchable();
    }

    public sealed class VehicleLaunchMenu : LocationList
    {
        List<LocationObject> _locationObjects = [];
        public IReadOnlyList<LocationObject> Shown => _locationObjects;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocations() => _locationObjects = Launchable();
    }

    public sealed class ConfigOnStartPopup : LocationList
    {
        List<LocationObject> _locations = [];
        public IReadOnlyList<LocationObject> Shown => _locations;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocations() => _locations = Launchable();
    }
}
