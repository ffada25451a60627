/*
 * Makes the enchantments on a player's worn and held gear visible and shares that state so other
 * clients can draw it as well. For the local player, Apply reads each equipped ItemData through
 * reflected Humanoid fields and attaches SeidrEquipVfx to the matching objects that VisEquipment
 * has spawned. For any other player, it instead parses a string that the owner wrote to its ZDO
 * under SyncKey and attaches synthetic effects built from those numbers. Publish builds that
 * string from eight slots in a fixed order, and ParsePayload reads the same order, so the two must
 * change together. Armor that has no spawned object gets its glow on a child anchor of the player,
 * and a Harmony postfix handles enchanted items lying on the ground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Видимая заточка: то, что игрок одет, то и светится. Своему игроку
    /// аура строится по данным предметов, чужим — по общему синхроключу
    /// (знак/тир/за броню + проценты урона четырёх стихий), который
    /// владелец пишет в свой ZDO.
    /// </summary>
    internal static class SeidrEquipmentGlow
    {
        /// <summary>Состояние заточки: знак, тир, за броню и четыре стихийные доли.</summary>
        private struct SlotFx
        {
            /// <summary>
            /// A Level of zero or below means the slot has no glow, and ApplyOneSynced removes any
            /// effect it already has.
            /// </summary>
            public int Level;
            /// <summary>
            /// When parsed from the payload, the tier is clamped to the range 0..6.
            /// </summary>
            public ScrollTier Tier;
            public bool Armor;
            /// <summary>
            /// The four element fields hold bonus values that were sent with two decimals, for
            /// example "0.25".
            /// </summary>
            public float Fire;
            public float Frost;
            public float Lightning;
            public float Poison;
        }

        /// <summary>
        /// Every GetValue on these fields goes through ?., so if a field is not found, the result
        /// is null and that slot is skipped.
        /// </summary>
        private static readonly FieldInfo RightItem =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        private static readonly FieldInfo LeftItem =
            AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");

        private static readonly FieldInfo RightBackItem =
            AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");

        private static readonly FieldInfo LeftBackItem =
            AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");

        private static readonly FieldInfo HelmetItem =
            AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");

        private static readonly FieldInfo ChestItems =
            AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");

        private static readonly FieldInfo LegItems =
            AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");

        private static readonly FieldInfo ShoulderItems =
            AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");

        /// <summary>
        /// These fields hold the ItemData behind each slot; the two hidden fields are the items
        /// carried on the back, which pair with the back instances above.
        /// </summary>
        private static readonly FieldInfo PlayerRight =
            AccessTools.Field(typeof(Humanoid), "m_rightItem");

        private static readonly FieldInfo PlayerLeft =
            AccessTools.Field(typeof(Humanoid), "m_leftItem");

        private static readonly FieldInfo PlayerRightBack =
            AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");

        private static readonly FieldInfo PlayerLeftBack =
            AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");

        private static readonly FieldInfo PlayerHelmet =
            AccessTools.Field(typeof(Humanoid), "m_helmetItem");

        private static readonly FieldInfo PlayerChest =
            AccessTools.Field(typeof(Humanoid), "m_chestItem");

        private static readonly FieldInfo PlayerLegs =
            AccessTools.Field(typeof(Humanoid), "m_legItem");

        private static readonly FieldInfo PlayerShoulder =
            AccessTools.Field(typeof(Humanoid), "m_shoulderItem");

        /// <summary>
        /// SlotCount must equal the number of segments BuildPayload writes, because ParsePayload
        /// reads only the first SlotCount segments.
        /// </summary>
        private const string SyncKey = "seidr.equip";
        private const int SlotCount = 8;

        /// <summary>
        /// Свежая расстановка ауры по снаряжению игрока. Своему игроку —
        /// по данным надетых предметов, чужим — по синхроключу.
        /// </summary>
        public static void Apply(Player player)
        {
            // A null player or a player without VisEquipment leaves nothing to decorate, so the
            // method returns quietly.
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis == null)
            {
                return;
            }
            // Only the local player's item data is read directly; every other player is drawn from
            // the synced string alone.
            if (player == Player.m_localPlayer)
            {
                ApplyLocal(player, vis);
            }
            else
            {
                ApplySynced(player, vis);
            }
        }

        /// <summary>
        /// Пишет свежую сборку заточки владельца в его ZNetView — снаружи
        /// её прочтут все клиенты. Запись бывает только владельцу и только
        /// когда сборка реально изменилась.
        /// </summary>
        public static void Publish(Player player)
        {
            if (player == null)
            {
                return;
            }
            ZNetView view = player.GetComponent<ZNetView>();
            // Only the owner of the network view writes, so each client publishes the state of its
            // own player only.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }
            string payload = BuildPayload(player);
            // The payload is compared before Set, so the ZDO is written only when the enchantment
            // build has actually changed.
            if (zdo.GetString(SyncKey, "") != payload)
            {
                zdo.Set(SyncKey, payload);
            }
        }

        private static void ApplyLocal(Player player, VisEquipment vis)
        {
            // Each hand object and back object is paired with the Humanoid field for the same
            // slot, so a weapon moved to the back keeps its glow.
            ApplyOne(RightItem?.GetValue(vis) as GameObject, GetItem(player, PlayerRight));
            ApplyOne(LeftItem?.GetValue(vis) as GameObject, GetItem(player, PlayerLeft));
            ApplyOne(RightBackItem?.GetValue(vis) as GameObject, GetItem(player, PlayerRightBack));
            ApplyOne(LeftBackItem?.GetValue(vis) as GameObject, GetItem(player, PlayerLeftBack));
            // Chest, legs and shoulders can be several spawned objects, and ApplyList gives all of
            // them the effect of the one worn item.
            List<GameObject> chest = ChestItems?.GetValue(vis) as List<GameObject>;
            List<GameObject> legs = LegItems?.GetValue(vis) as List<GameObject>;
            List<GameObject> shoulders = ShoulderItems?.GetValue(vis) as List<GameObject>;
            GameObject helmet = HelmetItem?.GetValue(vis) as GameObject;
            ItemDrop.ItemData chestPiece = GetItem(player, PlayerChest);
            ItemDrop.ItemData legsPiece = GetItem(player, PlayerLegs);
            ItemDrop.ItemData shoulderPiece = GetItem(player, PlayerShoulder);
            ItemDrop.ItemData helmetPiece = GetItem(player, PlayerHelmet);
            ApplyList(chest, chestPiece);
            ApplyList(legs, legsPiece);
            ApplyList(shoulders, shoulderPiece);
            ApplyOne(helmet, helmetPiece);
            // Example: an enchanted chest piece with a null or empty chest list gets an anchor
            // named SeidrBodyChest at local (0, 1.22, 0.03) with radius 0.34.
            ApplyArmorFallback(player, "SeidrBodyChest", chestPiece,
                chest != null && chest.Count > 0, new Vector3(0f, 1.22f, 0.03f), 0.34f);
            ApplyArmorFallback(player, "SeidrBodyLegs", legsPiece,
                legs != null && legs.Count > 0, new Vector3(0f, 0.72f, 0f), 0.28f);
            ApplyArmorFallback(player, "SeidrBodyShoulder", shoulderPiece,
                shoulders != null && shoulders.Count > 0, new Vector3(0f, 1.44f, 0f), 0.32f);
            ApplyArmorFallback(player, "SeidrBodyHelmet", helmetPiece,
                helmet != null, new Vector3(0f, 1.72f, 0f), 0.26f);
        }

        private static void ApplySynced(Player player, VisEquipment vis)
        {
            // ParsePayload always returns SlotCount entries, so indexes 0..7 are valid even for an
            // empty payload, and all-zero entries remove any effects.
            SlotFx[] fx = ParsePayload(ReadPayload(player));
            // Indexes follow BuildPayload: 0 right, 1 left, 2 right back, 3 left back, 4 helmet, 5
            // chest, 6 legs, 7 shoulders.
            ApplyOneSynced(RightItem?.GetValue(vis) as GameObject, fx[0]);
            ApplyOneSynced(LeftItem?.GetValue(vis) as GameObject, fx[1]);
            ApplyOneSynced(RightBackItem?.GetValue(vis) as GameObject, fx[2]);
            ApplyOneSynced(LeftBackItem?.GetValue(vis) as GameObject, fx[3]);
            List<GameObject> chest = ChestItems?.GetValue(vis) as List<GameObject>;
            List<GameObject> legs = LegItems?.GetValue(vis) as List<GameObject>;
            List<GameObject> shoulders = ShoulderItems?.GetValue(vis) as List<GameObject>;
            GameObject helmet = HelmetItem?.GetValue(vis) as GameObject;
            ApplyListSynced(chest, fx[5]);
            ApplyListSynced(legs, fx[6]);
            ApplyListSynced(shoulders, fx[7]);
            ApplyOneSynced(helmet, fx[4]);
            ApplyArmorFallbackSynced(player, "SeidrBodyChest", fx[5],
                chest != null && chest.Count > 0, new Vector3(0f, 1.22f, 0.03f), 0.34f);
            ApplyArmorFallbackSynced(player, "SeidrBodyLegs", fx[6],
                legs != null && legs.Count > 0, new Vector3(0f, 0.72f, 0f), 0.28f);
            ApplyArmorFallbackSynced(player, "SeidrBodyShoulder", fx[7],
                shoulders != null && shoulders.Count > 0, new Vector3(0f, 1.44f, 0f), 0.32f);
            ApplyArmorFallbackSynced(player, "SeidrBodyHelmet", fx[4],
                helmet != null, new Vector3(0f, 1.72f, 0f), 0.26f);
        }

        /// <summary>
        /// Пишет в лог сборку синхроключа игрока, число слотов с заточкой,
        /// локальных VFX и синтетических эффектов на пробном объекте.
        /// </summary>
        internal static void LogSyncAudit(Player player)
        {
            string payload = ReadPayload(player);
            SlotFx[] fx = ParsePayload(payload);
            // Counts the slots whose parsed Level is above zero; empty or unreadable segments
            // count as zero.
            int activeSlots = 0;
            for (int i = 0; i < fx.Length; i++)
            {
                if (fx[i].Level > 0)
                {
                    activeSlots++;
                }
            }
            int localVfx = UnityEngine.Object.FindObjectsOfType<SeidrEquipVfx>().Length;
            // A throwaway object shows how many effect components AttachSynthetic creates from
            // slot 0's data; the count is taken before Destroy, which Unity runs only at the end
            // of the frame.
            GameObject probe = new GameObject("SeidrSyncProbe");
            SeidrEquipVfx.AttachSynthetic(probe, fx[0].Level, fx[0].Tier, fx[0].Armor,
                fx[0].Fire, fx[0].Frost, fx[0].Lightning, fx[0].Poison, -1f);
            // The true argument also counts inactive children.
            int probeVfx = probe.GetComponentsInChildren<SeidrEquipVfx>(true).Length;
            UnityEngine.Object.Destroy(probe);
            Plugin.Log.LogInfo("[Dev] equip sync: payload=" + (string.IsNullOrEmpty(payload) ? "пусто" : payload));
            Plugin.Log.LogInfo($"[Dev] equip sync: слотов с заточкой {activeSlots}, локальных VFX {localVfx}, " +
                               $"синтетических на пробе {probeVfx}");
        }

        private static string ReadPayload(Player player)
        {
            // Falls back to "" when there is no view, the view is invalid or there is no ZDO,
            // which ParsePayload turns into eight empty slots.
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null ? zdo.GetString(SyncKey, "") : "";
        }

        private static string BuildPayload(Player player)
        {
            // The order of this array defines the payload layout that ApplySynced indexes into.
            ItemDrop.ItemData[] slots =
            {
                GetItem(player, PlayerRight), GetItem(player, PlayerLeft),
                GetItem(player, PlayerRightBack), GetItem(player, PlayerLeftBack),
                GetItem(player, PlayerHelmet), GetItem(player, PlayerChest),
                GetItem(player, PlayerLegs), GetItem(player, PlayerShoulder)
            };
            // Slots are joined with ';' and the fields inside a slot with ':', giving eight
            // segments such as "3:2:0:0.25:0.00:0.00:0.00;0:0:0:0:0:0:0;...".
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < slots.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                AppendSlot(sb, slots[i]);
            }
            return sb.ToString();
        }

        private static void AppendSlot(StringBuilder sb, ItemDrop.ItemData item)
        {
            // An empty slot still writes seven fields, so the segment count stays eight and parses
            // back to Level 0.
            if (item == null)
            {
                sb.Append("0:0:0:0:0:0:0");
                return;
            }
            SeidrData data = SeidrData.Load(item);
            // Items with no recorded tier send the default tier, which is 0.
            ScrollTier tier = ItemTiers.TryGet(item, out ScrollTier t) ? t : default(ScrollTier);
            // Anything outside the weapon affix pool is flagged as armor.
            bool armor = Affixes.PoolFor(item) != AffixPool.Weapon;
            Bonuses b = data.GetBonuses();
            // Field order is level, tier as an int, armor as 0 or 1, then fire, frost, lightning
            // and poison, matching cells 0..6 in ParsePayload.
            sb.Append(data.Level).Append(':').Append((int)tier).Append(':')
                .Append(armor ? 1 : 0).Append(':')
                .Append(F(b.Fire)).Append(':').Append(F(b.Frost)).Append(':')
                .Append(F(b.Lightning)).Append(':').Append(F(b.Poison));
        }

        private static string F(float value)
        {
            // Invariant culture always uses '.' as the decimal mark, which keeps it apart from the
            // ':' and ';' separators; for example 1/3 is written as "0.33".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static SlotFx[] ParsePayload(string payload)
        {
            // Slots start zeroed, so any segment that is missing or skipped stays unlit.
            SlotFx[] fx = new SlotFx[SlotCount];
            if (string.IsNullOrEmpty(payload))
            {
                return fx;
            }
            string[] parts = payload.Split(';');
            // Segments beyond SlotCount are ignored, and if there are fewer segments, the
            // remaining slots keep their zero defaults.
            for (int i = 0; i < SlotCount && i < parts.Length; i++)
            {
                string[] cells = parts[i].Split(':');
                // A segment with fewer than seven fields is skipped entirely instead of being read
                // in part.
                if (cells.Length < 7)
                {
                    continue;
                }
                // If the parse fails, TryParse writes 0 to Level, so a malformed level turns the
                // slot off.
                int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out fx[i].Level);
                // An out-of-range tier is clamped, so 9 becomes 6 and -1 becomes 0; if the parse
                // fails, the tier stays at its default.
                if (int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tierValue))
                {
                    fx[i].Tier = (ScrollTier)Mathf.Clamp(tierValue, 0, 6);
                }
                // Only the exact text "1" sets the armor flag.
                fx[i].Armor = cells[2] == "1";
                // Each failed float parse leaves that element at 0.
                float.TryParse(cells[3], NumberStyles.Float, CultureInfo.InvariantCulture, out fx[i].Fire);
                float.TryParse(cells[4], NumberStyles.Float, CultureInfo.InvariantCulture, out fx[i].Frost);
                float.TryParse(cells[5], NumberStyles.Float, CultureInfo.InvariantCulture, out fx[i].Lightning);
                float.TryParse(cells[6], NumberStyles.Float, CultureInfo.InvariantCulture, out fx[i].Poison);
            }
            return fx;
        }

        private static void ApplyOneSynced(GameObject go, SlotFx fx)
        {
            if (go == null)
            {
                return;
            }
            // The existing effect is removed, so unequipping or losing an enchantment also clears
            // the glow.
            if (fx.Level <= 0)
            {
                SeidrEquipVfx.Remove(go);
                return;
            }
            // Passes the same -1f radius that ApplyOne uses for spawned item objects.
            SeidrEquipVfx.AttachSynthetic(go, fx.Level, fx.Tier, fx.Armor, fx.Fire, fx.Frost, fx.Lightning, fx.Poison, -1f);
        }

        private static void ApplyListSynced(List<GameObject> items, SlotFx fx)
        {
            if (items == null)
            {
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                ApplyOneSynced(items[i], fx);
            }
        }

        // Броня без видимого экземпляра в VisEquipment получает ауру на
        // отдельном якоре, дочернем к игроку.
        private static void ApplyArmorFallbackSynced(Player player, string name, SlotFx fx,
            bool hasVisibleInstance, Vector3 offset, float radius)
        {
            // Find without a slash searches only direct children, which is where this method
            // parents the anchor, so later calls find and reuse it.
            Transform anchor = player.transform.Find(name);
            // When the armor has a spawned object or no enchantment, the anchor is removed so that
            // the glow never appears twice or stays behind.
            if (hasVisibleInstance || fx.Level <= 0)
            {
                if (anchor != null)
                {
                    SeidrEquipVfx.Remove(anchor.gameObject);
                    UnityEngine.Object.Destroy(anchor.gameObject);
                }
                return;
            }
            GameObject go = anchor != null ? anchor.gameObject : new GameObject(name);
            if (anchor == null)
            {
                // SetParent with worldPositionStays false makes the offset below a local position
                // on the player.
                go.transform.SetParent(player.transform, false);
            }
            // The transform is reset on every call, including for a reused anchor, so it stays at
            // the given offset.
            go.transform.localPosition = offset;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // The armor flag is forced to true because these anchors only ever stand for armor
            // slots.
            SeidrEquipVfx.AttachSynthetic(go, fx.Level, fx.Tier, true, fx.Fire, fx.Frost, fx.Lightning, fx.Poison, radius);
        }

        // То же для своего игрока: аура по данным надетого предмета.
        private static void ApplyArmorFallback(Player player, string name,
            ItemDrop.ItemData item, bool hasVisibleInstance, Vector3 offset, float radius)
        {
            Transform anchor = player.transform.Find(name);
            // The anchor counts as lit only when there is an item whose saved Level is above zero.
            bool lit = item != null && SeidrData.Load(item).Level > 0;
            if (hasVisibleInstance || !lit)
            {
                if (anchor != null)
                {
                    SeidrEquipVfx.Remove(anchor.gameObject);
                    UnityEngine.Object.Destroy(anchor.gameObject);
                }
                return;
            }
            GameObject go = anchor != null ? anchor.gameObject : new GameObject(name);
            if (anchor == null)
            {
                go.transform.SetParent(player.transform, false);
            }
            go.transform.localPosition = offset;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Unlike the synced path, the effect here is built from the item itself, with this
            // slot's radius.
            SeidrEquipVfx.Attach(go, item, radius);
        }

        private static ItemDrop.ItemData GetItem(Player player, FieldInfo field)
        {
            // A field that was not found, or an empty slot, gives null, which callers treat as
            // nothing equipped.
            return field?.GetValue(player) as ItemDrop.ItemData;
        }

        private static void ApplyList(List<GameObject> items, ItemDrop.ItemData item)
        {
            if (items == null)
            {
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                ApplyOne(items[i], item);
            }
        }

        private static void ApplyOne(GameObject go, ItemDrop.ItemData item)
        {
            if (go == null)
            {
                return;
            }
            // A missing item or a Level of zero or below clears the effect from the object.
            if (item == null || SeidrData.Load(item).Level <= 0)
            {
                SeidrEquipVfx.Remove(go);
                return;
            }
            SeidrEquipVfx.Attach(go, item, -1f);
        }
    }

    /// <summary>
    /// После старта предмета на земле: префабам Seidr* вызывается Save,
    /// а заточенным предметам без ауры добавляется SeidrAura.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class ItemDropStartPatch
    {
        /// <summary>
        /// Runs after ItemDrop.Start and leaves drops with no item data untouched.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance == null || __instance.m_itemData == null)
            {
                return;
            }

            // For drops whose object name starts with "Seidr", the Save method is called through
            // reflection, and the call is skipped if that method is not found.
            if (__instance.name.StartsWith("Seidr", StringComparison.Ordinal))
            {
                AccessTools.Method(typeof(ItemDrop), "Save")?.Invoke(__instance, null);
            }

            // Аура уже есть — повторно не добавляем.
            if (__instance.GetComponent<SeidrAura>() != null)
            {
                return;
            }

            // Only enchanted drops get a SeidrAura, and the check above means each drop gets at
            // most one.
            if (SeidrData.Load(__instance.m_itemData).Level > 0)
            {
                __instance.gameObject.AddComponent<SeidrAura>();
            }
        }
    }
}
