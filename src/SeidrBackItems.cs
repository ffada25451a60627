using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Shows the weapons of the hotbar row on the player's back, ruled by ShowHotbarOnBack and
    /// HotbarOnBackLimit. Each shown weapon is a holder SeidrBack_i under the back anchor with a
    /// copy of the weapon's "attach" model and its glow. A weapon in the hands is not shown twice.
    /// </summary>
    internal static class SeidrBackItems
    {
        private const string Prefix = "SeidrBack_";

        /// <summary>What each player shows now, as prefab names, so an unchanged set is not rebuilt.</summary>
        private static readonly Dictionary<Player, string> Shown = new Dictionary<Player, string>();

        public static void Refresh(Player player)
        {
            if (player == null) return;
            List<ItemDrop.ItemData> items = Collect(player);
            string key = "";
            for (int i = 0; i < items.Count; i++) key += items[i].m_dropPrefab.name + ";";
            List<Transform> holders = Holders(player);
            if (!Shown.TryGetValue(player, out string had) || had != key || holders.Count != items.Count)
            {
                // Destroy lands at the frame's end, so the old holders are renamed out of the way.
                for (int i = 0; i < holders.Count; i++)
                {
                    holders[i].name = "SeidrBack_old";
                    Object.Destroy(holders[i].gameObject);
                }
                holders.Clear();
                Transform anchor = Anchor(player);
                for (int i = 0; i < items.Count; i++) holders.Add(Build(anchor, i, items.Count, items[i]));
                Shown[player] = key;
            }
            // Attach updates the glow when the level or the affixes change, and removes it at 0.
            for (int i = 0; i < items.Count; i++) SeidrEquipVfx.Attach(holders[i].gameObject, items[i], -1f);
        }

        public static void DebugDump(Player player)
        {
            if (player == null) return;
            List<ItemDrop.ItemData> items = Collect(player);
            Plugin.Log.LogInfo("[Back] ShowHotbarOnBack=" + (Settings.ShowHotbarOnBack != null && Settings.ShowHotbarOnBack.Value) +
                               " limit=" + (Settings.HotbarOnBackLimit != null ? Settings.HotbarOnBackLimit.Value : 0) +
                               " к показу=" + items.Count + " якорь=" + Anchor(player).name);
            List<Transform> holders = Holders(player);
            for (int i = 0; i < holders.Count; i++)
            {
                Transform t = holders[i];
                ItemDrop.ItemData item = i < items.Count ? items[i] : null;
                Plugin.Log.LogInfo("[Back] " + t.name + ": " + (item != null ? item.m_dropPrefab.name + " +" + SeidrData.Load(item).Level : "-") +
                                   " детей=" + t.childCount + " lp=" + t.localPosition + " vfx=" + (t.GetComponent<SeidrEquipVfx>() != null));
            }
        }

        /// <summary>
        /// The weapons of the hotbar row (grid row 0) from left to right, not equipped and with a
        /// model, at most HotbarOnBackLimit; none while ShowHotbarOnBack is off.
        /// </summary>
        private static List<ItemDrop.ItemData> Collect(Player player)
        {
            var items = new List<ItemDrop.ItemData>();
            Inventory inv = player.GetInventory();
            if (Settings.ShowHotbarOnBack == null || !Settings.ShowHotbarOnBack.Value || inv == null) return items;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && item.m_gridPos.y == 0 && !item.m_equipped && IsWeapon(item) && Model(item) != null)
                    items.Add(item);
            }
            items.Sort((a, b) => a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            int limit = Mathf.Clamp(Settings.HotbarOnBackLimit.Value, 1, 6);
            if (items.Count > limit) items.RemoveRange(limit, items.Count - limit);
            return items;
        }

        private static bool IsWeapon(ItemDrop.ItemData item)
        {
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
        }

        private static Transform Model(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab == null) return null;
            Transform model = item.m_dropPrefab.transform.Find("attach");
            return model != null ? model : item.m_dropPrefab.transform.Find("attach_skin");
        }

        /// <summary>The first Back…_attach node of the skeleton, else Visual, else the player root.</summary>
        private static Transform Anchor(Player player)
        {
            foreach (Transform t in player.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("Back", System.StringComparison.Ordinal) && t.name.EndsWith("_attach", System.StringComparison.Ordinal))
                    return t;
            }
            Transform visual = player.transform.Find("Visual");
            return visual != null ? visual : player.transform;
        }

        private static List<Transform> Holders(Player player)
        {
            var holders = new List<Transform>();
            foreach (Transform t in player.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith(Prefix, System.StringComparison.Ordinal) && t.name != "SeidrBack_old") holders.Add(t);
            }
            holders.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return holders;
        }

        /// <summary>
        /// Fans the weapons across the back: 9 cm apart and 12 degrees more tilt each, centred on
        /// the anchor.
        /// </summary>
        private static Transform Build(Transform anchor, int index, int count, ItemDrop.ItemData item)
        {
            var holder = new GameObject(Prefix + index);
            holder.transform.SetParent(anchor, false);
            float offset = index - (count - 1) * 0.5f;
            holder.transform.localPosition = new Vector3(offset * 0.09f, 0f, -0.06f);
            holder.transform.localRotation = Quaternion.Euler(0f, 0f, offset * 12f);
            holder.transform.localScale = Vector3.one;
            GameObject model = Object.Instantiate(Model(item).gameObject, holder.transform, false);
            // Named "attach" like the game's own models, which the glow and donor code look for.
            model.name = "attach";
            model.SetActive(true);
            return holder.transform;
        }
    }
}
