// Stand-in for the game's HUD, inventory screen and grid, tooltips, messages and localisation (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Localization
{
    public static Localization instance = new Localization();

    public string m_language = "English";

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// In this stub the icon, showAmount and center arguments are ignored. The message only goes to
    /// m_messages and the console, whereas the game's MessageHud shows it on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmount = false, bool center = false)
    {
        string line = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        m_messages.Add(line);
        System.Console.WriteLine("[" + type + "] " + line);
    }
}

public partial class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;

    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        if (m_tooltip == null)
        {
            m_tooltip = new GameObject("Tooltip");
            Text("Topic");
            Text("Text");
        }
        m_tooltip.transform.Find("Topic").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        m_tooltip.transform.Find("Text").GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }

    public static string GetShownText()
    {
        if (m_tooltip == null) return "";
        return m_tooltip.transform.Find("Topic").GetComponent<TMP_Text>().text + "\n" + m_tooltip.transform.Find("Text").GetComponent<TMP_Text>().text;
    }

    private static void Text(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(m_tooltip.transform, false);
        go.AddComponent<TextMeshProUGUI>();
    }
}

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public UITooltip m_tooltip;
}

public partial class InventoryGrid : MonoBehaviour
{
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public List<InventoryElement> GetElements() => m_elements;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) m_elements.Add(CreateElement(x, y));
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.sprite = item?.GetIcon();
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            CreateItemTooltip(item, element.m_tooltip);
        }
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item == null) tooltip.Set("", "");
        else tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel, -1, false));
    }

    private InventoryElement CreateElement(int x, int y)
    {
        GameObject go = new GameObject("Element " + x + "," + y);
        go.transform.SetParent(transform, false);
        InventoryElement element = go.AddComponent<InventoryElement>();
        element.Position = new Vector2i(x, y);
        element.m_icon = go.AddComponent<Image>();
        element.m_amount = Label(go, "amount");
        element.m_quality = Label(go, "quality");
        element.m_tooltip = go.AddComponent<UITooltip>();
        return element;
    }

    private static TMP_Text Label(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;

    private bool m_visible;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_playerGrid == null)
        {
            GameObject go = new GameObject("PlayerGrid");
            go.transform.SetParent(transform, false);
            m_playerGrid = go.AddComponent<InventoryGrid>();
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The container and activeGroup arguments are ignored here, so only the local player's grid is
    /// refreshed. The game's InventoryGui also opens the given container's inventory.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        UpdateInventory();
    }

    public void UpdateInventory()
    {
        if (Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }

    public void SetupCrafting(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        if (m_craftRecipe.m_craftingStation != null && m_craftRecipe.m_craftingStation.m_level < m_craftRecipe.m_minStationLevel) return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null && (!inventory.ContainsItem(m_craftUpgradeItem) || quality > m_craftUpgradeItem.m_shared.m_maxQuality)) return;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req.m_resItem != null && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        Vector2i position = new Vector2i(-1, -1);
        int variant = 0;
        if (m_craftUpgradeItem != null)
        {
            position = m_craftUpgradeItem.m_gridPos;
            variant = m_craftUpgradeItem.m_variant;
            player.UnequipItem(m_craftUpgradeItem);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        string prefabName = Utils.GetPrefabName(m_craftRecipe.m_item.gameObject);
        inventory.AddItem(prefabName, m_craftRecipe.m_amount, quality, variant, player.GetPlayerID(), player.GetPlayerName(), position, false, true, false);
        m_craftUpgradeItem = null;
    }
}
