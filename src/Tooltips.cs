/*
 * Appends mod information to item tooltips and to the hover text of items lying in the world.
 * TooltipPatch checks for a scroll, then runic dust, then a salvageable trophy, then gear with a
 * tier or enchantment data, and returns after the first match, so each item gets one block;
 * HoverPatch only adds the level.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null)
                return;

            bool ru = Settings.Russian.Value;

            // Свиток: тир, биом и назначение.
            if (Scrolls.TryRead(item, out var scroll))
            {
                string biome = Scrolls.BiomeName(scroll.Tier);
                string title = scroll.Blessed
                    ? (ru ? "Благословлённый свиток" : "Blessed scroll")
                    : (ru ? "Свиток заточки" : "Enchanting scroll");
                __result += "\n<color=" + Scrolls.Color(scroll.Tier) + ">◆ " + title + " " + Scrolls.Letter(scroll.Tier) + " · " + biome + "</color>";
                // Blessed scrolls describe a guaranteed success; normal scrolls name the one tier
                // they fit.
                __result += scroll.Blessed
                    ? (ru ? "\n<color=#FFD37A>Гарантирует успех одной попытки. Расходуется.</color>"
                          : "\n<color=#FFD37A>Guarantees one successful attempt. Consumed on use.</color>")
                    : (ru ? "\n<color=#8A8F98>Подходит только предметам тира " + Scrolls.Letter(scroll.Tier) + ".</color>"
                          : "\n<color=#8A8F98>Only fits tier " + Scrolls.Letter(scroll.Tier) + " items.</color>");
                return;
            }

            if (ItemFactory.IsDust(item))
            {
                __result += ru
                    ? "\n<color=#8A8F98>Перековка аффиксов и крафт благословлённых свитков в «Кузне» (Y)</color>"
                    : "\n<color=#8A8F98>Used for rerolls and blessed scrolls in the Forge (Y)</color>";
                return;
            }

            // Trophies whose yield cannot be read fall through to the gear checks below.
            if (TrophySalvage.IsTrophy(item) && TrophySalvage.TryGetYield(item, out var yield))
            {
                __result += ru
                    ? $"\n<color=#D4AF37>◆ Разбор в Кузне: +{yield} рунной пыли</color>"
                    : $"\n<color=#D4AF37>◆ Forge salvage: +{yield} runic dust</color>";
                return;
            }

            bool hasTier = ItemTiers.TryGet(item, out var tier);
            var data = SeidrData.Load(item, false);

            // Items with neither a tier nor enchantment data get nothing added.
            if (!data.HasAny && !hasTier)
                return;

            var sb = new StringBuilder();

            if (hasTier)
            {
                sb.Append($"\n<color={Scrolls.Color(tier)}>◆ {(ru ? "Тир" : "Tier")} {Scrolls.Letter(tier)} · {Scrolls.BiomeName(tier)}</color>");
                sb.Append(ru ? $" <color=#8A8F98>· нужен свиток {Scrolls.Letter(tier)}</color>"
                              : $" <color=#8A8F98>· requires a {Scrolls.Letter(tier)} scroll</color>");
            }
            else
            {
                sb.Append(ru ? "\n<color=#FF8A6B>◆ Тир не определён (ItemTiers.txt)</color>"
                              : "\n<color=#FF8A6B>◆ Tier unknown (ItemTiers.txt)</color>");
            }

            // A tiered item without enchantment data gets the tier line and a not-enchanted note,
            // then stops.
            if (!data.HasAny)
            {
                sb.Append(ru ? "\n<color=#8A8F98>Ещё не зачарован.</color>"
                              : "\n<color=#8A8F98>Not enchanted yet.</color>");
                __result += sb.ToString();
                return;
            }

            string status = ru ? "ЗАТОЧЕН" : "ENCHANTED";
            sb.Append($"\n\n<color=#D4AF37>— {status} +{data.Level} —</color>");

            int affixSlots = data.UnlockedAffixSlots;

            int nextLevel = data.Level + 1;
            // No chance is shown past the configured maximum level.
            if (nextLevel <= Settings.MaxLevel.Value)
            {
                float chance = EnchantService.SuccessChance(nextLevel, data.FailStreak);
                sb.Append(ru ? $"\n<color=#8A8F98>Шанс +{nextLevel}: {EnchantService.FormatChance(chance)}</color>"
                              : $"\n<color=#8A8F98>Chance for +{nextLevel}: {EnchantService.FormatChance(chance)}</color>");
            }
            else
            {
                sb.Append(ru ? "\n<color=#8A8F98>Максимальный уровень</color>" : "\n<color=#8A8F98>Maximum level</color>");
            }

            // Affixes are listed only once a slot is unlocked, and empty slots are skipped.
            if (affixSlots > 0)
            {
                sb.Append(ru ? "\n<color=#A9B0BB>Аффиксы:</color>" : "\n<color=#A9B0BB>Affixes:</color>");
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    if (data.Slots[i] == null)
                        continue;
                    string roman = Roman(data.Slots[i].Tier);
                    string lockMark = data.Locks[i] ? " <color=#FFD37A>◆</color>" : "";
                    sb.Append("\n  <color=#D4AF37>●</color> " + Affixes.Name(data.Slots[i]) + " " + roman + " <color=#8A8F98>" + Affixes.Describe(data.Slots[i]) + "</color>" + lockMark);
                }
            }

            __result += sb.ToString();
        }

        // Maps tiers 1–5 to numerals; any other value shows "?".
        private static string Roman(int tier)
        {
            switch (tier)
            {
            case 1: return "I";
            case 2: return "II";
            case 3: return "III";
            case 4: return "IV";
            case 5: return "V";
            default: return "?";
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    internal static class HoverPatch
    {
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            if (__instance == null || __instance.m_itemData == null)
                return;

            var data = SeidrData.Load(__instance.m_itemData, false);
            // Level 0 items keep the game's hover text unchanged.
            if (data.Level <= 0)
                return;

            __result = __result + "\n<color=#D4AF37>" + (Settings.Russian.Value ? "Заточен" : "Enchanted") + " +" + data.Level + "</color>";
        }
    }
}
