/*
 * Replaces the result of BulletWeapon.ClipIsFull with ReloadTracker.IsClipFull, so a clip at
 * capacity can still accept the chambered round. If that call throws, the game's value stands.
 */
using System;
using Gear;
using HarmonyLib;

namespace TacticalReload;

[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.ClipIsFull))]
    internal static class Patch_ClipFull
    {
        [HarmonyPostfix]
        private static void Postfix(BulletWeapon __instance, ref bool __result)
        {
            try
            {
                __result = ReloadTracker.IsClipFull(__instance, __result);
            }
            catch (Exception e)
            {
                Plugin.HookError("+1(ClipIsFull)", e);
            }
        }
    }
