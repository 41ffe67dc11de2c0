// A stand-in for the game's ground clutter types (KSA): only what the mod uses, plus a host set-up
// call. Not the game's code; behaviour is a simple model (plain cube map, exclusions in a dictionary).
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

/// <summary>Key of the per-body clutter dictionaries; Celestial.Hash is new(Id).</summary>
public readonly record struct BodyHash(string Name);

public class PlanetRenderer
{
    /// <summary>What Program.GetPlanetRenderer() returns; set by the host.</summary>
    public static PlanetRenderer? Current { get; set; }

    public GroundClutterRenderer? GroundClutterRenderer { get; set; }
}

public class GroundClutterRenderer
{
    /// <summary>One bit per instance slot of a cell, 256 slots; 1 = included.</summary>
    [InlineArray(8)]
    public struct ExclusionData
    {
        private uint _word0;

        public static ExclusionData AllIncluded
        {
            get
            {
                var e = new ExclusionData();
                ((Span<uint>)e).Fill(uint.MaxValue);
                return e;
            }
        }
    }

    public readonly Dictionary<BodyHash, GroundClutterPlacementData[]> PlanetPlacementData = [];
    public readonly Dictionary<BodyHash, ClutterEcotypePhysicalData[]> PlanetPhysicalData = [];
    public readonly Dictionary<BodyHash, ClutterEcotypeRenderData[]> PlanetEcotypeRenderData = [];

    /// <summary>Every QueueExclusionUpload call, in order.</summary>
    public readonly List<(BodyHash Hash, int PlacementIndex, CubeCellGrid.Cell Cell)> Uploads = [];

    public void QueueExclusionUpload(BodyHash hash, int placementIndex, CubeCellGrid.Cell cell)
        => Uploads.Add((hash, placementIndex, cell));

    /// <summary>Host set-up: one placement, physics and render entry per ecotype for the body,
    /// all on the same grid (resolution cells a face edge, separation metres).</summary>
    public static GroundClutterRenderer CreateFor(BodyHash hash, string[] ecotypes, int resolution, double separation)
    {
        var r = new GroundClutterRenderer();
        r.AddBody(hash, ecotypes, resolution, separation);
        return r;
    }

    /// <summary>Fills (or replaces) the three dictionaries' entries for one body; the placement
    /// array is new, so the mod sees it as changed.</summary>
    public void AddBody(BodyHash hash, string[] ecotypes, int resolution, double separation)
    {
        PlanetPlacementData[hash] = ecotypes.Select(e => new GroundClutterPlacementData(e)).ToArray();
        PlanetPhysicalData[hash] = ecotypes.Select(_ => new ClutterEcotypePhysicalData
        {
            VesselGrid = { GridResolution = resolution, ObjectSeparation = separation }
        }).ToArray();
        PlanetEcotypeRenderData[hash] = ecotypes.Select(_ => new ClutterEcotypeRenderData
        {
            CubeCellGrid = new CubeCellGrid(resolution)
        }).ToArray();
    }
}

public class ClutterEcotypeRenderData
{
    public CubeCellGrid CubeCellGrid = new(1);
}

public class GroundClutterPlacementData(string ecotypeId)
{
    public string EcotypeId { get; } = ecotypeId;

    /// <summary>Cells with stored exclusion words; a cell absent here has every slot included.</summary>
    public readonly Dictionary<CubeCellGrid.Cell, GroundClutterRenderer.ExclusionData> Exclusions = [];

    public bool IsInstanceIncluded(CubeCellGrid.Cell cell, uint slot)
        => !Exclusions.TryGetValue(cell, out var e) || ((e[(int)(slot / 32)] >> (int)(slot % 32)) & 1u) != 0;

    public bool HasExclusions(CubeCellGrid.Cell cell) => Exclusions.ContainsKey(cell);

    public GroundClutterRenderer.ExclusionData GetExclusionData(CubeCellGrid.Cell cell)
        => Exclusions.TryGetValue(cell, out var e) ? e : GroundClutterRenderer.ExclusionData.AllIncluded;

    public void ExcludeCell(CubeCellGrid.Cell cell, GroundClutterRenderer.ExclusionData data)
        => Exclusions[cell] = data;

    /// <summary>Drops every exclusion (patch target).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset() => Exclusions.Clear();

    /// <summary>Writes the exclusions into data.Excluded, replacing what it held (patch target).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SerializeSave(ClutterEcotypeSaveData data)
    {
        data.Excluded.Clear();
        foreach (var (c, e) in Exclusions)
            data.Excluded.Add(new ClutterEcotypeSaveData.Cell { X = c.X, Y = c.Y, FaceId = c.FaceId, ExclusionData = e });
    }
}

public class ClutterEcotypeSaveData
{
    public struct Cell
    {
        public int X;
        public int Y;
        public int FaceId;
        public GroundClutterRenderer.ExclusionData ExclusionData;
    }

    public List<Cell> Excluded = [];
}

public class ClutterEcotypePhysicalData
{
    public sealed class Grid
    {
        public int GridResolution;
        public double ObjectSeparation;
    }

    public Grid VesselGrid = new();
}

/// <summary>Cells of a cube projected on the sphere. Faces 0..5 are +X, -X, +Y, -Y, +Z, -Z; on a
/// face of axis a, u runs along axis (a+1)%3 and v along (a+2)%3, each 0..1 (gnomonic).</summary>
public class CubeCellGrid(int gridResolution)
{
    public readonly record struct Cell(int X, int Y, int FaceId);

    /// <summary>Cells a face edge.</summary>
    public int GridResolution { get; } = gridResolution;

    /// <summary>Instance slots a cell edge.</summary>
    public const int SlotsPerCellEdge = 16;

    /// <summary>Cell width in metres: 16 slots, one object separation apart.</summary>
    public static double GetCellWidth(double circumference, double separation) => separation * SlotsPerCellEdge;

    /// <summary>Cells a face edge that give about GetCellWidth on a body of this circumference.</summary>
    public static int GetGridResolution(double circumference, double separation)
        => Math.Max(1, (int)Math.Round(circumference / 4 / GetCellWidth(circumference, separation)));

    public static double2 DirectionToQscUv(double3 dir, ref int face)
    {
        Span<double> d = [dir.X, dir.Y, dir.Z];
        int a = 0;
        for (int i = 1; i < 3; i++)
            if (Math.Abs(d[i]) > Math.Abs(d[a])) a = i;
        double m = Math.Abs(d[a]);
        face = 2 * a + (d[a] < 0 ? 1 : 0);
        return new double2((d[(a + 1) % 3] / m + 1) / 2, (d[(a + 2) % 3] / m + 1) / 2);
    }

    public static double3 QscUvToDirection(int face, double2 uv)
    {
        Span<double> d = stackalloc double[3];
        int a = face / 2;
        d[a] = face % 2 == 0 ? 1 : -1;
        d[(a + 1) % 3] = uv.X * 2 - 1;
        d[(a + 2) % 3] = uv.Y * 2 - 1;
        double l = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
        return new double3(d[0] / l, d[1] / l, d[2] / l);
    }

    /// <summary>The cell holding uv on a face of res cells an edge (clamped to the face).</summary>
    public static (int X, int Y) GetCellOnFace(double2 uv, int res)
        => (Math.Clamp((int)Math.Floor(uv.X * res), 0, res - 1), Math.Clamp((int)Math.Floor(uv.Y * res), 0, res - 1));
}
