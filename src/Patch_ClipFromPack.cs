/*
 * Wraps PlayerAmmoStorage.GetClipBulletsFromPack so that +1 can report one round fewer going in
 * and add it back coming out. The prefix raises the shared nesting counter and stores in __state
 * whether it changed the argument. The postfix uses that flag to correct the result. The finalizer
 * lowers the counter again. High priority puts these ahead of lower-priority patches on the same
 * method.
 */
using System;
using HarmonyLib;
using Player;

namespace TacticalReload;

[HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.GetClipBulletsFromPack))]
    internal static class Patch_ClipFromPack
    {
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static void Prefix(PlayerAmmoStorage __instance, ref int currentClip,
                                   AmmoType ammoType, out bool __state)
        {
            // Assigned first, so the postfix gets false and leaves the result alone if
            // BeforeClipFromPack throws.
            __state = false;
            ReloadTracker.EnterRefill();
            try
            {
                __state = ReloadTracker.BeforeClipFromPack(__instance, ref currentClip, ammoType);
            }
            catch (Exception e)
            {
                Plugin.HookError("+1(GetClipBulletsFromPack 前缀)", e);
            }
        }

        [HarmonyPriority(Priority.High)]
        [HarmonyPostfix]
        private static void Postfix(PlayerAmmoStorage __instance, AmmoType ammoType,
                                    int currentClip, ref int __result, bool __state)
        {
            try
            {
                ReloadTracker.AfterClipFromPack(__instance, ammoType, currentClip, ref __result, __state);
            }
            catch (Exception e)
            {
                Plugin.HookError("+1(GetClipBulletsFromPack 后缀)", e);
            }
        }

        /// <summary>
        ///  无论成功还是异常都恢复计数。
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            try
            {
                ReloadTracker.LeaveRefill();
            }
            catch (Exception e)
            {
                Plugin.HookError("+1(GetClipBulletsFromPack 收尾)", e);
            }
        }
    }
