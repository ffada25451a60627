/*
 * Loads the plugin and changes how the game shows and calculates item stats. On load, the plugin
 * sets up its static handles, binds its settings and initializes the tier and catalog tables. Only
 * after that does it apply every Harmony patch in the assembly. The tooltip postfix adds one block
 * of text to an item's tooltip, chosen by the item's kind: a scroll, dust, a salvageable trophy,
 * or a tiered or enchanted item. The other postfixes attach the Forge panel to the HUD. While the
 * panel is open, they block player and controller input and keep the cursor free.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting;

[BepInPlugin(Guid, DisplayName, Version)]
[BepInDependency(PovBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SeneaLBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(BackpackSupport.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "calreza.seidr.enchanting";
    public const string DisplayName = "Seidr Enchanting";
    public const string Version = "0.9.9";

    internal static Plugin Instance { get; private set; } = null!;
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;
    internal static Harmony Harmony { get; private set; } = null!;

    private void Awake()
    {
        // Instance and Log are assigned before any initializer runs, so anything those steps reach
        // through these properties is already set.
        Instance = this;
        Log = Logger;
        Settings.Bind(Config);
        SeidrAudio.Init();
        ItemTiers.Initialize();
        ItemCatalog.Initialize();
        PovBridge.Register();

        // Harmony is created last, so no patch can fire before settings, tiers and catalog are
        // initialized; PatchAll applies every HarmonyPatch class in this assembly.
        Harmony = new Harmony(Guid);
        Harmony.PatchAll();
        Log.LogInfo($"{DisplayName} v{Version} загружен. Кузня: {Settings.Hotkey.Value}, команды: seidr help.");
    }

    private void OnDestroy()
    {
        // The null-conditional covers the case where Awake stopped before the Harmony instance was
        // assigned.
        Harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Тултип: принцип «затронуто — показываем». Предметы мода — тиры и
/// заточка; чужие предметы без тира и без Сейдра — НЕ трогаем вообще.
/// Текст EN/RU идёт от настройки пользователя ($language не используем).
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class TooltipPatch
{
    /// <summary>
    /// Runs after the game builds the tooltip and only appends to __result. The scroll, dust and
    /// trophy checks each return early, so an item gets at most one of those blocks and never the
    /// enchant block as well.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (item == null)
        {
            return;
        }

        // Language comes from the plugin setting, not from the game's localization.
        bool ru = Settings.Russian.Value;

        if (Scrolls.TryRead(item, out ScrollInfo scrollInfo))
        {
            string biome = Scrolls.BiomeName(scrollInfo.Tier);
            string title = scrollInfo.Blessed ? (ru ? "Благословлённый свиток" : "Blessed scroll") : (ru ? "Свиток заточки" : "Enchanting scroll");
            __result += $"\n<color={Scrolls.Color(scrollInfo.Tier)}>◆ {title} {Scrolls.Letter(scrollInfo.Tier)} · {biome}</color>";
            __result += scrollInfo.Blessed
                ? (ru
                    ? $"\n<color=#FFD37A>+{EnchantService.BlessedBonus:0} п.п. к шансу; при провале уровень не падает. Расходуется.</color>"
                    : $"\n<color=#FFD37A>+{EnchantService.BlessedBonus:0} p.p. to the chance; no level loss on failure. Consumed.</color>")
                : (ru
                    ? $"\n<color=#8A8F98>Подходит только предметам тира {Scrolls.Letter(scrollInfo.Tier)}.</color>"
                    : $"\n<color=#8A8F98>Only fits tier {Scrolls.Letter(scrollInfo.Tier)} items.</color>");
            return;
        }

        if (ItemFactory.IsDust(item))
        {
            __result += ru
                ? "\n<color=#8A8F98>Перековка аффиксов и крафт благословлённых свитков в «Кузне» (Y)</color>"
                : "\n<color=#8A8F98>Used for rerolls and blessed scrolls in the Forge (Y)</color>";
            return;
        }

        // A trophy with no salvage yield falls through to the tier and enchant checks below.
        if (TrophySalvage.IsTrophy(item) && TrophySalvage.TryGetYield(item, out int salvageYield))
        {
            __result += ru
                ? $"\n<color=#D4AF37>◆ Разбор в Кузне: +{salvageYield} рунной пыли</color>"
                : $"\n<color=#D4AF37>◆ Forge salvage: +{salvageYield} runic dust</color>";
            return;
        }

        bool hasTier = ItemTiers.TryGet(item, out ScrollTier tier);
        SeidrData data = SeidrData.Load(item, false);
        // Items with neither a tier nor Seidr data leave the tooltip exactly as the game built it.
        if (!data.HasAny && !hasTier)
        {
            return;
        }

        StringBuilder info = new StringBuilder();

        if (hasTier)
        {
            info.Append($"\n<color={Scrolls.Color(tier)}>◆ {(ru ? "Тир" : "Tier")} {Scrolls.Letter(tier)} · {Scrolls.BiomeName(tier)}</color>");
            info.Append(ru
                ? $" <color=#8A8F98>· нужен свиток {Scrolls.Letter(tier)}</color>"
                : $" <color=#8A8F98>· requires a {Scrolls.Letter(tier)} scroll</color>");
        }
        else
        {
            // Reached only for an item that has Seidr data but no tier entry, so the missing entry
            // is visible to the player.
            info.Append(ru
                ? "\n<color=#FF8A6B>◆ Тир не определён (ItemTiers.txt)</color>"
                : "\n<color=#FF8A6B>◆ Tier unknown (ItemTiers.txt)</color>");
        }

        if (!data.HasAny)
        {
            // Тир есть, заточки нет — показываем только тир.
            info.Append(ru ? "\n<color=#8A8F98>Ещё не зачарован.</color>" : "\n<color=#8A8F98>Not enchanted yet.</color>");
            __result += info.ToString();
            return;
        }

        string status = ru ? "ЗАТОЧЕН" : "ENCHANTED";
        info.Append($"\n\n<color=#D4AF37>— {status} +{data.Level} —</color>");
        int unlockedSlots = data.UnlockedAffixSlots;

        // Example: at level 3 with a maximum of 10, the chance for +4 is shown; at level 10,
        // nextLevel is 11 and the max-level line appears instead.
        int nextLevel = data.Level + 1;
        // Past the configured maximum level, a max-level line replaces the chance.
        if (nextLevel <= Settings.MaxLevel.Value)
        {
            // The current fail streak is passed in, so the shown chance matches the item's streak.
            float shownChance = EnchantService.SuccessChance(nextLevel, data.FailStreak, false);
            info.Append(ru
                ? $"\n<color=#8A8F98>Шанс +{nextLevel}: {EnchantService.FormatChance(shownChance)}</color>"
                : $"\n<color=#8A8F98>Chance for +{nextLevel}: {EnchantService.FormatChance(shownChance)}</color>");
        }
        else
        {
            info.Append(ru ? "\n<color=#8A8F98>Максимальный уровень</color>" : "\n<color=#8A8F98>Maximum level</color>");
        }

        if (unlockedSlots > 0)
        {
            info.Append(ru ? "\n<color=#A9B0BB>Аффиксы:</color>" : "\n<color=#A9B0BB>Affixes:</color>");
            // Slots and Locks are read by the same index, so a lock mark belongs to the slot at
            // that position; empty slots are skipped.
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] == null)
                {
                    continue;
                }

                Affix affix = data.Slots[i]!;
                AffixDef? found = Affixes.Def(affix.Id);
                string tierRoman = Roman(affix.Tier);
                string lockMark = data.Locks[i] ? " <color=#FFD37A>◆</color>" : "";
                // An affix id with no definition falls back to gold instead of a rarity color.
                string rarityColor = found != null ? ColorHex(Affixes.RarityColor(found.Rarity)) : "#D4AF37";
                info.Append($"\n<color={rarityColor}>● {Affixes.Name(affix)} {tierRoman}</color> <color=#8A8F98>{Affixes.Describe(affix)}</color>{lockMark}");
            }

            string synergy = Affixes.SynergyText(data.Slots, ru);
            if (synergy.Length > 0)
            {
                info.Append($"\n<color=#6DE39A><b>{synergy}</b></color>");
            }
        }

        // ВСЕГДА внизу — потолок тира и цена улучшения до I-V.
        int affixCap = Affixes.TierForLevel(Math.Max(1, data.Level));
        info.Append(ru
            ? $"\n<color=#8A8F98>Потолок аффиксов: тир {Roman(affixCap)}</color>"
            : $"\n<color=#8A8F98>Affix cap: tier {Roman(affixCap)}</color>");
        int upCount = 0;
        // int.MaxValue marks that no slot qualified; the loop keeps the cheapest upgrade among
        // slots below both the level cap and the global maximum tier.
        int upCost = int.MaxValue;
        for (int i = 0; i < data.Slots.Length; i++)
        {
            Affix? affixOn = data.Slots[i];
            // Example: with a cap of III, a tier II affix counts toward the upgrade price, while
            // tier III and tier V affixes are skipped.
            if (affixOn == null || affixOn.Tier >= affixCap || affixOn.Tier >= Affixes.MaxTier)
            {
                continue;
            }

            upCount++;
            upCost = Mathf.Min(upCost, EnchantService.UpgradeCost(affixOn));
        }

        if (upCount > 0 && upCost != int.MaxValue)
        {
            info.Append(ru
                ? $"\n<color=#D4AF37>◆ Улучшение: от {upCost} пыли</color>"
                : $"\n<color=#D4AF37>◆ Upgrade: from {upCost} dust</color>");
        }

        __result += info.ToString();
    }

    /// <summary>
    /// Returns the RGB hex form without alpha, for use inside rich-text color tags.
    /// </summary>
    internal static string ColorHex(Color color)
    {
        return "#" + ColorUtility.ToHtmlStringRGB(color);
    }

    /// <summary>Римский номер тира аффикса (1..5): DEX V — мощнее DEX III.</summary>
    private static string Roman(int tier) => tier switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        _ => "?"
    };
}

/// <summary>Панель «Кузня» крепится к HUD.</summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
internal static class HudAwakePatch
{
    private static void Postfix(Hud __instance)
    {
        // The panel is attached to the HUD object each time the HUD wakes.
        ForgePanel.Attach(__instance.gameObject);
    }
}

/// <summary>Открытая панель отрезает ввод управления.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class TakeInputPatch
{
    private static void Postfix(ref bool __result)
    {
        if (ForgePanel.IsOpen)
        {
            // Forcing false stops player input; the controller patch below covers the second input
            // path.
            __result = false;
        }
    }
}

/// <summary>Тот же ввод идёт и через этот контроллер.</summary>
[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class ControllerInputPatch
{
    private static void Postfix(PlayerController __instance, bool look, ref bool __result)
    {
        if (ForgePanel.IsOpen)
        {
            __result = false;
        }
    }
}

/// <summary>Открытая панель освобождает мышь (иначе курсор уплывает в центр).</summary>
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
internal static class MouseCapturePatch
{
    private static void Postfix()
    {
        if (!ForgePanel.IsOpen)
        {
            return;
        }

        // Runs after the game's own capture logic, so it overrides any lock the camera set this
        // frame.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
