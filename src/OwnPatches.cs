/*
 * Removes a Harmony instance's patches by its owner id. Harmony's UnpatchAll(id) removes each of
 * that owner's patches by its patch method, which also removes another owner's patch that uses the
 * same method, such as a newer recorder, menu or observer built before an older one is disposed.
 */
using System.Linq;
using HarmonyLib;

namespace ValheimLogExporter
{
    internal static class OwnPatches
    {
        internal static void UnpatchOwn(this Harmony harmony)
        {
            foreach (var method in harmony.GetPatchedMethods().ToList()) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        }
    }
}
