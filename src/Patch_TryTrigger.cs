/*
 * Brackets ItemEquippable.TryTriggerReloadAnimationSequence. The prefix records a reload before
 * the game decides. The postfix, told whether one actually started, keeps or drops that record.
 * The reload-time and animation patches act only on this record.
 */
using System;
using HarmonyLib;

namespace TacticalReload;

[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.TryTriggerReloadAnimationSequence))]
    internal static class Patch_TryTrigger
    {
        [HarmonyPrefix]
        private static void Prefix(ItemEquippable __instance)
        {
            try
            {
                ReloadTracker.OnReloadRequested(__instance);
            }
            catch (Exception e)
            {
                Plugin.HookError("换弹开始判定", e);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(ItemEquippable __instance, bool __result)
        {
            try
            {
                ReloadTracker.OnReloadTriggered(__instance, __result);
            }
            catch (Exception e)
            {
                Plugin.HookError("换弹开始确认", e);
            }
        }
    }
