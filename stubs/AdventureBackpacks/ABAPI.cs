// Stand-in for the backpack companion plug-in and its API (no code of that plug-in; written from what
// src/BackpackSupport.cs reflects on): an item is a backpack when its prefab name says so.
using BepInEx;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "Adventure Backpacks (stand-in)", "1.0.0")]
    public sealed class BackpacksPlugin : BaseUnityPlugin
    {
    }
}

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        public static bool IsLoaded() => true;

        public static bool IsBackpack(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            return prefab.Contains("Backpack");
        }
    }
}
