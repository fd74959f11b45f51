// 宿主的那一部分：像 BepInEx 的 IL2CPPChainloader 那样加载插件，在游戏替身里摆好本机玩家和武器，
// 再像玩家一样逐帧换弹。用法：dotnet run --project example [-- RealisticReload]
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameData;
using Gear;
using Player;
using RealisticReload;
using UnityEngine;

namespace TacticalReload.Example;

/// <summary>
/// Builds a small game session on top of the stubbed game and BepInEx types and reloads weapons the
/// way a player would. LoadPlugins registers every plugin in the chainloader before any Load runs.
/// Player and Weapon build a local player with a standard-ammo reserve and a bullet weapon whose
/// front part carries a three-step reload sequence and a 2 s base reload. Reload wields the weapon,
/// triggers the game's reload and steps the clock frame by frame until IsReloading clears. All
/// weapons in Main share one player, so each Play starts from the reserve earlier reloads left.
/// </summary>
public static class Host
{
    /// <summary>
    ///  一帧的游戏时长（秒）。
    /// </summary>
    public const float Frame = 0.1f;

    /// <summary>
    ///  先按 GUID 登记到 Plugins，再按依赖顺序（RealisticReload 在前）逐个 Load()。
    /// </summary>
    public static void LoadPlugins(bool realisticReload)
    {
        // Every plugin is entered in Plugins before any Load runs, so a Load can already find the
        // other plugins by GUID.
        var plugins = new List<BasePlugin>();
        if (realisticReload) plugins.Add(new RealisticReloadPlugin());
        plugins.Add(new Plugin());
        foreach (var plugin in plugins)
            IL2CPPChainloader.Instance.Plugins[plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID] = plugin;
        foreach (var plugin in plugins)
            plugin.Load();
    }

    /// <summary>
    ///  新的玩家，背包里有 reserve 发标准弹药；local 时设为本机玩家。
    /// </summary>
    public static PlayerAgent Player(int reserve, bool local = true)
    {
        var player = new PlayerAgent();
        Reserve(player).BulletsInPack = reserve;
        // With local false, whoever was the local player stays so, which lets tests build a
        // second, remote player.
        if (local) PlayerManager.LocalPlayer = player;
        return player;
    }

    /// <summary>
    /// Weapons built by Weapon never set AmmoType, so they keep its first value, Standard, and
    /// their refills draw from this slot.
    /// </summary>
    public static InventorySlotAmmo Reserve(PlayerAgent player)
        => player.Backpack.AmmoStorage.GetInventorySlotAmmo(AmmoType.Standard);

    /// <summary>
    ///  一把枪：枪口部件带几步换弹序列，原版换弹 2 秒。
    /// </summary>
    public static T Weapon<T>(PlayerAgent owner, string name, int clipSize, int clip) where T : BulletWeapon, new()
    {
        var sequence = new Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem>();
        // The list is non-empty, so GearPartHolder.ReloadSequence picks the front part's sequence
        // over the stock's.
        for (int i = 0; i < 3; i++) sequence.Add(new WeaponAnimSequenceItem());
        return new T
        {
            Owner = owner,
            PublicName = name,
            ClipSize = clipSize,
            m_clip = clip,
            DefaultReloadTime = 2f,
            ArchetypeData = new ArchetypeDataBlock { name = name },
            ItemDataBlock = new ItemDataBlock { publicName = name },
            GearPartHolder = new GearPartHolder
            {
                FrontData = new GearFrontPartDataBlock { name = name + " Front", ReloadSequence = sequence },
                StockData = new GearStockPartDataBlock { name = name + " Stock" }
            }
        };
    }

    /// <summary>
    ///  拿起武器按换弹，再逐帧走到游戏结束这次换弹；返回是否开始和用了多少游戏时间。
    /// </summary>
    public static (bool Started, float Took) Reload(BulletWeapon weapon)
    {
        // The weapon is wielded first because m_isWielded compares against Inventory.WieldedItem.
        weapon.Owner.Inventory.WieldedItem = weapon;
        float start = Time.time;
        bool started = weapon.TryTriggerReloadAnimationSequence();
        // A refused reload leaves IsReloading false, so the loop never runs and Took is 0; a 2 s
        // reload at 0.1 s frames takes about 20 steps.
        while (weapon.IsReloading)
            Time.Step(Frame);
        float took = Time.time - start;
        // 插件的 ReloadWatcher 靠轮询，最多晚一帧才发现换弹结束。
        Time.Step(Frame);
        return (started, took);
    }

    public static void Main(string[] args)
    {
        // RealisticReload loads only when that exact word is one of the arguments.
        LoadPlugins(Array.IndexOf(args, "RealisticReload") >= 0);

        var player = Player(100);
        var rifle = Weapon<BulletWeapon>(player, "Rifle", 30, 12);
        var shotgun = Weapon<Shotgun>(player, "Shotgun", 8, 3);
        var revolver = Weapon<BulletWeapon>(player, "Revolver", 6, 2);

        Play(rifle, 12);
        // A full 30/30 clip: the game alone refuses it, while the tests expect the plugin to
        // reload it to 31 and take one round.
        Play(rifle, 30);
        // An empty clip has no chambered round, so the tests expect the ordinary 2 s reload.
        Play(rifle, 0);
        // The tests expect weapons of type Shotgun to be left to the game's own reload.
        Play(shotgun, 3);
        Play(revolver, 2);
    }

    private static void Play(BulletWeapon weapon, int clip)
    {
        // The clip is set directly, while the reserve carries over from the previous Play.
        weapon.m_clip = clip;
        // The reserve is read before the reload so the printed line can show it before and after.
        int reserve = Reserve(weapon.Owner).BulletsInPack;
        var (started, took) = Reload(weapon);
        Console.WriteLine(weapon.PublicName + "：" + (started ? "换弹" : "未换弹")
                          + "  耗时 " + took.ToString("0.00") + "s"
                          + "  弹匣 " + clip + "/" + weapon.ClipSize
                          + " -> " + weapon.GetCurrentClip() + "/" + weapon.ClipSize
                          + "  备弹 " + reserve + " -> " + Reserve(weapon.Owner).BulletsInPack
                          + "  GetCurrentClipRel " + weapon.GetCurrentClipRel().ToString("0.###"));
    }
}
