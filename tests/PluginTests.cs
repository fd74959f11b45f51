/*
 * Integration tests of the loaded plugin through the Host helpers. They cover the load line, the
 * shorter tactical reload and its sequence speed, and the chambered round taken from reserve. They
 * also check which weapons are excluded and why, that other players are untouched, and when the
 * watcher ends a tracked reload. Finally they cover the debug log and the interplay with
 * RealisticReload and with a nested refill. Each test starts from GameTest's 12/30 rifle and 100
 * rounds in reserve.
 */
using GameData;
using Gear;
using HarmonyLib;
using Player;
using RealisticReload;
using TacticalReload.Example;
using UnityEngine;
using Xunit;

namespace TacticalReload.Tests;

public class PluginTests : GameTest
{
    [Fact]
    public void Load_LogsItsLine_AndAClipAtCapacityIsNotFull()
    {
        Assert.Contains("[TacticalReload] v1.0.0 已载入。", Game.LoadLog);
        Assert.False(Game.LogReloadsAtLoad);
        Assert.True(Object.FindObjectOfType<ReloadWatcher>().enabled);
        Rifle.m_clip = 30;
        // With the plugin a full clip means 31, so 30/30 no longer counts as full.
        Assert.False(Rifle.ClipIsFull());
    }

    [Fact]
    public void TacticalReload_IsShorter_AndItsSequenceKeepsPace()
    {
        var (started, took) = Host.Reload(Rifle);
        Assert.True(started);
        // 2 s times 0.9 gives 1.8 s, and the sequence plays at 1/0.9, about 1.111, so it keeps
        // pace with the shorter time.
        Assert.Equal(1.8f, took, 3);
        Assert.Equal(1f / 0.9f, Rifle.SequenceTimeScale, 3);

        // With no chambered round the reload is not tactical, so the full 2 s and normal speed
        // apply.
        Rifle.m_clip = 0;
        (_, took) = Host.Reload(Rifle);
        Assert.Equal(2f, took, 3);
        Assert.Equal(1f, Rifle.SequenceTimeScale);

        // 游戏拒绝的换弹（没有备弹）不留跟踪，ReloadTime 还是游戏的。
        Host.Reserve(Me).BulletsInPack = 0;
        Rifle.m_clip = 12;
        Assert.False(Rifle.TryTriggerReloadAnimationSequence());
        Assert.Equal(2f, Rifle.ReloadTime);
    }

    [Fact]
    public void PlusOne_KeepsTheChamberedRound_FromReserve()
    {
        // Trace: 12 in the clip, 11 passed to the game's refill, 19 taken from 100 fills to 30,
        // leaving 81, then the held-back round makes 31.
        Host.Reload(Rifle);
        Assert.Equal((31, 81), (Rifle.m_clip, Reserve));
        Assert.True(Rifle.ClipIsFull());
        Assert.Equal(1f, Rifle.GetCurrentClipRel());

        // 30 in the clip: 29 is passed, 1 round is taken (81 to 80), and the result is 31 again.
        Rifle.m_clip = 30;
        Assert.True(Host.Reload(Rifle).Started);
        Assert.Equal((31, 80), (Rifle.m_clip, Reserve));

        // An empty clip holds nothing back: 30 taken from 80 leaves 50 and the clip ends at 30.
        Rifle.m_clip = 0;
        Host.Reload(Rifle);
        Assert.Equal((30, 50), (Rifle.m_clip, Reserve));
    }

    [Fact]
    public void ExcludedWeapon_GetsTheGameReload()
    {
        var shotgun = Host.Weapon<Shotgun>(Me, "Boomstick", 30, 12);
        var (_, took) = Host.Reload(shotgun);
        Assert.Equal(2f, took, 3);
        Assert.Equal(1f, shotgun.SequenceTimeScale);
        // Vanilla refill: 18 rounds fill 12 to 30, so the reserve drops from 100 to 82 and 30/30
        // counts as full.
        Assert.Equal((30, 82), (shotgun.m_clip, Reserve));
        Assert.True(shotgun.ClipIsFull());
    }

    /// <summary>
    /// The rows show the order of checks: Shotgun type or a pellet count come first, then Shotgun
    /// in the name, then Revolver by name or archetype, then Sentry.
    /// </summary>
    [Theory]
    [InlineData("Boomstick", null, 0, true, "霰弹枪")]
    [InlineData("Boomstick", null, 8, false, "霰弹枪")]
    [InlineData("Combat Shotgun", null, 0, false, "霰弹枪(按名字)")]
    [InlineData("Hand Cannon", "Revolver_Heavy", 0, false, "左轮")]
    [InlineData("Sentry Gun", null, 0, false, "炮台")]
    [InlineData("Sentry Revolver Shotgun", null, 0, false, "霰弹枪(按名字)")]
    [InlineData("Sentry Revolver", null, 0, false, "左轮")]
    [InlineData("Rifle", null, 0, false, null)]
    public void Exclusion_GivesItsReason_InOrder(string name, string archetype, int pellets, bool shotgunType, string reason)
    {
        var weapon = shotgunType ? Host.Weapon<Shotgun>(Me, name, 30, 12) : Host.Weapon<BulletWeapon>(Me, name, 30, 12);
        weapon.ArchetypeData = new ArchetypeDataBlock { name = archetype, ShotgunBulletCount = pellets };
        // Exclusion reasons appear only in the debug log, so logging is switched on.
        Game.LogReloads.Value = true;

        weapon.TryTriggerReloadAnimationSequence();

        if (reason == null)
            Assert.DoesNotContain("不处理", Log);
        else
            Assert.Contains("不处理（" + reason + "）：" + name, Log);
    }

