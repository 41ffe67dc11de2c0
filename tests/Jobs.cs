// Each job run the way players run it: examples/Host in its own process on a fresh documents folder.
using System.Diagnostics;
using Xunit;

namespace LaunchCatapult.Tests;

static class Run
{
    /// <summary>Runs the host on a new documents folder prepared by <paramref name="prepare"/>; gives its console and the folder.</summary>
    public static (string Out, string Docs) Host(Action<string>? prepare, params string[] args)
    {
        // Each call gets its own new folder under the temp directory, with "lc" as its name
        // prefix, so no two runs share request files, logs or exports.
        var docs = Directory.CreateTempSubdirectory("lc").FullName;
        // The logs folder must exist before prepare runs, because Write puts every request file
        // into it.
        Directory.CreateDirectory(Path.Combine(docs, "logs"));
        // The prepare step runs before the process starts, so the host finds the request files
        // already waiting when it begins.
        prepare?.Invoke(docs);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // Arguments are Host.dll from the test output folder, then --docs with the new folder,
        // then the job's own switches. ArgumentList quotes each one separately, so paths with
        // spaces survive.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--docs", docs }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a child that fills the pipe
        // cannot block while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit code fails the test before any log or export is checked.
        Assert.Equal(0, p.ExitCode);
        return (output, docs);
    }

    public static void Write(string docs, string name, string text) => File.WriteAllText(Path.Combine(docs, "logs", name), text);
}

public class StartJobs
{
    [Fact]
    public void LoadPlacesSitesClearsClutterLightsAndExports()
    {
        var (o, docs) = Run.Host(d =>
        {
            // The five fields are name, lat0, lon0, half_m and res_m. A half width of 1000 m at
            // 100 m spacing gives the 20 by 20 grid checked below.
            Run.Write(d, "launchcatapult_terrain_request.txt", "kili -3.07 37.35 1000 100");
            // One point is written as three native-order doubles: -3.0674, 37.3556 and 0.0.
            File.WriteAllBytes(Path.Combine(d, "pts.bin"), [.. BitConverter.GetBytes(-3.0674), .. BitConverter.GetBytes(37.3556), .. BitConverter.GetBytes(0.0)]);
            Run.Write(d, "launchcatapult_points_request.txt", "pk " + Path.Combine(d, "pts.bin"));
        }, "--seconds", "4", "--reset", "2", "--save");
        var log = File.ReadAllText(Path.Combine(docs, "logs", "LaunchCatapult.log"));
        foreach (var s in new[] { "patched PartContactLoad.Report", "patched Vehicle.PrepareWorker", "static sites: 17 placed, 0 missing",
                     "runway launch site 'Kilimanjaro Runway'", "780 m of runway behind, 3420 m ahead", "[INFO] clutter clearing check: grass", "lights: 9 on 5 objects",
                     "OblateEarth not found", "ground at points 'pk' written", "terrain 'kili' written" })
            Assert.Contains(s, log);
        // The trailing newline makes the list end exactly at CapePadB, so an extra site would fail
        // the check.
        Assert.Contains("launch menu offers: Kilimanjaro Runway, CapePadA, CapePadB\n", o);
        Assert.Contains("markers drawn: Kilimanjaro Runway, CapePadA, CapePadB\n", o);
        // The count in play must be a nonzero number with no leading zero.
        Assert.Matches(@"save of grass: 0 cells with exclusions \([1-9]\d* in play\)", o);
        var ex = Path.Combine(docs, "exports", "LaunchCatapult");
        // 20 × 20 samples × 4 bytes a float32 = 1600 bytes.
        Assert.Equal(20 * 20 * 4, new FileInfo(Path.Combine(ex, "kili_sphere.f32")).Length);
        Assert.Contains("\"oblate_earth\": false", File.ReadAllText(Path.Combine(ex, "kili.json")));
        var heights = File.ReadAllBytes(Path.Combine(ex, "pk.f32"));
        // The first float of the points export must be within 1 of 4300.
        Assert.Equal(4300f, BitConverter.ToSingle(heights, 0), 1f);
        // The points request is removed once it has been handled.
        Assert.False(File.Exists(Path.Combine(docs, "logs", "launchcatapult_points_request.txt")));
    }

    [Fact]
    public void OblateBridgeHiddenShortRequestAndRegrid()
    {
        // "short 1 2" has three fields where five are needed. The bridge arguments carry one known
        // key and one unknown key.
        var (o, docs) = Run.Host(d => Run.Write(d, "launchcatapult_terrain_request.txt", "short 1 2"),
            "--seconds", "5", "--oblate", "--hidden", "--regrid", "1.1", "--bridge", "lights", "{\"gain\": 2, \"nosuch\": 1}");
        var log = File.ReadAllText(Path.Combine(docs, "logs", "LaunchCatapult.log"));
        Assert.Contains("OblateEarth found", log);
        Assert.Contains("terrain request needs: name lat0 lon0 half_m res_m", log);
        // The malformed request is still removed, so it is not retried on every later check.
        Assert.False(File.Exists(Path.Combine(docs, "logs", "launchcatapult_terrain_request.txt")));
        Assert.Contains("KsaBridge found: lights registered", log);
        Assert.Contains("\"Gain\": 2", o);
        // The unknown key "nosuch" comes back listed under not_understood instead of failing the
        // command.
        Assert.Matches("not_understood\": \\[\\s*\"nosuch\"", o);
        Assert.Matches(@"LC_Catapult drawn \d+ times while the body was hidden", o);
        // With --regrid this is a warning that compares grid sizes, whereas the start job logs the
        // same check at INFO.
        Assert.Matches(@"\[WARN\] clutter clearing check: grass physics grid \d+ cells a face, separation 2 m \(mask built for \d+, 4 m\)", log);
    }
}

