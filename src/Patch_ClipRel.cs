/*
 * Clamps the fraction from BulletWeapon.GetCurrentClipRel to at most 1 while +1 is active, because
 * a +1 clip can hold capacity plus one. The weapon instance is not consulted.
 */
using System;
using Gear;
using HarmonyLib;

namespace TacticalReload;

[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.GetCurrentClipRel))]
    internal static class Patch_ClipRel
    {
        [HarmonyPostfix]
        private static void Postfix(BulletWeapon __instance, ref float __result)
        {
            try
            {
                ReloadTracker.ClampClipRel(ref __result);
            }
            catch (Exception e)
            {
                Plugin.HookError("+1(GetCurrentClipRel)", e);
            }
        }
    }