    [Fact]
    public void RemoteWeapons_AndOtherBackpacks_AreUntouched()
    {
        // 本机手上那把也是 12/30，别人的补弹不能借它算 +1。
        var other = Host.Player(100, local: false);
        var theirs = Host.Weapon<BulletWeapon>(other, "Rifle", 30, 12);
        var (_, took) = Host.Reload(theirs);
        Assert.Equal(2f, took, 3);
        Assert.Equal(1f, theirs.SequenceTimeScale);
        // The other player's rifle gets the game's reload, and only that player's backpack pays:
        // 18 rounds, 100 to 82.
        Assert.Equal((30, 82), (theirs.m_clip, Host.Reserve(other).BulletsInPack));
        Assert.True(theirs.ClipIsFull());
    }

    [Fact]
    public void Watcher_EndsTheTrackedReload_Finished_PutAway_Destroyed()
    {
        Host.Reload(Rifle);
        // Host.Reload steps one extra frame, so the watcher has already ended the tracked reload
        // and ReloadTime is back to 2.
        Assert.Equal(2f, Rifle.ReloadTime);

        Rifle.m_clip = 12;
        Assert.True(Rifle.TryTriggerReloadAnimationSequence());
        Assert.Equal(1.8f, Rifle.ReloadTime, 3);
        // 跟踪中的换弹只改它自己的武器和它自己的换弹序列。
        var pistol = Host.Weapon<BulletWeapon>(Me, "Pistol", 12, 12);
        Assert.Equal(2f, pistol.ReloadTime);
        // A freshly made empty list is not the part's reload sequence, so its time scale stays 1.
        Rifle.DoItemAnimationSequence(new Il2CppSystem.Collections.Generic.List<WeaponAnimSequenceItem>(), 1f);
        Assert.Equal(1f, Rifle.SequenceTimeScale);
        // Putting the rifle away ends its tracked reload on the next frame.
        Me.Inventory.WieldedItem = pistol;
        Time.Step(Host.Frame);
        Assert.Equal(2f, Rifle.ReloadTime);

        var smg = Host.Weapon<BulletWeapon>(Me, "Smg", 30, 12);
        Me.Inventory.WieldedItem = smg;
        Assert.True(smg.TryTriggerReloadAnimationSequence());
        // A destroyed weapon's tracked reload likewise ends on the next frame.
        Object.Destroy(smg);
        Time.Step(Host.Frame);
        Assert.Equal(2f, smg.ReloadTime);
    }

    [Fact]
    public void DebugLog_TellsTheDecision_TheRefill_AndTheEnd()
    {
        Game.LogReloads.Value = true;
        Host.Reload(Rifle);
        // These lines follow the same 12/30 trace as the chambered-round test: 11 passed to the
        // game, 30 back, 31 kept, reserve 100 to 81.
        Assert.Contains("换弹：Rifle  弹匣=12/30  备弹=100  战术换弹  部件=Rifle Front  加速来源=ReloadTime+序列", Log);
        Assert.Contains("补弹：Rifle  传给游戏 11（弹匣实际 12）", Log);
        Assert.Contains("补弹结果：Rifle  原版算出 30，膛内那一发加回 → 31；备弹 100 -> 81", Log);
        Assert.DoesNotContain("[注意", Log);
        Assert.Contains("换弹结束（完成）：Rifle", Log);
        Assert.Contains("弹匣=31/30  备弹=100 -> 81  加速来源=ReloadTime+序列", Log);
    }

    [Fact]
    public void RealisticReload_DroppedClip_KeepsTheChamberedRound()
    {
        Assert.Contains("检测到 RealisticReload", Game.LoadLog);
        // In combat the reserve drops from 100 to 70, a full 30 rounds, and the kept chambered
        // round makes the clip 31.
        RealisticReloadPlugin.InCombat = true;
        Game.LogReloads.Value = true;
        Host.Reload(Rifle);
        Assert.Equal((31, 70), (Rifle.m_clip, Reserve));
        Assert.Contains("（弹匣被别的 MOD 丢弃后装填，膛内那一发保留）", Log);
        Assert.DoesNotContain("[注意", Log);
    }

    [Fact]
    public void NestedRefill_OnlyTheOutermostIsHandled_AndTheTotalsNoteShows()
    {
        Game.LogReloads.Value = true;
        var harmony = new Harmony("tests.nested");
        harmony.PatchAll(typeof(Patch_InnerRefill));
        try
        {
            Host.Reload(Rifle);
        }
        finally
        {
            // Unpatched in finally, so the extra prefix never reaches later tests even when the
            // reload throws.
            harmony.UnpatchSelf();
        }
        // The nested call refilled 12 to 30 without the extra round; together with the outer
        // refill it took 37 rounds, so the total went from 112 to 94.
        Assert.Equal(30, Patch_InnerRefill.Result);
        Assert.Equal((31, 63), (Rifle.m_clip, Reserve));
        Assert.Contains("[注意：总弹药 112 -> 94，预期 112]", Log);
    }

    /// <summary>
    ///  另一个 MOD 在补弹里面再补一次（12 发的弹匣）。
    /// </summary>
    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.GetClipBulletsFromPack))]
    private static class Patch_InnerRefill
    {
        public static int Result;
        private static bool s_inside;

        /// <summary>
        /// Low priority makes Harmony run this prefix after prefixes of normal priority on the same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix]
        private static void Prefix(PlayerAmmoStorage __instance, AmmoType ammoType)
        {
            // The prefix's own call goes back through the patched method, so the flag lets that
            // nested call pass straight through.
            if (s_inside) return;
            s_inside = true;
            Result = __instance.GetClipBulletsFromPack(12, ammoType);
            s_inside = false;
        }
    }
}
