/*
 * Builds and runs the forge window, which has five tabs: enchanting items with scrolls, rerolling
 * and locking affixes, salvaging items and trophies, and summing worn bonuses. Awake creates the
 * fixed frame once, and every later change goes through Refresh, which rebuilds the item list and
 * the current tab from the local player's inventory and SeidrData. Drawing works as a cursor:
 * Line, Text and Btn write into whichever container _into points at, at height _y, so every
 * builder resets both before it starts. Two overlays, the reroll roulette (kind 1) and the trophy
 * picker (kind 2), reuse that cursor on a panel above the content. Update animates them and
 * redraws when the inventory Stamp changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeidrEnchanting
{
    /// <summary>
    /// «Кузня»: зачарование, перековка, аффиксы, разбор и сводка. Висит под HUD и скрыта до
    /// открытия; горячая клавиша (Settings.Hotkey) открывает и закрывает её.
    /// </summary>
    public sealed class ForgePanel : MonoBehaviour
    {
        /// <summary>
        /// Pixel sizes measured from the frame's top-left through UiKit.Place. The list starts at x
        /// 20 and is 290 wide, so it ends at 310 and leaves a 20-pixel gap before ContentX 330. The
        /// content then ends at 330 + 630 = 960, which leaves the same 20-pixel margin inside the
        /// 980-wide frame.
        /// </summary>
        private const float Width = 980f, Height = 680f, ListW = 290f, ContentX = 330f, ContentW = 630f, Top = 104f, AreaH = 510f;
        /// <summary>
        /// TabCount sizes the tab arrays and must match the names table and the switch in Refresh.
        /// PageSize is the number of item buttons shown per list page.
        /// </summary>
        private const int TabCount = 5, PageSize = 14;
        /// <summary>
        /// Both are compared against Time.unscaledTime, so the flash and the roulette keep running
        /// while game time is slowed or paused.
        /// </summary>
        private const float FlashTime = 0.6f, SpinTime = 1.6f;

        private static readonly Color Back = new Color(0.07f, 0.06f, 0.05f, 0.97f);
        private static readonly Color Dim = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Ink = new Color(0.9f, 0.86f, 0.76f);
        private static readonly Color Muted = new Color(0.6f, 0.6f, 0.58f);
        private static readonly Color ButtonColor = new Color(0.2f, 0.17f, 0.13f, 1f);
        private static readonly Color OkColor = new Color(0.3f, 0.9f, 0.45f);
        private static readonly Color FailColor = new Color(1f, 0.35f, 0.25f);

        /// <summary>
        /// Attach checks this to build the window only once; OnDestroy clears it only when the
        /// destroyed panel is the registered one.
        /// </summary>
        public static ForgePanel Instance { get; private set; }

        public static bool IsOpen => Instance != null && Instance._open;

        private bool _open;
        /// <summary>
        /// Index 0..4 into the tab names and the switch in Refresh; SetTab clamps it.
        /// </summary>
        private int _tab;
        private int _page;
        /// <summary>
        /// Stamp value taken right after the last redraw; Update redraws when the live value
        /// differs.
        /// </summary>
        private int _stamp;
        /// <summary>
        /// Selected item. Refresh drops it when it is no longer among the eligible inventory items
        /// and falls back to the first one.
        /// </summary>
        private ItemDrop.ItemData _item;
        private Color _accent;
        private GameObject _window;
        /// <summary>
        /// _into is the container that Text, Line and Btn write into: _content normally, _overlay
        /// while an overlay is being built.
        /// </summary>
        private RectTransform _list, _content, _overlay, _into;
        private TMP_Text _title, _dust, _message, _closeLabel, _flashLabel;
        private Image _flash;
        private readonly Image[] _tabs = new Image[TabCount];
        private readonly TMP_Text[] _tabLabels = new TMP_Text[TabCount];
        /// <summary>
        /// Vertical cursor inside _into. Line advances it; Text and Btn leave it where it is, so a
        /// row can hold several widgets.
        /// </summary>
        private float _y;
        private float _flashUntil;
        private bool _flashOk;
        /// <summary>
        /// 0 means no overlay, 1 the reroll roulette, 2 the trophy picker.
        /// </summary>
        private int _overlayKind;
        /// <summary>
        /// Roulette state: the affixes actually rolled, one text per rolled affix, the pool of
        /// definitions cycled during the spin, and the time the spin stops.
        /// </summary>
        private List<Affix> _rolled;
        private readonly List<TMP_Text> _spinLines = new List<TMP_Text>();
        private AffixDef[] _spinPool;
        private float _spinEnd;
        private bool _spinDone;

        /// <summary>Builds the window once under the HUD's game object (HudAwakePatch).</summary>
        public static void Attach(GameObject hud)
        {
            // A null HUD, or a panel that already exists, leaves things unchanged, so calling
            // Attach again does not build a second window.
            if (hud == null || Instance != null)
                return;
            // The root is stretched over the whole HUD; the component added next builds everything
            // below it in Awake.
            RectTransform root = UiKit.Rect("SeidrForge", hud.transform);
            UiKit.Stretch(root);
            root.gameObject.AddComponent<ForgePanel>();
        }

        private void Awake()
        {
            Instance = this;
            // The accent colour is used for the title, headings and the highlight of the selected
            // tab and item.
            SeneaLBridge.TryAccent(out _accent);
            Canvas canvas = gameObject.AddComponent<Canvas>();
            // A nested canvas with its own sorting order of 30 draws this window above HUD
            // elements that have a lower order.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30;
            // Without a raycaster on this canvas, its buttons would not receive clicks.
            gameObject.AddComponent<GraphicRaycaster>();

            // A dimming shade stretched over the screen. _window is this shade, so toggling it
            // shows or hides the frame and everything in it.
            Image shade = UiKit.Panel(transform, "Window", Dim);
            UiKit.Stretch(shade.rectTransform);
            _window = shade.gameObject;
            RectTransform frame = UiKit.Panel(_window.transform, "Frame", Back).rectTransform;
            frame.anchorMin = new Vector2(0.5f, 0.5f);
            frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.anchoredPosition = Vector2.zero;
            frame.sizeDelta = new Vector2(Width, Height);

            _title = UiKit.Label(frame, "", 24f, _accent);
            UiKit.Place(_title.rectTransform, 20f, 14f, 420f, 34f);
            _dust = UiKit.Label(frame, "", 16f, Ink, TextAlignmentOptions.Right);
            UiKit.Place(_dust.rectTransform, Width - 420f, 20f, 260f, 26f);
            // Only the close button's label is kept, so Refresh can set its text in the current
            // language.
            _closeLabel = LabelOf(Place(UiKit.Button(frame, "", ButtonColor, Close), Width - 140f, 16f, 120f, 30f));
            for (int i = 0; i < TabCount; i++)
            {
                // The for-loop variable is shared by all iterations, so each closure needs its own
                // copy; without it every tab button would call SetTab(5).
                int tab = i;
                Button button = Place(UiKit.Button(frame, "", ButtonColor, () => SetTab(tab)), 20f + i * 160f, 58f, 152f, 32f);
                _tabs[i] = button.GetComponent<Image>();
                _tabLabels[i] = LabelOf(button);
            }
            _list = UiKit.Rect("Items", frame);
            UiKit.Place(_list, 20f, Top, ListW, AreaH);
            _content = UiKit.Rect("Content", frame);
            UiKit.Place(_content, ContentX, Top, ContentW, AreaH);
            // The overlay covers exactly the content rectangle. It is created after the content,
            // so it draws on top of it.
            _overlay = UiKit.Panel(frame, "Overlay", Back).rectTransform;
            UiKit.Place(_overlay, ContentX, Top, ContentW, AreaH);
            _message = UiKit.Label(frame, "", 16f, Ink);
            UiKit.Place(_message.rectTransform, 20f, Height - 56f, Width - 40f, 48f);
            _flash = UiKit.Panel(frame, "Flash", Color.clear);
            // The flash covers the whole frame; with raycastTarget off it does not swallow clicks
            // meant for the buttons beneath it.
            _flash.raycastTarget = false;
            UiKit.Stretch(_flash.rectTransform);
            _flashLabel = UiKit.Label(_flash.transform, "", 48f, OkColor, TextAlignmentOptions.Center);
            UiKit.Stretch(_flashLabel.rectTransform);
            _into = _content;
            // Everything starts hidden; Open activates the window.
            _flash.gameObject.SetActive(false);
            _overlay.gameObject.SetActive(false);
            _window.SetActive(false);

            if (SeneaLBridge.Connected)
            {
                // The launcher is parented to the root rather than to _window, so it stays visible
                // and clickable while the window is closed.
                Button launcher = Place(UiKit.Button(transform, T("Кузня", "Forge"), ButtonColor, Toggle), 20f, 220f, 110f, 30f);
                // The bridge gets the launcher's rect, an open callback and a query for the
                // current open state.
                SeneaLBridge.Register((RectTransform)launcher.transform, Open, () => IsOpen);
            }
        }

        private void OnDestroy()
        {
            // The check keeps a second, rejected panel from clearing the Instance of the panel
            // that is in use.
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // The hotkey is read even while the window is closed. Returning right after Toggle
            // skips the rest of this frame's work.
            if (Settings.Hotkey != null && Settings.Hotkey.Value.IsDown())
            {
                Toggle();
                return;
            }
            if (!_open)
                return;
            if (_flash.gameObject.activeSelf)
                UpdateFlash();
            // Only an unfinished roulette needs per-frame work; once _spinDone is set, the final
            // affix texts stay as they are.
            if (_overlayKind == 1 && !_spinDone)
                Spin();
            // A changed inventory or language triggers a full redraw.
            if (Stamp() != _stamp)
                Refresh();
        }

        public void Open()
        {
            // Calling Open on an open window only redraws it; it does not replay the sound or
            // clear the overlay.
            if (!_open)
            {
                _open = true;
                _window.SetActive(true);
                // Any overlay left from a previous session is cleared when the window opens.
                CloseOverlay();
                SeidrAudio.PlayOpen();
            }
            Refresh();
        }

        public void Close()
        {
            // _item, _tab and _page are kept, so reopening the window shows the same tab and
            // selection.
            _open = false;
            CloseOverlay();
            _flash.gameObject.SetActive(false);
            _window.SetActive(false);
        }

        private void Toggle()
        {
            if (_open) Close();
            else Open();
        }

        /// <summary>
        /// These public methods forward to private actions so code outside the panel can drive the
        /// same steps the buttons perform.
        /// </summary>
        public void SelectForDev(ItemDrop.ItemData item) => Select(item);

        public void SetTabForDev(int tab) => SetTab(tab);

        public void FlashResultForDev(bool success) => Flash(success);

        public void RerollForDev(bool all)
        {
            // Picks the first unlocked slot among the opened affix slots. If every one is locked,
            // slot stays -1 and Reroll is called with -1 and all set to false.
            int slot = -1;
            if (!all && _item != null)
            {
                SeidrData data = SeidrData.Load(_item, false);
                for (int i = 0; i < data.UnlockedAffixSlots && i < data.Slots.Length; i++)
                    if (!data.Locks[i]) { slot = i; break; }
            }
            Reroll(slot, all);
        }

        public void CloseRouletteForDev() => CloseRoulette();

        public void OpenTrophyPickerForDev() => OpenTrophyPicker();

        private void Select(ItemDrop.ItemData item)
        {
            _item = item;
            CloseOverlay();
            Refresh();
        }

        private void SetTab(int tab)
        {
            // Out-of-range values are clamped, so 9 becomes tab 4 (Summary) and -1 becomes tab 0.
            _tab = Mathf.Clamp(tab, 0, TabCount - 1);
            CloseOverlay();
            Refresh();
        }

        private void Refresh()
        {
            // A closed window skips drawing; Open calls Refresh again when it opens.
            if (!_open)
                return;
            Player player = Player.m_localPlayer;
            _title.text = T("Кузня сейда", "Seidr Forge");
            _closeLabel.text = T("Закрыть", "Close");
            // The order must match the switch below and the tab buttons: index 0 is Enchant and
            // index 4 is Summary.
            string[] names = { T("Зачарование", "Enchant"), T("Перековка", "Reroll"), T("Аффиксы", "Affixes"), T("Разбор", "Salvage"), T("Сводка", "Summary") };
            for (int i = 0; i < TabCount; i++)
            {
                _tabLabels[i].text = names[i];
                _tabs[i].color = i == _tab ? Picked() : ButtonColor;
            }
            // Shows 0 dust when there is no local player.
            _dust.text = T("Рунная пыль: ", "Runic dust: ") + (player != null ? ItemFactory.CountDust(player.GetInventory()) : 0);

            List<ItemDrop.ItemData> items = Eligible(player);
            // A selection that was dropped, salvaged or destroyed is replaced by the first
            // eligible item, or stays null when there are none.
            if (_item != null && !items.Contains(_item))
                _item = null;
            if (_item == null && items.Count > 0)
                _item = items[0];
            // The list is built after the selection is settled, so the highlighted button matches
            // _item.
            BuildList(items);

            // Content is cleared and the cursor reset before each redraw, so the tab builders
            // always start at the top of _content.
            Clear(_content);
            _into = _content;
            _y = 0f;
            Line("<b>" + names[_tab] + "</b>", _accent, 20f, 30f);
            // Without a local player only the tab heading is drawn.
            if (player != null)
            {
                switch (_tab)
                {
                    case 0: EnchantTab(player); break;
                    case 1: RerollTab(); break;
                    case 2: AffixesTab(); break;
                    case 3: SalvageTab(player); break;
                    default: SummaryTab(player); break;
                }
            }
            // The trophy picker is rebuilt on every redraw so its counts follow the inventory. The
            // roulette overlay is not rebuilt and keeps its texts.
            if (_overlayKind == 2)
                BuildTrophies(player);
            // Stored after drawing, so Update does not redraw again until something changes.
            _stamp = Stamp();
        }

        private List<ItemDrop.ItemData> Eligible(Player player)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            if (player == null)
                return items;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (SeidrData.IsEligible(item))
                    items.Add(item);
            return items;
        }

        private void BuildList(List<ItemDrop.ItemData> items)
        {
            Clear(_list);
            // Ceiling division: 15 items give (15 + 13) / 14 = 2 pages, 14 items give 1 page, and
            // 0 items still count as 1 page.
            int pages = Mathf.Max(1, (items.Count + PageSize - 1) / PageSize);
            // Clamping keeps the page valid after items disappear and absorbs the arrow buttons
            // going past either end; ◄ on the first page stays on page 0.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            if (items.Count == 0)
            {
                TMP_Text none = UiKit.Label(_list, T("Нет предметов для зачарования.", "No items to enchant."), 15f, Muted);
                UiKit.Place(none.rectTransform, 0f, 0f, ListW, 48f);
                return;
            }
            float y = 0f;
            // Page 1 of 15 items covers indices 14 up to 27, which stops at index 14.
            for (int i = _page * PageSize; i < items.Count && i < (_page + 1) * PageSize; i++)
            {
                ItemDrop.ItemData item = items[i];
                // The item is a local declared inside the loop, so each button's closure selects
                // its own item.
                Place(UiKit.Button(_list, ItemTitle(item), item == _item ? Picked() : ButtonColor, () => Select(item)), 0f, y, ListW, 30f);
                y += 33f;
            }
            if (pages > 1)
            {
                Place(UiKit.Button(_list, "◄", ButtonColor, () => { _page--; Refresh(); }), 0f, AreaH - 30f, 60f, 30f);
                TMP_Text page = UiKit.Label(_list, (_page + 1) + "/" + pages, 15f, Ink, TextAlignmentOptions.Center);
                UiKit.Place(page.rectTransform, 70f, AreaH - 26f, ListW - 140f, 24f);
                Place(UiKit.Button(_list, "►", ButtonColor, () => { _page++; Refresh(); }), ListW - 60f, AreaH - 30f, 60f, 30f);
            }
        }

        private string ItemTitle(ItemDrop.ItemData item)
        {
            // Untiered items get "[?]". The level suffix is added only for levels above 0, and a
            // worn marker is added for equipped items.
            string tier = ItemTiers.TryGet(item, out ScrollTier t) ? "[" + Scrolls.Letter(t) + "] " : "[?] ";
            int level = SeidrName.LevelOf(item);
            return tier + UiKit.Loc(item.m_shared.m_name) + (level > 0 ? " +" + level : "") + (item.m_equipped ? T(" (надето)", " (worn)") : "");
        }

        private void EnchantTab(Player player)
        {
            if (!HasItem())
                return;
            bool ru = Settings.Russian.Value;
            SeidrData data = SeidrData.Load(_item, false);
            Line(ItemHead(data), Ink, 18f, 28f);
            if (!ItemTiers.TryGet(_item, out ScrollTier tier))
            {
                Line(T("Тир не определён: добавьте предмет в ItemTiers.txt.", "Tier unknown: add the item to ItemTiers.txt."), FailColor);
                return;
            }
            string letter = Scrolls.Letter(tier);
            // The effective cap is the lower of the config maximum and the tier's own cap;
            // MaxLevel 20 with a tier cap of 10 gives +10.
            int cap = Mathf.Min(Settings.MaxLevel.Value, Scrolls.Cap(tier));
            Line($"<color={Scrolls.Color(tier)}>{T("Тир", "Tier")} {letter} · {Scrolls.BiomeName(tier)}</color>", Ink);
            Line(T("Уровень", "Level") + $": +{data.Level} / +{cap} · " + T("слоты аффиксов", "affix slots") + $": {data.UnlockedAffixSlots}/{Affixes.MaxSlots}", Ink);
            // The weapon-kind line appears only when the item's affix pool includes the Weapon
            // flag.
            if ((Affixes.PoolFor(_item) & AffixPool.Weapon) != 0)
            {
                WeaponKind kind = Affixes.KindFor(_item);
                Line(T("Вид оружия: ", "Weapon kind: ") + Affixes.KindName(kind) + " (" + Affixes.KindExamples(kind, ru) + ")", Muted);
            }
            if (data.Level >= cap)
            {
                Line(T("Достигнут максимальный уровень.", "Maximum level reached."), _accent);
            }
            else
            {
                // Both chances are for the next level and take the current fail streak into
                // account; the second call asks for the blessed variant.
                int next = data.Level + 1;
                string normal = EnchantService.FormatChance(EnchantService.SuccessChance(next, data.FailStreak));
                string blessed = EnchantService.FormatChance(EnchantService.SuccessChance(next, data.FailStreak, true));
                Line(T($"Шанс +{next}: {normal} · с благословением: {blessed}", $"Chance for +{next}: {normal} · blessed: {blessed}"), Ink);
                // The streak line appears only while pity is enabled and at least one failure has
                // been recorded.
                if (data.FailStreak > 0 && Settings.PityEnabled.Value)
                    Line(T($"Неудач подряд: {data.FailStreak}, шанс повышен.", $"Failures in a row: {data.FailStreak}, chance raised."), Muted);
                string rule = Settings.DestroyOnFailure.Value
                    ? T("выше провал уничтожает предмет", "above it a failure destroys the item")
                    : T("выше провал снижает уровень", "above it a failure lowers the level");
                Line(T($"До +{Settings.SafetyLevel.Value} провал безопасен, ", $"Up to +{Settings.SafetyLevel.Value} a failure is safe, ") + rule
                    + (EnchantService.BlessedProtects ? T("; благословение защищает.", "; a blessing protects.") : "."), Muted, 14f, 40f);
            }
            Inventory inventory = player.GetInventory();
            // Scrolls are counted for this item. The second count is for blessed scrolls only.
            int scrolls = EnchantService.CountAvailableScrolls(inventory, _item, false);
            int blessedScrolls = EnchantService.CountAvailableScrolls(inventory, _item, true);
            Line(T($"Свитки {letter}: {scrolls} · благословлённые: {blessedScrolls}", $"Scrolls {letter}: {scrolls} · blessed: {blessedScrolls}"), Ink);
            // The two buttons share one row, because Btn does not move the cursor; the final 34
            // pixels step past that row.
            _y += 8f;
            Btn(T("Зачаровать свитком ", "Enchant with scroll ") + letter, 0f, 300f, () => Enchant(false));
            Btn(T("Благословлённым свитком ", "With blessed scroll ") + letter, 310f, 300f, () => Enchant(true));
            _y += 34f;
        }

        private void Enchant(bool blessed)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _item == null)
            {
                Show(T("Выберите предмет.", "Pick an item."));
                return;
            }
            // The outcome decides the effects below. The message is shown whatever the outcome.
            EnchantOutcome outcome = EnchantService.TryEnchant(player, _item, null, blessed, out string message);
            // Only the listed outcomes play the flash, sound and notice; any other outcome only
            // shows its message.
            switch (outcome)
            {
                case EnchantOutcome.Success:
                case EnchantOutcome.SafeFail:
                case EnchantOutcome.Downgrade:
                case EnchantOutcome.Destroyed:
                case EnchantOutcome.BlessedFail:
                    // Only Success flashes green; SafeFail, Downgrade, Destroyed and BlessedFail
                    // all flash red.
                    Flash(outcome == EnchantOutcome.Success);
                    SeidrAudio.PlayResult(outcome);
                    SeneaLBridge.ShowNotice(message);
                    break;
            }
            // Clearing a destroyed item lets Refresh choose a new default instead of drawing the
            // removed one.
            if (outcome == EnchantOutcome.Destroyed)
                _item = null;
            Show(message);
            Refresh();
        }

        private void RerollTab()
        {
            if (!HasItem())
                return;
            SeidrData data = SeidrData.Load(_item, false);
            Line(ItemHead(data), Ink, 18f, 28f);
            // Capping at the slot array length keeps data.Slots[i] and data.Locks[i] in range if
            // the unlocked count exceeds it.
            int unlocked = Mathf.Min(data.UnlockedAffixSlots, data.Slots.Length);
            if (unlocked == 0)
            {
                Line(T("Аффиксы открываются с +3.", "Affixes open at +3."), Muted);
                return;
            }
            Line(T($"Цена: {EnchantService.RerollCost} рунной пыли за аффикс; закреплённые не меняются.", $"Cost: {EnchantService.RerollCost} runic dust per affix; locked affixes stay."), Muted);
            // With no config entry, or a value of 0, the skipped-rarity line is hidden; other
            // values are clamped to rarity 0..5.
            int protect = Settings.RerollProtectRarity != null ? Settings.RerollProtectRarity.Value : 0;
            if (protect > 0)
            {
                string rarity = Affixes.RarityName((AffixRarity)Mathf.Clamp(protect, 0, 5), Settings.Russian.Value);
                Line(T("«Все» пропускает редкость от: ", "\"All\" skips rarity from: ") + rarity, Muted);
            }
            for (int i = 0; i < unlocked; i++)
            {
                int slot = i;
                // Each row is 42 pixels tall. Locked slots get no reroll button and show only the
                // lock mark from AffixLine.
                Text(AffixLine(data.Slots[i], data.Locks[i]), 0f, 450f, 40f, Ink, 14f);
                if (!data.Locks[i])
                    Btn(T("Перековать #", "Reroll #") + (i + 1), 460f, 170f, () => Reroll(slot, false));
                _y += 42f;
            }
            _y += 6f;
            Btn(T("Перековать все", "Reroll all"), 0f, 300f, () => Reroll(-1, true));
            _y += 34f;
        }

        private void Reroll(int slot, bool all)
        {
            Player player = Player.m_localPlayer;
            if (player == null || _item == null)
            {
                Show(T("Выберите предмет.", "Pick an item."));
                return;
            }
            // TryReroll reports success and the list of affixes it rolled; on failure only the
            // message is shown.
            bool ok = EnchantService.TryReroll(player, _item, slot, all, out string message, out List<Affix> rolled);
            Show(message);
            if (ok)
                ShowRoulette(rolled);
            // This Refresh redraws the content behind the roulette but leaves the kind-1 overlay
            // untouched.
            Refresh();
        }

        private void ShowRoulette(List<Affix> rolled)
        {
            // OpenOverlay clears the overlay and points _into at it, so the lines below are drawn
            // there.
            OpenOverlay(1);
            _rolled = rolled;
            // The spin cycles through every affix that could roll for this item's pool and weapon
            // kind.
            _spinPool = Affixes.ForPool(Affixes.PoolFor(_item), Affixes.KindFor(_item));
            _spinEnd = Time.unscaledTime + SpinTime;
            _spinDone = false;
            _spinLines.Clear();
            Line("<b>" + T("Рулетка перековки", "Reroll roulette") + "</b>", _accent, 20f, 30f);
            for (int i = 0; i < rolled.Count; i++)
            {
                // The texts start empty; Spin fills them every frame until the spin ends.
                _spinLines.Add(Text("", 0f, ContentW, 40f, Ink, 15f));
                _y += 42f;
            }
            if (rolled.Count == 0)
                Line(T("Ничего не выпало.", "Nothing rolled."), Muted);
            _y += 8f;
            Btn(T("Принять", "Accept"), 0f, 200f, CloseRoulette);
            _into = _content;
            // The first Spin runs right away, so the lines are filled before the next Update.
            Spin();
        }

        private void Spin()
        {
            // The spin also ends at once when the pool is empty, which avoids a modulo by zero
            // below.
            _spinDone = Time.unscaledTime >= _spinEnd || _spinPool == null || _spinPool.Length == 0;
            // The step advances 14 times a second and sets how fast the names cycle.
            int step = Mathf.FloorToInt(Time.unscaledTime * 14f);
            for (int i = 0; i < _spinLines.Count; i++)
            {
                if (_spinDone)
                {
                    _spinLines[i].text = AffixLine(_rolled[i], false);
                    continue;
                }
                AffixDef def = _spinPool[(step + i * 7) % _spinPool.Length];
                _spinLines[i].text = $"<color={TooltipPatch.ColorHex(Affixes.RarityColor(def.Rarity))}>● {(Settings.Russian.Value ? def.Ru : def.En)}</color>";
            }
        }

        private void CloseRoulette()
        {
            // The Accept button, or the forwarding method, closes only a roulette; a trophy picker
            // that is open stays open.
            if (_overlayKind == 1)
                CloseOverlay();
        }

        private void AffixesTab()
        {
            if (!HasItem())
                return;
            bool ru = Settings.Russian.Value;
            SeidrData data = SeidrData.Load(_item, false);
            Line(ItemHead(data), Ink, 18f, 28f);
            Line(T($"Потолок аффиксов: тир {EnchantService.Roman(EnchantService.UpgradeCap(data))} · замок: {EnchantService.LockCost} пыли", $"Affix cap: tier {EnchantService.Roman(EnchantService.UpgradeCap(data))} · lock: {EnchantService.LockCost} dust"), Muted);
            bool any = false;
            // Unlike the reroll tab, this loop walks every slot and skips empty ones instead of
            // stopping at the unlocked count.
            for (int i = 0; i < data.Slots.Length; i++)
            {
                Affix affix = data.Slots[i];
                if (affix == null)
                    continue;
                any = true;
                int slot = i;
                AffixDef def = Affixes.Def(affix.Id);
                Text(AffixLine(affix, data.Locks[i]), 0f, 350f, 40f, Ink, 14f);
                // The lock cost appears only on the Lock label; unlocking shows no cost.
                Btn(data.Locks[i] ? T("Снять замок #", "Unlock #") + (i + 1) : T("Закрепить #", "Lock #") + (i + 1) + " (" + EnchantService.LockCost + ")", 360f, 130f, () => ToggleLock(slot));
                // Slots at the upgrade cap get a muted "capped" text in the column where the
                // button would be.
                if (EnchantService.CanUpgrade(data, i))
                    Btn(T("Улучшить #", "Upgrade #") + (i + 1) + " (" + EnchantService.UpgradeCost(affix) + ")", 500f, 130f, () => Upgrade(slot));
                else
                    Text(T("потолок", "capped"), 500f, 130f, 28f, Muted, 14f);
                _y += 42f;
                string rarity = def != null ? Affixes.RarityName(def.Rarity, ru) : "?";
                // Weapon-kind examples appear only for affixes restricted to some kinds, not for
                // those allowed on WeaponKind.All.
                string kinds = def != null && def.Kinds != WeaponKind.All ? " · " + Affixes.KindExamples(def.Kinds, ru) : "";
                Line($"   {rarity} · {T("качество", "quality")} <color={TooltipPatch.ColorHex(Affixes.RollQualityColor(affix))}>{Affixes.RollQualityText(affix)}</color> · {T("диапазон", "range")} {Range(def, affix.Tier)}{kinds}", Muted, 13f, 24f);
            }
            if (!any)
                Line(T("Аффиксов пока нет: первый открывается на +3.", "No affixes yet: the first opens at +3."), Muted);
            // Affixes from the other progression system are listed under a separate heading, as
            // text supplied by PovBridge.
            if (PovBridge.HasForeignAffixes(_item))
            {
                _y += 6f;
                Line(T("Аффиксы прогрессии:", "Progression affixes:"), _accent);
                Line(PovBridge.DescribeForeignAffixes(_item), Muted, 14f, 60f);
            }
        }

        private void ToggleLock(int slot)
        {
            // Whether it succeeded, the service's message is shown and the window redrawn; the
            // redraw shows the new lock state.
            EnchantService.TryToggleLock(Player.m_localPlayer, _item, slot, out string message);
            Show(message);
            Refresh();
        }

        private void Upgrade(int slot)
        {
            EnchantService.TryUpgradeAffix(Player.m_localPlayer, _item, slot, out _, out string message);
            Show(message);
            Refresh();
        }

        private void SalvageTab(Player player)
        {
            // The item block needs a selection; the trophy block below is drawn whether or not an
            // item is selected.
            if (HasItem())
            {
                SeidrData data = SeidrData.Load(_item, false);
                Line(ItemHead(data), Ink, 18f, 28f);
                if (_item.m_equipped)
                    Line(T("Предмет надет: сначала снимите его.", "The item is worn: unequip it first."), FailColor);
                Line(T("Разбор даст рунной пыли: ", "Salvage yields runic dust: ") + EnchantService.SalvageValue(_item), Ink);
                _y += 6f;
                Btn(T("Разобрать предмет", "Salvage item"), 0f, 300f, Salvage);
                _y += 40f;
            }
            int count = 0;
            // Counts pieces rather than stacks, so two stacks of 3 give 6.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (TrophySalvage.IsTrophy(item))
                    count += item.m_stack;
            Line(T("Трофеев в сумке: ", "Trophies carried: ") + count, Ink);
            Btn(T("Разбор трофеев", "Trophy salvage"), 0f, 300f, OpenTrophyPicker);
            _y += 34f;
        }

        private void Salvage()
        {
            Player player = Player.m_localPlayer;
            // On failure the item stays selected and only the message is shown.
            if (!EnchantService.TrySalvage(player, _item, out _, out string message))
            {
                Show(message);
                return;
            }
            SeidrAudio.PlaySalvage();
            SeneaLBridge.ShowNotice(message);
            // The salvaged item is gone, so the selection is cleared and Refresh picks the next
            // eligible item.
            _item = null;
            Show(message);
            Refresh();
        }

        private void OpenTrophyPicker()
        {
            // The picker needs an open window, because Refresh draws nothing while the window is
            // closed. Setting the kind before Refresh makes it build the overlay.
            if (!_open)
                Open();
            _overlayKind = 2;
            Refresh();
        }

        private void BuildTrophies(Player player)
        {
            // Rebuilds the picker from scratch on every Refresh and moves the drawing cursor onto
            // the overlay.
            OpenOverlay(2);
            Line("<b>" + T("Разбор трофеев", "Trophy salvage") + "</b>", _accent, 20f, 30f);
            List<ItemDrop.ItemData> trophies = new List<ItemDrop.ItemData>();
            if (player != null)
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (TrophySalvage.IsTrophy(item))
                        trophies.Add(item);
            int total = 0;
            foreach (ItemDrop.ItemData trophy in trophies)
            {
                TrophySalvage.TryGetYield(trophy, out int yield);
                // The "Salvage all" total is the per-piece yield times the stack size, summed over
                // all trophies: 4 pieces at 2 dust plus 1 piece at 5 gives 13.
                total += yield * trophy.m_stack;
                string name = UiKit.Loc(trophy.m_shared.m_name);
                Text($"{name} ×{trophy.m_stack} · +{yield} " + T("пыли за штуку", "dust each"), 0f, 400f, 30f, Ink);
                // The per-trophy button salvages one piece, because SalvageTrophies is passed all
                // = false.
                Btn(T("Разобрать: ", "Salvage: ") + name, 410f, 220f, () => SalvageTrophies(new List<ItemDrop.ItemData> { trophy }, false));
                _y += 34f;
            }
            if (trophies.Count == 0)
                Line(T("Трофеев нет.", "No trophies."), Muted);
            _y += 8f;
            if (trophies.Count > 0)
                Btn(T("Разобрать все", "Salvage all") + " (+" + total + ")", 0f, 300f, () => SalvageTrophies(trophies, true));
            // Without trophies, Back moves to the left edge in place of the missing "Salvage all"
            // button.
            Btn(T("Назад", "Back"), trophies.Count > 0 ? 310f : 0f, 150f, CloseOverlay);
            _into = _content;
        }

        private void SalvageTrophies(List<ItemDrop.ItemData> trophies, bool all)
        {
            Player player = Player.m_localPlayer;
            int total = 0, pieces = 0;
            string message = "";
            foreach (ItemDrop.ItemData trophy in trophies)
            {
                // The piece count is fixed before the loop starts; with all = false one piece is
                // taken from each listed trophy.
                int count = all ? trophy.m_stack : 1;
                for (int i = 0; i < count; i++)
                {
                    // A failed salvage stops only this trophy's loop; later trophies are still
                    // tried. message keeps the text from the last call.
                    if (!TrophySalvage.Salvage(player, trophy, out int dust, out message))
                        break;
                    total += dust;
                    pieces++;
                }
            }
            // For more than one piece the last single-piece message is replaced by a summary with
            // the totals.
            if (pieces > 1)
                message = T($"Трофеев разобрано: {pieces}, +{total} рунной пыли.", $"Trophies salvaged: {pieces}, +{total} runic dust.");
            // The sound and notice play only when at least one piece was salvaged; the message is
            // shown in every case.
            if (pieces > 0)
            {
                SeidrAudio.PlaySalvage();
                SeneaLBridge.ShowNotice(message);
            }
            Show(message);
            Refresh();
        }

        private void SummaryTab(Player player)
        {
            bool ru = Settings.Russian.Value;
            Bonuses total = StatCalc.SumEquipped(player);
            Line(T("Бонусы надетого:", "Bonuses of worn gear:"), Ink);
            int shown = 0;
            foreach (AffixStat stat in Enum.GetValues(typeof(AffixStat)))
            {
                // None is skipped, and values below 0.01 in magnitude count as absent.
                float value = stat == AffixStat.None ? 0f : total.Get(stat);
                if (Mathf.Abs(value) < 0.01f)
                    continue;
                // The stats fill two 315-pixel columns; the cursor moves down after each
                // right-hand entry.
                Text(Affixes.FormatStat(stat, value, Affixes.IsPercent(stat), ru), (shown % 2) * 315f, 310f, 22f, OkColor, 14f);
                if (shown++ % 2 == 1)
                    _y += 22f;
            }
            // An odd count leaves a half-filled last row, so the cursor still moves past it.
            if (shown % 2 == 1)
                _y += 22f;
            if (shown == 0)
                Line(T("Надетые вещи не дают бонусов аффиксов.", "Worn gear gives no affix bonuses."), Muted);
            _y += 8f;
            Line(T("Синергии:", "Synergies:"), Ink);
            bool any = false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                SeidrData data = SeidrData.Load(item, false);
                // Items with level 0 are not listed under synergies.
                if (data.Level <= 0)
                    continue;
                any = true;
                string synergy = Affixes.SynergyText(data.Slots, ru);
                Line(UiKit.Loc(item.m_shared.m_name) + " +" + data.Level + ": "
                    + (synergy.Length > 0 ? "<color=#6DE39A>" + synergy + "</color>" : T("нет", "none")), Muted, 14f);
            }
            if (!any)
                Line(T("Нет надетых зачарованных вещей.", "No enchanted gear worn."), Muted);
        }

        private void Flash(bool success)
        {
            _flashOk = success;
            // FlashTime is 0.6 seconds of unscaled time from now.
            _flashUntil = Time.unscaledTime + FlashTime;
            _flashLabel.text = success ? T("УСПЕХ", "SUCCESS") : T("ПРОВАЛ", "FAILURE");
            _flashLabel.color = success ? OkColor : FailColor;
            _flash.gameObject.SetActive(true);
            UpdateFlash();
        }

        private void UpdateFlash()
        {
            float left = _flashUntil - Time.unscaledTime;
            if (left <= 0f)
            {
                _flash.gameObject.SetActive(false);
                return;
            }
            Color color = _flashOk ? OkColor : FailColor;
            // Alpha fades linearly from 0.35: with 0.3 s of 0.6 s left it is 0.35 * 0.3 / 0.6 =
            // 0.175.
            color.a = 0.35f * left / FlashTime;
            _flash.color = color;
        }

        private void OpenOverlay(int kind)
        {
            _overlayKind = kind;
            // The overlay is wiped and shown. Drawing then goes to it, starting 10 pixels down.
            Clear(_overlay);
            _overlay.gameObject.SetActive(true);
            _into = _overlay;
            _y = 10f;
        }

        private void CloseOverlay()
        {
            _overlayKind = 0;
            // Dropping the spin texts means a later Spin call has nothing to fill.
            _rolled = null;
            _spinLines.Clear();
            Clear(_overlay);
            _overlay.gameObject.SetActive(false);
        }

        private bool HasItem()
        {
            if (_item != null)
                return true;
            // Leaves a hint at the cursor and returns false, so the tab builders stop right after
            // their heading.
            Line(T("Выберите предмет слева.", "Pick an item on the left."), Muted);
            return false;
        }

        private string ItemHead(SeidrData data)
        {
            // The colour follows the level, through SeidrName.ColorOf.
            return $"<color={SeidrName.ColorOf(data.Level)}>{UiKit.Loc(_item.m_shared.m_name)} +{data.Level}</color>";
        }

        private string AffixLine(Affix affix, bool locked)
        {
            // An empty slot gets a grey placeholder. A locked empty slot shows no lock mark.
            if (affix == null)
                return "<color=#8A8F98>" + T("— пусто —", "— empty —") + "</color>";
            AffixDef def = Affixes.Def(affix.Id);
            // Affix ids without a definition fall back to a fixed gold colour.
            string color = def != null ? TooltipPatch.ColorHex(Affixes.RarityColor(def.Rarity)) : "#D4AF37";
            return $"<color={color}>● {Affixes.Name(affix)} {EnchantService.Roman(affix.Tier)}</color>" + (locked ? " <color=#FFD37A>◆</color>" : "")
                + $" <color=#8A8F98>{Affixes.Describe(affix)}</color>";
        }

        private static string Range(AffixDef def, int tier)
        {
            if (def == null)
                return "";
            Affixes.RollRange(def, tier, out float min, out float max);
            // The range shows the first stat with its weight applied. Definitions without stats
            // show the proc range, scaled by the proc weight.
            if (def.Stats.Length > 0)
                return Affixes.FormatRange(def.Stats[0].Stat, min * def.Stats[0].Weight, max * def.Stats[0].Weight, Affixes.IsPercent(def.Stats[0].Stat), Settings.Russian.Value);
            return "+" + Affixes.FormatRangeValue(min * def.ProcWeight, max * def.ProcWeight, def.ProcPercent);
        }

        private TMP_Text Text(string text, float x, float w, float h, Color color, float size = 15f)
        {
            TMP_Text label = UiKit.Label(_into, text, size, color);
            // Text places a label at the cursor without moving it; Line calls it and then advances
            // the cursor by the height.
            UiKit.Place(label.rectTransform, x, _y, w, h);
            return label;
        }

        private void Line(string text, Color color, float size = 15f, float h = 24f)
        {
            Text(text, 0f, ContentW, h, color, size);
            _y += h;
        }

        private void Btn(string text, float x, float w, Action onClick)
        {
            // Buttons are 30 pixels tall and, like Text, leave the cursor unchanged.
            Place(UiKit.Button(_into, text, ButtonColor, onClick), x, _y, w, 30f);
        }

        private static Button Place(Button button, float x, float y, float w, float h)
        {
            UiKit.Place((RectTransform)button.transform, x, y, w, h);
            return button;
        }

        private static TMP_Text LabelOf(Button button) => button.GetComponentInChildren<TMP_Text>();

        private static void Clear(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame, so children are deactivated first
                // to hide them at once while new widgets are built.
                child.SetActive(false);
                Destroy(child);
            }
        }

        private void Show(string message)
        {
            // A null message clears the message line.
            _message.text = message ?? "";
        }

        /// <summary>
        /// The selected tab and item use the accent colour at 45% brightness with full opacity.
        /// </summary>
        private Color Picked() => new Color(_accent.r * 0.45f, _accent.g * 0.45f, _accent.b * 0.45f, 1f);

        /// <summary>
        /// Changes to the inventory made outside the window (console, pickups, the language
        /// setting) redraw it on the next frame.
        /// </summary>
        private static int Stamp()
        {
            Player player = Player.m_localPlayer;
            // The seed depends on the language, so switching it changes the stamp even with no
            // player.
            int stamp = Settings.Russian.Value ? 1 : 2;
            if (player == null)
                return stamp;
            unchecked
            {
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // Identity hashes change the stamp when an item object is replaced, even if
                    // stacks and flags match.
                    stamp = stamp * 31 + RuntimeHelpers.GetHashCode(item);
                    // An equipped flag adds 7: a stack of 3 contributes 3 when not equipped and 10
                    // when worn.
                    stamp = stamp * 31 + item.m_stack + (item.m_equipped ? 7 : 0);
                    // Every stored custom-data value feeds in, so changes to item data redraw the
                    // window.
                    if (item.m_customData != null)
                        foreach (KeyValuePair<string, string> pair in item.m_customData)
                            stamp = stamp * 31 + (pair.Value ?? "").GetHashCode();
                }
            }
            return stamp;
        }

        private static string T(string ru, string en)
        {
            // Every visible string has a Russian and an English form; the Russian config setting
            // picks one at each call.
            return Settings.Russian.Value ? ru : en;
        }
    }
}
