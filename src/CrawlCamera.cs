/*
 * Harmony postfix on PlayerLook.HandleSpectatingCamera that hands the camera to Crawl.PlaceCamera.
 */
using HarmonyLib;
using Pigeon.Movement;

namespace PullYourselfTogether
{
    // Runs after the game has positioned the spectating camera.
    [HarmonyPatch(typeof(PlayerLook), "HandleSpectatingCamera")]
    internal static class CrawlCamera
    {
        private static void Postfix(PlayerLook __instance)
        {
            // Exceptions are logged as warnings instead of escaping the game's camera update.
            try { Crawl.PlaceCamera(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Pull Yourself Together: camera: " + e.Message); }
        }
    }
}
