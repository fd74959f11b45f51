/*
 * Holds the state shared by all patches: a single tracked reload in _current and a refill nesting
 * counter, both static. A reload request for the local player's non-excluded bullet weapon creates
 * the record, and the trigger postfix keeps or drops it. While the record exists and is tactical,
 * the ReloadTime getter and the reload animation for that same weapon pointer are sped up.
 * Separately, the refill prefix and postfix implement +1 by passing the game one round fewer and
 * adding it back. Tick, called every frame, resets the counter, ends the record when the reload
 * stops or the weapon is put away, and shuts down once the plugin is dead.
 */
using System;
using Gear;
using GameData;
using Player;
using UnityEngine;

namespace TacticalReload;

/// <summary>
///  一次换弹的状态。
/// </summary>
internal sealed class TrackedReload
{
    public BulletWeapon Weapon;
    /// <summary>
    /// Native pointer of the weapon. Incoming items and getters are matched against it by pointer,
    /// not by managed wrapper.
    /// </summary>
    public IntPtr Ptr;
    public string Name = "";
    public int ClipAtStart;
    /// <summary>
    /// Max clip read at request time, used as the denominator in the start and end logs.
    /// </summary>
    public int BaseMax;
    /// <summary>
    /// Holds -1 when the local ammo storage or the slot for that ammo type is missing.
    /// </summary>
    public int ReserveAtStart;
    /// <summary>
    /// True when the clip held at least one round at the request. Only these reloads are sped up.
    /// </summary>
    public bool Tactical;
    public string SpeedSource = "";    // 调试日志：加速来源
    public string PartName = "";       // 调试日志：当前部件
    public float StartTime;
    public bool SequenceSeen;
    public string SequenceInfo = "";
}

internal static partial class ReloadTracker
{
    private const string TAG = "[TacticalReload] ";
    /// <summary>
    /// At most one reload is tracked at a time. A new accepted request replaces it, and null means
    /// nothing is sped up.
    /// </summary>
    private static TrackedReload _current;

    // GetClipBulletsFromPack 的嵌套深度：只处理最外层那一次，每帧 Tick 时清零。
    private static int _refillDepth;

    /// <summary>
    ///  补弹前的弹匣数（调试日志用）。
    /// </summary>
    private static int _clipBefore;
    private static string _refillName = "";  // 补弹武器名（调试日志用）
    /// <summary>
    /// A value of -1 marks that no reserve reading was taken for the current refill.
    /// </summary>
    private static int _reserveBefore = -1;

    /// <summary>
    ///  进入一次 GetClipBulletsFromPack。
    /// </summary>
    public static void EnterRefill() => _refillDepth++;

    /// <summary>
    ///  撤销一次 EnterRefill 的计数。
    /// </summary>
    public static void LeaveRefill()
    {
        // Never goes below zero, so an extra finalizer call cannot push the count negative.
        if (_refillDepth > 0) _refillDepth--;
    }

    // 换弹请求（TryTriggerReloadAnimationSequence 前缀）

    public static void OnReloadRequested(ItemEquippable item)
    {
        // Once the plugin is dead, any tracked reload is cleared, so no later getter or sequence
        // is sped up.
        if (Plugin.Dead)
        {
            _current = null;
            return;
        }

        var weapon = item.TryCast<BulletWeapon>();
        if (weapon == null) return;

        // 只处理本地玩家的武器。
        PlayerAgent owner = weapon.Owner;
        if (owner == null || !owner.IsLocallyOwned) return;

        // 已在换弹中就不是新的换弹请求。
        if (item.IsReloading) return;

        // Cleared only after the checks above pass. An excluded weapon therefore leaves _current
        // null.
        _current = null;

        string name = weapon.PublicName;
        if (Exclusions.IsExcluded(weapon, name, out string reason))
        {
            if (Plugin.Debug.Value)
                Plugin.L.LogInfo(TAG + "不处理（" + reason + "）：" + name);
            return;
        }

        // A clip of 0 gives an empty reload. It is still tracked for logging, but never sped up.
        int clipAtStart = item.GetCurrentClip();
        _current = new TrackedReload
        {
            Weapon = weapon,
            Ptr = weapon.Pointer,
            Name = name,
            ClipAtStart = clipAtStart,
            BaseMax = item.GetMaxClip(),
            ReserveAtStart = ReserveOf(weapon),
            Tactical = ReloadRules.IsTacticalReload(clipAtStart),
            PartName = GetPartName(weapon),
            StartTime = Time.time
        };
    }

    // 换弹确认（TryTriggerReloadAnimationSequence 后缀）

