/*
 * Decides whether a bullet weapon is left out of both the reload speed-up and the +1 round.
 * IsExcluded first checks the weapon's type and its archetype pellet count for shotguns. It then
 * uses CollectNames to join the display name and data-block names into one pipe-separated string,
 * and searches that string case-insensitively for fixed words and for the extra list. The first
 * match returns true, and its reason goes into the debug log. ReloadTracker calls this when a
 * reload is requested, when ClipIsFull is read at capacity, and before a refill.
 */
using System;

namespace TacticalReload;

/// <summary>
///  判断当前武器要不要排除。命中则本次换弹的加速和 +1 都不做。
///
///  先按类型和弹丸数判断霰弹枪，再按名字子串匹配：显示名 publicName、ItemDataBlock、
///  archetype 和枪口/枪托部件数据块的名字（名字里不含这些词时会漏判，这是已知限制）：
///    - shotgun：霰弹枪
///    - revolver：左轮
///    - sentry：炮台
/// </summary>
static class Exclusions
{
    private const string TAG = "[TacticalReload] ";

    // 以下开关为硬编码，不需要可以改为 false
    private const bool ExcludeShotguns = true;
    private const bool ExcludeRevolvers = true;
    private const bool ExcludeSentries = true;

    /// <summary>
    /// An empty or whitespace value turns the extra list off. Otherwise the value is split on
    /// commas, each piece is trimmed and empty pieces are skipped, so " gun, ,rifle" tests only
    /// "gun" and "rifle".
    /// </summary>
    private const string ExtraExcluded = ""; // 逗号分隔的名字子串，例如 "gun,rifle"

    /// <summary>
    ///  命中排除返回 true，reason 给“不处理”那行日志用。
    /// </summary>
    public static bool IsExcluded(Gear.BulletWeapon weapon, string publicName, out string reason)
    {
        reason = null;
        bool checkShotgun = ExcludeShotguns;
        bool checkRevolver = ExcludeRevolvers;
        bool checkSentry = ExcludeSentries;
        string names = ExtraExcluded;
        bool hasExtra = !string.IsNullOrWhiteSpace(names);

        // With every check off, the method returns before reading the weapon, so no names are
        // collected.
        if (!checkShotgun && !checkRevolver && !checkSentry && !hasExtra)
        {
            return false;
        }

        if (checkShotgun)
        {
            // 类型判断（数据块没有名字时的兜底）。
            if (weapon.TryCast<Gear.Shotgun>() != null || HasPellets(weapon))
            {
                reason = "霰弹枪";
                return true;
            }
        }

        // The words below search one joined string, so a word in any collected name counts. When
        // several words appear, the order of these checks decides which reason is reported.
        string haystack = CollectNames(weapon, publicName);

        if (checkShotgun && haystack.IndexOf("shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reason = "霰弹枪(按名字)";
            return true;
        }
        if (checkRevolver && haystack.IndexOf("revolver", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reason = "左轮";
            return true;
        }
        if (checkSentry && haystack.IndexOf("sentry", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reason = "炮台";
            return true;
        }

        if (hasExtra)
        {
            // The first extra name found wins, and later names are not tested.
            foreach (var raw in names.Split(','))
            {
                var name = raw.Trim();
                if (name.Length > 0 && haystack.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    reason = "排除名单:" + name;
                    return true;
                }
            }
        }
        return false;
    }

    private static bool HasPellets(Gear.BulletWeapon weapon)
    {
        var archetype = weapon.ArchetypeData;
        return archetype is not null && archetype.ShotgunBulletCount > 0;
    }

    private static string CollectNames(Gear.BulletWeapon weapon, string publicName)
    {
        var sb = new System.Text.StringBuilder(160);
        // A null caller name is written as an empty entry. If reading a later block throws, the
        // names already appended are still returned.
        sb.Append(publicName ?? "").Append('|');
        try
        {
            var item = weapon.ItemDataBlock;
            if (item is not null)
                sb.Append(item.publicName).Append('|');
            var archetype = weapon.ArchetypeData;
            if (archetype is not null)
                sb.Append(archetype.name).Append('|');

            // 枪口（GearFrontPartDataBlock）和枪托（GearStockPartDataBlock）都是部件数据块。
            var holder = weapon.GearPartHolder;
            if (holder != null)
            {
                var front = holder.FrontData;
                if (front is not null)
                    sb.Append(front.name).Append('|');
                var stock = holder.StockData;
                if (stock is not null)
                    sb.Append(stock.name).Append('|');
            }
        }
        catch (Exception e)
        {
            // A read failure counts toward the plugin's hook-error limit, and the partial string
            // is still searched.
            Plugin.HookError("读取武器名字", e);
        }
        return sb.ToString();
    }
}
