/*
 * Detects an optional backpack plugin by its plugin GUID and asks its API, through reflection,
 * whether an item is a backpack. The API type is found by name across the loaded assemblies, and
 * its IsLoaded and IsBackpack methods are looked up on the first read of Active; that outcome is
 * cached for the rest of the session. When no usable API is found, or any step fails, the result
 * is false and backpacks are handled as ordinary armor.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace SeidrEnchanting
{
    internal static class BackpackSupport
    {
        internal const string Guid = "vapok.mods.adventurebackpacks";

        private const string ApiTypeName = "AdventureBackpacks.API.ABAPI";

        private static bool _probed;
        private static bool _hasApi;
        private static MethodInfo _isLoaded;
        private static MethodInfo _isBackpack;

        internal static bool Present => Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>
        /// Presence and the BackpackIntegration setting are rechecked on every read, but the probe
        /// runs at most once.
        /// </summary>
        internal static bool Active
        {
            get
            {
                if (!Present || !Settings.BackpackIntegration)
                    return false;
                if (!_probed) Probe();
                return _hasApi;
            }
        }

        private static void Probe()
        {
            // Marked as probed before any work, so a probe that fails or finds nothing is not
            // repeated.
            _probed = true;
            try
            {
                var api = FindApiType();
                if (api == null)
                {
                    Plugin.Log.LogInfo($"[AB] present={Present}, API не найден — рюкзаки идут как обычная броня");
                    return;
                }

                _isLoaded = api.GetMethod("IsLoaded", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                _isBackpack = api.GetMethod("IsBackpack", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);

                _hasApi = false;
                // _hasApi becomes true only when both methods exist and IsLoaded returns true, so
                // _isBackpack is non-null whenever Active is true.
                if (_isLoaded != null && _isBackpack != null)
                {
                    object r = _isLoaded.Invoke(null, null);
                    if (r is bool b) _hasApi = b;
                }

                Plugin.Log.LogInfo(_hasApi
                    ? $"[AB] API {api.Assembly.GetName().Name}: backpack=true"
                    : $"[AB] present={Present}, API не активен — рюкзаки идут как обычная броня");
            }
            catch (Exception e)
            {
                _hasApi = false;
                Plugin.Log.LogInfo($"[AB] probe: {e.Message}");
            }
        }

        private static Type FindApiType()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(ApiTypeName, false);
                if (t != null)
                    return t;
            }
            return null;
        }

        internal static bool IsBackpack(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            // Only shoulder items reach the API; other item types return here without triggering
            // the probe, while an item without shared data goes on to the check.
            if (item.m_shared != null && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)
                return false;

            if (!Active)
                return false;

            try
            {
                object r = _isBackpack.Invoke(null, new object[] { item });
                return r is bool b && b;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"[AB] IsBackpack: {e.Message}");
                return false;
            }
        }
    }
}