    public static void OnReloadTriggered(ItemEquippable item, bool started)
    {
        var t = _current;
        // Confirmations for any item other than the one just recorded are ignored.
        if (t is null || t.Ptr != item.Pointer) return;

        // 游戏没有开始换弹（弹匣满、没备弹等）：丢掉这次记录。
        if (!started)
        {
            _current = null;
            return;
        }

        if (!Plugin.Debug.Value) return;
        Plugin.L.LogInfo(TAG + "换弹：" + t.Name
                         + "  弹匣=" + t.ClipAtStart + "/" + t.BaseMax
                         + "  备弹=" + t.ReserveAtStart
                         + "  " + (t.Tactical ? "战术换弹" : "空仓换弹")
                         + "  部件=" + t.PartName
                         + "  加速来源=" + (t.Tactical ? t.SpeedSource : "无(空仓)")
                         + "  序列=" + (t.SequenceSeen ? t.SequenceInfo : "未见"));
    }

    /// <summary>
    ///  调试用部件名：front 有换弹序列时取 front，否则取 stock。
    /// </summary>
    private static string GetPartName(BulletWeapon weapon)
    {
        try
        {
            var holder = weapon.GearPartHolder;
            if (holder == null) return "";
            var front = holder.FrontData;
            // Front wins only when its reload sequence is non-empty, the same choice
            // IsReloadSequence makes.
            if (front is not null && front.ReloadSequence is not null
                && front.ReloadSequence.Count > 0)
            {
                return front.name ?? "";
            }
            var stock = holder.StockData;
            return stock is null ? "" : stock.name ?? "";
        }
        catch (Exception e)
        {
            Plugin.HookError("读取部件名", e);
            return "";
        }
    }

    private static bool Near(float a, float b)
    {
        // The tolerance is 1% of b, with b below 1 treated as 1. Near 1.111 the window is about
        // ±0.011.
        return Math.Abs(a - b) <= 0.01f * Math.Max(1f, Math.Abs(b));
    }

    /// <summary>
    ///  sequence 是否为当前武器部件的换弹序列（front 优先，其次 stock）。
    /// </summary>
    private static bool IsReloadSequence(ItemEquippable item,
                                         Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem> sequence)
    {
        if (sequence == null) return false;

        var holder = item.GearPartHolder;
        if (holder == null) return false;

        // 按游戏选序列的同一条件（front > stock）。
        Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem> candidate = null;
        var front = holder.FrontData;
        if (front is not null && front.ReloadSequence is not null
            && front.ReloadSequence.Count > 0)
        {
            candidate = front.ReloadSequence;
        }
        if (candidate == null)
        {
            var stock = holder.StockData;
            if (stock is not null) candidate = stock.ReloadSequence;
        }
        // Pointers are compared, so the sequence matches only when the game passes the very list
        // the part holds.
        return candidate is not null
            && candidate.Pointer == sequence.Pointer;
    }

    // 换弹时长（BulletWeapon.ReloadTime 后缀）

    /// <summary>
    ///  正在跟踪的战术换弹自己的武器按倍率缩短；其余武器、空仓换弹、插件停用时原样返回。
    /// </summary>
    public static float ScaleReloadTime(IntPtr weaponPointer, float vanillaTime)
    {
        var t = _current;
        // While a reload is tracked, the pointer check returns any other weapon's ReloadTime
        // unchanged.
        if (Plugin.Dead || t is null || !t.Tactical || t.Ptr != weaponPointer) return vanillaTime;

        // Records the source once per reload, however often the getter is read.
        AddSpeedSource(t, "ReloadTime");
        return ReloadRules.ScaleReloadTime(vanillaTime, Plugin.TimeMult);
    }

    // 换弹动画（DoItemAnimationSequence 前缀）

    /// <summary>
    ///  战术换弹播放自己的换弹序列时，动画按缩短后的时长加速。
    /// </summary>
    public static void OnSequenceStarting(ItemEquippable item,
                                          Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem> sequence,
                                          ref float timeScale)
    {
        var t = _current;
        if (t is null || !t.Tactical || t.Ptr != item.Pointer) return;
        if (!IsReloadSequence(item, sequence)) return;

        t.SequenceSeen = true;
        float before = timeScale;
        // 已经是加速后的速度（约 1/倍率）就不再叠加。
        if (!Near(before, 1f / Plugin.TimeMult))
        {
            // With a multiplier of 0.9, a scale of 1.0 becomes about 1.111. An incoming 1.111 is
            // kept instead of being raised to about 1.235.
            timeScale = before / Plugin.TimeMult;
        }
        t.SequenceInfo = t.PartName + " timeScale " + before.ToString("0.###")
                         + " -> " + timeScale.ToString("0.###");
        AddSpeedSource(t, "序列");
    }

