/*
 * Keeps seidr effects on a player's visible equipment in step with the enchant level of the items
 * the player holds. Apply reads the spawned model fields of VisEquipment and the matching item
 * fields of Humanoid by reflection, then pairs each model with its item. ApplyOne attaches effects
 * when SeidrData reports a level above zero and removes them otherwise, and ApplyList does the
 * same for each object in a model list. For chest, legs, shoulder and helmet, ApplyArmorFallback
 * keeps a named child of the player carrying the effect only while the item is enchanted but no
 * model of that slot is shown, and destroys that child otherwise.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class SeidrEquipmentGlow
    {
        /// <summary>
        /// These lookups run once, when the class is first used. A null FieldInfo is tolerated by
        /// the ?. reads in Apply and GetItem, which then treat that slot as empty.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RightBackItem = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
        private static readonly FieldInfo LeftBackItem = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
        private static readonly FieldInfo HelmetItem = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
        /// <summary>
        /// Chest, legs and shoulders are read as lists of GameObjects, since one item can spawn
        /// several model pieces. A value of any other type casts to null, and ApplyList then skips
        /// the slot.
        /// </summary>
        private static readonly FieldInfo ChestItems = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
        private static readonly FieldInfo LegItems = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
        private static readonly FieldInfo ShoulderItems = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");

        /// <summary>
        /// Item fields read from the Player, each paired in Apply with the VisEquipment field of
        /// the same slot. The back slots pair with the hidden right and left items.
        /// </summary>
        private static readonly FieldInfo PlayerRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo PlayerLeft = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo PlayerRightBack = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly FieldInfo PlayerLeftBack = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        private static readonly FieldInfo PlayerHelmet = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        private static readonly FieldInfo PlayerChest = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        private static readonly FieldInfo PlayerLegs = AccessTools.Field(typeof(Humanoid), "m_legItem");
        private static readonly FieldInfo PlayerShoulder = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");

        public static void Apply(Player player)
        {
            // Unity's overloaded == treats a destroyed component like null, so a missing or
            // destroyed player or VisEquipment ends the call here.
            var visEquipment = player != null ? player.GetComponent<VisEquipment>() : null;
            if (visEquipment == null) return;

            ApplyOne(RightItem?.GetValue(visEquipment) as GameObject, GetItem(player, PlayerRight));
            ApplyOne(LeftItem?.GetValue(visEquipment) as GameObject, GetItem(player, PlayerLeft));
            ApplyOne(RightBackItem?.GetValue(visEquipment) as GameObject, GetItem(player, PlayerRightBack));
            ApplyOne(LeftBackItem?.GetValue(visEquipment) as GameObject, GetItem(player, PlayerLeftBack));

            // The raw lists are kept so the fallback calls below can check whether each slot shows
            // any model.
            var chests = ChestItems?.GetValue(visEquipment) as List<GameObject>;
            var legs = LegItems?.GetValue(visEquipment) as List<GameObject>;
            var shoulders = ShoulderItems?.GetValue(visEquipment) as List<GameObject>;
            var helmet = HelmetItem?.GetValue(visEquipment) as GameObject;
            var chest = GetItem(player, PlayerChest);
            var leg = GetItem(player, PlayerLegs);
            var shoulder = GetItem(player, PlayerShoulder);
            var helm = GetItem(player, PlayerHelmet);
            ApplyList(chests, chest);
            ApplyList(legs, leg);
            ApplyList(shoulders, shoulder);
            ApplyOne(helmet, helm);

            // A fallback only applies when its slot shows no model instance. The offsets are local
            // heights up the player's body, from 0.72 for legs to 1.72 for the helmet, and the
            // radius is passed on to Attach.
            ApplyArmorFallback(player, "SeidrBodyChest", chest, chests != null && chests.Count > 0,
                new Vector3(0f, 1.22f, 0.03f), 0.34f);
            ApplyArmorFallback(player, "SeidrBodyLegs", leg, legs != null && legs.Count > 0,
                new Vector3(0f, 0.72f, 0f), 0.28f);
            ApplyArmorFallback(player, "SeidrBodyShoulder", shoulder, shoulders != null && shoulders.Count > 0,
                new Vector3(0f, 1.44f, 0f), 0.32f);
            ApplyArmorFallback(player, "SeidrBodyHelmet", helm, helmet != null,
                new Vector3(0f, 1.72f, 0f), 0.26f);
        }

        private static void ApplyArmorFallback(Player player, string name, ItemDrop.ItemData item,
            bool hasVisibleInstance, Vector3 offset, float radius)
        {
            // With a plain name, Find only looks at direct children, which is where the anchor is
            // parented below.
            var anchor = player.transform.Find(name);
            bool wantSeidr = item != null && SeidrData.Load(item).Level > 0;
            // A shown model carries the effect itself, and an empty or unenchanted slot needs
            // none, so in both cases any earlier anchor is cleared.
            if (hasVisibleInstance || !wantSeidr)
            {
                if (anchor != null)
                {
                    // The effect is removed before Destroy, which in Unity only takes effect at
                    // the end of the frame.
                    SeidrEquipVfx.Remove(anchor.gameObject);
                    Object.Destroy(anchor.gameObject);
                }
                return;
            }
            // An existing anchor is reused and its transform is reset on every call, so repeated
            // Apply calls never stack extra objects.
            GameObject go;
            if (anchor != null)
                go = anchor.gameObject;
            else
            {
                go = new GameObject(name);
                // worldPositionStays false makes the offset set below local to the player.
                go.transform.SetParent(player.transform, false);
            }
            go.transform.localPosition = offset;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            SeidrEquipVfx.Attach(go, item, radius);
        }

        private static ItemDrop.ItemData GetItem(Player player, FieldInfo field)
        {
            // A null field or a value of another type yields null, which callers treat as no item.
            return field?.GetValue(player) as ItemDrop.ItemData;
        }

        private static void ApplyList(List<GameObject> items, ItemDrop.ItemData item)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++) ApplyOne(items[i], item);
        }

        private static void ApplyOne(GameObject go, ItemDrop.ItemData item)
        {
            if (go == null) return;
            // A level of 0 or below counts as unenchanted. For example, a level 3 item gets the
            // two-argument Attach, while a level 0 item or an empty slot gets Remove.
            if (item == null || SeidrData.Load(item).Level <= 0)
                SeidrEquipVfx.Remove(go);
            else
                SeidrEquipVfx.Attach(go, item);
        }
    }
}
