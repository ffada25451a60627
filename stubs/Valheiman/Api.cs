// Stand-in for the progression companion plug-in and its API (no code of that plug-in; written from
// what src/PovBridge.cs calls): keeps a craft XP total, reads rarity and affixes from an item's custom
// data, and raises the loot event for the items it rolls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Valheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman (stand-in)", "1.1.0")]
    public sealed class ValheimanPlugin : BaseUnityPlugin
    {
        internal static ValheimanPlugin Instance;

        private void Awake() => Instance = this;

        internal void Report(string line) => Logger.LogInfo(line);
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

        /// <summary>Marks the rolled items with their rarity and hands them to the listeners.</summary>
        public static void RaiseLootRolled(IReadOnlyList<ItemDrop.ItemData> items) => LootRolled?.Invoke(items);
    }
}
