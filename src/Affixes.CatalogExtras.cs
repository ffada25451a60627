/*
 * Appends a fixed set of affix definitions to a catalog list the caller supplies. The entries fall
 * into four groups: weapon stats, weapon stat mixes, rare weapon bursts, and armor or shield
 * affixes. Each is built by Stat, Mix or Proc from an id, its pools, and a Russian and an English
 * name. Proc entries also take numbers and two description format strings.
 */
using System.Collections.Generic;

namespace SeidrEnchanting
{
    /// <summary>
    /// Affix catalog: the entries that BuildCatalog adds to the main list.
    /// </summary>
    public static partial class Affixes
    {
        /// <summary>
        /// Only calls Add, so it neither clears the list nor checks ids: an id already in the
        /// catalog is added a second time, and the list keeps the order written here.
        /// </summary>
        private static void AddCatalogExtras(List<AffixDef> catalog)
        {
            // ---------------- weapon stats ---------------------------------------------------
            catalog.Add(Stat("miners_joy", AffixPool.Weapon, "Радость шахтёра", "Miner's Joy", W(AffixStat.PickaxeDamagePct, 0.8f), W(AffixStat.Stamina, 0.25f)));
            catalog.Add(Stat("lumberjacks_edge", AffixPool.Weapon, "Грань лесоруба", "Lumberjack's Edge", W(AffixStat.ChopDamagePct, 0.8f), W(AffixStat.Stamina, 0.25f)));

            // ---------------- weapon procs and stats -----------------------------------------
            catalog.Add(Mix("slinger_speed", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Скорость пращника", "Slinger Speed", null, null, W(AffixStat.StaminaRegenPct, 0.6f), W(AffixStat.MoveSpeedPct, 0.2f)));
            catalog.Add(Mix("winded_strike", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Дыхание в ударе", "Winded Strike", null, null, W(AffixStat.Stamina, 0.5f), W(AffixStat.StaminaRegenPct, 0.5f)));

            // ---------------- rare bursts and disorder -----------------------------------------
            catalog.Add(Proc("chain_combustion", AffixPool.Weapon, AffixProc.Combust, 0.15f, 7f, 1f, false,
                "Цепное возгорание", "Chain Combustion", "шанс {1:0.#}%: огненный взрыв на {0:0.#}", "chance {1:0.#}%: fire burst for {0:0.#}"));
            catalog.Add(Proc("seismic_slam", AffixPool.Weapon, AffixProc.EarthSlam, 0.08f, 15f, 1.2f, false,
                "Сейсмический удар", "Seismic Slam", "шанс {1:0.#}%: сейсмический удар на {0:0.#}", "chance {1:0.#}%: seismic slam for {0:0.#}"));

            // ---------------- armor and shield affixes -----------------------------------------
            catalog.Add(Proc("leech_touch", AffixPool.Armor | AffixPool.Shield, AffixProc.Lifesteal, 1f, 0f, 0.3f, true,
                "Прикосновение пиявки", "Leech Touch", "возвращает {0:0.#}% урона здоровьем", "returns {0:0.#}% damage as health"));
            catalog.Add(Stat("mountaineer_climb", AffixPool.Armor, "Скалолаз", "Mountaineer", W(AffixStat.JumpHeightPct, 0.7f), W(AffixStat.FallDamageReductionPct, 0.5f)));
            catalog.Add(Stat("wave_runner_swim", AffixPool.Armor, "Бегун волн", "Wave Runner", W(AffixStat.SwimSpeedPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            catalog.Add(Mix("pathfinder_map", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Путеводная карта", "Pathfinder", null, null, W(AffixStat.MoveSpeedPct, 0.4f), W(AffixStat.StealthPct, 0.3f)));
            catalog.Add(Stat("artisan_bench", AffixPool.Armor, "Верстак мастера", "Artisan Bench", W(AffixStat.DurabilityPct, 0.7f), W(AffixStat.RestedBonusPct, 0.3f)));
            catalog.Add(Mix("metabolism_boost", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Ускоренный обмен", "Metabolism", null, null, W(AffixStat.FoodRegenPct, 0.5f), W(AffixStat.HealthRegenPct, 0.4f)));
            catalog.Add(Stat("homebound_rest", AffixPool.Armor, "Домашний уют", "Homebound Rest", W(AffixStat.RestedBonusPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            catalog.Add(Stat("blast_proof_self", AffixPool.Armor | AffixPool.Shield, "Взрывостойкость", "Blast Proof", W(AffixStat.ExplosionResistPct, 0.8f), W(AffixStat.DamageReductionPct, 0.2f)));
        }
    }
}
