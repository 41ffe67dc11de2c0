// The start: does the StarMap loader's part (loads the mod with its assets, calls its StarMap
// methods) and the game's part (a frame loop at about 60 frames a wall second: sim time, vehicle
// steps, a physics pass a vehicle, each in a sim of its own, with contacts against the ground and
// the nearest static, rendering and GUI calls). The player's part comes from the flags below;
// what the game shows is printed.
using System.Numerics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Trees;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap.API;

static class Host
{
    /// <summary>
    /// The usage text printed after any argument error; square brackets mark optional flags and
    /// "..." marks flags that may be repeated.
    /// </summary>
    const string Usage = """
        usage: Host [--docs DIR] [--mod DIR] [--seconds N] [--spawn CRAFT[@SEC] LAT LON]... [--press LABEL@SEC]...
                    [--editor SEC] [--show SEC]... [--hidden] [--oblate] [--bridge NAME JSON]
                    [--reset SEC] [--regrid SEC] [--save]
        """;

    static int Main(string[] args)
    {
        string docs = Constants.DocumentsFolderPath, mod = AppContext.BaseDirectory;
        double seconds = 10, editorAt = -1, resetAt = -1, regridAt = -1;
        bool hidden = false, oblate = false, save = false;
        string? bridge = null, bridgeArgs = null;
        var spawns = new List<(string craft, double at, double lat, double lon)>();
        var presses = new List<(string label, double at)>();
        var shows = new List<double>();
        // Parses with the invariant culture, so "1.5" reads the same under any system locale; a
        // malformed number throws FormatException, which the catch below turns into the usage
        // message.
        static double D(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        static (string, double) At(string s, double dflt) =>
            s.LastIndexOf('@') is var i and >= 0 ? (s[..i], D(s[(i + 1)..])) : (s, dflt);
        try
        {
            // Each flag that takes values advances i itself with ++i, so a value missing at the
            // end of args throws IndexOutOfRangeException, which is also reported with the usage.
            for (var i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--docs": docs = args[++i]; break;
                    case "--mod": mod = args[++i]; break;
                    case "--seconds": seconds = D(args[++i]); break;
                    // --spawn consumes three arguments in order: CRAFT[@SEC], then latitude, then
                    // longitude.
                    case "--spawn": var (c, t) = At(args[++i], 1); spawns.Add((c, t, D(args[++i]), D(args[++i]))); break;
                    case "--press": presses.Add(At(args[++i], 1)); break;
                    case "--editor": editorAt = D(args[++i]); break;
                    case "--show": shows.Add(D(args[++i])); break;
                    case "--hidden": hidden = true; break;
                    case "--oblate": oblate = true; break;
                    // --bridge takes a name and a JSON object text; the JSON is parsed only after
                    // the frame loop, in RunBridge.
                    case "--bridge": bridge = args[++i]; bridgeArgs = args[++i]; break;
                    case "--reset": resetAt = D(args[++i]); break;
                    case "--regrid": regridAt = D(args[++i]); break;
                    case "--save": save = true; break;
                    default: throw new ArgumentException("unknown flag " + args[i]);
                }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
        {
            Console.Error.WriteLine(e.Message + "\n" + Usage);
            // Exit code 2 means bad arguments; no game state is set up in that case.
            return 2;
        }

        // The game: its documents folder first, since the mod's log is placed there.
        Constants.DocumentsFolderPath = docs;
        var earth = new Celestial { Id = "Earth" };
        Universe.CurrentSystem = new CelestialSystem { HomeBody = earth };
        Universe.WorldSun = new Body();
        const double separation = 2;
        string[] ecotypes = ["grass", "trees"];
        var circumference = 2 * Math.PI * earth.MeanRadius;
        // One placement, physics and render entry per ecotype, all on the grid for a 2 m
        // separation: circumference / 4 / (2 × 16 m) cells a face edge, rounded, and at least 1.
        var clutter = GroundClutterRenderer.CreateFor(earth.Hash, ecotypes,
            CubeCellGrid.GetGridResolution(circumference, separation), separation);
        PlanetRenderer.Current = new PlanetRenderer { GroundClutterRenderer = clutter };
        Program.TerminalInterface.OnExecute = c => Console.WriteLine("host: terminal: " + c);
        // With --hidden the body is not drawn; the end-of-run report then lists any site whose
        // static object was still rendered.
        Program.MainViewportImpl.Camera.BodyVisible = !hidden;

        // The loader: the other mods asked for, then this mod with the assets that mod.toml lists.
        if (bridge != null) Assembly.Load("KsaBridge");
        // The datum is replaced before any mod code runs, so the mod reads the ellipsoid sea level
        // from its first call.
        if (oblate) Oblate(earth);
        var toml = File.ReadAllText(Path.Combine(mod, "mod.toml"));
        // Captures the text between the brackets of "assets = [ ... ]". Singleline lets the list
        // span lines, and the lazy .*? stops at the first ']'. With no match, Groups[1].Value is
        // empty and no assets are loaded.
        var assets = Regex.Match(toml, @"assets\s*=\s*\[(.*?)\]", RegexOptions.Singleline);
        // Each double-quoted string in that list is a path relative to the mod folder.
        foreach (Match m in Regex.Matches(assets.Groups[1].Value, "\"([^\"]+)\""))
            StaticObject.LoadAssets(Path.Combine(mod, m.Groups[1].Value));
        var asm = Assembly.LoadFrom(Path.Combine(mod, "LaunchCatapult.dll"));
        // Single throws unless exactly one type carries the StarMapMod attribute.
        var modType = asm.GetTypes().Single(t => t.GetCustomAttribute<StarMapModAttribute>() != null);
        var instance = Activator.CreateInstance(modType)!;
        // Returns the first public method carrying attribute T, or null. The all-mods-loaded
        // method runs once here; the after-frame and after-GUI methods run every frame, and each
        // is skipped when it is absent.
        MethodInfo? Marked<T>() where T : Attribute => modType.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<T>() != null);
        Marked<StarMapAllModsLoadedAttribute>()?.Invoke(instance, null);
        var afterFrame = Marked<StarMapAfterOnFrameAttribute>();
        var afterGui = Marked<StarMapAfterGuiAttribute>();

        var renderer = new StaticObjectRenderer();
        var colliders = new ColliderDebugDraw();
        var wall = System.Diagnostics.Stopwatch.StartNew();
        bool editorShown = false, menuShown = false;
        // The host clock runs at 60 frames a second, so 10 seconds gives 600 frames.
        var frames = (int)Math.Round(seconds * 60);
        for (var frame = 0; frame < frames; frame++)
        {
            var now = frame / 60.0;
            // True in exactly one frame, the one with now ≤ at < now + 1/60. For example, at =
            // 2.51 falls in frame 150 (now 2.5). The -1 defaults are never due.
            bool Due(double at) => at >= 0 && now <= at && at < now + 1 / 60.0;
            foreach (var s in spawns.Where(s => Due(s.at)))
            {
                var v = Vehicle.Spawn(s.craft, earth, s.lat, s.lon);
                Console.WriteLine(v is null ? $"host: no craft '{s.craft}'" : $"host: spawned '{s.craft}' at {s.lat}, {s.lon}");
                // When a spawn fails, the previously controlled craft stays controlled.
                Program.ControlledVehicle = v ?? Program.ControlledVehicle;
            }
            foreach (var p in presses.Where(p => Due(p.at))) ImGui.Press(p.label);
            if (Due(editorAt)) Program.EditorFlag = true;
            if (Due(resetAt))
                foreach (var pd in clutter.PlanetPlacementData[earth.Hash]) pd.Reset();
            if (Due(regridAt))
                clutter.AddBody(earth.Hash, ecotypes, CubeCellGrid.GetGridResolution(circumference, 2 * separation), 2 * separation);

            // Each vehicle prepares for the step, physics then moves it, and sim time advances
            // last.
            var step = Universe.GetNextSimStep();
            foreach (var v in Vehicle.All.ToList()) v.PrepareWorker(step);
            Physics(earth, step.Dt);
            Universe.Now = step.NextTime;

            // The camera is aimed before rendering, so this frame is drawn from the craft's new
            // position.
            Aim(earth);
            ImGui.NewFrame();
            Program.LightSystem.Clear();
            // frame % 2 alternates between the two render slots, 0 and 1.
            Universe.UpdateRenderData(Program.MainViewport, frame % 2);
            var cmd = new CommandBuffer();
            // Writes colour commands once per draw bucket, in enum order, into a single buffer;
            // --show reports how many draws it holds.
            foreach (var bucket in Enum.GetValues<StaticObjectModel.DrawBucket>())
                renderer.WriteCommandsColor(cmd, Program.MainViewport, frame % 2, bucket);
            if (Program.DrawColliders) colliders.Draw();
            // The after-frame method receives the next sim time in seconds and the step length;
            // the after-GUI method receives the fixed frame length.
            afterFrame?.Invoke(instance, [step.NextTime.Seconds(), step.Dt]);
            foreach (var l in earth.BodyTemplate.Locations) l.DrawUi();
            afterGui?.Invoke(instance, [1 / 60.0]);

            // The launch menu's offers are printed once, at the first frame where host time
            // reaches 1 s.
            if (!menuShown && now >= 1) { menuShown = true; Offers("launch menu", new VehicleLaunchMenu()); }
            if (Program.EditorFlag && !editorShown) { editorShown = true; Offers("vehicle editor", new VehicleEditor()); }
            // Clears editorShown when the editor flag goes off, so reopening the editor prints its
            // offers again.
            editorShown &= Program.EditorFlag;
            // Once the mod has taken the new grids, the physics grids go back to the old separation under its masks.
            if (Due(regridAt))
                foreach (var ph in clutter.PlanetPhysicalData[earth.Hash]) ph.VesselGrid.ObjectSeparation = separation;
            if (shows.Any(Due))
            {
                Console.WriteLine($"host: at {now:F1} s, windows [{string.Join(", ", ImGui.Windows)}], widgets [{string.Join(", ", ImGui.Widgets)}]");
                foreach (var t in ImGui.Texts) Console.WriteLine("host: text: " + t);
                var o = ImGuiHelper.Overlay;
                Console.WriteLine($"host: overlay: {o.Lines.Count} lines; {o.Circles.Count} rings; {cmd.Draws.Count} draws; {Program.LightSystem.Created.Count} lights");
                foreach (var t in o.Texts) Console.WriteLine("host: overlay text: " + t.Item3);
                foreach (var v in Vehicle.All)
                {
                    var (up, east, north) = Celestial.Axes(v.PositionCcf);
                    var x = new double3(1, 0, 0).Transform(v.Body2Ccf);
                    // Heading is the craft's body X axis measured against east and north, so 0 is
                    // north and 90 is east; adding 360 and taking the remainder keeps it in [0,
                    // 360).
                    Console.WriteLine($"host: '{v.Id}' at {Math.Asin(up.Z) * 180 / Math.PI:F6}, {Math.Atan2(up.Y, up.X) * 180 / Math.PI:F6}, " +
                        $"lowest point {v.HeightAboveGround():F2} m above the ground, heading {(Math.Atan2(double3.Dot(x, east), double3.Dot(x, north)) * 180 / Math.PI + 360) % 360:F1} deg, {v.GetSurfaceSpeed():F1} m/s");
                }
            }
            // Sleeps until wall time reaches (frame + 1)/60 s. A late frame gets no sleep, and the
            // frames after it run back to back until the pace catches up, so timing does not
            // drift.
            var wait = TimeSpan.FromSeconds((frame + 1) / 60.0) - wall.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }

        if (bridge != null) Console.WriteLine($"host: {bridge} answered " + RunBridge(bridge, bridgeArgs!));
        if (save)
            for (var i = 0; i < ecotypes.Length; i++)
            {
                // Index i matches ecotypes[i] because AddBody builds the arrays in ecotype order.
                var data = new ClutterEcotypeSaveData();
                clutter.PlanetPlacementData[earth.Hash][i].SerializeSave(data);
                Console.WriteLine($"host: save of {ecotypes[i]}: {data.Excluded.Count} cells with exclusions " +
                    $"({clutter.PlanetPlacementData[earth.Hash][i].Exclusions.Count} in play)");
            }
        foreach (var l in earth.BodyTemplate.Locations)
            if (l.GetStaticObject() is { RenderCalls: > 0 } o)
                Console.WriteLine($"host: {l.Key} drawn {o.RenderCalls} times while the body was hidden");
        Console.WriteLine("host: markers drawn: " + string.Join(", ", earth.BodyTemplate.Locations.Where(l => l.DrawnUi > 0).Select(l => l.Key)));
        return 0;
    }

    /// <summary>OblateEarth loaded: the body's sea level, and its ground with it, lies on its ellipsoid.</summary>
    static void Oblate(Celestial earth) => earth.Datum = d => OblateEarth.SeaLevel.OffsetM(earth, d);

    /// <summary>
    /// The text must parse as a JSON object; AsObject throws for any other kind of JSON value.
    /// </summary>
    static JsonObject? RunBridge(string name, string json) => KsaBridge.Bridge.Run(name, JsonNode.Parse(json)!.AsObject());

    /// <summary>
    /// Dynamic, so any menu object with SetLocations and a Shown sequence of LocationObject will
    /// work; binding happens at run time.
    /// </summary>
    static void Offers(string what, dynamic list)
    {
        list.SetLocations();
        IEnumerable<LocationObject> shown = list.Shown;
        Console.WriteLine($"host: {what} offers: " + string.Join(", ", shown.Select(o => o.Situation?.LocationId)));
    }

    /// <summary>The camera 80 m south of and 30 m above the controlled craft, or of the first site, looking at it.</summary>
    static void Aim(Celestial earth)
    {
        // The target is the controlled craft, or else the first landmark's direction scaled to the
        // mean radius, ignoring terrain. With neither, the camera is left unchanged.
        var target = Program.ControlledVehicle?.PositionCcf
                     ?? earth.BodyTemplate.Locations.OfType<LandmarkReference>().FirstOrDefault()?.ForwardCcf * earth.MeanRadius;
        if (target is not { } at) return;
        var (up, _, north) = Celestial.Axes(at);
        var cam = Program.MainViewportImpl.Camera;
        cam.PositionEcl = earth.GetPositionEclFromCcf(at + up * 30 - north * 80);
        cam.Forward = double3.Normalize(earth.GetPositionEclFromCcf(at) - cam.PositionEcl);
        // Up is a direction, so it is rotated by the CCF-to-CCE transform instead of being
        // converted as a position.
        cam.Up = up.Transform(earth.GetCcf2Cce());
    }

    /// <summary>Nearest hit of a ray against a compound.</summary>
    struct Nearest : IShapeRayHitHandler
    {
        public float T;
        public bool AllowTest(int childIndex) => true;
        /// <summary>
        /// Keeps the smallest t over all child hits. maximumT is not shortened, so every child is
        /// still reported.
        /// </summary>
        public void OnRayHit(in RayData ray, ref float maximumT, float t, Vector3 normal, int childIndex) => T = Math.Min(T, t);
    }

    /// <summary>
    /// Callers subtract an origin near the craft before converting, so float precision is spent on
    /// small local offsets.
    /// </summary>
    static Vector3 V(double3 d) => new((float)d.X, (float)d.Y, (float)d.Z);
    static Quaternion Q(doubleQuat q) => new((float)q.X, (float)q.Y, (float)q.Z, (float)q.W);

    /// <summary>One physics pass a vehicle, each in a sim of its own: its body, the ground under it and
    /// the nearest placed static object with colliders; contacts are reported for craft corners below
    /// the ground (within a 1 cm margin) or inside the static's boxes; then the vehicles move and rest on both.</summary>
    static void Physics(Celestial earth, double dt)
    {
        var statics = earth.BodyTemplate.Locations.OfType<LandmarkReference>()
            .Where(l => l.GetStaticObject()?.CollisionShape.Exists == true).ToList();
        var passes = new List<(Vehicle v, BodyHandle h, VehicleState s, LandmarkReference? pad, ConstraintSim sim)>();
        foreach (var v in Vehicle.All)
        {
            // Each vehicle gets its own sim, so vehicles never collide with each other.
            var sim = new ConstraintSim();
            // Poses in this sim are relative to the vehicle's position, so its body sits at the
            // sim's origin.
            var s = new VehicleState(v) { Origin = { PositionBub = v.PositionCcf } };
            s.Kinematic.Body2Phys = v.Body2Ccf;
            var (lo, hi) = Span(Corners(v).Select(c => V(c - v.PositionCcf)));
            var h = sim.Simulation.AddBody(new RigidPose(Vector3.Zero, Q(v.Body2Ccf)), lo, hi);
            sim.HandleToState[h] = s;
            var dir = double3.Normalize(v.PositionCcf);
            s.BepuHandles.Terrain = sim.Simulation.AddStatic(new RigidPose(V(dir * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(dir, true)) - v.PositionCcf)));
            var pad = statics.MinBy(l => (l.ForwardCcf * v.PositionCcf.Length() - v.PositionCcf).Length());
            // The nearest collider-bearing static is measured at the craft's radius along the
            // static's direction; one more than 1000 m away is ignored.
            if (pad != null && (pad.ForwardCcf * v.PositionCcf.Length() - v.PositionCcf).Length() > 1000) pad = null;
            if (pad != null) s.BepuHandles.StaticObjectCollider = sim.Simulation.AddStatic(PadPose(earth, pad, v.PositionCcf));
            passes.Add((v, h, s, pad, sim));
        }
        foreach (var (v, h, s, pad, sim) in passes)
        {
            var load = new PartContactLoad();
            // The load is started on this sim before any contact is reported to it.
            load.BeginPass(sim);
            var body = new CollidableReference(CollidableMobility.Dynamic, h);
            // Corners is built from Local in the same eight-corner order, so Zip pairs each world
            // corner with its own local corner.
            foreach (var (c, local) in Corners(v).Zip(Local(v)))
            {
                var up = V(double3.Normalize(c));
                // Penetration plus a 1 cm margin: a corner 0.005 m above the ground gives 0.005
                // and is reported, while one 0.02 m above gives -0.01 and is not.
                var ground = 0.01 - (c.Length() - earth.MeanRadius - earth.GetTerrainHeightFromDirCcf(c, true));
                if (ground > 0) load.Report(new CollidablePair(body, new CollidableReference(s.BepuHandles.Terrain!.Value)), h, (float)ground, up, local);
                if (pad != null && Inside(earth, pad, c) is > 0 and var d)
                    load.Report(new CollidablePair(body, new CollidableReference(s.BepuHandles.StaticObjectCollider!.Value)), h, (float)d, up, local);
            }
        }
        foreach (var (v, _, _, pad, _) in passes)
        {
            // Every vehicle moves only after all contacts have been reported.
            v.Move(dt);
            if (pad == null) continue;
            var lift = Corners(v).Max(c => Inside(earth, pad, c));
            var up = double3.Normalize(v.PositionCcf);
            // Resting on the boxes: lifted out of them, and their top stops the fall but not the slide.
            if (lift > 0) v.SetStateCcf(v.PositionCcf + up * lift, v.VelocityCcf - up * Math.Min(0, double3.Dot(v.VelocityCcf, up)), v.Body2Ccf);
        }
    }

