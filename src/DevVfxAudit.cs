/*
 * Audits the equip effect across weapons. For each one-handed, two-handed or bow item that has an
 * "attach" or "attach_skin" child, a clone gets a level-20 enchant with one fixed bloodlust affix.
 * After the effect is attached, the particle systems under "attach/SeidrDonorVfx" are counted.
 * Totals are collected: weapons checked, weapons with the effect, the largest count and its
 * weapon, and counts above 40. These totals, plus notes for heavy or failing weapons, are written
 * to vfx-audit.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Instantiates the attach model of every weapon and runs the equip VFX path on the copy.
/// The source prefab is inspected but never parented or otherwise mutated.
/// </summary>
internal static class DevVfxAudit
{
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

    public static IEnumerator Run()
    {
        yield return new WaitForSecondsRealtime(1f);
        var db = ObjectDB.instance;
        if (db == null || db.m_items == null)
        {
            Plugin.Log.LogWarning("[Audit] нет ObjectDB");
            yield break;
        }

        var rows = new List<string>();
        int checkedItems = 0;
        int withVfx = 0;
        int bad = 0;
        int maxSystems = 0;
        string worst = "-";
        for (int i = 0; i < db.m_items.Count; i++)
        {
            var prefab = db.m_items[i];
            if (prefab == null) continue;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) continue;
            var attach = prefab.transform.Find("attach");
            if (attach == null) attach = prefab.transform.Find("attach_skin");
            if (attach == null) continue;

            var shared = drop.m_itemData.m_shared;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;

            checkedItems++;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            var data = new SeidrData { Level = 20 };
            data.Slots[0] = new Affix("bloodlust", 4, 20f);
            data.Save(item);

            var holder = new GameObject("SeidrAudit");
            holder.transform.position = new Vector3(0f, 400f, 0f);
            var root = UnityEngine.Object.Instantiate(attach.gameObject, holder.transform, false);
            // The copy is renamed because the donor lookup below searches the path
            // "attach/SeidrDonorVfx" under the holder, and Instantiate would otherwise add a
            // "(Clone)" suffix.
            root.name = "attach";
            root.SetActive(true);
            int systems = -1;
            try
            {
                // If Attach throws, the error is recorded as a row and the weapon still goes
                // through the donor check and cleanup, so one failing weapon does not stop the
                // audit.
                SeidrEquipVfx.Attach(holder, item, -1f);
            }
            catch (Exception e)
            {
                rows.Add($"[Audit] {prefab.name}: ошибка {e.Message}");
            }
            var donor = holder.transform.Find("attach/SeidrDonorVfx");
            if (donor != null)
            {
                // Inactive particle systems are counted too. More than 20 adds a detail row, and
                // more than 40 also counts as bad: 45 systems does both, while 25 only adds the
                // row.
                systems = donor.GetComponentsInChildren<ParticleSystem>(true).Length;
                withVfx++;
                if (systems > maxSystems) { maxSystems = systems; worst = prefab.name; }
                if (systems > 40) bad++;
                if (systems > 20)
                    rows.Add($"[Audit] МНОГО {prefab.name} ({Localize(shared.m_name)}): " +
                        $"систем={systems}, типы={shared.m_itemType}/{shared.m_skillType}");
            }
            UnityEngine.Object.Destroy(holder);
            // Yielding null processes one weapon per frame. The holder is scheduled for
            // destruction before each yield.
            yield return null;
        }

        var sb = new StringBuilder();
        sb.AppendLine("# Аудит донорских эффектов");
        sb.AppendLine("# оружия проверено: " + checkedItems);
        sb.AppendLine("# с эффектом: " + withVfx);
        sb.AppendLine("# с более чем 40 системами: " + bad);
        sb.AppendLine("# максимум систем: " + maxSystems + " (" + worst + ")");
        for (int i = 0; i < rows.Count; i++) sb.AppendLine(rows[i]);
        Directory.CreateDirectory(OutDir);
        var path = Path.Combine(OutDir, "vfx-audit.txt");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        Plugin.Log.LogInfo($"[Audit] готово: {path} (оружия {checkedItems}, с эффектом {withVfx}, " +
            $"плохих {bad}, максимум {maxSystems} у {worst})");
    }

    /// <summary>
    /// Returns the raw name token when no localization instance exists or when Localize throws.
    /// </summary>
    private static string Localize(string name)
    {
        try { return Localization.instance != null ? Localization.instance.Localize(name) : name; }
        catch { return name; }
    }
}