    private static void AddSpeedSource(TrackedReload t, string source)
    {
        // The substring test lists each source once, joined by '+'.
        if (t.SpeedSource.Contains(source)) return;
        t.SpeedSource = t.SpeedSource.Length == 0 ? source : t.SpeedSource + "+" + source;
    }

    // ClipIsFull

    /// <summary>
    ///  +1 后的“满”：弹匣容量再加膛内一发才算满。
    /// </summary>
    public static bool IsClipFull(BulletWeapon weapon, bool vanillaFull)
    {
        if (!Plugin.PlusOneActive) return vanillaFull;

        PlayerAgent owner = weapon.Owner;
        if (owner == null || !owner.IsLocallyOwned) return vanillaFull;

        int cap = weapon.ClipSize;
        int clip = weapon.GetCurrentClip();
        // Below capacity the game's answer stands. This means the exclusion check, which builds a
        // name string, runs only at or above capacity.
        if (cap < 1 || clip < cap) return vanillaFull;

        bool excluded = IsExcluded(weapon);
        // Active and owner are passed as true because both were checked above. With cap 30 and
        // clip 30 this now returns false, so a reload can start.
        return ReloadRules.ClipIsFull(true, true, excluded, clip, cap, vanillaFull);
    }

    // GetCurrentClipRel（HUD）

    /// <summary>
    ///  +1 后当前弹数可能超过弹匣容量，弹匣比例截到 1。
    /// </summary>
    public static void ClampClipRel(ref float rel)
    {
        // When +1 is off, a value above 1 passes through unchanged.
        rel = ReloadRules.ClampClipRel(rel, Plugin.PlusOneActive);
    }

    // GetClipBulletsFromPack（+1 补弹）

    public static bool BeforeClipFromPack(PlayerAmmoStorage storage,
                                                      ref int currentClip, AmmoType ammoType)
    {
        bool enabled = Plugin.PlusOneActive;
        // The prefix has already incremented the counter, so the outermost call sees 1 and a
        // nested call sees 2 or more.
        int depth = _refillDepth;
        bool localStorage = IsLocalStorage(storage);
        BulletWeapon weapon = localStorage ? FindWieldedBulletWeapon() : null;
        // 找不到武器或弹种不符时给 int.MinValue，不会与 currentClip 相等。
        int weaponClip = (weapon != null
                          && weapon.AmmoType == ammoType)
            ? weapon.GetCurrentClip()
            : int.MinValue;
        // The exclusion check runs only when the clip would actually be adjusted.
        bool excluded = weapon != null && currentClip > 0 && currentClip == weaponClip
                        && IsExcluded(weapon);

        bool apply = ReloadRules.PlanRefill(enabled, depth > 1, localStorage,
                                                       excluded, currentClip, weaponClip,
                                                       out int argument);
        // Nested calls return before touching the log fields, so the outer call's saved values
        // survive for its own postfix.
        if (depth > 1) return false;

        _refillName = "";
        _reserveBefore = -1;

        if (!apply) return false;

        // Writing to the ref argument makes the game compute the refill from one round fewer, so
        // that round is drawn from the reserve.
        currentClip = argument;
        _refillName = weapon.PublicName ?? "";
        _clipBefore = weaponClip;
        _reserveBefore = ReserveOf(storage, ammoType);

        if (Plugin.Debug.Value)
        {
            Plugin.L.LogInfo(TAG + "补弹：" + _refillName
                             + "  传给游戏 " + argument + "（弹匣实际 " + weaponClip
                             + "），让原版连膛内那一发一起补；备弹 " + _reserveBefore);
        }
        return true;
    }

