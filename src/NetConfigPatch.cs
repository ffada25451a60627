/*
 * On every ZNet.Awake, registers an RPC, once per ZRoutedRpc instance, that stores the server's
 * drop chance, blessed chance and drops flag in Settings. On the server it also adds a handler
 * that sends the local config values to each new peer.
 */
using HarmonyLib;

namespace SeidrEnchanting;

/// <summary>
/// Сервер рассылает шансы выпадения свитков и благословения каждому
/// новому пиру.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
internal static class NetConfigPatch
{
    private const string RpcName = "SeidrEnchanting_NetConfig3";
    private static ZRoutedRpc _registered;

    private static void Postfix(ZNet __instance)
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;

        // Comparing with the stored router avoids registering the same RPC twice on one instance.
        if (_registered != rpc)
        {
            _registered = rpc;
            rpc.Register<float, float, bool>(RpcName, (_, dropChance, blessedChance, enabled) =>
            {
                Settings.RemoteDropChance = dropChance;
                Settings.RemoteBlessedChance = blessedChance;
                Settings.RemoteDropsEnabled = enabled ? 1 : 0;
            });
        }

        if (!__instance.IsServer()) return;
        rpc.m_onNewPeer += (peer) =>
        {
            rpc.InvokeRoutedRPC(
                peer,
                RpcName,
                Settings.ScrollDropChance.Value,
                Settings.BlessedDropChance.Value,
                Settings.EnableScrollDrops.Value);
        };
    }
}
