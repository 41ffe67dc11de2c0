/*
 * Three Harmony postfixes run after the editor, the launch menu and the start-up popup fill their
 * location lists. Each passes that list to Trim, which removes entries whose location id starts
 * with "LC_".
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KSA;

namespace LaunchCatapult;

/// <summary>
/// The vehicle editor, the launch menu and the start-up popup each build a list of locations to
/// launch from. This mod's own "LC_" locations are taken back out of those lists, unless they are
/// all that a list holds.
/// </summary>
[HarmonyPatch]
static class LaunchLists
{
    static void Trim(List<LocationObject> list)
    {
        static bool Piece(LocationObject o)
        {
            var id = o.Situation?.LocationId;
            return id != null && id.StartsWith("LC_", StringComparison.Ordinal);
        }
        // A null or empty list is left alone, and so is a list made wholly of "LC_" entries, so a
        // list that had entries never ends up empty.
        if (list == null || list.Count == 0 || list.TrueForAll(Piece)) return;
        list.RemoveAll(Piece);
    }

    [HarmonyPatch(typeof(VehicleEditor), nameof(VehicleEditor.SetLocations))]
    [HarmonyPostfix]
    static void Editor(List<LocationObject> ____locationObjects) => Trim(____locationObjects);

    [HarmonyPatch(typeof(VehicleLaunchMenu), nameof(VehicleLaunchMenu.SetLocations))]
    [HarmonyPostfix]
    static void LaunchMenu(List<LocationObject> ____locationObjects) => Trim(____locationObjects);

    [HarmonyPatch(typeof(ConfigOnStartPopup), nameof(ConfigOnStartPopup.SetLocations))]
    [HarmonyPostfix]
    static void StartUp(List<LocationObject> ____locations) => Trim(____locations);
}