    /// <summary>How deep a point lies below the top of a static's boxes, by a ray down from 2 m above it.</summary>
    static double Inside(Celestial earth, LandmarkReference pad, double3 point)
    {
        var pose = PadPose(earth, pad, point);
        // The ray starts 2 m above the point along the radial, relative to the point just like the
        // pose, and points down. Because the direction has unit length, t is in metres.
        var ray = new RayData { Origin = V(double3.Normalize(point) * 2), Direction = V(double3.Normalize(point) * -1) };
        float max = 2;
        var hit = new Nearest { T = float.MaxValue };
        // Binding the shape with ref var reads it in place instead of copying the compound.
        ref var shape = ref ConstraintSim.ReadOnlyShapes.GetShape<BigCompound>(pad.GetStaticObject()!.CollisionShape.Index);
        shape.RayTest(ref pose, ref ray, ref max, ConstraintSim.ReadOnlyShapes, null!, ref hit);
        // A hit at t = 1.7 means the point lies 0.3 m below the top. No hit, or a depth of 1 mm or
        // less, gives 0.
        return hit.T < 2 - 1e-3f ? 2 - hit.T : 0;
    }

    /// <summary>A static's pose relative to an origin: its ground point raised by its ground offset, axes up, east, north.</summary>
    static RigidPose PadPose(Celestial earth, LandmarkReference pad, double3 origin)
    {
        double3 up = default, east = default, north = default;
        pad.GetAxesCcf(ref up, ref east, ref north);
        // The site's ground point is raised by the asset's ground offset along up, the same
        // placement Sled.SetUp uses.
        var at = pad.ForwardCcf * (earth.MeanRadius + earth.GetTerrainHeightFromDirCcf(pad.ForwardCcf, true)) + up * pad.GetStaticObject()!.GroundOffset;
        return new RigidPose(V(at - origin), Q(doubleQuat.CreateFromAxes(up, east, north)));
    }

    static IEnumerable<Vector3> Local(Vehicle v)
    {
        var (min, max) = v.Parts.ComputeBoundingBoxAsmb();
        for (var k = 0; k < 8; k++)
            yield return V(new double3((k & 1) == 0 ? min.X : max.X, (k & 2) == 0 ? min.Y : max.Y, (k & 4) == 0 ? min.Z : max.Z));
    }

    static IEnumerable<double3> Corners(Vehicle v) =>
        Local(v).Select(c => v.PositionCcf + new double3(c.X, c.Y, c.Z).Transform(v.Body2Ccf));

    static (Vector3, Vector3) Span(IEnumerable<Vector3> points) =>
        (points.Aggregate(Vector3.Min), points.Aggregate(Vector3.Max));
}
