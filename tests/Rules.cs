// The rules the jobs rest on, run in-process against the mod's own code.
using System.Reflection;
using Brutal.Numerics;
using KSA;
using Xunit;

namespace LaunchCatapult.Tests;

public class Rules
{
    /// <summary>
    /// This finds a static method by name, public or not, and invokes it. A name that is not found
    /// fails with NullReferenceException, and an overloaded name makes GetMethod throw.
    /// </summary>
    static object? Call(Type t, string name, params object?[] args) =>
        t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// This builds a location carrying only its id, which is all Trim and the key checks read.
    /// </summary>
    static LocationObject At(string id) => new() { Situation = new() { LocationId = id } };

    [Fact]
    public void LaunchListsDropOnlyTheModsPiecesUnlessNothingElseIsLeft()
    {
        var trim = typeof(StaticSites).Assembly.GetType("LaunchCatapult.LaunchLists")!;
        var mixed = new List<LocationObject> { At("LC_Catapult"), At("Kilimanjaro Runway"), At("LC_Airfield_Runway_00") };
        // Trim changes the list in place, so the assertions read the same list back.
        Call(trim, "Trim", mixed);
        Assert.Equal(["Kilimanjaro Runway"], mixed.Select(o => o.Situation!.LocationId));
        var ours = new List<LocationObject> { At("LC_Catapult"), At("LC_Airfield_Runway_00") };
        Call(trim, "Trim", ours);
        // When only the mod's entries are present, both are kept.
        Assert.Equal(2, ours.Count);
    }

    [Fact]
    public void MarkersAndKeysOfTheModsLocations()
    {
        var markers = typeof(StaticSites).Assembly.GetType("LaunchCatapult.Markers")!;
        Assert.Equal(false, Call(markers, "Prefix", new LandmarkReference { Key = "LC_Catapult" }));
        Assert.Equal(true, Call(markers, "Prefix", new LandmarkReference { Key = "Kilimanjaro Runway" }));
        Assert.Equal("LC_Airfield_Runway_00", StaticSites.KeyOf("LC_Airfield_Runway_00"));
        // An underscore in the KSC id becomes a space, while the LC_ id passes through unchanged.
        Assert.Equal("KSC 39A", StaticSites.KeyOf("KSC_39A"));
    }

    [Fact]
    public void ColoursTruncateChannelsAndRoundAlpha()
    {
        var c = Rgb.From(new float4(0.999f, 2f, -1f, 1f));
        // 0.999 × 255 = 254.745, which truncates to 254. The value 2 clamps to 255 and -1 clamps
        // to 0.
        Assert.Equal((254, 255, 0), (c.R, c.G, c.B));
        // 0.5 × 255 = 127.5, which rounds up to 128.
        Assert.Equal(128, ((byte4)c.A(0.5f)).A);
    }

    [Fact]
    public void CubeHullGivesTwelveEdgesAndLightsPastMaxAreDropped()
    {
        // Bits 0, 1 and 2 of i give x, y and z, which yields the 8 corners of a unit cube.
        var cube = Enumerable.Range(0, 8).Select(i => new double3(i & 1, (i >> 1) & 1, (i >> 2) & 1)).ToArray();
        var edges = new List<double3>();
        Call(typeof(ColliderView), "AddHullEdges", cube, edges);
        Assert.Equal(24, edges.Count);
        // Each pair must be 1 long within 9 decimals, which rules out face and body diagonals.
        Assert.All(edges.Chunk(2), e => Assert.Equal(1, (e[1] - e[0]).Length(), 9));
        // LightPoints is static, so it is cleared first to start from zero and cleared again
        // afterwards.
        LightPoints.Clear();
        // This adds Max + 1 lights, one past the cap.
        for (int i = 0; i <= LightPoints.Max; i++) LightPoints.Add(new float3(i, 0, 0), 1, new float3(1, 1, 1), 1);
        var count = typeof(LightPoints).GetField("_count", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(LightPoints.Max, count.GetValue(null));
        LightPoints.Clear();
    }
}
