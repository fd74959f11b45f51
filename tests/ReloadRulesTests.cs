/*
 * Unit tests of the pure ReloadRules helpers, called without the game or the plugin. They pin down
 * the chambered-round rules, when ClipIsFull falls back to the game's answer, when a refill holds
 * one round back, and how reload time and clip ratio are scaled and clamped. Each call uses small
 * fixed numbers, so the expected values can be checked by hand.
 */
using Xunit;

namespace TacticalReload.Tests;

public class ReloadRulesTests
{
    [Fact]
    public void Rules_OfTheChamberedRound()
    {
        Assert.True(ReloadRules.HasChamberedRound(1));
        Assert.False(ReloadRules.HasChamberedRound(0));
        Assert.True(ReloadRules.IsTacticalReload(1));
        Assert.False(ReloadRules.IsTacticalReload(0));
        // A 30-round magazine plus the chambered round gives 31 fireable rounds, so only 31/30
        // counts as full.
        Assert.Equal(31, ReloadRules.MaxFireable(30));
        Assert.False(ReloadRules.IsFull(30, 30));
        Assert.True(ReloadRules.IsFull(31, 30));
        Assert.Equal(31, ReloadRules.RefillResult(30, true));
        Assert.Equal(30, ReloadRules.RefillResult(30, false));
    }

    [Fact]
    public void ClipIsFull_KeepsTheVanillaAnswer_WhenSkipped()
    {
        // With every condition met, 30/30 is not full; turning off either of the first two flags
        // or setting the third gives back the game's true.
        Assert.False(ReloadRules.ClipIsFull(true, true, false, 30, 30, true));
        Assert.True(ReloadRules.ClipIsFull(true, true, false, 31, 30, false));
        Assert.True(ReloadRules.ClipIsFull(false, true, false, 30, 30, true));
        Assert.True(ReloadRules.ClipIsFull(true, false, false, 30, 30, true));
        Assert.True(ReloadRules.ClipIsFull(true, true, true, 30, 30, true));
        // With a capacity of 0, a clip of 5 is still not counted as full.
        Assert.False(ReloadRules.ClipIsFull(true, true, false, 5, 0, false));
    }

    [Fact]
    public void PlanRefill_HoldsBackOneRound_OnlyForTheWieldedLoadedClip()
    {
        // Only when all conditions hold is one round held back, so a clip of 12 is passed to the
        // refill as 11.
        Assert.True(ReloadRules.PlanRefill(true, false, true, false, 12, 12, out int argument));
        Assert.Equal(11, argument);

        Assert.False(ReloadRules.PlanRefill(false, false, true, false, 12, 12, out argument));
        Assert.Equal(12, argument);
        Assert.False(ReloadRules.PlanRefill(true, true, true, false, 12, 12, out argument));
        Assert.False(ReloadRules.PlanRefill(true, false, false, false, 12, 12, out argument));
        Assert.False(ReloadRules.PlanRefill(true, false, true, true, 12, 12, out argument));
        Assert.False(ReloadRules.PlanRefill(true, false, true, false, 0, 0, out argument));
        // When the two counts differ (12 and 13), nothing is held back and the argument stays 12.
        Assert.False(ReloadRules.PlanRefill(true, false, true, false, 12, 13, out argument));
        Assert.Equal(12, argument);
    }

    [Fact]
    public void ScaleReloadTime_AndClampClipRel()
    {
        Assert.Equal(1.8f, ReloadRules.ScaleReloadTime(2f, 0.9f), 5);
        // A factor of zero or below leaves the 2 s time unchanged.
        Assert.Equal(2f, ReloadRules.ScaleReloadTime(2f, 0f));
        Assert.Equal(2f, ReloadRules.ScaleReloadTime(2f, -1f));
        // The ratio is capped at 1 only when the flag is true, and values below 1 pass through.
        Assert.Equal(1f, ReloadRules.ClampClipRel(31f / 30f, true));
        Assert.Equal(31f / 30f, ReloadRules.ClampClipRel(31f / 30f, false));
        Assert.Equal(0.4f, ReloadRules.ClampClipRel(0.4f, true));
    }
}
