// Stand-in for the RealisticReload plug-in (GUID RealisticReloadV2.GUID) that src/ looks up: in
// combat its prefix on GetClipBulletsFromPack, at a lower priority than TacticalReload's, drops the
// clip before the refill (currentClip = 0).
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Player;

namespace RealisticReload;

[BepInPlugin(GUID, "RealisticReload", "2.0.0")]
public class RealisticReloadPlugin : BasePlugin
{
    public const string GUID = "RealisticReloadV2.GUID";

    /// <summary>
    ///  游戏是否在战斗中；只有战斗中换弹才丢弃弹匣。
    /// </summary>
    public static bool InCombat = true;

    public override void Load() => new Harmony(GUID).PatchAll(typeof(Patch_DropClip));

    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.GetClipBulletsFromPack))]
    private static class Patch_DropClip
    {
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix]
        private static void Prefix(ref int currentClip)
        {
            if (InCombat) currentClip = 0;
        }
    }
}
