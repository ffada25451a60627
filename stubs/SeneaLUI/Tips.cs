// Stand-in for the UI companion plug-in's item tooltip (no code of that plug-in; written from what
// src/SeneaLBridge.cs reflects on): builds a tooltip whose title is the item's localised name.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI (stand-in)", "2.0.0")]
    [BepInDependency("seneaL.valheim.api")]
    public sealed class SeneaLUiPlugin : BaseUnityPlugin
    {
    }
}

namespace SeneaLUI.Components
{
    public sealed class Tip
    {
        public string Title;
        public Color? TitleColor;
        public string Body;
    }
}

namespace SeneaLUI.Inv
{
    public static class Tips
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Components.Tip ForItem(ItemDrop.ItemData item)
        {
            string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            return new Components.Tip { Title = name, Body = item.GetTooltip() };
        }
    }
}
