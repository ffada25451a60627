/*
 * Creates crafting recipes for the normal and blessed scroll of each tier and keeps them
 * registered in an ObjectDB. Register builds the recipe objects into a static list, rebuilding
 * them when the first one has lost its item. It then adds any that are not already in
 * db.m_recipes, so repeated calls add no duplicates. Build finds a station by name and turns two
 * ingredient tables of "Prefab:amount" strings into requirements through Make, which reads the
 * station that Build stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    // Рецепты свитков на верстаке: обычные свитки крафтятся партией,
    // благословленные — по одному. Требуемый уровень верстака растет с тиром.
    public static class ScrollRecipes
    {
        // Сколько обычных свитков выдает один крафт верстака.
        public const int NormalCraftAmount = 20;

        /// <summary>
        /// Number of recipes built, not how many are currently in an ObjectDB.
        /// </summary>
        public static int Count { get { return Created.Count; } }
        /// <summary>
        /// Stays "none" until the first Build, then holds the workbench's object name or the
        /// inventory label when none was found.
        /// </summary>
        public static string StationName { get { return _stationName; } }

        private static readonly List<Recipe> Created = new List<Recipe>();
        private static string _stationName = "none";
        /// <summary>
        /// Set by FindWorkbench at the start of Build and read by every Make call after it.
        /// </summary>
        private static CraftingStation _station;

        private static readonly Dictionary<ScrollTier, string[]> Costs = BuildCosts();
        private static readonly Dictionary<ScrollTier, string[]> BlessedExtras = BuildBlessedExtras();

        public static void Register(ObjectDB db)
        {
            if (db == null || db.m_recipes == null) return;

            // Если созданные рецепты потеряли предмет, пересоздаем их.
            bool outdated = Created.Count > 0 && (Created[0] == null || Created[0].m_item == null);

            if (Created.Count == 0 || outdated)
            {
                // Outdated recipes are destroyed and removed first; otherwise Build would append
                // the new ones next to them.
                if (outdated) ClearDead();
                Build(db);
            }

            int added = 0;
            foreach (Recipe recipe in Created)
            {
                if (recipe == null) continue;
                // This check lets Register run repeatedly on the same database without adding a
                // recipe twice.
                if (!db.m_recipes.Contains(recipe))
                {
                    db.m_recipes.Add(recipe);
                    added++;
                }
            }

            if (added > 0)
            {
                Plugin.Log.LogInfo(string.Format("Добавлено рецептов свитков: {0} (станция: {1}).", added, _stationName));
            }
        }

        private static void ClearDead()
        {
            foreach (Recipe r in Created)
            {
                if (r != null) UnityEngine.Object.Destroy(r);
            }
            Created.Clear();
        }

        private static void Build(ObjectDB db)
        {
            _station = FindWorkbench(db);
            // A null station gives every recipe no crafting station and minimum level 0 in Make,
            // and sets the logged name to the inventory label.
            _stationName = _station == null ? "инвентарь" : _station.gameObject.name;

            foreach (ScrollTier tier in Scrolls.All)
            {
                // The normal and blessed variants are independent: a missing prefab only drops
                // that one recipe.
                GameObject normal = ItemFactory.GetScroll(new ScrollInfo(tier, false));
                if (normal != null)
                {
                    // Costs and BlessedExtras are indexed directly, so every tier from Scrolls.All
                    // needs an entry in both tables.
                    Recipe recipe = Make(db, normal, Costs[tier], tier, false);
                    if (recipe != null) Created.Add(recipe);
                }
                GameObject blessed = ItemFactory.GetScroll(new ScrollInfo(tier, true));
                if (blessed != null)
                {
                    // Blessed recipes use the full normal list followed by the extras; for tier E
                    // that is 4 + 3 = 7 ingredient strings.
                    string[] specs = Combine(Costs[tier], BlessedExtras[tier]);
                    Recipe recipe = Make(db, blessed, specs, tier, true);
                    if (recipe != null) Created.Add(recipe);
                }
            }

            Plugin.Log.LogInfo(string.Format("Создано рецептов свитков: {0}.", Created.Count));
        }

        private static string[] Combine(string[] first, string[] second)
        {
            string[] result = new string[first.Length + second.Length];
            Array.Copy(first, 0, result, 0, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        private static Recipe Make(ObjectDB db, GameObject scrollPrefab, string[] specs, ScrollTier tier, bool blessed)
        {
            ItemDrop item = scrollPrefab.GetComponent<ItemDrop>();
            if (item == null) return null;

            var reqs = new List<Piece.Requirement>();
            foreach (string raw in specs)
            {
                // "DeerHide:10" splits into the prefab name and the amount. A string without a
                // colon or with a non-numeric amount is skipped silently, while an unknown prefab
                // name is logged.
                string[] parts = raw.Split(':');
                int amount;
                if (parts.Length < 2 || !int.TryParse(parts[1], out amount)) continue;

                GameObject prefab = db.GetItemPrefab(parts[0]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Материал для свитка не найден: " + parts[0]);
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;

                // Amounts below 1, such as from "Name:0", are raised to 1. There is no extra cost
                // per quality level, and m_recover is off.
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = Mathf.Max(1, amount),
                    m_amountPerLevel = 0,
                    m_recover = false
                });
            }

            // If no ingredient survived parsing, the recipe falls back to 5 Wood; when Wood is
            // missing too, Make returns null and Build skips the recipe.
            if (reqs.Count == 0)
            {
                GameObject wood = db.GetItemPrefab("Wood");
                if (wood == null) return null;
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = wood.GetComponent<ItemDrop>(),
                    m_amount = 5,
                    m_amountPerLevel = 0,
                    m_recover = false
                });
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + scrollPrefab.name;
            recipe.m_item = item;
            recipe.m_amount = blessed ? 1 : NormalCraftAmount; // обычные — партия за крафт
            recipe.m_enabled = true;
            recipe.m_qualityResultAmountMultiplier = 1f;
            recipe.m_requireOnlyOneIngredient = false;
            recipe.m_resources = reqs.ToArray();
            recipe.m_craftingStation = _station;
            recipe.m_repairStation = _station;
            // Integer division groups tiers in threes by their underlying value: 0 to 2 need level
            // 1 and 3 to 5 need level 2. Blessed adds one more, so a blessed tier with value 4
            // needs level 3.
            recipe.m_minStationLevel = _station == null ? 0 : 1 + (int)tier / 3 + (blessed ? 1 : 0);
            recipe.m_listSortWeight = 0;
            return recipe;
        }

        private static CraftingStation FindWorkbench(ObjectDB db)
        {
            // Returns the station of the first recipe, in list order, whose station object name
            // contains "workbench" in any letter case, or null when none does.
            if (db == null || db.m_recipes == null) return null;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_craftingStation == null) continue;
                GameObject go = r.m_craftingStation.gameObject;
                if (go != null && go.name.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return r.m_craftingStation;
                }
            }
            return null;
        }

        // Ингредиенты обычных свитков для каждого тира.
        private static Dictionary<ScrollTier, string[]> BuildCosts()
        {
            // Each entry lists four ingredients in the "Prefab:amount" form that Make parses.
            var m = new Dictionary<ScrollTier, string[]>();
            m[ScrollTier.E]     = new[] { "DeerHide:10", "Flint:5", "Wood:5", "TrophyDeer:2" };
            m[ScrollTier.D]     = new[] { "GreydwarfEye:10", "BoneFragments:5", "FineWood:5", "TrophySkeleton:2" };
            m[ScrollTier.C]     = new[] { "Entrails:10", "Bloodbag:5", "ElderBark:5", "TrophyLeech:2" };
            m[ScrollTier.B]     = new[] { "WolfPelt:10", "FreezeGland:5", "FineWood:5", "TrophyHatchling:2" };
            m[ScrollTier.A]     = new[] { "LoxPelt:10", "Needle:5", "FineWood:5", "TrophyGoblin:2" };
            m[ScrollTier.S]     = new[] { "Eitr:10", "Softtissue:5", "YggdrasilWood:5", "TrophyDvergr:2" };
            m[ScrollTier.SPlus] = new[] { "FlametalNew:10", "CharredBone:5", "AskHide:5", "TrophyCharredMelee:2" };
            return m;
        }

        // Благословленные свитки = обычные + ингредиенты из таблицы ниже.
        private static Dictionary<ScrollTier, string[]> BuildBlessedExtras()
        {
            // d is the dust prefab name. The dust amount grows with tier from 15 to 160, and each
            // tier adds one trophy on top of its normal cost.
            const string d = ItemFactory.DustPrefabName;
            var m = new Dictionary<ScrollTier, string[]>();
            m[ScrollTier.E]     = new[] { d + ":15",  "Amber:3",     "TrophyGreydwarfBrute:1" };
            m[ScrollTier.D]     = new[] { d + ":25",  "Chain:2",     "TrophyAbomination:1" };
            m[ScrollTier.C]     = new[] { d + ":40",  "Crystal:2",   "TrophyFenring:1" };
            m[ScrollTier.B]     = new[] { d + ":60",  "LinenThread:2", "TrophyGoblinBrute:1" };
            m[ScrollTier.A]     = new[] { d + ":85",  "Softtissue:2", "TrophySeekerBrute:1" };
            m[ScrollTier.S]     = new[] { d + ":120", "FlametalNew:2", "TrophyBonemawSerpent:1" };
            m[ScrollTier.SPlus] = new[] { d + ":160", "FlametalNew:3", "TrophyBjornUndead:1" };
            return m;
        }
    }
}
