/*
 * Handles network objects whose prefab names start with Seidr. The CreateObject prefix
 * instantiates such prefabs itself, handing over the ZDO through ZNetView's static init fields,
 * and destroys the instance if the ZDO was not taken. The ZNetScene.Awake postfix registers the
 * mod's items with the scene. The DropItem prefix gives a prefab-less item a resolved prefab or
 * cancels the drop; the postfix makes dropped Seidr objects active, pickable and saved to their
 * ZDO.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Объекты с префабами Seidr создаём из ZDO сами: экземпляр получает ZDO
/// через m_initZDO; если объект его не принял, экземпляр уничтожается.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject), new Type[] { typeof(ZDO) })]
internal static class ZNetSceneCreateObjectPatch
{
    private static bool Prefix(ZDO zdo, ref GameObject __result)
    {
        if (zdo == null) return true;
        int hash = zdo.GetPrefab();
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        // Returning true lets the game's own CreateObject handle every other prefab.
        if (prefab == null || !prefab.name.StartsWith("Seidr", StringComparison.Ordinal)) return true;

        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        go.SetActive(true);
        // A ZNetView that takes the ZDO clears m_initZDO while activating, so a value still set
        // means no view consumed it.
        bool accepted = ZNetView.m_initZDO == null;
        // Both static fields are reset before anything else is created, whatever the outcome.
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        if (!accepted)
        {
            Plugin.Log.LogWarning(
                $"ZNetScene: ZDO {zdo.m_uid} не принят объектом {prefab.name}.");
            UnityEngine.Object.Destroy(go);
            __result = null;
            return false;
        }
        __result = go;
        // Returning false skips the original method so the object is not created a second time.
        return false;
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ZNetSceneAwakePatch
{
    private static void Postfix(ZNetScene __instance)
    {
        ItemFactory.RegisterNetwork(__instance);
    }
}

/// <summary>
/// Выброс предметов Seidr: без префаба выброс отменяется, выпавший объект
/// делается активным и подбираемым.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
internal static class DropActivatePatch
{
    private static readonly MethodInfo SaveMethod =
        AccessTools.Method(typeof(ItemDrop), "Save");

    private static bool Prefix(ItemDrop.ItemData item, ref ItemDrop __result)
    {
        if (item == null) return true;
        // Items that already have a drop prefab take the normal drop path.
        if (item.m_dropPrefab != null) return true;

        GameObject prefab = ItemFactory.ResolvePrefab(item);
        if (prefab != null)
        {
            item.m_dropPrefab = prefab;
            return true;
        }

        // Без префаба предмет пропал бы: отменяем выброс и возвращаем его
        // в инвентарь локального игрока
        Plugin.Log.LogWarning(
            $"DropItem: у предмета {item.m_shared?.m_name ?? "?"} нет префаба — выброс отменён.");
        Player local = Player.m_localPlayer;
        if (local != null && local.GetInventory() is Inventory inv &&
            item.m_stack > 0 && !inv.ContainsItem(item)) inv.AddItem(item);
        __result = null;
        return false;
    }

    private static void Postfix(ItemDrop __result)
    {
        if (__result == null) return;
        GameObject go = __result.gameObject;
        // Only objects whose name starts with Seidr are changed.
        if (go.name == null || !go.name.StartsWith("Seidr", StringComparison.Ordinal)) return;

        if (!go.activeSelf) go.SetActive(true);

        int itemLayer = LayerMask.NameToLayer("item");
        // NameToLayer returns -1 for an unknown layer, in which case the current layer is kept.
        if (itemLayer >= 0) go.layer = itemLayer;

        ItemDrop drop = __result;
        if (drop.m_itemData != null)
        {
            drop.m_autoPickup = true;
            if (drop.m_itemData.m_dropPrefab == null)
                drop.m_itemData.m_dropPrefab = ItemFactory.ResolvePrefab(drop.m_itemData);
        }

        // Без ZNetView предмет нельзя подобрать
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null)
        {
            view = go.AddComponent<ZNetView>();
            Plugin.Log.LogWarning(
                $"Выпавшему предмету {go.name} добавлен ZNetView.");
        }
        // A newly added ZNetView can still be invalid, and in that case Save is skipped.
        if (view == null || !view.IsValid())
        {
            Plugin.Log.LogWarning(
                $"У выпавшего предмета {go.name} нет валидного ZNetView — подбор может не работать.");
            return;
        }

        // Записываем данные предмета в его ZDO
        SaveMethod?.Invoke(drop, null);
    }
}
