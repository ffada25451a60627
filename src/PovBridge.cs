/*
 * Connects to an optional progression plugin's API when that plugin is loaded and PovIntegration
 * is on. Register runs once: it logs which API features exist, asks the API to leave this plugin's
 * vermin prefabs alone, and subscribes to rolled loot so that eligible dropped items arrive
 * already enchanted. The public wrappers catch exceptions from the Raw methods that call the API,
 * and return a neutral value instead (false, an empty string or -1). Each Raw method checks the
 * feature it needs with HasRaw before using it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Valheiman.Api;

namespace SeidrEnchanting
{
    internal static class PovBridge
    {
        internal const string Guid = "treextr.pathofvalheiman";

        private static bool _registered;
        private static bool _listening;

        internal static bool Present
            => Chainloader.PluginInfos.ContainsKey(Guid);

        private static bool Active
            => Present && Settings.PovIntegration;

        /// <summary>
        /// Connected and ApiVersion only reflect that the integration is enabled; ApiVersionRaw
        /// returns a fixed string without querying the API.
        /// </summary>
        internal static bool Connected => Active;

        internal static string ApiVersion
            => Active ? ApiVersionRaw() : "";

        internal static void Register()
        {
            if (_registered || !Active)
                return;
            // Set before the try block, so a registration that throws is not attempted again.
            _registered = true;

            try
            {
                LogFeaturesRaw();

                if (HasRaw("creatures.leave-alone"))
                    LeaveVerminAloneRaw();

                // Loot subscription is attempted even when the leave-alone feature is missing.
                ListenLoot();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PoV] bridge: " + e.Message);
            }
        }

        internal static bool GrantCraftXp(float amount)
        {
            if (!Active || amount <= 0f)
                return false;
            try
            {
                return GrantCraftXpRaw(amount);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[PoV] grant: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when inactive or when reading the XP fails, so a caller can tell that no
        /// value is available apart from a real 0.
        /// </summary>
        internal static float CraftXpProbe()
        {
            if (!Active)
                return -1f;
            try
            {
                return ProgressionXpRaw();
            }
            catch
            {
                return -1f;
            }
        }

        internal static string DescribeForeignAffixes(ItemDrop.ItemData item)
        {
            if (!Active || item == null)
                return "";
            try
            {
                return DescribeForeignAffixesRaw(item);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[PoV] affixes: " + e.Message);
                return "";
            }
        }

        internal static bool HasForeignAffixes(ItemDrop.ItemData item)
        {
            if (!Active || item == null)
                return false;
            try
            {
                return HasForeignAffixesRaw(item);
            }
            catch
            {
                return false;
            }
        }

        internal static void ListenLoot()
        {
            // Unlike Register, _listening is set only after a successful subscription, so a later
            // call can retry if the events feature was missing or subscribing threw.
            if (_listening || !Settings.PovLootEnchanting)
                return;
            try
            {
                if (!HasRaw("events"))
                    return;
                SubscribeLootRaw();
                _listening = true;
                Plugin.Log.LogInfo("[PoV] лут: выпадающие предметы будут приходить заточенными.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PoV] лут: " + e.Message);
            }
        }

        private static string ApiVersionRaw()
            => "1.1.0";

        private static float ProgressionXpRaw()
            => Valheiman.Api.Progression.Xp;

        private static bool HasRaw(string feature)
            => Valheiman.Api.Pov.Has(feature);

        private static void LeaveVerminAloneRaw()
        {
            foreach (var name in AffixRuntime.AllVerminPrefabs())
            {
                // Empty prefab names are skipped; each remaining name is registered under this
                // plugin's Guid.
                if (!string.IsNullOrEmpty(name))
                    Valheiman.Api.Creatures.LeaveAlone(name, Plugin.Guid);
            }
        }

        private static bool GrantCraftXpRaw(float amount)
        {
            if (!HasRaw("grant"))
                return false;
            return Valheiman.Api.Grant.TreeXp(amount, XpKind.Craft, Plugin.Guid);
        }

        private static bool HasForeignAffixesRaw(ItemDrop.ItemData item)
        {
            if (!HasRaw("items.details"))
                return false;
            var all = Valheiman.Api.Items.Affixes(item);
            return all != null && all.Count > 0;
        }

        private static string DescribeForeignAffixesRaw(ItemDrop.ItemData item)
        {
            if (!HasRaw("items.details"))
                return "";
            var all = Valheiman.Api.Items.Affixes(item);
            if (all == null || all.Count == 0)
                return "";
            // Every line is tinted with the item's rarity color, written as #RRGGBB with alpha
            // dropped. Null entries are skipped and lines are joined by newlines, so two affixes
            // give two bullet lines in the same color.
            var rarityColor = Valheiman.Api.Items.RarityNameColor(Valheiman.Api.Items.RarityOf(item));
            string tint = "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(rarityColor);
            var sb = new StringBuilder();
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                if (a == null)
                    continue;
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append("<color=" + tint + ">● " + a.Text + "</color>");
            }
            return sb.ToString();
        }

        private static void LogFeaturesRaw()
        {
            string[] wanted = { "grant", "creatures.leave-alone", "items.details", "equipment.cells", "events" };
            var sb = new StringBuilder();
            for (int i = 0; i < wanted.Length; i++)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(wanted[i]).Append(HasRaw(wanted[i]) ? " ✓" : " —");
            }
            Plugin.Log.LogInfo($"[PoV] API {ApiVersionRaw()}: {sb}");
        }

        private static void SubscribeLootRaw()
        {
            Valheiman.Api.Events.LootRolled += OnLootRolledRaw;
        }

        private static void OnLootRolledRaw(IReadOnlyList<ItemDrop.ItemData> items)
        {
            // The setting is rechecked on every event, so turning PovLootEnchanting off stops
            // enchanting without unsubscribing; a failure on one item is logged and the rest of
            // the batch still runs.
            if (items == null || !Settings.PovLootEnchanting)
                return;
            for (int i = 0; i < items.Count; i++)
            {
                try
                {
                    EnchantLootItem(items[i]);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("[PoV] лут: предмет пропущен: " + e.Message);
                }
            }
        }

        private static void EnchantLootItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return;

            if (!ItemCatalog.IsEligible(item))
                return;

            // Items whose data already has a level above 0 are left untouched, so loot is not
            // enchanted twice.
            var data = SeidrData.Load(item, false);
            if (data != null && data.Level > 0)
                return;

            int level = LootLevel(item);
            if (level <= 0)
                return;

            // The data is loaded again, given the rolled level and a zero fail streak, and
            // AddAffixIfNeeded is called until it reports that nothing more was added; only then
            // is the result saved to the item.
            var fresh = SeidrData.Load(item, false);
            fresh.Level = level;
            fresh.FailStreak = 0;
            while (fresh.AddAffixIfNeeded(item))
            {
            }

            fresh.Save(item);
        }

        /// <summary>
        /// Only Rare and higher rarities get a level; every other rarity returns 0 and the item
        /// stays unenchanted. The basis plus PovLootBonus is clamped into 1..Scrolls.MaxLevel, so
        /// Rare with a bonus of 2 gives 7 when MaxLevel allows it, and a large negative bonus still
        /// gives 1.
        /// </summary>
        private static int LootLevel(ItemDrop.ItemData item)
        {
            var rarity = Valheiman.Api.Items.RarityOf(item);
            int basis;
            switch (rarity)
            {
                case Valheiman.Api.Rarity.Legendary: basis = 17; break;
                case Valheiman.Api.Rarity.Mythic: basis = 13; break;
                case Valheiman.Api.Rarity.Epic: basis = 9; break;
                case Valheiman.Api.Rarity.Rare: basis = 5; break;
                default: return 0;
            }
            return Mathf.Clamp(basis + Settings.PovLootBonus, 1, Scrolls.MaxLevel);
        }
    }
}
