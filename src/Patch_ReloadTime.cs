/*
 * Postfix on the BulletWeapon.ReloadTime getter. It passes the weapon's native pointer to
 * ReloadTracker.ScaleReloadTime, which shortens the time only for the tracked tactical reload's
 * weapon.
 */
using System;
using Gear;
using HarmonyLib;

namespace TacticalReload;

[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.ReloadTime), MethodType.Getter)]
    internal static class Patch_ReloadTime
    {
        [HarmonyPostfix]
        private static void Postfix(BulletWeapon __instance, ref float __result)
        {
            try
            {
                __result = ReloadTracker.ScaleReloadTime(__instance.Pointer, __result);
            }
            catch (Exception e)
            {
                Plugin.HookError("换弹时长", e);
            }
        }
    }
