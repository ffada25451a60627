/*
 * Drops scrolls, blessed scrolls and runic dust when a non-player creature dies, and keeps the
 * mod's items working as network objects. LootPatch rolls drops on the owning peer and passes each
 * item to ItemDrop.DropItem. There DropActivatePatch supplies a missing drop prefab before the
 * call and activates and saves the mod's objects after it. The registration patches add the items
 * again whenever ObjectDB or ZNetScene is built, and ZNetSceneCreateObjectPatch instantiates the
 * mod's networked objects from their ZDO. NetConfigPatch sends the server's drop settings to each
 * joining peer, and Settings prefers those values on clients.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Выпадение свитков и пыли из монстров.
    /// Гейт убийства: попадание игрока (Character.m_lastHit) или attacker из ZDO.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class LootPatch
    {
        private static readonly FieldInfo LastHitField = AccessTools.Field(typeof(Character), "m_lastHit");
        /// <summary>
        /// Key of the attackers entry read from the creature's ZDO.
        /// </summary>
        private static readonly int AttackersHash = ZDOVars.s_attackers;

        private static void Postfix(Character __instance)
        {
            if (__instance == null || __instance is Player)
                return;

            // Only the owner of a networked creature rolls drops, so peers that also see the death
            // do not drop items twice.
            if (__instance.GetComponent<ZNetView>() is { } znv && znv.IsValid() && !znv.IsOwner())
                return;

            if (!Settings.DropsEnabled)
                return;

            // The kill counts if the last hit came from a player. Otherwise the ZDO attackers
            // count must be above 0.
            bool killed = LastHitField?.GetValue(__instance) is HitData hit && hit.GetAttacker() is Player;
            if (!killed && __instance.GetComponent<ZNetView>() is { } znvA && znvA.IsValid())
            {
                var zdo = znvA.GetZDO();
                killed = zdo != null && zdo.GetInt(AttackersHash, 0) > 0;
            }

            if (!killed)
                return;

            // The tier comes from the biome at the creature's x and z position.
            ScrollTier tier = Scrolls.ForBiome(
                WorldGenerator.instance.GetBiome(__instance.transform.position.x, __instance.transform.position.z, 0.02f));

            if (__instance.m_boss)
            {
                // Random.Range with int arguments excludes the upper bound: bosses drop 2–3
                // scrolls and 5–9 dust, and a blessed scroll 75% of the time.
                DropScroll(__instance, tier, 2 + Random.Range(0, 2));
                DropDust(__instance, 5 + Random.Range(0, 5));
                if (Random.Range(0f, 100f) < 75f)
                    DropBlessed(__instance, tier, 1);
                return;
            }

            int worldLevel = Mathf.Max(0, global::Game.m_worldLevel);
            // With multiplier 1 and world level 2 the scroll chance is 6 + 1 = 7%; negative world
            // levels count as 0.
            float scrollChance = 6f * Settings.DropMultiplier + worldLevel * 0.5f;
            if (Random.Range(0f, 100f) < scrollChance)
                DropScroll(__instance, tier, 1);

            // Dust chance rises 2 points per tier step above the first enum value: 10%, 12%, 14%,
            // and so on.
            if (Random.Range(0f, 100f) < 10f + (int)tier * 2f)
                DropDust(__instance, 1 + Random.Range(0, 3));

            // Blessed scrolls drop only from creatures of level 2 or higher, at 3% plus 1.5 points
            // per tier step.
            if (__instance.GetLevel() >= 2 && Random.Range(0f, 100f) < 3f + (int)tier * 1.5f)
                DropBlessed(__instance, tier, 1);
        }

        private static void DropScroll(Character character, ScrollTier tier, int count)
        {
            DropScroll(character, new ScrollInfo(tier, false), count);
        }

        private static void DropBlessed(Character character, ScrollTier tier, int count)
        {
            DropScroll(character, new ScrollInfo(tier, true), count);
        }

        private static void DropScroll(Character character, ScrollInfo info, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each scroll is made and dropped separately; a failed MakeScroll skips that one
                // scroll.
                var item = ItemFactory.MakeScroll(info);
                if (item != null)
                    DropItem(character, item, 1);
            }
        }

        private static void DropDust(Character character, int amount)
        {
            var item = ItemFactory.MakeDust();
            if (item == null)
                return;
            // Dust drops as one stack of the full amount.
            item.m_stack = amount;
            DropItem(character, item, amount);
        }

        private static void DropItem(Character character, ItemDrop.ItemData data, int amount)
        {
            if (data == null)
                return;

            // Items appear 0.6 units above the creature's position.
            Vector3 pos = character.transform.position + Vector3.up * 0.6f;
            ItemDrop.DropItem(data, amount, pos, Quaternion.identity);
        }
    }

    /// <summary>
    /// Гарантирует корректную активацию выбрасываемых предметов.
    ///
    /// Префикс связывает дроп с префабом из ObjectDB, когда есть совпадение (иначе выброс
    /// отменяется), а постфикс дополнительно активирует объект и включает автоподбор.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class DropActivatePatch
    {
        private static readonly MethodInfo SaveMethod =
            AccessTools.Method(typeof(ItemDrop), "Save");

        private static bool Prefix(ItemDrop.ItemData item, ref ItemDrop __result)
        {
            if (item == null)
                return true;

            // Items that already have a drop prefab pass through untouched.
            if (item.m_dropPrefab != null)
                return true;

            ObjectDB db = ObjectDB.instance;
            GameObject prefab = null;
            if (db != null && item.m_shared != null)
            {
                // The lookup tries the shared data first, then the item's name.
                prefab = db.GetItemPrefab(item.m_shared);
                if (prefab == null)
                    prefab = db.GetItemPrefab(item.m_shared.m_name);
            }

            if (prefab != null)
            {
                item.m_dropPrefab = prefab;
                return true;
            }

            Plugin.Log.LogWarning("DropItem: у предмета " + (item.m_shared?.m_name ?? "?") +
                " нет префаба — выброс отменён.");
            // Returning false skips the original DropItem, and its caller receives null.
            __result = null;
            return false;
        }

        private static void Postfix(ItemDrop __result)
        {
            if (__result == null)
                return;

            GameObject go = __result.gameObject;
            // Мод выбрасывает только свои предметы; чужие дропы не трогаем.
            if (go.name == null || !go.name.StartsWith("Seidr", System.StringComparison.Ordinal))
                return;

            if (!go.activeSelf)
                go.SetActive(true);

            int itemLayer = LayerMask.NameToLayer("item");
            // The item goes on the layer named "item" when that layer exists.
            if (itemLayer >= 0)
                go.layer = itemLayer;

            ItemDrop drop = __result;
            if (drop.m_itemData != null)
            {
                drop.m_autoPickup = true;

                // A missing drop prefab is filled in from the spawned object's prefab name.
                if (drop.m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
                {
                    string name = Utils.GetPrefabName(go);
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab != null)
                        drop.m_itemData.m_dropPrefab = prefab;
                }
            }

            var netView = go.GetComponent<ZNetView>();
            if (netView == null)
            {
                // A net view is added when the object lacks one; an invalid one stops the
                // post-processing before Save.
                netView = go.AddComponent<ZNetView>();
                Plugin.Log.LogWarning("Выпавшему предмету " + go.name + " добавлен ZNetView.");
            }

            if (netView == null || !netView.IsValid())
            {
                Plugin.Log.LogWarning("У выпавшего предмета " + go.name + " нет валидного ZNetView — подбор может не работать.");
                return;
            }

            // ItemDrop.Save is private and is called through reflection; it is skipped when the
            // method lookup returned null.
            SaveMethod?.Invoke(drop, null);
        }
    }

    /// <summary>
    /// Registers the mod's items whenever ObjectDB is created/copied.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            ItemFactory.RegisterAll(__instance);
        }
    }

    /// <summary>
    /// Copying another ObjectDB replaces its item lists, so the mod's items are registered again.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDbCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            ItemFactory.RegisterAll(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            ItemFactory.RegisterNetwork(__instance);
        }
    }

    /// <summary>
    /// Network instantiate for the mod's prefabs: the object is instantiated with the ZDO handed
    /// over via ZNetView.m_initZDO, as vanilla CreateObject does, and destroyed if the ZDO
    /// was not accepted.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class ZNetSceneCreateObjectPatch
    {
        private static bool Prefix(ZDO zdo, ref GameObject __result)
        {
            if (zdo == null)
                return true;

            int hash = zdo.GetPrefab();
            // Only prefabs known to ZNetScene whose names start with "Seidr" take this path; all
            // others go through the original method.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;

            if (prefab == null || !prefab.name.StartsWith("Seidr", System.StringComparison.Ordinal))
                return true;

            // With these statics set, the new ZNetView takes this ZDO in its Awake and clears
            // m_initZDO.
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;

            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            go.SetActive(true);

            // A ZDO still stored here means no net view took it, and the object is destroyed.
            bool accepted = ZNetView.m_initZDO == null;
            // The statics are reset in both cases, so later instantiations do not pick up this
            // ZDO.
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;

            if (!accepted)
            {
                Plugin.Log.LogWarning($"ZNetScene: ZDO {zdo.m_uid} не принят объектом {prefab.name}.");
                Object.Destroy(go);
                __result = null;
                return false;
            }

            __result = go;
            // Returning false skips the original CreateObject for these prefabs, which are already
            // created here.
            return false;
        }
    }

    /// <summary>
    /// Пробрасывает серверные множители шанса/включения на клиента (RPC).
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class NetConfigPatch
    {
        private const string RpcName = "SeidrEnchanting_NetConfig";
        private static ZRoutedRpc _registered;

        private static void Postfix(ZNet __instance)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            // The handler is registered once per ZRoutedRpc instance, so a new session registers
            // again while repeated Awakes in one session do not.
            if (_registered != rpc)
            {
                _registered = rpc;
                rpc.Register<float, bool>(RpcName, (long sender, float multiplier, bool enabled) =>
                {
                    // Values coming from any peer other than the server are ignored.
                    if (sender != rpc.GetServerPeerID())
                        return;
                    Settings.RemoteDropChance = multiplier;
                    // Stored as 1 or 0, so -1 still means nothing has arrived.
                    Settings.RemoteDropsEnabled = enabled ? 1 : 0;
                });
            }

            if (!__instance.IsServer())
                return;

            // The server sends its own config values to each peer as it connects.
            rpc.m_onNewPeer += peer =>
            {
                rpc.InvokeRoutedRPC(peer, RpcName,
                    Settings.DropChanceMultiplier.Value,
                    Settings.EnableScrollDrops.Value);
            };
        }
    }
}
