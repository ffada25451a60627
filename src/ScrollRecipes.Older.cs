/*
 * Builds crafting recipes for the scroll prefabs ItemFactory made and places them in ObjectDB's
 * recipe list. Register runs from ItemFactory.RegisterAll after the items are listed. It builds
 * the recipes once, rebuilds them when the first one or its item has been destroyed, and adds any
 * recipe not already present. Ingredients come from per-tier "Name:amount" strings, and blessed
 * recipes append dust and extra materials to the normal cost. The crafting station is the first
 * recipe station whose object name contains "workbench"; without one, the recipes get no station.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting;

public static class ScrollRecipes
{
    /// <summary>
    /// Output per craft of a normal scroll; a blessed recipe yields 1.
    /// </summary>
    public const int NormalCraftAmount = 20;

    /// <summary>
    /// Built recipes, reused across Register calls until found stale.
    /// </summary>
    private static readonly List<Recipe> Created = new();
    private static CraftingStation _station;
    private static string _stationName = "none";

    /// <summary>
    /// BlessedExtras reads ItemFactory.DustPrefabName, a constant, so it is already set when this
    /// initializer runs.
    /// </summary>
    private static readonly Dictionary<ScrollTier, string[]> Costs = BuildCosts();
    private static readonly Dictionary<ScrollTier, string[]> BlessedExtras = BuildBlessedExtras();

    public static int Count => Created.Count;

    public static string StationName => _stationName;

    public static void Register(ObjectDB db)
    {
        if (db == null || db.m_recipes == null)
        {
            return;
        }
        // Only the first entry is checked. After ItemFactory.Reset destroys the clones, m_item
        // sits on a destroyed object and compares equal to null, which triggers a full rebuild.
        bool stale = Created.Count > 0 && (Created[0] == null || Created[0].m_item == null);
        if (Created.Count == 0 || stale)
        {
            if (stale)
            {
                ClearDead();
            }
            Build(db);
        }

        int added = 0;
        foreach (Recipe recipe in Created)
        {
            // The Contains check keeps repeated calls from listing a recipe twice.
            if (recipe != null && !db.m_recipes.Contains(recipe))
            {
                db.m_recipes.Add(recipe);
                added++;
            }
        }
        if (added > 0)
        {
            Plugin.Log.LogInfo("Добавлено рецептов свитков: " + added + " (станция: " + _stationName + ").");
        }
    }

    /// <summary>
    /// Destroys the old recipe objects before the list is emptied, so they don't linger once Build
    /// replaces them.
    /// </summary>
    private static void ClearDead()
    {
        foreach (Recipe recipe in Created)
        {
            if (recipe != null)
            {
                UnityEngine.Object.Destroy(recipe);
            }
        }
        Created.Clear();
    }

    private static void Build(ObjectDB db)
    {
        // The station must be found before Make runs, since Make reads _station for station and
        // level.
        _station = FindWorkbench(db);
        _stationName = _station == null ? "инвентарь" : _station.gameObject.name;

        // A tier whose scroll prefab is missing gets no recipe, while the other tiers are still
        // built.
        foreach (ScrollTier tier in Scrolls.All)
        {
            GameObject prefab = ItemFactory.GetScroll(new ScrollInfo(tier, false));
            if (prefab != null)
            {
                Recipe normal = Make(db, prefab, Costs[tier], tier, false);
                if (normal != null)
                {
                    Created.Add(normal);
                }
            }
            GameObject blessedPrefab = ItemFactory.GetScroll(new ScrollInfo(tier, true));
            if (blessedPrefab != null)
            {
                // Normal cost followed by the extras. Tier E blessed therefore needs seven
                // materials: DeerHide 10, Flint 5, Wood 5, TrophyDeer 2, dust 15, Amber 3 and
                // TrophyGreydwarfBrute 1.
                string[] blessedCost = Combine(Costs[tier], BlessedExtras[tier]);
                Recipe blessed = Make(db, blessedPrefab, blessedCost, tier, true);
                if (blessed != null)
                {
                    Created.Add(blessed);
                }
            }
        }

        Plugin.Log.LogInfo("Создано рецептов свитков: " + Created.Count + ".");
    }

    private static string[] Combine(string[] first, string[] second)
    {
        string[] result = new string[first.Length + second.Length];
        Array.Copy(first, 0, result, 0, first.Length);
        Array.Copy(second, 0, result, first.Length, second.Length);
        return result;
    }

    /// <summary>
    /// Each spec is split on ':' and needs a name and an integer. Malformed specs are skipped
    /// silently, unknown materials are logged and skipped, and amounts are raised to at least 1, so
    /// "Flint:0" costs 1.
    /// </summary>
    private static Recipe Make(ObjectDB db, GameObject scrollPrefab, string[] specs, ScrollTier tier, bool blessed)
    {
        ItemDrop drop = scrollPrefab.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }

        var requirements = new List<Piece.Requirement>();
        foreach (string spec in specs)
        {
            string[] parts = spec.Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[1], out int amount))
            {
                continue;
            }
            GameObject matPrefab = db.GetItemPrefab(parts[0]);
            if (matPrefab == null)
            {
                Plugin.Log.LogWarning("Материал для свитка не найден: " + parts[0]);
                continue;
            }
            ItemDrop matDrop = matPrefab.GetComponent<ItemDrop>();
            if (matDrop == null)
            {
                continue;
            }
            requirements.Add(new Piece.Requirement
            {
                m_resItem = matDrop,
                m_amount = Mathf.Max(1, amount),
                m_amountPerLevel = 0,
                m_recover = false
            });
        }
        // If no spec survives, the cost falls back to 5 Wood; with no Wood prefab either, no
        // recipe is made.
        if (requirements.Count == 0)
        {
            GameObject wood = db.GetItemPrefab("Wood");
            if (wood == null)
            {
                return null;
            }
            requirements.Add(new Piece.Requirement
            {
                m_resItem = wood.GetComponent<ItemDrop>(),
                m_amount = 5,
                m_amountPerLevel = 0,
                m_recover = false
            });
        }

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + scrollPrefab.name;
        recipe.m_item = drop;
        recipe.m_amount = blessed ? 1 : NormalCraftAmount;
        recipe.m_enabled = true;
        recipe.m_qualityResultAmountMultiplier = 1f;
        recipe.m_requireOnlyOneIngredient = false;
        recipe.m_resources = requirements.ToArray();
        recipe.m_craftingStation = _station;
        recipe.m_repairStation = _station;
        // Integer division groups tiers by three. A tier value of 4 when blessed needs level 1 + 1
        // + 1 = 3, and a tier value of 2 when normal needs 1. With no station, the level is 0.
        recipe.m_minStationLevel = _station == null ? 0 : 1 + (int)tier / 3 + (blessed ? 1 : 0);
        recipe.m_listSortWeight = 0;
        return recipe;
    }

    /// <summary>
    /// Case-insensitive substring match on the station object's name; the first match in recipe
    /// order wins.
    /// </summary>
    private static CraftingStation FindWorkbench(ObjectDB db)
    {
        if (db == null || db.m_recipes == null)
        {
            return null;
        }
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null || recipe.m_craftingStation == null)
            {
                continue;
            }
            GameObject go = recipe.m_craftingStation.gameObject;
            if (go != null && go.name.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return recipe.m_craftingStation;
            }
        }
        return null;
    }

    private static Dictionary<ScrollTier, string[]> BuildCosts()
    {
        var costs = new Dictionary<ScrollTier, string[]>();
        costs[ScrollTier.E] = new[] { "DeerHide:10", "Flint:5", "Wood:5", "TrophyDeer:2" };
        costs[ScrollTier.D] = new[] { "GreydwarfEye:10", "BoneFragments:5", "FineWood:5", "TrophySkeleton:2" };
        costs[ScrollTier.C] = new[] { "Entrails:10", "Bloodbag:5", "ElderBark:5", "TrophyLeech:2" };
        costs[ScrollTier.B] = new[] { "WolfPelt:10", "FreezeGland:5", "FineWood:5", "TrophyHatchling:2" };
        costs[ScrollTier.A] = new[] { "LoxPelt:10", "Needle:5", "FineWood:5", "TrophyGoblin:2" };
        costs[ScrollTier.S] = new[] { "Eitr:10", "Softtissue:5", "YggdrasilWood:5", "TrophyDvergr:2" };
        costs[ScrollTier.SPlus] = new[] { "FlametalNew:10", "CharredBone:5", "AskHide:5", "TrophyCharredMelee:2" };
        return costs;
    }

    /// <summary>
    /// The dust cost rises with tier, from 15 for E to 160 for SPlus.
    /// </summary>
    private static Dictionary<ScrollTier, string[]> BuildBlessedExtras()
    {
        string dust = ItemFactory.DustPrefabName;
        var extras = new Dictionary<ScrollTier, string[]>();
        extras[ScrollTier.E] = new[] { dust + ":15", "Amber:3", "TrophyGreydwarfBrute:1" };
        extras[ScrollTier.D] = new[] { dust + ":25", "Chain:2", "TrophyAbomination:1" };
        extras[ScrollTier.C] = new[] { dust + ":40", "Crystal:2", "TrophyFenring:1" };
        extras[ScrollTier.B] = new[] { dust + ":60", "LinenThread:2", "TrophyGoblinBrute:1" };
        extras[ScrollTier.A] = new[] { dust + ":85", "Softtissue:2", "TrophySeekerBrute:1" };
        extras[ScrollTier.S] = new[] { dust + ":120", "FlametalNew:2", "TrophyBonemawSerpent:1" };
        extras[ScrollTier.SPlus] = new[] { dust + ":160", "FlametalNew:3", "TrophyBjornUndead:1" };
        return extras;
    }
}
