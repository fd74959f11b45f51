/*
 * Drives the plugin into disabling itself. A weapon whose GetCurrentClip throws makes every hooked
 * ClipIsFull call fail. The test checks which failures are logged, that the thirtieth restores the
 * game's answers at once, and that the patches and watcher go away only on the next frame.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Gear;
using HarmonyLib;
using TacticalReload.Example;
using UnityEngine;
using Xunit;

namespace TacticalReload.Tests;

/// <summary>
///  这组让插件停用，由 HookErrorsLast 排在所有测试之后。
/// </summary>
public class HookErrorTests : GameTest
{
    /// <summary>
    ///  读弹匣数就出错的枪，每次 ClipIsFull 的钩子都出一次错。
    /// </summary>
    private sealed class BrokenWeapon : BulletWeapon
    {
        public override int GetCurrentClip() => throw new InvalidOperationException("坏了");
    }

    [Fact]
    public void HookErrors_AreLoggedSparingly_AndTheThirtiethStopsThePlugin()
    {
        var broken = Host.Weapon<BrokenWeapon>(Me, "Broken", 30, 12);
        // A tracked reload is started first; its 1.8 s time proves the plugin is active, and the
        // later 2 s shows tracking dropped.
        Assert.True(Rifle.TryTriggerReloadAnimationSequence());
        Assert.Equal(1.8f, Rifle.ReloadTime, 3);

        for (int i = 0; i < 29; i++) broken.ClipIsFull();
        var logged = Regex.Matches(Log, "出错（第 (\\d+) 次）").Select(m => int.Parse(m.Groups[1].Value));
        // Of 29 failures only counts 1 to 5, 10 and 20 get a log line.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 10, 20 }, logged);
        Assert.DoesNotContain("自动停用", Log);

        broken.ClipIsFull();
        Assert.Contains("钩子反复出错（已达 30 次），自动停用。", Log);
        Assert.Equal(2f, Rifle.ReloadTime);
        Rifle.m_clip = 30;
        Assert.True(Rifle.ClipIsFull());

        var clipIsFull = AccessTools.Method(typeof(BulletWeapon), nameof(BulletWeapon.ClipIsFull));
        Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(clipIsFull).Owners);
        // Unpatching waits for the next frame, so the patch owners still include the plugin until
        // this step.
        Time.Step(Host.Frame);
        Assert.DoesNotContain(Plugin.GUID, Harmony.GetPatchInfo(clipIsFull).Owners);
        Assert.False(UnityEngine.Object.FindObjectOfType<ReloadWatcher>().enabled);
    }
}
