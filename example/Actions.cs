/*
 * Turns typed lines into player actions against the running game and prints what each one
 * produced. Run marks how many sounds EngineHost has recorded, then hands the trimmed line to Act.
 * Act sends plain text to the game console, or dispatches a slash verb to a helper, and then
 * prints the sounds added since the mark. Almost every action ends with one EngineHost frame so
 * its effects land before the next line; /wait runs many frames instead, and /quit stops the loop.
 * The helpers read GameWorld's player, inventory, HUD and world drops, and strip rich-text tags
 * from what they print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeidrEnchanting.Example;

/// <summary>What a player does: each line that starts with "/" is one action; other lines go to the console.</summary>
public static class Actions
{
    /// <summary>
    /// The default branch prints this for any unknown verb, including a bare "/" whose verb is
    /// empty.
    /// </summary>
    public const string Help = "/key K, /screen, /click TEXT, /inv, /give PREFAB [N], /equip ITEM, /unequip ITEM, /tip ITEM, /drop ITEM, /hover ITEM, " +
                               "/hit CREATURE, /kill CREATURE, /takehit CREATURE, /block on|off, /crouch on|off, /craft ITEM, /upgrade ITEM, " +
                               "/join, /stats, /fx [ITEM|Player2], /peer, /affix ITEM ID, /near CREATURE, /uitab ID, /uihud ID, /uitip ITEM, /vesload PREFAB N, /wait N, /quit";

    /// <summary>Runs one typed line and a frame after it, then names each sound played meanwhile; false when the player quits.</summary>
    public static bool Run(string line)
    {
        // Only sounds recorded after this mark are printed, so if 7 were recorded before the
        // action and 9 after, the last 2 are named.
        int played = EngineHost.Played.Count;
        bool going = Act(line.Trim());
        foreach (EngineHost.PlayedSound sound in EngineHost.Played.Skip(played).ToList()) Print("sound " + sound.Clip.name);
        return going;
    }

    private static bool Act(string line)
    {
        // Run has already trimmed the line, so blank input lands here and does nothing, not even a
        // frame.
        if (line.Length == 0) return true;
        if (!line.StartsWith("/"))
        {
            // A line without a leading slash is a console command; one frame runs so the command's
            // effects show.
            Console.instance.TryRunCommand(line);
            EngineHost.Frame();
            return true;
        }

        // Splits into at most two parts, so names with spaces stay whole in arg: "/give Wood 5"
        // gives verb "give" and arg "Wood 5". A lone "/" yields no parts and an empty verb.
        string[] parts = line.Substring(1).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        Player player = GameWorld.Player;
        switch (verb)
        {
            case "quit": return false;
            // KeyCode names are matched ignoring case, so "/key escape" presses KeyCode.Escape.
            case "key": if (Enum.TryParse(arg, true, out KeyCode key)) EngineHost.PressKey(key); else Print("no key " + arg); break;
            // A missing or non-numeric count means 50 frames, and the floor of 1 turns "/wait 0"
            // or a negative count into one frame. Returning here skips the extra frame at the end.
            case "wait": EngineHost.Frames(Math.Max(1, int.TryParse(arg, out int n) ? n : 50)); return true;
            case "screen": Print(Screen()); break;
            case "click": Print(Click(arg) ? "clicked " + arg : "no button " + arg); break;
            case "inv": Print(Inventory()); break;
            case "give": Print(Give(arg)); break;
            // Item verbs go through WithItem, which prints "no item NAME" instead of calling the
            // action when nothing matches.
            case "equip": Print(WithItem(arg, i => player.EquipItem(i) ? "equipped " + Name(i) : "cannot equip " + Name(i))); break;
            case "unequip": Print(WithItem(arg, i => { player.UnequipItem(i); return "unequipped " + Name(i); })); break;
            case "tip": Print(WithItem(arg, Tooltip)); break;
            case "drop": Print(WithItem(arg, Drop)); break;
            case "hover": Print(Hover(arg)); break;
            case "hit": Print(Hit(arg, false)); break;
            case "kill": Print(Hit(arg, true)); break;
            case "takehit": Print(TakeHit(arg)); break;
            // Any argument except exactly "off" turns blocking on, including an empty one; the
            // same holds for crouch.
            case "block": player.SetBlocking(arg != "off"); Print("blocking: " + player.IsBlocking()); break;
            case "crouch": player.SetCrouch(arg != "off"); Print("crouching: " + player.IsCrouching()); break;
            case "craft": Print(Craft(arg, null)); break;
            // The recipe is found by the held item's prefab name, and the item itself is passed so
            // Craft upgrades it rather than making a new one.
            case "upgrade": Print(WithItem(arg, i => Craft(Utils.GetPrefabName(i.m_dropPrefab), i))); break;
            case "stats": Print(Stats()); break;
            case "join": Print(Join()); break;
            case "fx": Print(Effects(Holder(arg))); break;
            case "peer": Print(Peer()); break;
            // The last space splits the item name from the affix id: "/affix Iron sword crit"
            // gives item "Iron sword" and id "crit". With no space the item name is empty, which
            // matches the first item in grid order, and the whole argument is the id.
            case "affix": Print(WithItem(arg[..Math.Max(0, arg.LastIndexOf(' '))], i => SetAffix(i, arg.Split(' ').Last()))); break;
            case "near": Print(Near(arg)); break;
            case "uitab": Print(SeneaL.API.CharacterTabs.Open(arg) ? "opened tab " + arg : "no tab " + arg); break;
            case "uihud": Print(SeneaL.API.HudElements.Press(arg) ? "pressed " + arg : "no HUD element " + arg); break;
            case "uitip": Print(WithItem(arg, i => { var tip = SeneaLUI.Inv.Tips.ForItem(i); return Plain(tip.Title) + "\n" + Plain(tip.Body); })); break;
            case "vesload": Print(VesLoad(arg)); break;
            default: Print("Actions: " + Help); break;
        }
        // One frame after the action lets the game process it before the next line is read.
        EngineHost.Frame();
        return true;
    }

    private static void Print(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// Removes every angle-bracket tag and turns null into "", so
    /// "&lt;color=red&gt;5&lt;/color&gt;" becomes "5".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

    private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    /// <summary>
    /// Looks the item up once and calls the action only when it exists, so actions never receive
    /// null.
    /// </summary>
    private static string WithItem(string name, Func<ItemDrop.ItemData, string> act)
    {
        ItemDrop.ItemData item = FindItem(name);
        return item == null ? "no item " + name : act(item);
    }

    /// <summary>An inventory item by prefab or shown name, the first that starts with it.</summary>
    public static ItemDrop.ItemData FindItem(string name)
        => GameWorld.Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault(i =>
            (i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            || Name(i).StartsWith(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The open panels' texts, and their buttons in brackets.</summary>
    public static string Screen()
    {
        // Collects lines in depth-first order, so panels read top to bottom as they sit in the
        // hierarchy.
        var lines = new List<string>();
        void Walk(Transform t)
        {
            // Only the object's own active flag is checked; an inactive object ends the walk for
            // its whole subtree.
            if (!t.gameObject.activeSelf) return;
            Button button = t.GetComponent<Button>();
            // A button is printed once as its bracketed label, and its children are not walked, so
            // its label text is not listed a second time.
            if (button != null)
            {
                lines.Add("[" + Plain(t.GetComponentInChildren<TMP_Text>()?.text).Trim() + "]");
                return;
            }
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null && Plain(text.text).Trim().Length > 0) lines.Add(Plain(text.text).Trim());
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        Walk(Hud.instance.transform);
        // Input and cursor state are always appended, even when nothing is open.
        return (lines.Count == 0 ? "(nothing open)" : string.Join("\n", lines)) + $"\ninput: player {GameWorld.Player.TakeInput()}, " +
               $"controller {GameWorld.Player.GetComponent<PlayerController>().TakeInput()}; cursor {ZCursor.LockState}, {(ZCursor.Visible ? "shown" : "hidden")}";
    }

    /// <summary>Clicks the first shown button whose text starts with <paramref name="label"/>.</summary>
    public static bool Click(string label)
    {
        // Only active buttons are searched, in hierarchy order; an empty label matches the first
        // one.
        Button found = Hud.instance.GetComponentsInChildren<Button>(false).FirstOrDefault(b =>
            Plain(b.GetComponentInChildren<TMP_Text>()?.text).Trim().StartsWith(label, StringComparison.OrdinalIgnoreCase));
        found?.onClick.Invoke();
        return found != null;
    }

    /// <summary>Each item with its cell, stack, enchant level and the badge its cell shows.</summary>
    public static string Inventory()
    {
        // Refreshes the grid first so its cells match the current inventory before they are paired
        // with items.
        InventoryGui.instance.UpdateInventory();
        var cells = InventoryGui.instance.m_playerGrid.GetElements();
        return string.Join("\n", GameWorld.Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
        {
            // Items and cells are paired by grid position; an item with no cell gets an empty
            // badge.
            InventoryElement cell = cells.FirstOrDefault(c => c.Position.x == i.m_gridPos.x && c.Position.y == i.m_gridPos.y);
            // The badge is every other visible non-empty text in the cell, leaving out the stack
            // amount and quality texts.
            string badge = cell == null ? "" : string.Join(" ", cell.GetComponentsInChildren<TMP_Text>(false)
                .Where(t => t != cell.m_amount && t != cell.m_quality && Plain(t.text).Length > 0).Select(t => Plain(t.text)));
            // The enchant level is printed as "+N" only when it is above 0.
            int level = SeidrData.Load(i, false).Level;
            return $"({i.m_gridPos.x},{i.m_gridPos.y}) {Name(i)} x{i.m_stack}" + (level > 0 ? $" +{level}" : "") +
                   (i.m_equipped ? " [equipped]" : "") + (badge.Length > 0 ? $" badge: {badge}" : "");
        }));
    }

    /// <summary>The tooltip the inventory shows for an item, title first.</summary>
    public static string Tooltip(ItemDrop.ItemData item)
    {
        InventoryGui.instance.UpdateInventory();
        // The item must sit in the player grid, because First throws when no cell has its
        // position.
        InventoryElement cell = InventoryGui.instance.m_playerGrid.GetElements().First(c => c.Position.x == item.m_gridPos.x && c.Position.y == item.m_gridPos.y);
        cell.m_tooltip.UpdateTextElements();
        return UITooltip.GetShownText();
    }

    private static string Give(string arg)
    {
        string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        GameObject prefab = words.Length > 0 ? ObjectDB.instance.GetItemPrefab(words[0]) : null;
        // The count defaults to 1. An unknown prefab or a failed AddItem both report "cannot
        // give".
        return prefab != null && GameWorld.Player.GetInventory().AddItem(prefab, words.Length > 1 ? int.Parse(words[1]) : 1) ? "given " + arg : "cannot give " + arg;
    }

    private static string Drop(ItemDrop.ItemData item)
    {
        Player player = GameWorld.Player;
        // Unequips first so the item is not left worn once it has left the inventory.
        player.UnequipItem(item);
        player.GetInventory().RemoveItem(item);
        // The drop appears one unit in front of the player and one unit up.
        ItemDrop drop = ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        return "dropped " + Name(item) + (drop == null ? " (gone)" : "");
    }

    /// <summary>The hover text of the nearest world drop whose name starts with <paramref name="name"/>.</summary>
    public static string Hover(string name)
    {
        ItemDrop drop = FindDrop(name);
        return drop == null ? "no drop " + name : Plain(drop.GetHoverText());
    }

    private static ItemDrop FindDrop(string name)
    {
        // Matches active drops by object name or shown name. Prefix matching still finds
        // instantiated copies whose names carry a suffix. The nearest to the player wins.
        return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy &&
                (d.name.StartsWith(name, StringComparison.OrdinalIgnoreCase) || Name(d.m_itemData).StartsWith(name, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => Vector3.Distance(d.transform.position, GameWorld.Player.transform.position)).FirstOrDefault();
    }

    /// <summary>
    /// Takes the first creature key that starts with the name; a missing or dead instance is
    /// replaced by a fresh spawn at slot 0.
    /// </summary>
    public static Character Creature(string name)
    {
        string key = GameWorld.Creatures.Keys.FirstOrDefault(k => k.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        if (key == null) return null;
        GameObject go = GameWorld.Creatures[key];
        Character character = go != null ? go.GetComponent<Character>() : null;
        return character == null || character.IsDead() ? GameWorld.Spawn(key, 0) : character;
    }

    /// <summary>The player strikes a creature with the weapon in hand, once or until it dies.</summary>
    public static string Hit(string name, bool kill)
    {
        Character target = Creature(name);
        if (target == null) return "no creature " + name;
        Player player = GameWorld.Player;
        float before = target.GetHealth();
        // Records the drops already lying around, so the report lists only the drops that appear
        // after this attack.
        var lying = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
        // Clears the damage-text log so Shown lists only the numbers from this action.
        DamageText.s_shown.Clear();
        // Kill mode strikes at most 100 times, running a frame after each strike; otherwise it
        // stops after one strike.
        for (int i = 0; i < 100 && !target.IsDead(); i++)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Without a weapon each strike deals 5 blunt. With a weapon it deals the weapon's
            // damage at its quality and the world level.
            var hit = new HitData { m_damage = weapon != null ? weapon.GetDamage(weapon.m_quality, Game.m_worldLevel) : new HitData.DamageTypes { m_blunt = 5f } };
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - player.transform.position).normalized;
            hit.SetAttacker(player);
            target.Damage(hit);
            EngineHost.Frame();
            if (!kill) break;
        }
        var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !lying.Contains(d)).Select(d => $"{Name(d.m_itemData)} x{d.m_itemData.m_stack}" + (d.GetComponent<LootBeam>() != null ? " (loot beam)" : ""));
        // Drops are reported only if the target died. Damage numbers are appended only for a
        // single strike.
        return $"{Localization.instance.Localize(target.m_name)}: health {before:0.#} -> {target.GetHealth():0.#}" + (target.IsDead() ? " (dead); drops: " + (drops.Any() ? string.Join(", ", drops) : "none") : "") + (kill ? "" : Shown());
    }

    /// <summary>A creature strikes the player.</summary>
    public static string TakeHit(string name)
    {
        Character attacker = Creature(name);
        if (attacker == null) return "no creature " + name;
        Player player = GameWorld.Player;
        float before = player.GetHealth();
        DamageText.s_shown.Clear();
        // Every creature deals the same fixed 20 slash, so only the player's defences change the
        // result.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 20f } };
        hit.m_point = player.GetCenterPoint();
        hit.m_dir = (player.transform.position - attacker.transform.position).normalized;
        hit.SetAttacker(attacker);
        player.Damage(hit);
        return $"player: health {before:0.#} -> {player.GetHealth():0.#}; {Localization.instance.Localize(attacker.m_name)}: health {attacker.GetHealth():0.#}" + Shown();
    }

    /// <summary>The damage numbers the game showed since the action began, one a line.</summary>
    private static string Shown() => string.Concat(DamageText.s_shown.Select(t => "\n  " + t));

    /// <summary>The player walks up to a creature; a frame passes; what the creature targets.</summary>
    public static string Near(string name)
    {
        Character creature = Creature(name);
        if (creature == null) return "no creature " + name;
        // Places the player two units to the side of the creature; the frame gives its MonsterAI a
        // chance to pick a target.
        GameWorld.Player.transform.position = creature.transform.position + Vector3.right * 2f;
        EngineHost.Frame();
        Character target = creature.GetComponent<MonsterAI>().GetTargetCreature();
        return $"{Localization.instance.Localize(creature.m_name)} targets {(target == null ? "nothing" : Localization.instance.Localize(target.m_name))}";
    }

    /// <summary>Puts affix <paramref name="id"/> at the top of its highest tier into the item's first slot (the item at +3 at least, where the first slot opens).</summary>
    public static string SetAffix(ItemDrop.ItemData item, string id)
    {
        AffixDef def = Affixes.Def(id);
        if (def == null) return "no affix " + id;
        SeidrData data = SeidrData.Load(item, false);
        // Raises the level to at least 3 so the first slot is open, and keeps any higher level.
        data.Level = Math.Max(3, data.Level);
        // Takes the top of tier 5's range and stores the affix at tier 5 with that value.
        Affixes.RollRange(def, 5, out _, out float max);
        data.Slots[0] = new Affix(def.Id, 5, max);
        data.Save(item);
        // Invalidates the player's cached affix effects so the new affix takes effect.
        AffixRuntime.Invalidate(GameWorld.Player);
        return $"{Name(item)} +{data.Level}: {data.Slots[0]}";
    }

    /// <summary>Crafts the recipe of <paramref name="prefab"/> at the workbench, or upgrades <paramref name="upgrade"/>.</summary>
    public static string Craft(string prefab, ItemDrop.ItemData upgrade)
    {
        // Finds the recipe by its result prefab name, ignoring case.
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));
        if (recipe == null) return "no recipe " + prefab;
        Inventory inventory = GameWorld.Player.GetInventory();
        int before = inventory.GetAllItems().Count;
        // Fingerprints the inventory by name, stack and quality. An upgrade changes quality
        // without changing the item count, so comparing fingerprints detects both crafting and
        // upgrading.
        string Held() => string.Join(",", inventory.GetAllItems().Select(i => $"{i.m_shared.m_name}x{i.m_stack}q{i.m_quality}"));
        string held = Held();
        InventoryGui.instance.SetupCrafting(recipe, upgrade);
        InventoryGui.instance.DoCrafting(GameWorld.Player);
        return $"{(Held() == held ? "could not craft" : "crafted")} {recipe.name} at {(recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "inventory")} (items {before} -> {inventory.GetAllItems().Count})";
    }

    /// <summary>A client joins this server (the server sends it its drop settings over the RPC); what the client then reads.</summary>
    public static string Join()
    {
        // The uid is the peer count plus 2, so the first join gets uid 2, the same owner id that
        // GameWorld gives Player2's ZDO.
        ZNetPeer peer = ZNet.instance.AddPeer(ZNet.instance.GetPeers().Count + 2, "client");
        string read = "";
        // RunAs evaluates the settings as the client sees them, including the scroll drop chance
        // for 1-star and 2-star creatures.
        ZNet.RunAs(peer.m_remote, () => read = $"scroll drop chance {Settings.DropChance:0.#}% (1/2 stars: {DropRules.ScrollDropChance(1, 0):0.#}/{DropRules.ScrollDropChance(2, 0):0.#}%), " +
                                               $"blessed {Settings.BlessedChance:0.#}%, drops {(Settings.DropsEnabled ? "on" : "off")}");
        return $"client {peer.m_uid} joined; it received {string.Join(", ", peer.m_received)}; on the client: {read}";
    }

    public static string Stats()
    {
        Player p = GameWorld.Player;
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        return $"health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#}, eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}, " +
               $"armour {p.GetBodyArmor():0.#}, carry weight {p.GetMaxCarryWeight():0.#}" +
               (weapon != null ? $", {Name(weapon)} damage {weapon.GetDamage(weapon.m_quality, Game.m_worldLevel).GetTotalDamage():0.#}" : "");
    }

    /// <summary>The local player, the other player (by its name) or the nearest world drop whose name starts with <paramref name="name"/>.</summary>
    public static GameObject Holder(string name)
        => name.Length == 0 ? GameWorld.Player.gameObject
            : GameWorld.Other.name.StartsWith(name, StringComparison.OrdinalIgnoreCase) ? GameWorld.Other.gameObject : FindDrop(name)?.gameObject;

    /// <summary>The other client's view of the local player: Player2 wears plain copies of what the player wears, and its ZDO gets what the player published.</summary>
    public static string Peer()
    {
        Player other = GameWorld.Other;
        // Clears Player2's gear and inventory so it shows only what the local player wears now.
        other.UnequipAllItems();
        other.GetInventory().GetAllItems().Clear();
        foreach (ItemDrop.ItemData worn in GameWorld.Player.GetInventory().GetEquippedItems())
        {
            ItemDrop.ItemData copy = worn.Clone();
            // Empties the copy's custom data so Player2 receives the bare item and must get
            // enchant state from the ZDO.
            copy.m_customData.Clear();
            other.GetInventory().AddItem(copy);
            other.EquipItem(copy);
        }
        var package = new ZPackage();
        // Sends the player's ZDO through a serialize and deserialize round trip, as a network
        // transfer would.
        GameWorld.Player.GetComponent<ZNetView>().GetZDO().Serialize(package);
        byte[] sent = package.GetArray();
        other.GetComponent<ZNetView>().GetZDO().Deserialize(new ZPackage(sent));
        return $"{other.name} wears {other.GetInventory().GetEquippedItems().Count} items and got the player's ZDO ({sent.Length} bytes)";
    }

    /// <summary>The player logs in with a character saved while the older enchanting plug-in was installed: the saved
    /// inventory holds PREFAB with that plug-in's level N, and the game loads it (nothing is worn after a load).</summary>
    public static string VesLoad(string arg)
    {
        string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly two words are required, otherwise the usage text is returned.
        GameObject prefab = words.Length == 2 ? ObjectDB.instance.GetItemPrefab(words[0]) : null;
        if (prefab == null) return "usage: /vesload PREFAB N";
        Player player = GameWorld.Player;
        Inventory inventory = player.GetInventory();
        player.UnequipAllItems();
        // Clones the prefab's item data and sets its drop prefab so the item is recognised by
        // prefab name.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Stores the level as text under the older plug-in's custom-data key.
        item.m_customData["ValheimEnchantmentSystem.Level"] = words[1];
        inventory.AddItem(item);
        var save = new ZPackage();
        // Saving and then loading the inventory runs the game's load path, so anything hooked into
        // loading sees the old key.
        inventory.Save(save);
        inventory.Load(new ZPackage(save.GetArray()));
        return $"loaded the saved inventory: {inventory.GetAllItems().Count} items, {Name(item)} with the older plug-in's level {words[1]}";
    }

    /// <summary>One line for each effect the object carries, its item instances and back items too: the object's path, its kind, colour and emission.</summary>
    public static string Effects(GameObject root)
    {
        if (root == null) return "(nothing there)";
        var lines = new List<string>();
        // Only active components are listed. Because the search covers children too, equipped item
        // instances and back items under the root are included.
        foreach (Component c in root.GetComponentsInChildren<Component>(false))
        {
            // Components on the root are labelled with the root's name; others get a path relative
            // to the root.
            string path = c.transform == root.transform ? root.name : root.name + "/" + Path(root.transform, c.transform);
            // The first matching case wins. Meshes are listed only when enabled and carrying a
            // property block or an emission. Transforms are listed only when named SeidrBack_.
            // MonoBehaviours are listed by type name only when they are in the SeidrEnchanting
            // namespace and are not SeidrOwnedMaterial.
            string line = c switch
            {
                ParticleSystem ps => $"particles, colour {Rgb(ps.main.startColor.Evaluate(0f, 0.5f))}, emission {Rate(ps.emission.rateOverTime, ps.emission.rateOverTimeMultiplier):0.#}/s",
                Light l => $"light, colour {Rgb(l.color)}, emission {l.intensity:0.##} (range {l.range:0.##})",
                LineRenderer lr => $"line, colour {Rgb(lr.startColor * Tint(lr))}, emission {Glow(lr)}",
                TrailRenderer tr => $"trail, colour {Rgb(tr.startColor * Tint(tr))}, emission {Glow(tr)}",
                SpriteRenderer sr => $"sprite, colour {Rgb(sr.color)}, emission {Glow(sr)}",
                MeshRenderer mr when mr.enabled && (mr.HasPropertyBlock() || Glow(mr) != "none") => $"mesh, colour {Rgb(mr.HasPropertyBlock() ? Block(mr).GetColor("_Color") : mr.sharedMaterial.color)}, emission {Glow(mr)}",
                Transform t when t.name.StartsWith("SeidrBack_") => $"back item, model {t.GetComponentInChildren<MeshFilter>()?.sharedMesh?.name}",
                MonoBehaviour mb when mb.GetType().Namespace == "SeidrEnchanting" && mb is not SeidrOwnedMaterial => mb.GetType().Name,
                _ => null,
            };
            if (line != null) lines.Add(path + ": " + line);
        }
        return lines.Count == 0 ? "(no effects)" : string.Join("\n", lines);
    }

    /// <summary>
    /// Climbs parents until just below the root, or until the scene root when the object is not
    /// under it.
    /// </summary>
    private static string Path(Transform root, Transform t) => t.parent == root || t.parent == null ? t.name : Path(root, t.parent) + "/" + t.name;

    private static string Rgb(Color c) => $"({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})";

    // A constant rate is scaled by its multiplier; a curve's value holds it already.
    private static float Rate(ParticleSystem.MinMaxCurve rate, float multiplier)
        => rate.mode is ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants ? rate.Evaluate(0f, 0.5f) * multiplier : rate.Evaluate(0f, 0.5f);

    /// <summary>
    /// Uses white when there is no material, so the start colour passes through unchanged.
    /// </summary>
    private static Color Tint(Renderer r) => r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;

    private static MaterialPropertyBlock Block(Renderer r)
    {
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return block;
    }

    private static string Glow(Renderer r)
    {
        // The property block's emission takes precedence, then the material's; a colour with all
        // channels zero counts as no emission.
        Color block = Block(r).GetColor("_EmissionColor");
        Material m = r.sharedMaterial;
        return block != default ? Rgb(block) : m != null && m.GetColor("_EmissionColor") != default ? Rgb(m.GetColor("_EmissionColor")) : "none";
    }
}
