/*
 * Shared fixture for the tests. The static Game class redirects console output into a StringWriter
 * and loads the plugins once per process. GameTest gives every test a fresh local player with a
 * wielded rifle, resets the plugin's shared switches and empties the log. HookErrorsLast runs the
 * self-disabling collection last.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Gear;
using Player;
using RealisticReload;
using TacticalReload.Example;
using Xunit;
using Xunit.Abstractions;

// 插件状态是静态的，补丁全进程共享：测试逐个跑，停用插件的那组放在最后。
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("TacticalReload.Tests.HookErrorsLast", "Tests")]

namespace TacticalReload.Tests;

/// <summary>
///  整个测试进程只加载一次插件，和例子一样由 Host 加载（带 RealisticReload）；控制台输出即日志。
/// </summary>
static class Game
{
    public static readonly StringWriter Log = new();
    public static readonly string LoadLog;
    public static readonly bool LogReloadsAtLoad;

    static Game()
    {
        // Output is redirected before loading so the plugins' load messages are captured; LoadLog
        // keeps them after tests clear Log.
        System.Console.SetOut(Log);
        Host.LoadPlugins(realisticReload: true);
        LoadLog = Log.ToString();
        // Read before any GameTest constructor sets the entry to false, so it shows only what
        // loading left.
        LogReloadsAtLoad = LogReloads.Value;
    }

    /// <summary>
    ///  插件绑定的那一项；没有绑定过时这里的默认值 true 会露出来。
    /// </summary>
    public static ConfigEntry<bool> LogReloads
        => IL2CPPChainloader.Instance.Plugins[Plugin.GUID].Config.Bind("9-Debug", "LogReloads", true, "");
}

/// <summary>
///  每个测试一名新的本机玩家（100 发备弹），手持 12/30 的步枪；调试日志关、不在战斗中。
/// </summary>
public abstract class GameTest
{
    protected readonly PlayerAgent Me;
    protected readonly BulletWeapon Rifle;

    protected GameTest()
    {
        // Plugin state is static and shared, so every test first resets logging and combat to a
        // known value.
        Game.LogReloads.Value = false;
        RealisticReloadPlugin.InCombat = false;
        Me = Host.Player(100);
        Rifle = Host.Weapon<BulletWeapon>(Me, "Rifle", 30, 12);
        Me.Inventory.WieldedItem = Rifle;
        // Cleared last, so Log holds only what the test itself causes.
        Game.Log.GetStringBuilder().Clear();
    }

    protected static string Log => Game.Log.ToString();

    protected int Reserve => Host.Reserve(Me).BulletsInPack;
}

public sealed class HookErrorsLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.Contains(nameof(HookErrorTests)));
}
