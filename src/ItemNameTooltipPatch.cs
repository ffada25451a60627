/*
 * Appends a coloured +N enchant level to item names in the inventory tooltip title and in world
 * hover text. The first patch records, per UITooltip, the item CreateItemTooltip was last called
 * with. The title patch reads that link back in UpdateTextElements, finds the Topic text under the
 * tooltip object and splices the levelled name in. The hover patch does the same splice on the
 * string that GetHoverText returns.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// CreateItemTooltip вызывается для ячейки со своим предметом: запоминаем
/// связку по ссылке тултипа, а лейбл переписываем позже, в UpdateTextElements.
/// </summary>
[HarmonyPatch]
internal static class ItemNameTooltipPatch
{
    /// <summary>
    /// Keys are weak, so destroyed tooltips drop out without explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<UITooltip, ItemDrop.ItemData> Shown = new();

    /// <summary>
    /// The method is private, so Harmony gets it by name through TargetMethod.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");

    private static void Prefix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (tooltip == null) return;
        // A null item removes the old link so the tooltip does not keep showing the previous
        // item's level.
        if (item == null) Shown.Remove(tooltip);
        else Shown.AddOrUpdate(tooltip, item);
    }

    internal static bool TryGetItem(UITooltip tooltip, out ItemDrop.ItemData item)
    {
        item = null;
        return tooltip != null && Shown.TryGetValue(tooltip, out item) && item != null;
    }
}

/// <summary>
/// В заголовке тултипа к имени зачарованного предмета дописываем цветной
/// уровень «+N».
/// </summary>
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.UpdateTextElements))]
internal static class ItemNameDisplayPatch
{
    private static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

    private static void Postfix(UITooltip __instance)
    {
        if (__instance == null || !SeidrName.Enabled) return;
        if (string.IsNullOrEmpty(__instance.m_topic)) return;
        // m_tooltip is read as a static field, hence the null instance argument.
        GameObject tooltip = TooltipField?.GetValue(null) as GameObject;
        if (tooltip == null) return;
        if (!ItemNameTooltipPatch.TryGetItem(__instance, out ItemDrop.ItemData item) || item == null) return;

        int level = SeidrName.LevelOf(item);
        // A level of 0 or less means not enchanted, so the title stays untouched.
        if (level <= 0) return;

        Transform topicHolder = FindTopic(tooltip.transform);
        if (topicHolder == null) return;
        TMPro.TMP_Text topic = topicHolder.GetComponent<TMPro.TMP_Text>();
        if (topic == null) return;

        string name = Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;
        if (string.IsNullOrEmpty(name)) return;

        // Уровень вклеиваем на место имени; если имени в заголовке нет —
        // заголовок заменяем целиком
        string text = topic.text ?? "";
        string leveled = $"<color={SeidrName.ColorOf(level)}>{name} <b>+{level}</b></color>";
        // The ordinal search finds the first occurrence of the localized name; for example, with
        // level 2, 'Bronze axe' becomes the coloured 'Bronze axe +2' with +2 in bold.
        int cut = text.IndexOf(name, StringComparison.Ordinal);
        if (cut < 0)
        {
            topic.text = leveled;
            return;
        }
        topic.text = text.Substring(0, cut) + leveled + text.Substring(cut + name.Length);
    }

    private static Transform FindTopic(Transform root)
    {
        if (root == null) return null;
        // The depth-first search returns the first transform named Topic, including the root
        // itself.
        if (root.name == "Topic") return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindTopic(root.GetChild(i));
            if (found != null) return found;
        }
        return null;
    }
}

/// <summary>
/// Уровень зачарования в тексте при наведении на лежащий предмет.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
internal static class HoverNamePatch
{
    private static void Postfix(ItemDrop __instance, ref string __result)
    {
        if (__instance == null || __instance.m_itemData == null) return;
        if (string.IsNullOrEmpty(__result)) return;
        ItemDrop.ItemData item = __instance.m_itemData;
        if (!SeidrName.Enabled) return;
        int level = SeidrName.LevelOf(item);
        if (level <= 0) return;
        string name = Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;
        if (string.IsNullOrEmpty(name)) return;
        int at = __result.IndexOf(name, StringComparison.Ordinal);
        // Unlike the tooltip title, hover text that lacks the name is left as it is rather than
        // replaced.
        if (at < 0) return;
        string leveled = $"<color={SeidrName.ColorOf(level)}>{name} <b>+{level}</b></color>";
        __result = __result.Substring(0, at) + leveled + __result.Substring(at + name.Length);
    }
}
