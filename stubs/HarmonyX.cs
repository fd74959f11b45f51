// Stand-in for the two HarmonyX members that src/ calls and Lib.Harmony (the served package) lacks:
// Harmony.PatchAll(Type) and Harmony.UnpatchSelf(). Both hand on to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>
    ///  挂上 type 里的补丁；失败时抛出 HarmonyException。
    /// </summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    /// <summary>
    ///  卸掉这个 Harmony 实例（按 Id）挂的全部补丁。
    /// </summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
