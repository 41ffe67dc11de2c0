/*
 * Lays a craft down on its first step: one within CaptureRadius of the runway site or of a
 * registered spot of its body is turned to the place's heading, set with its lowest gear point
 * LayGap above the deck and put at rest on the turning ground.
 */
using System;
using System.Linq;
using Brutal.Numerics;
using KSA;

namespace LaunchCatapult;

internal static partial class Runway
{
    static void Step(Vehicle vehicle, SimStep simStep)
    {
        if (!Seen.Add(vehicle)) return;
        var places = Spots.Where(s => s.body == vehicle.Parent).Select(s => (name: "a Cape spot", s.at, s.fwd, s.left, s.up));
        if (Ready && _earth == vehicle.Parent) places = places.Prepend((SiteId, _spot, _fwd, _left, _up));
        foreach (var (name, at, fwd, left, up) in places)
        {
            if ((vehicle.PositionCcf - at).Length() > CaptureRadius) continue;
            // The lowest point along craft +Z: of the gear parts, or of all parts where there is no gear.
            var gear = vehicle.Parts.Where(p => p.Id.StartsWith(GearPrefix, StringComparison.Ordinal)).ToList();
            var low = (gear.Count > 0 ? gear : vehicle.Parts.ToList()).Select(p => p.MinAsmb.Z).DefaultIfEmpty(0).Min();
            var pos = at + up * (LayGap - low);
            var moved = double3.Dot(pos - vehicle.PositionCcf, up);
            vehicle.SetStateCcf(pos, default, doubleQuat.CreateFromAxes(fwd, left, up));
            Log.Info($"runway: laid '{vehicle.Id}' on {name}, moved {moved:+0.00;-0.00} m up");
            return;
        }
    }
}
