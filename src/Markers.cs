/*
 * A Harmony prefix that returns false skips drawing for any location whose key starts with "LC_";
 * locations with null keys are still drawn.
 */
using System;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// Skips <see cref="LocationReference.DrawUi"/> for this mod's own locations, those whose key
/// starts with "LC_". Every other location is drawn as before.
/// </summary>
[HarmonyPatch(typeof(LocationReference), nameof(LocationReference.DrawUi))]
static class Markers
{
    [HarmonyPrefix]
    static bool Prefix(LocationReference __instance)
    {
        var key = __instance.Key;
        return key == null || !key.StartsWith("LC_", StringComparison.Ordinal);
    }
}
