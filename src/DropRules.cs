/*
 * Turns a creature's star count, capped at two, and boss status into a scroll count and percent
 * chances for blessed scrolls, scroll drops and dust drops, built on configured base chances.
 */
using UnityEngine;

namespace SeidrEnchanting;

internal static class DropRules
{
    public static int ScrollCount(int stars)
    {
        return 1 + Mathf.Clamp(stars, 0, 2);
    }

    public static float BlessedChance(int stars, bool boss)
    {
        var bonus = boss ? 3f : Mathf.Clamp(stars, 0, 2) * 0.5f;
        return Mathf.Clamp(Settings.BlessedChance + bonus, 0f, 100f);
    }

    public static float ScrollDropChance(int stars, int worldLevel)
    {
        return Mathf.Clamp(Settings.DropChance + Mathf.Clamp(stars, 0, 2) * 2f, 0f, 100f);
    }

    public static float DustDropChance(int stars, ScrollTier tier)
    {
        // Example: a tier whose value is 3 on a two-star creature gives 10 + 6 + 12 = 28.
        return 10f + (int)tier * 2f + Mathf.Clamp(stars, 0, 2) * 6f;
    }
}
