/*
 * Pure rules for +1 and reload scaling. They take plain ints, floats and flags, with no game
 * objects. ReloadTracker reads the game state and calls these.
 */
namespace TacticalReload;

/// <summary>
///  +1 的判断规则。不含游戏类型。
/// </summary>
public static class ReloadRules
{
    /// <summary>
    ///  弹匣里有弹即膛内有一发。
    /// </summary>
    public static bool HasChamberedRound(int clip) => clip > 0;

    /// <summary>
    ///  弹匣容量加上膛内那一发后的最大发数。
    /// </summary>
    public static int MaxFireable(int cap) => cap + 1;

    /// <summary>
    ///  +1 之后的“满”：弹匣容量再加膛内一发。
    /// </summary>
    public static bool IsFull(int clip, int cap) => clip >= cap + 1;

    /// <summary>
    ///  弹匣有弹时的换弹即战术换弹。
    /// </summary>
    public static bool IsTacticalReload(int clip) => clip > 0;

    /// <summary>
    ///  ClipIsFull 的判定；不处理时沿用原版结果。
    /// </summary>
    public static bool ClipIsFull(bool active, bool localOwner, bool excluded,
                                  int clip, int cap, bool vanillaFull)
    {
        // Any skip reason returns the game's own answer; a capacity below 1 counts as one.
        // Otherwise, with cap 30, a clip of 30 is not full and a clip of 31 is.
        bool skip = !active || !localOwner || excluded || cap < 1;
        return skip ? vanillaFull : IsFull(clip, cap);
    }

    /// <summary>
    ///  GetClipBulletsFromPack 的传参：弹匣有弹且与武器弹匣一致时少报一发。
    /// </summary>
    public static bool PlanRefill(bool active, bool nested, bool localStorage, bool excluded,
                                              int incomingClip, int weaponClip, out int argument)
    {
        argument = incomingClip;
        bool skip = !active || nested || !localStorage || excluded;
        if (skip) return false;

        // Adjusts only when the incoming clip is positive and equals the wielded weapon's clip. A
        // clip of 12 is reported as 11, so the game refills from 11, and RefillResult later adds
        // the held round back.
        if (incomingClip <= 0 || incomingClip != weaponClip) return false;

        argument = weaponClip - 1;
        return true;
    }

    /// <summary>
    ///  GetClipBulletsFromPack 的返回值：少报过的那一发加回。
    /// </summary>
    public static int RefillResult(int vanillaResult, bool hidden)
        => hidden ? vanillaResult + 1 : vanillaResult;

    /// <summary>
    ///  按倍率缩放换弹耗时。
    /// </summary>
    public static float ScaleReloadTime(float reloadTime, float mult)
        => mult > 0f ? reloadTime * mult : reloadTime;

    /// <summary>
    ///  弹匣比例不超过 1。
    /// </summary>
    public static float ClampClipRel(float rel, bool active)
        => active && rel > 1f ? 1f : rel;
}
