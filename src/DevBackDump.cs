/*
 * Writes a text report on how a two-handed weapon sits on the local player's back. Run polls for
 * up to 120 real seconds until a player, its inventory and ZNetScene exist, waits three more
 * seconds, then fills one shared StringBuilder in a fixed order: matching skeleton nodes, the back
 * placement experiment, the back slots and the inventory. The experiment comes before the slot
 * dump because it writes the hidden right item and triggers the back instance that the slot dump
 * then reads. The text goes to back-dump.txt under BepInEx/SeidrShots as UTF-8 without a
 * byte-order mark.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeidrEnchanting;

/// <summary>
/// Диагностика для точной посадки оружия на спину: печатает узлы скелета игрока,
/// состояние ванильных слотов за спиной, плюс содержимое хотбара.
/// Результат — BepInEx/SeidrShots/back-dump.txt.
/// </summary>
internal static class DevBackDump
{
    /// <summary>
    /// Recomputed on each access from the BepInEx root; DevBackShot writes to the same folder.
    /// </summary>
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

    /// <summary>
    /// Private game fields reached by reflection. AccessTools.Field returns null for a field it
    /// cannot find, and each use below goes through a null-conditional call or a null check, so a
    /// missing field falls back to null, "?", (-1,-1) or false.
    /// </summary>
    private static readonly FieldInfo RightBackInstance = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
    private static readonly FieldInfo LeftBackInstance = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
    private static readonly FieldInfo HiddenRight = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
    private static readonly FieldInfo HiddenLeft = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
    private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    private static readonly FieldInfo GridPos = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
    private static readonly FieldInfo Equipped = AccessTools.Field(typeof(ItemDrop.ItemData), "m_equipped");
    private static readonly FieldInfo Width = AccessTools.Field(typeof(Inventory), "m_width");

    public static IEnumerator Run()
    {
        // Real time keeps the waits running when the game's time scale is zero; the player is
        // re-read on each pass because it may not exist yet.
        float deadline = Time.realtimeSinceStartup + 120f;
        Player player = Player.m_localPlayer;
        while (Time.realtimeSinceStartup < deadline)
        {
            player = Player.m_localPlayer;
            if (player != null && player.GetInventory() != null && ZNetScene.instance != null) break;
            yield return new WaitForSecondsRealtime(0.5f);
        }
        if (player == null)
        {
            Plugin.Log.LogWarning("[Back] нет локального игрока");
            yield break;
        }

        yield return new WaitForSecondsRealtime(3f);
        var sb = new StringBuilder();
        DumpHierarchy(player, sb);
        // Yielding the nested enumerator runs PutOnBack to its end inside this coroutine,
        // including its 1.5-second wait, so the slot dump below sees the state it changed.
        yield return PutOnBack(player, sb);
        DumpBackSlots(player, sb);
        DumpInventory(player, sb);
        Directory.CreateDirectory(OutDir);
        string file = Path.Combine(OutDir, "back-dump.txt");
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        Plugin.Log.LogInfo("[Back] готово: " + file);
    }

    /// <summary>
    /// Puts the first two-handed weapon found into the player's hidden right slot, asks
    /// VisEquipment to show it on the right of the back, then records the spawned instance's
    /// transform. Every early exit still appends a blank line to keep the next section separated.
    /// </summary>
    private static IEnumerator PutOnBack(Player player, StringBuilder sb)
    {
        sb.AppendLine("== Эксперимент: оружие на спине ==");
        Inventory inv = player.GetInventory();
        if (inv == null) { sb.AppendLine("  пропущено: нет инвентаря"); sb.AppendLine(); yield break; }

        // Ищем двуручное оружие в инвентаре.
        ItemDrop.ItemData sword = null;
        var items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            {
                sword = it; break;
            }
        }
        if (sword == null) { sb.AppendLine("  пропущено: нет двуручного оружия в инвентаре"); sb.AppendLine(); yield break; }

        // The item goes into m_hiddenRightItem by reflection, and the back model is requested by
        // the stable hash of the drop prefab's name plus the item's quality.
        HiddenRight?.SetValue(player, sword);
        VisEquipment vis = player.GetComponent<VisEquipment>();
        if (vis != null && sword.m_dropPrefab != null)
            vis.SetRightBackItem(sword.m_dropPrefab.name.GetStableHashCode(), sword.m_quality);
        yield return new WaitForSecondsRealtime(1.5f);

        // The instance is read from VisEquipment's private field only after the 1.5-second wait;
        // null there ends the section with a note.
        GameObject inst = RightBackInstance?.GetValue(vis) as GameObject;
        if (inst == null) { sb.AppendLine("  инстанс на спине не появился"); sb.AppendLine(); yield break; }
        Transform t = inst.transform;
        Transform anchor = FindBackAnchor(player, t);
        sb.AppendLine("  инстанс=" + inst.name);
        sb.AppendLine("  parent=" + NodePath(t.parent));
        sb.AppendLine("  localPos=" + Fmt(t.localPosition) + " localRot=" + Fmt(t.localEulerAngles) + " localScale=" + Fmt(t.localScale));
        sb.AppendLine("  worldPos=" + Fmt(t.position) + " worldRot=" + Fmt(t.eulerAngles) + " lossyScale=" + Fmt(t.lossyScale));
        sb.AppendLine("  anchor=" + NodePath(anchor));
        if (anchor != null)
        {
            // Expresses the instance's world pose in the anchor's space: InverseTransformPoint
            // gives the position offset, Inverse(anchor.rotation) * t.rotation the relative
            // rotation, and Divide the per-axis ratio of world scales.
            Vector3 localPos = anchor.InverseTransformPoint(t.position);
            Quaternion localRot = Quaternion.Inverse(anchor.rotation) * t.rotation;
            Vector3 relScale = Divide(t.lossyScale, anchor.lossyScale);
            sb.AppendLine("  relative pos=" + Fmt(localPos) + " rot=" + Fmt(localRot.eulerAngles) + " scale=" + Fmt(relScale));
        }
        // Дополнительно: какие дети есть у самого инстанса
        var children = inst.GetComponentsInChildren<Transform>(true);
        // At most 12 entries; GetComponentsInChildren also returns the instance's own transform,
        // so child[0] is the root.
        for (int i = 0; i < children.Length && i < 12; i++)
            sb.AppendLine("    child[" + i + "] " + NodePath(children[i]) + " | lp=" + Fmt(children[i].localPosition) +
                          " ls=" + Fmt(children[i].localScale));
        sb.AppendLine();
    }

    /// <summary>
    /// Returns the first transform under the player, inactive ones included, named "Back…_attach"
    /// (case-sensitive) that is the item or one of its ancestors, as IsChildOf is true for a
    /// transform itself; null when none matches.
    /// </summary>
    private static Transform FindBackAnchor(Player player, Transform item)
    {
        Transform[] all = player.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name.EndsWith("_attach", System.StringComparison.Ordinal) &&
                all[i].name.StartsWith("Back", System.StringComparison.Ordinal) &&
                item.IsChildOf(all[i]))
                return all[i];
        }
        return null;
    }

    /// <summary>
    /// Per-axis a / b, where an axis with b approximately zero yields 1 instead of infinity or NaN;
    /// e.g. a = (2,3,4), b = (1,0,2) gives (2,1,2).
    /// </summary>
    private static Vector3 Divide(Vector3 a, Vector3 b)
    {
        return new Vector3(
            Mathf.Approximately(b.x, 0f) ? 1f : a.x / b.x,
            Mathf.Approximately(b.y, 0f) ? 1f : a.y / b.y,
            Mathf.Approximately(b.z, 0f) ? 1f : a.z / b.z);
    }

    private static void DumpHierarchy(Player player, StringBuilder sb)
    {
        sb.AppendLine("== Узлы скелета: attach / back / visual ==");
        // Только веточки с подходящим именем — полный дамп скелета гигантский.
        Transform[] all = player.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            string name = all[i].name;
            if (name.IndexOf("attach", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("back", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("visual", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Armature", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Spine", System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            sb.AppendLine("  " + NodePath(all[i]) + " | lp=" + Fmt(all[i].localPosition) + " | world=" + Fmt(all[i].position));
        }
        sb.AppendLine();
    }

    private static void DumpBackSlots(Player player, StringBuilder sb)
    {
        sb.AppendLine("== Ванильные слоты за спиной ==");
        // Read after PutOnBack, so hiddenR shows whatever it wrote; Name prints "null" both for an
        // empty slot and for a missing field.
        object rightItem = Get(player, RightItem);
        object leftItem = Get(player, LeftItem);
        object hiddenRight = Get(player, HiddenRight);
        object hiddenLeft = Get(player, HiddenLeft);
        sb.AppendLine("  rightItem  = " + Name(rightItem));
        sb.AppendLine("  leftItem   = " + Name(leftItem));
        sb.AppendLine("  hiddenR    = " + Name(hiddenRight));
        sb.AppendLine("  hiddenL    = " + Name(hiddenLeft));

        VisEquipment vis = player.GetComponent<VisEquipment>();
        if (vis == null)
        {
            sb.AppendLine("  VisEquipment нет");
            sb.AppendLine();
            return;
        }

        DumpInstance("right", RightBackInstance?.GetValue(vis) as GameObject, sb);
        DumpInstance("left", LeftBackInstance?.GetValue(vis) as GameObject, sb);
        sb.AppendLine();
    }

    private static void DumpInstance(string tag, GameObject go, StringBuilder sb)
    {
        if (go == null)
        {
            sb.AppendLine("  back[" + tag + "] = null");
            return;
        }

        Transform t = go.transform;
        sb.AppendLine("  back[" + tag + "] = " + go.name +
                   " | parent=" + NodePath(t.parent) +
                   " | lp=" + Fmt(t.localPosition) +
                   " | lr=" + Fmt(t.localEulerAngles) +
                   " | ls=" + Fmt(t.localScale));
    }

    private static void DumpInventory(Player player, StringBuilder sb)
    {
        Inventory inv = player.GetInventory();
        if (inv == null) { sb.AppendLine("== Инвентарь недоступен =="); return; }

        sb.AppendLine("== Хотбар ==");
        sb.AppendLine("  width=" + ((Width != null) ? Width.GetValue(inv)?.ToString() : "?"));
        sb.AppendLine("  items=" + inv.GetAllItems().Count);
        var all = inv.GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            var it = all[i];
            // Index i counts every GetAllItems entry, so skipped null entries leave gaps in the
            // printed indices.
            if (it == null) continue;
            // When a reflected field is missing, grid falls back to (-1,-1) and equipped to false.
            Vector2i grid = (GridPos != null) ? (Vector2i)GridPos.GetValue(it) : new Vector2i(-1, -1);
            bool eq = Equipped != null && (bool)Equipped.GetValue(it);
            sb.AppendLine($"  [{i}] grid=({grid.x},{grid.y}) equipped={eq} " +
                       $"| {it.m_shared.m_name} | type={it.m_shared.m_itemType} " +
                       $"| skill={it.m_shared.m_skillType} | q={it.m_quality} " +
                       "| prefab=" + ((it.m_dropPrefab != null) ? it.m_dropPrefab.name : "null"));
        }
        sb.AppendLine();
    }

    private static object Get(Player player, FieldInfo field)
    {
        return field?.GetValue(player);
    }

    private static string Name(object item)
    {
        var data = item as ItemDrop.ItemData;
        return data == null ? "null" : data.m_shared.m_name;
    }

    /// <summary>
    /// Walks from t up through its parents, collecting at most 24 names, then reverses them so the
    /// path reads root first; e.g. Spine under Armature under Player gives "Player/Armature/Spine".
    /// </summary>
    private static string NodePath(Transform t)
    {
        if (t == null) return "null";
        var parts = new System.Collections.Generic.List<string>();
        Transform cur = t;
        int guard = 0;
        while (cur != null && guard++ < 24)
        {
            parts.Add(cur.name);
            cur = cur.parent;
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Three decimals per axis in the current culture, e.g. (1.23456, 0, -2) gives
    /// "(1.235,0.000,-2.000)" where the decimal separator is a point.
    /// </summary>
    private static string Fmt(Vector3 v)
    {
        return $"({v.x:F3},{v.y:F3},{v.z:F3})";
    }
}
