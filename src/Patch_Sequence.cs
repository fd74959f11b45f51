/*
 * Prefix on ItemEquippable.DoItemAnimationSequence that lets ReloadTracker raise timeScale by ref
 * before the animation begins. This makes a tracked tactical reload's own reload sequence play
 * faster, matching its shortened time.
 */
using System;
using GameData;
using HarmonyLib;

namespace TacticalReload;

[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.DoItemAnimationSequence))]
    internal static class Patch_Sequence
    {
        [HarmonyPrefix]
        private static void Prefix(ItemEquippable __instance, Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem> sequence, ref float timeScale)
        {
            try
            {
                ReloadTracker.OnSequenceStarting(__instance, sequence, ref timeScale);
            }
            catch (Exception e)
            {
                Plugin.HookError("换弹序列", e);
            }
        }
    }
