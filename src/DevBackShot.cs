/*
 * Stages and renders one picture of the local player's back. Run waits up to 120 real seconds for
 * a player, its inventory and ZNetScene, fixes the time of day and forces the "Clear" environment,
 * equips an affixed bronze sword and adds six more weapons, some with affixes. After two seconds
 * it logs which SeidrBack_0 to SeidrBack_5 nodes exist and calls SeidrBackItems.DebugDump; one
 * second later Shoot renders the scene from a temporary camera behind the player into
 * back_items.png in the SeidrShots folder.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeidrEnchanting;

/// <summary>
/// Проверка отрисовки предметов за спиной: надевает на игрока оружие, кладёт
/// несколько предметов в инвентарь и делает снимок со спины.
/// </summary>
internal static class DevBackShot
{
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");
    private const int Size = 640;

    private static readonly string[] Prefabs =
    {
        "SwordIron", "AxeBronze", "BowHuntsman", "AtgeirBronze", "MaceBronze", "KnifeFlint"
    };

    public static IEnumerator Run()
    {
        Directory.CreateDirectory(OutDir);   // при первом запуске папки может не быть
        Player player = Player.m_localPlayer;
        // Ждём, пока мир реально прогрузится: есть персонаж, инвентарь и префабы.
        float deadline = Time.realtimeSinceStartup + 120f;
        while (Time.realtimeSinceStartup < deadline)
        {
            player = Player.m_localPlayer;
            if (player != null && player.GetInventory() != null && ZNetScene.instance != null) break;
            yield return new WaitForSecondsRealtime(0.5f);
        }
        if (player == null)
        {
            Plugin.Log.LogWarning("[BackShot] нет локального игрока");
            yield break;
        }

        // День ясный — иначе контуры тонут в тумане/закате.
        if (EnvMan.instance != null)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
        }

        ItemDrop.ItemData sword = Make("SwordBronze", 12, "hellfire_burn");
        // EnsureAdd runs before EquipItem so the sword is already in the inventory when it is
        // equipped.
        if (sword != null) { EnsureAdd(player, sword); player.EquipItem(sword, true); }

        for (int i = 0; i < Prefabs.Length; i++)
        {
            // Item i gets level 4 + 2i and, for even i, the frostbite_strike affix: i = 0 gives
            // level 4 with the affix, while i = 1 has no affix, so Make never stores its level 6.
            ItemDrop.ItemData item = Make(Prefabs[i], 4 + i * 2, i % 2 == 0 ? "frostbite_strike" : null);
            if (item != null) EnsureAdd(player, item);
        }

        yield return new WaitForSecondsRealtime(2f);
        int shown = LogState(player);
        SeidrBackItems.DebugDump(player);
        yield return new WaitForSecondsRealtime(1f);
        Shoot(player, "back_items");
        Plugin.Log.LogInfo($"[BackShot] готово: показано {shown}");
    }

    private static int LogState(Player player)
    {
        int shown = 0;
        // Captures every transform under the player once, inactive ones included, then searches it
        // for the exact names SeidrBack_0 to SeidrBack_5; each hit is counted and logged.
        Transform[] all = player.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < 6; i++)
        {
            Transform t = null;
            for (int k = 0; k < all.Length; k++)
            {
                if (all[k] != null && all[k].name == "SeidrBack_" + i) { t = all[k]; break; }
            }
            if (t == null) continue;
            shown++;
            Plugin.Log.LogInfo("[BackShot] слот " + i + ": " + t.name +
                       " родитель=" + (t.parent != null ? t.parent.name : "null") +
                       " детей=" + t.childCount + " lp=" + t.localPosition + " lossy=" + t.lossyScale);
        }
        Plugin.Log.LogInfo("[BackShot] всего моделей на спине: " + shown);
        return shown;
    }

    /// <summary>Берём настоящий ItemData из префаба.</summary>
    private static ItemDrop.ItemData Make(string prefabName, int level, string affix)
    {
        ObjectDB odb = ObjectDB.instance;
        GameObject prefab = (odb != null) ? odb.GetItemPrefab(prefabName) : null;
        ItemDrop drop = (prefab != null) ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { Plugin.Log.LogWarning("[BackShot] нет префаба " + prefabName); return null; }

        // Клонируем настоящие данные префаба.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        // The clone is given its prefab link, quality 3, full durability from the shared data and
        // a stack of one.
        item.m_dropPrefab = prefab;
        item.m_quality = 3;
        item.m_durability = item.m_shared.m_maxDurability;
        item.m_stack = 1;
        if (affix != null)
        {
            // With an affix, a SeidrData at the given level holds it in slot 0 and is saved onto
            // the item; Affix gets 4 and 20f as passed.
            var data = new SeidrData { Level = level };
            data.Slots[0] = new Affix(affix, 4, 20f);
            data.Save(item);
        }
        return item;
    }

    private static bool EnsureAdd(Player player, ItemDrop.ItemData item)
    {
        Inventory inv = player.GetInventory();
        if (inv == null || item == null) return false;
        // AddItem's result is logged with the item count and free slots but not retried, so a full
        // inventory leaves later items out.
        bool added = inv.AddItem(item);
        Plugin.Log.LogInfo($"[BackShot] add {(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?")} -> {added}, " +
                           $"всего {inv.GetAllItems().Count}, свободно {inv.GetEmptySlots()}");
        return added;
    }

    private static void Shoot(Player player, string name)
    {
        Transform visual = player.transform.Find("Visual");
        // Aim point is 1.1 m above the Visual child, or the player root itself when Visual is
        // absent.
        Vector3 origin = visual != null ? visual.position + Vector3.up * 1.1f : player.transform.position;

        var camObj = new GameObject("SeidrBackCam");
        var cam = camObj.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 1f);
        cam.fieldOfView = 34f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 5000f;
        // Disabled so the camera draws only on the manual Render call below.
        cam.enabled = false;

        Vector3 forward = visual != null ? visual.forward : player.transform.forward;
        Vector3 back = -forward;
        // 4.6 m behind the character's facing and 0.5 m up, looking back at the aim point.
        camObj.transform.position = origin + back * 4.6f + Vector3.up * 0.5f;
        camObj.transform.LookAt(origin, Vector3.up);
        Plugin.Log.LogInfo($"[BackShot] камера: playerPos={player.transform.position} " +
                           $"visualPos={(visual != null ? visual.position : Vector3.zero)} " +
                           $"forward={forward} cam={camObj.transform.position}");

        NewLight(camObj.transform, new Color(1f, 0.94f, 0.84f), 1.6f, Quaternion.Euler(25, 165, 0));
        NewLight(camObj.transform, new Color(0.6f, 0.72f, 1f), 0.9f, Quaternion.Euler(-10, -40, 0));

        var rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
        RenderTexture prev = RenderTexture.active;
        cam.targetTexture = rt;
        cam.Render();
        // ReadPixels copies from RenderTexture.active, so rt is made active first; the previous
        // active texture is restored afterwards.
        RenderTexture.active = rt;
        var tex = new Texture2D(Size, Size, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        cam.targetTexture = null;

        string path = Path.Combine(OutDir, name + ".png");
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Plugin.Log.LogInfo("[BackShot] " + name + " -> " + path);
        Object.Destroy(tex);
        RenderTexture.ReleaseTemporary(rt);
        Object.Destroy(camObj);
    }

    /// <summary>
    /// World rotation is set after parenting, so the light takes the given angles whatever the
    /// camera's orientation; a directional light uses only its rotation.
    /// </summary>
    private static Light NewLight(Transform parent, Color color, float intensity, Quaternion rotation)
    {
        var go = new GameObject("SeidrBackLight");
        go.transform.SetParent(parent, false);
        go.transform.rotation = rotation;
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = color;
        l.intensity = intensity;
        return l;
    }
}
