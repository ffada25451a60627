/*
 * Builds uGUI pieces from code and localizes item-name tokens. Rect makes a child RectTransform
 * without keeping world position, and Place and Stretch set its anchors. Panel, Label and Button
 * stack on Rect, with Button laying a centered, stretched Label over a Panel whose Image is its
 * click target. Font is asked again for every Label.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeidrEnchanting;

/// <summary>
/// Локализация имён предметов и мелкие строители uGUI для «Кузни».
/// </summary>
internal static class UiKit
{
    /// <summary>
    /// Fallback font cached after the first lookup; the companion UI's font is never stored here,
    /// so it is asked for on each call.
    /// </summary>
    private static TMP_FontAsset _font;

    internal static string Loc(string token)
    {
        // Null becomes an empty string and an empty token is returned as is, so callers never get
        // null back.
        if (string.IsNullOrEmpty(token)) return token ?? "";
        return Localization.instance != null ? Localization.instance.Localize(token) : token;
    }

    /// <summary>
    /// The companion UI's body font first, then the TextMeshPro default, then any loaded font.
    /// </summary>
    internal static TMP_FontAsset Font()
    {
        TMP_FontAsset themed = SeneaLBridge.TryBodyFont();
        if (themed != null) return themed;
        if (_font != null) return _font;
        _font = TMP_Settings.defaultFontAsset;
        // Searches every loaded TMP_FontAsset only when TextMeshPro has no default; if none is
        // found _font stays null and the search repeats on the next call.
        if (_font == null)
            foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (candidate != null) { _font = candidate; break; }
        return _font;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>Top-left anchored box: x to the right, y downwards from the parent's top edge.</summary>
    internal static void Place(RectTransform rect, float x, float y, float w, float h)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // Unity's y axis points up, so y is negated: Place(r, 10, 20, 100, 30) puts the box's
        // top-left corner 10 right of and 20 below the parent's top-left.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
    }

    internal static Image Panel(Transform parent, string name, Color color)
    {
        Image image = Rect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    internal static TMP_Text Label(Transform parent, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
    {
        TextMeshProUGUI label = Rect("Label", parent).gameObject.AddComponent<TextMeshProUGUI>();
        TMP_FontAsset font = Font();
        if (font != null) label.font = font;
        // Labels take no raycasts, so a click on a button's text reaches the Button's Image
        // underneath.
        label.raycastTarget = false;
        label.enableWordWrapping = true;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.text = text;
        return label;
    }

    /// <summary>A real uGUI button whose child label carries the text and whose onClick runs the work.</summary>
    internal static Button Button(Transform parent, string text, Color color, Action onClick)
    {
        Image image = Panel(parent, "Button", color);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (onClick != null) button.onClick.AddListener(() => onClick());
        TMP_Text label = Label(image.transform, text, 15f, new Color(0.96f, 0.92f, 0.82f), TextAlignmentOptions.Center);
        label.enableWordWrapping = false;
        Stretch(label.rectTransform);
        return button;
    }
}
