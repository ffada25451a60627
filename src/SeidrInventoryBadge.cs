/*
 * A component on inventory cells that shows the item's enchant level as a small coloured +N label.
 * Set builds the label on first use. It hides the label for an empty cell, a level of 0 or less,
 * or a label without a font. Otherwise it shows the level in the colour that SeidrName.ColorOf
 * gives.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeidrEnchanting;

/// <summary>
/// Значок уровня зачарования «+N» внизу ячейки инвентаря.
/// </summary>
public sealed class SeidrInventoryBadge : MonoBehaviour
{
    private TMP_Text _label;

    public void Set(ItemDrop.ItemData item)
    {
        EnsureLabel();
        if (_label == null) return;
        if (item == null)
        {
            _label.text = "";
            _label.gameObject.SetActive(false);
            return;
        }

        SeidrData data = SeidrData.Load(item, false);
        // Without a font the text cannot render, so the label stays hidden.
        if (data.Level <= 0 || _label.font == null)
        {
            _label.text = "";
            _label.gameObject.SetActive(false);
            return;
        }

        _label.gameObject.SetActive(true);
        _label.text = "+" + data.Level.ToString();
        // If the colour string does not parse, the previous colour stays, which at first is the
        // gold default set in EnsureLabel.
        if (ColorUtility.TryParseHtmlString(SeidrName.ColorOf(data.Level), out Color color))
        {
            _label.color = color;
        }
    }

    private void EnsureLabel()
    {
        if (_label != null) return;

        GameObject holder = new GameObject("SeidrBadge", typeof(RectTransform));
        holder.transform.SetParent(transform, false);
        _label = holder.AddComponent<TextMeshProUGUI>();
        _label.raycastTarget = false;
        _label.fontSize = 11f;
        _label.fontStyle = FontStyles.Bold;
        _label.alignment = TextAlignmentOptions.Center;
        _label.enableWordWrapping = false;
        _label.color = new Color(0.95f, 0.8f, 0.42f, 1f);

        // Шрифт берём у подписи качества ячейки, иначе — любой доступный
        InventoryElement element = GetComponent<InventoryElement>();
        TMP_FontAsset font = element != null && element.m_quality != null ? element.m_quality.font : null;
        if (font == null) font = TMP_Settings.defaultFontAsset;
        if (font == null)
        {
            foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (candidate != null)
                {
                    font = candidate;
                    break;
                }
            }
        }
        // If no font is found, the label object is deactivated, and Set keeps it hidden
        // afterwards.
        if (font != null) _label.font = font;
        else _label.gameObject.SetActive(false);

        Shadow shadow = holder.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
        shadow.effectDistance = new Vector2(1f, -1f);

        RectTransform rect = _label.rectTransform;
        // The label is anchored at the bottom centre of the cell, raised 8 units, in a 64 by 14
        // box.
        rect.anchorMin = new Vector2(0.5f, 0f);
        rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 8f);
        rect.sizeDelta = new Vector2(64f, 14f);
    }
}
