/*
 * Checks each live mask once against the port: the placement's physics grid must still have the
 * resolution and separation the mask was built for, and the mask's sentinel slot must read
 * excluded. The outcome is logged; a mismatch is only warned about.
 */
using KSA;

namespace LaunchCatapult;

internal static partial class Clutter
{
    private static void CheckPort(GroundClutterRenderer renderer, Celestial earth)
    {
        foreach (var a in Live)
        {
            Mask m = a.Mask;
            if (m.Checked) continue;
            m.Checked = true;
            var g = renderer.PlanetPhysicalData[earth.Hash][a.Index].VesselGrid;
            bool grid = g.GridResolution == m.Resolution && g.ObjectSeparation == m.SeparationM;
            // A mask with no cells has no sentinel, so only its grid is checked.
            bool held = m.Cells.Count == 0
                || !a.Placement.IsInstanceIncluded(m.Sentinel, m.SentinelBit);
            string s = "clutter clearing check: " + m.Ecotype + " physics grid "
                + g.GridResolution + " cells a face, separation " + g.ObjectSeparation
                + " m (mask built for " + m.Resolution + ", " + m.SeparationM + " m); sentinel "
                + (held ? "excluded" : "included");
            if (grid && held) Log.Info(s);
            else Log.Warn(s);
        }
    }
}
