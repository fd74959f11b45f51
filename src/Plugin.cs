/*
 * BepInEx IL2CPP entry point. It binds the debug option, applies the Harmony patch classes in a
 * fixed order, checks for an optional companion plugin and adds the per-frame ReloadWatcher.
 * Patching is tiered: if the trigger or reload-time patch fails, everything is removed and loading
 * stops; if any +1 patch fails, only PlusOneAvailable is cleared; the animation patch's result is
 * ignored. Every hook reports errors through HookError, which sets Dead after enough failures, and
 * the tracker's Tick then calls ShutDown to unpatch.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace TacticalReload;

[BepInPlugin(GUID, "TacticalReload", VERSION)]
[BepInDependency("Dinorush.ExtraWeaponCustomization", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(RealisticReloadGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string GUID = "TacticalReload";
    public const string VERSION = "1.0.0";
    public const string TAG = "[TacticalReload] ";

    /// <summary>
    /// The soft dependency above names it too. It is looked up once at load.
    /// </summary>
    public const string RealisticReloadGuid = "RealisticReloadV2.GUID";
    /// <summary>
    /// Set in Load after patching succeeds, and stays false if patching stops early.
    /// </summary>
    internal static bool RealisticReloadLoaded;

    // 战术换弹的耗时倍率，不公开配置、硬编码。
    internal const float TimeMult = 0.9f;
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> Debug;

    /// <summary>
    ///  +1 相关的补丁（弹匣满判定、取备弹、剩余量）是否全部挂载成功。
    ///  变速那组补丁失败就整个放弃；+1 这组挂不上时只关 +1，仍保留变速。
    /// </summary>
    internal static bool PlusOneAvailable;

    /// <summary>
    ///  +1 是否生效：挂载成功且没有死掉。
    /// </summary>
    internal static bool PlusOneActive => PlusOneAvailable && !Dead;

    /// <summary>
    ///  钩子反复出错时关掉，避免每帧刷屏。
    /// </summary>
    internal static bool Dead { get; private set; }

    /// <summary>
    /// The thirtieth error sets Dead. Warnings are logged for errors 1 to 5 and then for 10 and 20.
    /// </summary>
    private const int MaxHookErrors = 30;
    private static int _hookErrors;
    private static bool _shutDown;

    private static Harmony _harmony;

    public override void Load()
    {
        L = Log;

        Debug = Config.Bind("9-Debug", "LogReloads", false,
            "每次换弹在 BepInEx 的 LogOutput.log 里打印一行判定和结果。");

        _harmony = new Harmony(GUID);
        if (!ApplyPatches(_harmony))
        {
            // If the required patches fail, Load returns early: no watcher is added, and the
            // companion check and load message are skipped.
            return;
        }

        RealisticReloadLoaded = IsPluginLoaded(RealisticReloadGuid);

        // 换弹结束检测放在 ReloadWatcher 的 Update 里。
        AddComponent<ReloadWatcher>();

        L.LogInfo(TAG + "v" + VERSION + " 已载入。"
                  + "战术换弹耗时 x" + TimeMult.ToString("0.##")
                  + "，+1 开（那一发从备弹扣，弹匣满也能再补一发），"
                  + "排除：霰弹枪、左轮、炮台。");
        if (RealisticReloadLoaded)
        {
            L.LogInfo(TAG + "检测到 RealisticReload。战斗中它丢弃弹匣时，"
                      + "加速照常生效，膛内那一发照常保留（不扣备弹）。");
        }
    }

    /// <summary>
    ///  某个插件是不是已经加载。
    /// </summary>
    private static bool IsPluginLoaded(string guid)
    {
        try
        {
            return IL2CPPChainloader.Instance != null
                && IL2CPPChainloader.Instance.Plugins.ContainsKey(guid);
        }
        catch (Exception e)
        {
            L.LogWarning(TAG + "查询插件 " + guid + " 是否加载时出错"
                         + "（按未加载处理）：" + e.Message);
            return false;
        }
    }

    /// <summary>
    ///  变速两个（Patch_TryTrigger/Patch_ReloadTime）挂不上就整个放弃；
    ///  +1 那批挂不上就关 +1、只保留变速。
    /// </summary>
    private static bool ApplyPatches(Harmony harmony)
    {
        if (!Apply(harmony, typeof(Patch_TryTrigger))
            || !Apply(harmony, typeof(Patch_ReloadTime)))
        {
            harmony.UnpatchSelf();
            return false;
        }

        // Starting at true and ANDing in each result means every +1 patch is still attempted after
        // one fails, while any single failure turns +1 off.
        PlusOneAvailable = true;
        PlusOneAvailable &= Apply(harmony, typeof(Patch_ClipFromPack));
        PlusOneAvailable &= Apply(harmony, typeof(Patch_ClipFull));
        PlusOneAvailable &= Apply(harmony, typeof(Patch_ClipRel));
        if (!PlusOneAvailable)
        {
            L.LogWarning(TAG + "+1 相关的补丁没有全部挂上，本次运行关闭 +1，只保留变速。");
        }

        // The animation patch's success is ignored. Without it, tactical reloads are sped up only
        // through the ReloadTime scaling.
        Apply(harmony, typeof(Patch_Sequence));
        return true;
    }

    /// <summary>
    ///  把 HarmonyX 的补丁工具应用到定义在 patchClass 的所有补丁。
    /// </summary>
    private static bool Apply(Harmony harmony, Type patchClass)
    {
        try
        {
            harmony.PatchAll(patchClass);
            return true;
        }
        catch (Exception e)
        {
            L.LogError(TAG + "补丁 " + patchClass.Name + " 挂载失败：" + e.Message);
            return false;
        }
    }

    /// <summary>
    ///  钩子反复出错时关掉，避免反复刷屏。
    /// </summary>
    internal static void HookError(string where, Exception e)
    {
        _hookErrors++;
        // At the limit, Dead is set once with a full error log, and PlusOneActive turns false at
        // once. Later calls only count, so logging stops.
        if (_hookErrors >= MaxHookErrors)
        {
            if (!Dead)
            {
                Dead = true;
                L.LogError(TAG + "钩子反复出错（已达 " + _hookErrors
                           + " 次），自动停用。最后一次：" + where + " " + e);
            }
            return;
        }
        if (_hookErrors <= 5 || _hookErrors % 10 == 0)
        {
            L.LogWarning(TAG + where + " 出错（第 " + _hookErrors + " 次）：" + e.Message);
        }
    }

    internal static void ShutDown()
    {
        // This guard makes repeated Tick calls after Dead unpatch only once.
        if (_shutDown) return;
        _shutDown = true;
        try
        {
            _harmony.UnpatchSelf();
        }
        catch (Exception e)
        {
            L.LogError(TAG + "卸载补丁失败：" + e.Message);
        }
    }
}
