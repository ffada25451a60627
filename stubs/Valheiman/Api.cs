// Stand-in for the progression companion plug-in and its API (no code of that plug-in; written from
// what src/PovBridge.cs calls): keeps a craft XP total, reads rarity and affixes from an item's custom
// data, rolls a piece of gear with a rarity for each kill of a creature it does not leave alone (a
// postfix on the game's death path) and raises the loot event for it before dropping it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Valheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman (stand-in)", "1.1.0")]
    public sealed class ValheimanPlugin : BaseUnityPlugin
    {
        internal static ValheimanPlugin Instance;

        private void Awake()
        {
            Instance = this;
            new Harmony("treextr.pathofvalheiman").Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
                postfix: new HarmonyMethod(typeof(Loot), nameof(Loot.RollForKill)));
        }

        internal void Report(string line) => Logger.LogInfo(line);
    }

    /// <summary>Loot for a kill: one piece of gear with a rarity (bosses Legendary) and an affix a rarity step.</summary>
    internal static class Loot
    {
        private static readonly System.Random Dice = new(1);
        private static readonly string[] AffixTexts = { "+4% attack speed", "+12 max health", "+6% movement speed", "+8% critical chance", "+10 stamina" };
        private static readonly ItemDrop.ItemData.ItemType[] Gear =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs
        };

        internal static void RollForKill(Character __instance)
        {
            if (__instance is Player || Api.Creatures.IsLeftAlone(__instance.name) || ObjectDB.instance == null) return;
            List<ItemDrop> gear = ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>())
                .Where(d => d != null && Gear.Contains(d.m_itemData.m_shared.m_itemType)).ToList();
            if (gear.Count == 0) return;
            ItemDrop pick = gear[Dice.Next(gear.Count)];
            Api.Rarity rarity = __instance.m_boss ? Api.Rarity.Legendary : (Api.Rarity)Dice.Next(6);
            ItemDrop.ItemData item = pick.m_itemData.Clone();
            item.m_dropPrefab = pick.gameObject;
            item.m_customData[Api.Items.RarityKey] = rarity.ToString();
            item.m_customData[Api.Items.AffixesKey] = string.Join("|", AffixTexts.Take((int)rarity));
            Api.Events.RaiseLootRolled(new[] { item });
            ItemDrop.DropItem(item, 1, __instance.transform.position + Vector3.up, Quaternion.identity);
            ValheimanPlugin.Instance?.Report($"loot for {__instance.name.Replace("(Clone)", "")}: {pick.name} ({rarity})");
        }
    }
}

namespace Valheiman.Api
{
    public enum XpKind { Combat, Craft, Gather }

    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }

    public sealed class ItemAffix
    {
        public ItemAffix(string text) => Text = text;
        public string Text { get; }
    }

    public static class Pov
    {
        private static readonly HashSet<string> Features = new() { "grant", "creatures.leave-alone", "items.details", "events" };

        public static bool Has(string feature) => Features.Contains(feature);
    }

    public static class Progression
    {
        public static float Xp { get; internal set; }
    }

    public static class Grant
    {
        public static bool TreeXp(float amount, XpKind kind, string source)
        {
            if (amount <= 0f) return false;
            Progression.Xp += amount;
            ValheimanPlugin.Instance?.Report($"+{amount:0.##} {kind} XP from {source} (total {Progression.Xp:0.##})");
            return true;
        }
    }

    public static class Creatures
    {
        private static readonly Dictionary<string, string> Left = new();

        public static void LeaveAlone(string prefab, string owner) => Left[prefab] = owner;

        public static bool IsLeftAlone(string prefab) => prefab != null && Left.ContainsKey(prefab.Replace("(Clone)", ""));
    }

    public static class Items
    {
        public const string RarityKey = "pov.rarity";
        public const string AffixesKey = "pov.affixes";

        public static Rarity RarityOf(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.TryGetValue(RarityKey, out string text)
               && Enum.TryParse(text, out Rarity rarity) ? rarity : Rarity.Common;

        public static IReadOnlyList<ItemAffix> Affixes(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.TryGetValue(AffixesKey, out string text)
                ? text.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(t => new ItemAffix(t)).ToList()
                : new List<ItemAffix>();

        public static Color RarityNameColor(Rarity rarity) => rarity switch
        {
            Rarity.Uncommon => new Color(0.4f, 0.85f, 0.4f),
            Rarity.Rare => new Color(0.35f, 0.6f, 1f),
            Rarity.Epic => new Color(0.7f, 0.4f, 1f),
            Rarity.Legendary => new Color(1f, 0.6f, 0.15f),
            Rarity.Mythic => new Color(1f, 0.25f, 0.3f),
            _ => Color.white
        };
    }

    public static class Events
    {
        public static event Action<IReadOnlyList<ItemDrop.ItemData>> LootRolled;

        /// <summary>Hands the rolled items, marked with their rarity, to the listeners.</summary>
        public static void RaiseLootRolled(IReadOnlyList<ItemDrop.ItemData> items) => LootRolled?.Invoke(items);
    }
}