    public static void AfterClipFromPack(PlayerAmmoStorage storage, AmmoType ammoType,
                                         int currentClip, ref int result, bool hidden)
    {
        int vanilla = result;
        // hidden is the prefix's return value, passed on through __state. For a hidden call, a
        // game result of 30 becomes 31.
        result = ReloadRules.RefillResult(result, hidden);
        if (!hidden) return;
        if (!Plugin.Debug.Value) return;

        int reserveAfter = ReserveOf(storage, ammoType);
        // 传入 0 而补弹前弹匣有弹：弹匣被别的 MOD 丢弃后装填。
        bool clipWasDumped = currentClip == 0 && _clipBefore > 0;

        // Without a reserve reading, the total-ammo check is skipped and only the result line is
        // logged.
        if (_reserveBefore < 0)
        {
            Plugin.L.LogInfo(TAG + "补弹结果：" + _refillName
                             + "  原版算出 " + vanilla + "，膛内那一发加回 → " + result
                             + (clipWasDumped ? "（弹匣被别的 MOD 丢弃后装填，膛内那一发保留）" : ""));
            return;
        }

        int before = _clipBefore + _reserveBefore;
        int after = result + reserveAfter;
        // 弹匣被丢弃时只保留膛内那一发，其余的不计入预期总数。
        int complete = clipWasDumped ? before - (_clipBefore - 1) : before;
        string note = after == complete ? ""
            : "  [注意：总弹药 " + before + " -> " + after + "，预期 " + complete + "]";
        Plugin.L.LogInfo(TAG + "补弹结果：" + _refillName
                         + "  原版算出 " + vanilla + "，膛内那一发加回 → " + result
                         + "；备弹 " + _reserveBefore + " -> " + reserveAfter
                         + (clipWasDumped ? "（弹匣被别的 MOD 丢弃后装填，膛内那一发保留）" : "")
                         + note);
    }

    // +1 只处理本地玩家的弹药库：
    //   storage == PlayerBackpackManager.LocalBackpack.AmmoStorage

    private static bool IsLocalStorage(PlayerAmmoStorage storage)
    {
        if (storage == null) return false;
        var local = PlayerBackpackManager.LocalBackpack;
        if (local == null) return false;
        PlayerAmmoStorage mine = local.AmmoStorage;
        // Comparing pointers identifies the same native storage whatever wrapper object is passed.
        return mine != null && mine.Pointer == storage.Pointer;
    }

    // 本地玩家当前手持的枪。

    private static BulletWeapon FindWieldedBulletWeapon()
    {
        PlayerAgent agent = PlayerManager.GetLocalPlayerAgent();
        if (agent == null) return null;

        PlayerInventoryBase inv = agent.Inventory;
        if (inv == null) return null;

        var item = inv.WieldedItem;
        if (item == null) return null;

        var weapon = item.TryCast<BulletWeapon>();
        return weapon != null ? weapon : null;
    }

    // 排除判定

    private static bool IsExcluded(BulletWeapon weapon)
    {
        return Exclusions.IsExcluded(weapon, weapon.PublicName, out _);
    }

    // 换弹结束（Tick）

    public static void Tick()
    {
        // Cleared every frame, so a depth left above zero cannot make refills look nested beyond
        // this frame.
        _refillDepth = 0;

        if (Plugin.Dead)
        {
            _current = null;
            // ShutDown unpatches Harmony, and its own guard makes repeat calls do nothing.
            Plugin.ShutDown();
            return;
        }

        var t = _current;
        if (t is null) return;

        var weapon = t.Weapon;
        if (weapon == null)
        {
            Finish("武器已销毁");
            return;
        }

        // 换武器：IsReloading 可能停在 true。
        if (!weapon.m_isWielded)
        {
            Finish("已切走");
            return;
        }

        // The record ends on the first frame the wielded weapon reports no reload in progress. Its
        // elapsed time is measured from the request.
        if (!weapon.IsReloading)
        {
            Finish("完成");
        }
    }

    private static void Finish(string reason)
    {
        var t = _current;
        if (t is null) return;
        // Cleared before logging, so an exception while reading end values cannot leave the record
        // in place.
        _current = null;

        if (!Plugin.Debug.Value) return;

        var weapon = t.Weapon;
        bool alive = weapon != null;
        string endClip = alive ? weapon.GetCurrentClip().ToString() : "?";
        string endReserve = alive ? ReserveOf(weapon).ToString() : "?";

        Plugin.L.LogInfo(TAG + "换弹结束（" + reason + "）：" + t.Name
                         + "  耗时=" + (Time.time - t.StartTime).ToString("0.00") + "s"
                         + "  弹匣=" + endClip + "/" + t.BaseMax
                         + "  备弹=" + t.ReserveAtStart + " -> " + endReserve
                         + "  加速来源=" + (t.Tactical ? t.SpeedSource : "无(空仓)"));
    }

    private static int ReserveOf(BulletWeapon weapon)
    {
        var pack = PlayerBackpackManager.LocalBackpack;
        var storage = (pack != null) ? pack.AmmoStorage : null;
        // Returns -1 when there is no local storage or no slot for that ammo type, and the logs
        // print it as is.
        if (storage == null) return -1;
        return ReserveOf(storage, weapon.AmmoType);
    }

    private static int ReserveOf(PlayerAmmoStorage storage, AmmoType ammoType)
    {
        var slot = storage.GetInventorySlotAmmo(ammoType);
        return (slot != null) ? slot.BulletsInPack : -1;
    }
}
