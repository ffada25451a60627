/*
 * Runs a set of checks on the enchanting rules in the live game and reports the results to the
 * plugin log. Run needs a local player to exist already, since it does not wait; it logs the dust
 * item's text, a table of drop and enchant chances and an affix trim test, then yields to two
 * coroutine steps in turn: a blessed enchant loop, then spawning two ticks and taming them. The
 * item tests work on clones of the AxeStone prefab's data; the blessed scrolls VerifyBlessed adds
 * stay in the player's inventory.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Проверки последних изменений: имя пыли, шансы выпадения и заточки, снятие
/// аффиксов, благословлённая заточка и спавн клещей с последующим приручением.
/// </summary>
internal static class DevFixes
{
    public static IEnumerator Run()
    {
        // A null player ends the run at once with a warning; no retry follows.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Plugin.Log.LogWarning("[Fixes] нет игрока");
            yield break;
        }

        LogDustName();
        LogDropMath();
        LogAffixTrim(player);
        // Each nested step runs to its end before the next one starts.
        yield return VerifyBlessed(player);
        yield return SpawnVermin(player);
    }

    private static void LogDustName()
    {
        // Only the dust's name and description are logged; a null result ends this step.
        ItemDrop.ItemData dust = ItemFactory.MakeDust();
        if (dust == null)
        {
            Plugin.Log.LogWarning("[Fixes] пыль не создана");
            return;
        }
        Plugin.Log.LogInfo("[Fixes] имя пыли: '" + dust.m_shared.m_name + "' / описание: '" + dust.m_shared.m_description + "'");
    }

    private static void LogDropMath()
    {
        // Stars 0 to 2, with the scroll chance queried using 0 as its second argument. The boss
        // line repeats 2 stars with the boss flag set.
        for (int stars = 0; stars <= 2; stars++)
        {
            Plugin.Log.LogInfo($"[Fixes] звёзд {stars}: свитков {DropRules.ScrollCount(stars)}, " +
                $"шанс свитка {DropRules.ScrollDropChance(stars, 0):0.#}%, " +
                $"благословлённых {DropRules.BlessedChance(stars, false):0.#}%");
        }
        Plugin.Log.LogInfo($"[Fixes] босс: свитков {DropRules.ScrollCount(2)}, " +
            $"благословлённых {DropRules.BlessedChance(2, true):0.#}%");

        // Levels 1, 4, 7, 10, 13, 16 and 19, each with 0 as the second argument, once normal and
        // once blessed.
        for (int level = 1; level <= 20; level += 3)
        {
            float normal = EnchantService.SuccessChance(level, 0, false);
            float blessed = EnchantService.SuccessChance(level, 0, true);
            Plugin.Log.LogInfo($"[Fixes] +{level}: обычный {normal:0.#}%, благословлённый {blessed:0.#}%");
        }
        Plugin.Log.LogInfo($"[Fixes] прибавка благословения: {EnchantService.BlessedBonus:0.#} п.п.");
    }

    private static void LogAffixTrim(Player player)
    {
        ObjectDB odb = ObjectDB.instance;
        GameObject prefab = (odb != null) ? odb.GetItemPrefab("AxeStone") : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning("[Fixes] нет префаба AxeStone для проверки аффиксов");
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (item == null)
        {
            Plugin.Log.LogWarning("[Fixes] не удалось клонировать предмет");
            return;
        }
        item.m_dropPrefab = prefab;

        SeidrData data = SeidrData.Load(item, false);
        data.Level = 18;
        int guard = 0;
        // AddAffixIfNeeded is evaluated before the guard test, so it runs at most 11 times: the
        // loop stops at its first false, or once guard has reached 10.
        while (data.AddAffixIfNeeded(item) && guard++ < 10) { }
        data.Save(item);
        int affixCount = Count(data);
        Plugin.Log.LogInfo($"[Fixes] +18: аффиксов {affixCount} (слотов открыто {data.UnlockedAffixSlots})");

        // Reloads the saved data, drops it to +3 and lets TrimLockedSlots report how many affixes
        // it removed; Count then tallies the slots still filled.
        SeidrData lowered = SeidrData.Load(item, false);
        lowered.Level = 3;
        int removed = lowered.TrimLockedSlots();
        lowered.Save(item);
        Plugin.Log.LogInfo($"[Fixes] после падения до +3: снято {removed}, осталось {Count(lowered)}");
    }

    /// <summary>
    /// Number of non-null entries in Slots.
    /// </summary>
    private static int Count(SeidrData data)
    {
        int count = 0;
        for (int i = 0; i < data.Slots.Length; i++) if (data.Slots[i] != null) count++;
        return count;
    }

    private static IEnumerator VerifyBlessed(Player player)
    {
        ObjectDB odb = ObjectDB.instance;
        GameObject prefab = (odb != null) ? odb.GetItemPrefab("AxeStone") : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning("[Fixes] нет префаба AxeStone для проверки благословения");
            yield break;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (item == null)
        {
            Plugin.Log.LogWarning("[Fixes] не удалось клонировать предмет для благословения");
            yield break;
        }
        item.m_dropPrefab = prefab;

        // Stores the +14, zero-streak starting state on the item before the tier lookup.
        SeidrData reset = SeidrData.Load(item, false);
        reset.Level = 14;
        reset.FailStreak = 0;
        reset.Save(item);

        // Falls back to tier E when ItemTiers has no tier for this item.
        ScrollTier tier = ScrollTier.E;
        if (ItemTiers.TryGet(item, out ScrollTier found)) tier = found;

        Inventory inv = player.GetInventory();
        // Forty blessed scrolls of that tier, one for each possible attempt.
        for (int i = 0; i < 40; i++) inv.AddItem(ItemFactory.MakeScroll(new ScrollInfo(tier, true)));

        int successes = 0;
        int blessedFails = 0;
        int unexpectedDown = 0;
        // Stops after 40 attempts, after 6 blessed failures or at any other outcome; each attempt
        // first resets the item to +14 with no fail streak, so attempts do not build on each
        // other.
        for (int attempt = 0; attempt < 40 && blessedFails < 6; attempt++)
        {
            SeidrData data = SeidrData.Load(item, false);
            data.Level = 14;
            data.FailStreak = 0;
            data.Save(item);

            EnchantOutcome outcome = EnchantService.TryEnchant(player, item, tier, true, out string msg);
            int level = SeidrData.Load(item, false).Level;
            // A success must end at +15, else a warning is logged; a blessed failure must leave
            // +14, and any other level is counted in unexpectedDown.
            if (outcome == EnchantOutcome.Success)
            {
                successes++;
                if (level != 15) Plugin.Log.LogWarning($"[Fixes] благословение: успех дал +{level} вместо +15");
            }
            else if (outcome == EnchantOutcome.BlessedFail)
            {
                blessedFails++;
                if (level != 14) unexpectedDown++;
            }
            else
            {
                Plugin.Log.LogWarning($"[Fixes] благословение: неожиданный исход {outcome}: {msg}");
                break;
            }
        }
        Plugin.Log.LogInfo($"[Fixes] благословение: успехов {successes}, провалов {blessedFails}, " +
            $"понижений уровня {unexpectedDown} (должно быть 0)");
    }

    private static IEnumerator SpawnVermin(Player player)
    {
        GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab("Tick") : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning("[Fixes] префаб Tick не найден");
            yield break;
        }

        // The ticks appear 2 m ahead of the player, one 0.7 m to each side along world x rather
        // than the player's own sideways axis.
        Vector3 pos = player.transform.position + player.transform.forward * 2f;
        var spawned = new List<GameObject>();
        for (int i = 0; i < 2; i++)
        {
            Vector3 offset = new Vector3(i == 0 ? -0.7f : 0.7f, 0f, 0f);
            spawned.Add(Object.Instantiate(prefab, pos + offset, Quaternion.identity));
        }

        yield return new WaitForSecondsRealtime(1.5f);
        for (int i = 0; i < spawned.Count; i++)
        {
            GameObject obj = spawned[i];
            // Unity's overloaded null test is also true for an object destroyed during the wait.
            if (obj == null) { Plugin.Log.LogWarning($"[Fixes] клещ {i}: объект исчез"); continue; }
            Character ch = obj.GetComponent<Character>();
            if (ch == null) { Plugin.Log.LogWarning($"[Fixes] клещ {i}: нет Character"); continue; }
            BaseAI ai = obj.GetComponent<BaseAI>();
            // Hostility counts as false when the object has no BaseAI.
            bool enemy = ai != null && ai.IsEnemy(player);
            Plugin.Log.LogInfo($"[Fixes] клещ {i} до фикса: tamed={ch.IsTamed()} " +
                $"faction={ch.GetFaction()} враждебен игроку={enemy}");
        }

        for (int i = 0; i < spawned.Count; i++)
        {
            GameObject obj = spawned[i];
            if (obj == null) continue;
            // MakeTame is used when a MonsterAI exists; otherwise only the Character's tamed flag
            // is set.
            var monster = obj.GetComponent<MonsterAI>();
            if (monster != null) monster.MakeTame();
            else obj.GetComponent<Character>()?.SetTamed(true);
        }

        // A second 1.5-second wait before the same three values are logged again for comparison.
        yield return new WaitForSecondsRealtime(1.5f);
        for (int i = 0; i < spawned.Count; i++)
        {
            GameObject obj = spawned[i];
            if (obj == null) continue;
            Character ch = obj.GetComponent<Character>();
            BaseAI ai = obj.GetComponent<BaseAI>();
            bool enemy = ai != null && ai.IsEnemy(player);
            Plugin.Log.LogInfo($"[Fixes] клещ {i} после MakeTame: tamed={ch.IsTamed()} " +
                $"faction={ch.GetFaction()} враждебен игроку={enemy}");
        }

        // Both ticks are removed at the end, whether or not taming worked, through the scene so
        // their records go too.
        foreach (GameObject obj in spawned)
        {
            if (obj != null) ZNetScene.instance.Destroy(obj);
        }
        Plugin.Log.LogInfo("[Fixes] done");
    }
}