public class CatapultJobs
{
    [Fact]
    public void SledPicksUpRunsReleasesAndProbes()
    {
        // The rocket spawns at the site and Colliders is pressed at 1.5 s. The overlay is shown at
        // 1.8 s and Launch is pressed at 2 s. A plane is spawned at the same site at 18.5 s, after
        // the release, to check that the sled picks up a second craft.
        var (o, docs) = Run.Host(null, "--seconds", "20", "--spawn", "TestPlane", "0", "0", "--spawn", "CatapultTestRocket", "-3.0", "37.3556", "--press", "Colliders@1.5",
            "--show", "1.8", "--press", "Launch@2", "--spawn", "TestPlane@18.5", "-3.0", "37.3556");
        var log = File.ReadAllText(Path.Combine(docs, "logs", "LaunchCatapult.log"));
        Assert.Contains("sled: picked up 'CatapultTestRocket'", log);
        Assert.Contains("sled: released 'CatapultTestRocket' at 80.0 m/s", log);
        Assert.Contains("sled: picked up 'TestPlane'", log);
        Assert.Matches(@"probe: physics body at -600\.00 m past the release, -?0\.00 m left, 2\.00 m up", log);
        Assert.Contains("overlay text: on the sled: not collided", o);
        // The plane far off, in a sim of its own with the same handle value, touches the ground: none of that is the held craft's.
        Assert.DoesNotContain("probe: overlap", log);
        // Lines are drawn, but no rings are expected during this run.
        Assert.Matches(@"overlay: \d+ lines; 0 rings", o);
        Assert.Contains("text: holding 'CatapultTestRocket'", o);
        Assert.Contains("text: KSC 15: 3865 m", o);
        Assert.Matches(@"perf over \d+ frames, ms a frame: lights", log);
    }

    [Fact]
    public void RunwayAndCapeLayCraftOnceAndEditorGhost()
    {
        // The first two craft are spawned on the runway and at the Cape. The plane at 0, 0 is the
        // control case. The overlay is shown at 2 s and 3 s, with Editor ghost pressed between
        // them at 2.5 s.
        var (o, docs) = Run.Host(null, "--seconds", "3.2", "--spawn", "TestPlane", "-3.194341", "37.1", "--spawn", "CatapultTestRocket", "28.608", "-80.604",
            "--spawn", "TestPlane", "0", "0", "--editor", "1.5", "--show", "2", "--press", "Editor ghost@2.5", "--show", "3");
        var log = File.ReadAllText(Path.Combine(docs, "logs", "LaunchCatapult.log"));
        // Single proves the craft is laid only once and not again on later frames.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "runway: laid 'TestPlane' on Kilimanjaro Runway"));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "runway: laid 'CatapultTestRocket' on a Cape spot"));
        // The heading is accepted as 0.0 or 360.0, because either text can stand for the same
        // direction.
        Assert.Matches(@"'TestPlane' at -3\.19434\d, 37\.100000, lowest point 7\.\d+ m above the ground, heading (0\.0|360\.0) deg", o);
        Assert.Matches(@"'CatapultTestRocket' at 28\.608000, -80\.604000, .* heading 270\.0 deg", o);
        // The craft away from any site stays where it spawned.
        Assert.Matches(@"'TestPlane' at 0\.000000, 0\.000000, lowest point -?0\.00 m above the ground", o);
        Assert.Contains("vehicle editor offers: Kilimanjaro Runway, CapePadA, CapePadB\n", o);
        var overlays = System.Text.RegularExpressions.Regex.Matches(o, @"overlay: (\d+) lines");
        // Exactly two overlay reports are expected, in order: 5 lines at 2 s, then 0 lines at 3 s
        // after the Editor ghost press.
        Assert.Equal(["5", "0"], overlays.Select(m => m.Groups[1].Value));
    }

}

public class TestRunJob
{
    [Fact]
    public void ManualTestRunAndUnknownCraft()
    {
        var (_, docs) = Run.Host(d => Run.Write(d, "launchcatapult_test.txt", "CatapultTestRocket manual"), "--seconds", "45");
        var log = File.ReadAllText(Path.Combine(docs, "logs", "LaunchCatapult.log"));
        // (?s) lets the dots cross line breaks, so one pattern checks that the steps appear in
        // this order.
        Assert.Matches(@"(?s)TEST sun -\d+ deg: warping an hour.*TEST sun \d+ deg above the horizon.*TEST spawned.*TEST picked up.*TEST screenshot 1: held on the sled.*waiting for the player to press Launch.*TEST END", log);
        // The unknown craft runs in a second host with a separate documents folder.
        var (_, bad) = Run.Host(d => Run.Write(d, "launchcatapult_test.txt", "NoSuchCraft"), "--seconds", "25");
        Assert.Matches("(?s)TEST failed.*no craft 'NoSuchCraft'.*TEST END", File.ReadAllText(Path.Combine(bad, "logs", "LaunchCatapult.log")));
    }
}
