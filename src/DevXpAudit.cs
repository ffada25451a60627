/*
 * Measures crafting XP around each scroll enchant on a fresh bronze sword and writes the results
 * to a text file. Run is a coroutine that logs the XP setting and bridge state and closes the
 * forge panel. It then empties the local player's whole inventory and adds a cloned SwordBronze.
 * Each turn of the loop, up to 12, adds one blessed tier-E scroll, probes XP, calls
 * EnchantService.TryEnchant, waits a frame and probes again. PovCraftXpProbe turns any exception
 * from the bridge into -1, so a failed read shows in the report instead of stopping the run.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Аудит опыта ремесла PathOfValheiman за зачарование свитком: серия попыток
    /// на бронзовом мече, замер опыта до и после каждой, отчёт в текстовый файл.
    /// </summary>
    internal static class DevXpAudit
    {
        /// <summary>
        /// Same report folder as DevVfxStress.
        /// </summary>
        private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

        public static IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(1f);

            // These lines are logged before any check, so they appear even when the run stops
            // early.
            Plugin.Log.LogInfo("[Xp] настройка PathOfValheiman_CraftXp = " + Settings.PovCraftXp);
            Plugin.Log.LogInfo("[Xp] PoV present=" + PovBridge.Present + ", enabled=" + Settings.PovIntegration);

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Plugin.Log.LogWarning("[Xp] нет игрока");
                yield break;
            }
            if (ForgePanel.Instance != null)
            {
                ForgePanel.Instance.Close();
            }
            // RemoveAll clears everything the player carries, leaving the sword and the scrolls
            // added below as the only items.
            player.GetInventory().RemoveAll();

            // Чистая бронзовая заготовка для зачарования.
            ItemDrop.ItemData item = null;
            ObjectDB db = ObjectDB.instance;
            GameObject proto = db != null ? db.GetItemPrefab("SwordBronze") : null;
            ItemDrop protoDrop = proto != null ? proto.GetComponent<ItemDrop>() : null;
            if (protoDrop != null)
            {
                // The inventory holds a clone with its drop prefab set, and the loop enchants that
                // same object.
                item = protoDrop.m_itemData.Clone();
                item.m_dropPrefab = proto;
                player.GetInventory().AddItem(item);
            }
            if (item == null)
            {
                Plugin.Log.LogWarning("[Xp] нет предмета");
                yield break;
            }

            StringBuilder results = new StringBuilder();
            results.AppendLine("# Аудит опыта ремесла за зачарование свитком");
            results.AppendLine("# настройка Compat/PathOfValheiman_CraftXp = " + Settings.PovCraftXp.ToString());

            int attempts = 0;
            int successes = 0;
            // At most 12 attempts. The level check below can end the loop sooner.
            for (int i = 0; i < 12; i++)
            {
                // Останавливаемся, когда предмет дошёл до уровня 8.
                if (SeidrData.Load(item, true).Level >= 8)
                {
                    break;
                }
                // One blessed tier-E scroll is added before each attempt.
                player.GetInventory().AddItem(ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.E, true)));

                attempts++;
                // before and after take -1 when the probe throws, so a 10 to 15 read logs delta 5,
                // while failed reads log -1 -> -1 with delta 0.
                float before = PovCraftXpProbe();
                string message;

                EnchantOutcome outcome = EnchantService.TryEnchant(player, item, null, true, out message);
                // The after reading is taken one frame after TryEnchant returns.
                yield return null;

                float after = PovCraftXpProbe();
                if (outcome == EnchantOutcome.Success)
                {
                    successes++;
                    // The number after "+" is the item's level reloaded after the attempt.
                    results.AppendLine("попытка " + attempts + ": успех, уровень +"
                        + SeidrData.Load(item, true).Level
                        + ", опыт " + before.ToString("0.##") + " -> " + after.ToString("0.##")
                        + " (дельта " + (after - before).ToString("0.##") + ")");
                }
                else
                {
                    // On any outcome other than Success, the report shows only the message from
                    // TryEnchant.
                    results.AppendLine("попытка " + attempts + ": " + message);
                }
                yield return null;
            }

            results.AppendLine();
            results.AppendLine("# попыток " + attempts + ", успехов " + successes);
            // The configured XP per success is written beside the counts so it can be compared
            // with the logged deltas.
            results.AppendLine("# ожидаемый опыт за успех: " + Settings.PovCraftXp);

            Directory.CreateDirectory(OutDir);
            string path = Path.Combine(OutDir, "xp-audit.txt");
            File.WriteAllText(path, results.ToString(), new UTF8Encoding(false));
            Plugin.Log.LogInfo("[Xp] готово: " + path + " (попыток " + attempts + ", успехов " + successes + ")");
        }

        /// <summary>
        /// Returns the bridge's reading, or -1 if the call throws anything.
        /// </summary>
        private static float PovCraftXpProbe()
        {
            try
            {
                return PovBridge.CraftXpProbe();
            }
            catch
            {
                return -1f;
            }
        }
    }
}
