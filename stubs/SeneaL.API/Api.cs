// Stand-in for the UI companion plug-in's API (no code of that plug-in; written from what
// src/SeneaLBridge.cs calls): keeps character tabs and HUD elements that the player can open, prints
// notices, and holds the theme's accent colour and body font.
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API (stand-in)", "2.0.0")]
    public sealed class SeneaLApiPlugin : BaseUnityPlugin
    {
        internal static SeneaLApiPlugin Instance;

        private void Awake() => Instance = this;

        internal void Report(string line) => Logger.LogInfo(line);
    }

    public enum NoticeKind { Info, Success, Warning, Error }

    public enum ThemeColor { Accent, Text, Background }

    public enum ThemeFont { Body, Title }

    public static class Api
    {
        private static readonly HashSet<string> Features = new() { "notices", "tabs", "theme", "hud" };

        public static string Version => "2.0.0";

        public static bool Has(string feature) => Features.Contains(feature);
    }

    public sealed class CharacterTab
    {
        public string Owner;
        public string Id;
        public Func<string> Title;
        public Action Open;
        public string IconName;
        public int Order;
        public Func<string> Tip;
        public Func<bool> Active;
    }

    public static class CharacterTabs
    {
        public static List<CharacterTab> All { get; } = new();

        public static CharacterTab Add(string owner, string id, Func<string> title, Action open)
        {
            var tab = new CharacterTab { Owner = owner, Id = id, Title = title, Open = open };
            All.Add(tab);
            return tab;
        }

        /// <summary>The player picks the tab on the character screen.</summary>
        public static bool Open(string id)
        {
            CharacterTab tab = All.Find(t => t.Id == id);
            tab?.Open();
            return tab != null;
        }
    }

    public sealed class HudElement
    {
        public string Owner;
        public string Id;
        public string Title;
        public RectTransform Root;

        public bool Alive => Root != null;
    }

    public static class HudElements
    {
        public static List<HudElement> All { get; } = new();

        public static HudElement Add(string owner, string id, string title, RectTransform root)
        {
            var element = new HudElement { Owner = owner, Id = id, Title = title, Root = root };
            All.Add(element);
            return element;
        }

        /// <summary>The player presses the element on the HUD bar.</summary>
        public static bool Press(string id)
        {
            HudElement element = All.Find(e => e.Id == id && e.Alive);
            UnityEngine.UI.Button button = element?.Root.GetComponent<UnityEngine.UI.Button>();
            button?.onClick.Invoke();
            return button != null;
        }
    }

    public static class Notices
    {
        public static List<string> Shown { get; } = new();

        public static void Show(string text, NoticeKind kind, float seconds, Sprite icon, bool sound)
        {
            Shown.Add(text);
            SeneaLApiPlugin.Instance?.Report($"notice ({kind}): {text}");
        }
    }

    public static class Themes
    {
        public static Color Accent = new Color(0.36f, 0.78f, 0.92f);
        public static TMP_FontAsset BodyFont = new TMP_FontAsset { name = "SeneaL Body SDF" };

        public static bool TryColor(ThemeColor which, ref Color color)
        {
            if (which != ThemeColor.Accent) return false;
            color = Accent;
            return true;
        }

        public static TMP_FontAsset Font(ThemeFont which) => which == ThemeFont.Body ? BodyFont : null;
    }
}
