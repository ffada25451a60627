/*
 * After each InventoryGrid.UpdateInventory, walks the grid's private element list and adds a
 * SeidrInventoryBadge to any element without one. Each badge is then set from the item at that
 * element's grid position, so empty cells clear their badge.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class InventoryBadgePatch
{
    private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

    private static void Postfix(InventoryGrid __instance, Inventory inventory)
    {
        if (__instance == null || inventory == null) return;
        // If the field is missing or is not a list of elements, no badges are updated.
        if (Elements?.GetValue(__instance) is not List<InventoryElement> elements) return;

        for (int i = 0; i < elements.Count; i++)
        {
            InventoryElement element = elements[i];
            if (element == null) continue;
            SeidrInventoryBadge badge = element.GetComponent<SeidrInventoryBadge>();
            if (badge == null) badge = element.gameObject.AddComponent<SeidrInventoryBadge>();
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            badge.Set(item);
        }
    }
}
