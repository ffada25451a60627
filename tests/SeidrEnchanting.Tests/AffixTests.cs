/*
 * Tests run in the shared "game" collection against one live player, driving it mostly through
 * console commands (Game.Run) and reading the replies or the game's own getters. Each test
 * instance's field initializers snapshot the player's position, worn items, every item's custom
 * data and the three affix settings before the test body runs, and Dispose puts all of them back,
 * so tests can change gear, settings and player state freely. Wear is the usual first step: it
 * puts an affix on an item and equips it. Tests that expect a proc reseed UnityEngine.Random with
 * Fires just before the hit, so the chance rolls come out the same each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using SeidrEnchanting.Example;
using UnityEngine;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>Jobs 26-27: worn affixes change the player's stats and fire their procs through the game's own calls.</summary>
[Collection("game")]
public sealed class AffixTests : IDisposable
{
    /// <summary>A seed whose first five rolls all land under every proc's chance cap (0.75).</summary>
    private const int Fires = 5;

    /// <summary>
    /// Read through the property each time. The fields below are initialized when xUnit builds the
    /// instance for a test, so they capture the state before that test's body.
    /// </summary>
    private static Player P => GameWorld.Player;
    private readonly Vector3 _position = P.transform.position;
    /// <summary>
    /// ToList copies the worn list, so equipping during the test does not change the snapshot.
    /// </summary>
    private readonly List<ItemDrop.ItemData> _equipped = P.GetInventory().GetEquippedItems().ToList();
    /// <summary>
    /// Each item gets its own copy of its custom data, so affixes the test writes into the live
    /// dictionaries never reach the snapshot. Items added during the test have no entry, and
    /// Dispose relies on that.
    /// </summary>
    private readonly Dictionary<ItemDrop.ItemData, Dictionary<string, string>> _data =
        P.GetInventory().GetAllItems().ToDictionary(i => i, i => new Dictionary<string, string>(i.m_customData));
    private readonly float _chance = Settings.AffixChance.Value, _cooldown = Settings.AffixCooldown.Value, _power = Settings.AffixPower.Value;

    public void Dispose()
    {
        // Everything is unequipped before the data is rewritten, and the snapshot items are
        // re-equipped only afterwards.
        P.UnequipAllItems();
        foreach (ItemDrop.ItemData item in P.GetInventory().GetAllItems().ToList())
        {
            // An item missing from the snapshot was added by the test, for example by Wear, so it
            // is removed instead of restored.
            if (!_data.TryGetValue(item, out var data)) { P.GetInventory().RemoveItem(item); continue; }
            item.m_customData = new Dictionary<string, string>(data);
            SeidrData.Invalidate(item);
        }
        foreach (ItemDrop.ItemData item in _equipped) P.EquipItem(item);
        Settings.AffixChance.Value = _chance;
        Settings.AffixCooldown.Value = _cooldown;
        Settings.AffixPower.Value = _power;
        // Tests leave these behind: crouch and block through the console, foods through EatFood,
        // and position through "/near".
        P.SetCrouch(false);
        P.SetBlocking(false);
        P.GetFoods().Clear();
        P.transform.position = _position;
        // Cooldowns, buffs and cached affix state go before the two frames pass, so health and
        // stamina are refilled to the maxima of the restored gear.
        AffixRuntime.ResetCooldowns(P);
        AffixRuntime.State(P).Buffs.Clear();
        AffixRuntime.Invalidate(P);
        EngineHost.Frames(2);
        P.SetHealth(P.GetMaxHealth());
        P.AddStamina(P.GetMaxStamina());
    }

    /// <summary>Puts the affix on the item (from the inventory, or a new one) as the example does, wears it, and lets the worn set rebuild.</summary>
    private static ItemDrop.ItemData Wear(string prefab, string affix)
    {
        // A new item comes from ObjectDB only when the inventory holds none. FindItem then runs
        // again to get the inventory's own ItemData.
        if (Actions.FindItem(prefab) == null) P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        ItemDrop.ItemData item = Actions.FindItem(prefab);
        // The console replies must name the affix and say "equipped"; otherwise the test fails
        // here.
        Assert.Contains(affix, Game.Run($"/affix {prefab} {affix}"));
        Assert.Contains("equipped", Game.Run($"/equip {prefab}"));
        Game.Run("/wait 20");
        return item;
    }

    /// <summary>
    /// With the invariant culture, "12.5" parses the same under any machine locale.
    /// </summary>
    private static float F(string number) => float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The regex needs a "(" and then, anywhere later on the same line, the type word followed by a
    /// space and a number. Greedy .* does not cross lines, so the count is of lines, not parts. For
    /// example, "Eikthyr -80 (slash 60 frost 20)" with "frost" gives 1, and two frost parts on one
    /// line still give 1.
    /// </summary>
    private static int Count(string output, string type) => Regex.Matches(output, @"\(.*\b" + type + @" [\d.]+").Count;

    [Fact]
    public void StatsShowWhatTheWornAffixesGive()
    {
        // Read before anything is worn, as the baseline for all three comparisons.
        string bare = Game.Run("/stats");
        Wear("SwordIron", "ember_blade");
        Wear("ArmorBronzeChest", "thick_skinned");
        Wear("CapeLox", "frost_fringe");
        string worn = Game.Run("/stats");

        // With no match, Groups[1].Value is empty and float.Parse throws, so a missing stat fails
        // the test instead of reading as zero.
        float Read(string output, string pattern) => F(Regex.Match(output, pattern).Groups[1].Value);
        Assert.True(Read(worn, @"armour ([\d.]+)") > Read(bare, @"armour ([\d.]+)") + 9f); // the cuirass's 8, +7.5 % at +3, and its affix
        Assert.True(Read(worn, @"stamina [\d.]+/([\d.]+)") > Read(bare, @"stamina [\d.]+/([\d.]+)"));
        Assert.True(Read(worn, @"Iron sword damage ([\d.]+)") > 65f); // 55, +9 % at +3, and the affix's fire
    }

    [Theory]
    [InlineData("SwordIron", "ember_blade", "damage", 1)]
    [InlineData("ArmorBronzeChest", "thick_skinned", "armour", 1)]
    [InlineData("ArmorBronzeChest", "runes_of_warding", "durability", 1)]
    [InlineData("ShieldBronzeBuckler", "shield_wall_block", "block", 1)]
    [InlineData("ArmorBronzeChest", "shaded_stealth", "stealth", -1)]
    [InlineData("ArmorBronzeChest", "hearth_warmth", "comfort", 1)]
    [InlineData("ArmorBronzeChest", "acrobatic_dodge", "dodge stamina", -1)]
    [InlineData("ShieldBronzeBuckler", "shield_wall_block", "block stamina", -1)]
    [InlineData("ArmorBronzeChest", "refreshing_stamina", "jump stamina", -1)]
    [InlineData("CapeLox", "windwalker", "swim stamina", -1)]
    [InlineData("ArmorBronzeChest", "refreshing_stamina", "run stamina", -1)]
    [InlineData("SwordIron", "eitr_flow", "eitr regen", 1)]
    [InlineData("ArmorBronzeChest", "lightfoot", "movement", 1)]
    [InlineData("BackpackMeadows", "pack_mule", "carry weight", 1)]
    [InlineData("ArmorBronzeChest", "bone_flesh", "max health", 1)]
    [InlineData("CapeLox", "frost_fringe", "max stamina", 1)]
    [InlineData("ShieldBronzeBuckler", "eitr_bulwark", "max eitr", 1)]
    [InlineData("ArmorBronzeChest", "well_fed_buff", "food duration", 1)]
    [InlineData("ArmorBronzeChest", "iron_stomach", "food value", 1)]
    [InlineData("ArmorBronzeChest", "stonewall_resistance", "stagger", -1)]
    [InlineData("ArmorBronzeChest", "heavy_step", "jump", 1)]
    [InlineData("CapeLox", "windwalker", "swim", 1)]
    [InlineData("ArmorBronzeChest", "mending", "health regen", 1)]
    public void WornAffixChangesItsStat(string prefab, string affix, string stat, int sign)
    {
        // Measured while the affixed item is worn.
        ItemDrop.ItemData item = Wear(prefab, affix);
        float with = Read(stat, item);
        var data = SeidrData.Load(item, false);
        data.Slots[0] = null; // the same item at the same level, without the affix
        data.Save(item);
        // The worn set is invalidated and given 20 frames, so the second read sees the saved data
        // without the affix.
        AffixRuntime.Invalidate(P);
        EngineHost.Frames(20);
        float without = Read(stat, item);
        // A sign of 1 expects the affix to raise the stat and -1 to lower it (stealth, stamina
        // costs, stagger). Equal readings give 0 and fail.
        Assert.Equal(sign, Math.Sign(with - without));
    }

    /// <summary>
    /// Each stat is read either by a game getter or by a short action that shows it. Every action
    /// undoes what it changes (crouch, foods, velocity, position, health), so the with and without
    /// readings start alike.
    /// </summary>
    private static float Read(string stat, ItemDrop.ItemData item)
    {
        Player p = P;
        ItemDrop.ItemData food = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
        // Invokes a non-public Character method on this player by reflection. The 0f return is
        // never used.
        float Call(string method, params object[] args) { AccessTools.Method(typeof(Character), method).Invoke(p, args); return 0f; }
        switch (stat)
        {
            // global:: names the game's Game class for the world level. The damage is taken at the
            // item's own quality.
            case "damage": return item.GetDamage(item.m_quality, global::Game.m_worldLevel).GetTotalDamage();
            case "armour": return p.GetBodyArmor();
            case "durability": return item.GetMaxDurability(item.m_quality);
            case "block": return item.GetBlockPower(0f);
            // The stealth factor is read while crouched, then the crouch is undone.
            case "stealth": p.SetCrouch(true); float stealth = p.GetStealthFactor(); p.SetCrouch(false); return stealth;
            case "comfort": return p.GetComfortLevel();
            case "dodge stamina": return p.GetEquipmentDodgeStaminaModifier();
            case "block stamina": return p.GetEquipmentBlockStaminaModifier();
            case "jump stamina": return p.GetEquipmentJumpStaminaModifier();
            case "swim stamina": return p.GetEquipmentSwimStaminaModifier();
            case "run stamina": return p.GetEquipmentRunStaminaModifier();
            case "eitr regen": return p.GetEquipmentEitrRegenModifier();
            case "movement": return p.GetEquipmentMovementModifier();
            case "carry weight": return p.GetMaxCarryWeight();
            case "max health": return p.GetMaxHealth();
            case "max stamina": return p.GetMaxStamina();
            case "max eitr": return p.GetMaxEitr();
            case "food duration":
                // The time left on the first food after 50 frames. A longer duration leaves more
                // time left, hence sign 1.
                p.EatFood(food, 10f, 10f, 10f, 100f);
                EngineHost.Frames(50);
                float left = p.GetFoods()[0].m_time;
                p.GetFoods().Clear();
                return left;
            case "food value":
                // Eaten with 100 health, then the foods' total health value is read. A food-value
                // affix raises it.
                p.EatFood(food, 100f, 10f, 10f, 100f);
                p.GetTotalFoodValue(out float hp, out _, out _);
                p.GetFoods().Clear();
                return hp;
            case "stagger":
                // The private stagger total is zeroed, 1 stagger damage is added, and the stored
                // amount is read. Resistance stores less, hence sign -1.
                var staggered = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
                staggered(p) = 0f;
                Call("AddStaggerDamage", 1f, Vector3.zero);
                return staggered(p);
            case "jump":
                // Starting from rest, the upward speed right after one Jump call. Velocity is
                // zeroed again afterwards.
                Rigidbody body = p.GetComponent<Rigidbody>();
                body.velocity = Vector3.zero;
                Call("Jump");
                float up = body.velocity.y;
                body.velocity = Vector3.zero;
                return up;
            case "swim":
                // Distance covered by one UpdateSwimming step of 1, after which the position is
                // put back.
                Vector3 at = p.transform.position;
                Call("UpdateSwimming", 1f);
                float swum = Vector3.Distance(at, p.transform.position);
                p.transform.position = at;
                return swum;
            case "health regen":
                // Health starts at 1, so the gain over 50 frames is regen alone and is never
                // capped by max health.
                p.SetHealth(1f);
                EngineHost.Frames(50);
                float healed = p.GetHealth() - 1f;
                p.SetHealth(p.GetMaxHealth());
                return healed;
            // An unknown stat name in the InlineData throws instead of reading a value.
            default: throw new ArgumentException(stat);
        }
    }

    [Fact]
    public void HitWithAffixedWeaponDealsTheGamesDamagePlusTheProc()
    {
        Wear("SwordIron", "frostbite_strike");
        // Seeding with Fires makes the proc roll land, so the frost part is sure to appear.
        UnityEngine.Random.InitState(Fires);
        string output = Game.Run("/hit Eikthyr");
        Assert.Matches(@"Eikthyr -[\d.]+ \(frost [\d.]+\)", output);
        Assert.Matches(@"Eikthyr -[\d.]+ \(slash [\d.]+\)", output);
        Assert.Equal(1, Count(output, "frost")); // the frost strike is the plug-in's own hit: it fires no proc again
        // The health before and after the hit must differ by more than 80.
        Match health = Regex.Match(output, @"health ([\d.]+) -> ([\d.]+)");
        Assert.True(F(health.Groups[1].Value) - F(health.Groups[2].Value) > 80f); // the sword's slash (55, +9 % at +3) and the frost
    }

    [Fact]
    public void DefensiveProcAbsorbsHalfOfAHit()
    {
        Wear("ArmorBronzeChest", "ymirs_aegis");
        // With chance 0 no proc can fire, so this hit is the plain baseline. Health is refilled
        // between the hits so both start full.
        Settings.AffixChance.Value = 0f;
        string plain = Game.Run("/takehit Greydwarf");
        P.SetHealth(P.GetMaxHealth());
        Settings.AffixChance.Value = 1f;
        UnityEngine.Random.InitState(Fires);
        string absorbed = Game.Run("/takehit Greydwarf");
        float Taken(string output) => F(Regex.Match(output, @"Player -([\d.]+)").Groups[1].Value);
        // Half absorbed means between 45 % and 55 % of the plain damage taken.
        Assert.InRange(Taken(absorbed), Taken(plain) * 0.45f, Taken(plain) * 0.55f);
    }

    [Fact]
    public void BlockProcFreezesTheAttacker()
    {
        Wear("ShieldBronzeBuckler", "ice_shell");
        Game.Run("/block on");
        UnityEngine.Random.InitState(Fires);
        string output = Game.Run("/takehit Eikthyr");
        // The \1 back-reference requires health after to equal health before, so the block took
        // the whole hit.
        Assert.Matches(@"player: health ([\d.]+) -> \1;", output);
        Assert.Matches(@"Eikthyr -[\d.]+ \(frost [\d.]+\)", output);
        Assert.True(Actions.Creature("Eikthyr").GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFrost));
        // Eikthyr is refilled so later tests in the collection find it at full health.
        Actions.Creature("Eikthyr").SetHealth(Actions.Creature("Eikthyr").GetMaxHealth());
    }

    [Fact]
    public void AuraBurnsCreaturesNearThePlayerAsTimePasses()
    {
        Wear("ArmorBronzeChest", "magma_core");
        Character eikthyr = Actions.Creature("Eikthyr");
        float before = eikthyr.GetHealth();
        Game.Run("/wait 50");
        // After 50 frames at a distance, nothing has been burned.
        Assert.Equal(before, eikthyr.GetHealth()); // far away
        Game.Run("/near Eikthyr");
        Game.Run("/wait 150"); // the aura ticks every 2 s
        Assert.True(eikthyr.GetHealth() < before);
        Assert.True(eikthyr.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
        eikthyr.SetHealth(eikthyr.GetMaxHealth());
    }

    [Fact]
    public void CrouchingWithInvisibilityKeepsCreaturesFromTargetingThePlayer()
    {
        // The baseline and the crouch-only check show that hiding needs both crouch and the affix.
        // The last line shows it ends with the crouch.
        Assert.Equal("Boar targets Player", Game.Run("/near Boar").Trim());
        Game.Run("/crouch on");
        Assert.Equal("Boar targets Player", Game.Run("/near Boar").Trim()); // crouching alone hides no one
        Wear("ArmorBronzeChest", "spook_invisibility");
        Assert.Equal("Boar targets nothing", Game.Run("/near Boar").Trim());
        Game.Run("/crouch off");
        Assert.Equal("Boar targets Player", Game.Run("/near Boar").Trim());
    }

    [Theory]
    [InlineData(0f, 1f, 0, 0)]  // no chance: never
    [InlineData(1f, 1f, 1, 1)]  // a 7 s cooldown: once in five quick hits
    [InlineData(1f, 0f, 2, 5)]  // no cooldown: on every roll that lands
    public void ChanceAndCooldownSettingsRuleHowOftenAProcFires(float chance, float cooldown, int least, int most)
    {
        Wear("SwordIron", "harpooner_static");
        Settings.AffixChance.Value = chance;
        Settings.AffixCooldown.Value = cooldown;
        UnityEngine.Random.InitState(Fires);
        // Five hits on one seed. Lightning parts are counted per output line, at most one per hit.
        string output = string.Concat(Enumerable.Range(0, 5).Select(_ => Game.Run("/hit Eikthyr")));
        Assert.InRange(Count(output, "lightning"), least, most);
        Actions.Creature("Eikthyr").SetHealth(Actions.Creature("Eikthyr").GetMaxHealth());
    }

    [Fact]
    public void PowerSettingScalesWhatAProcDeals()
    {
        Wear("SwordIron", "frostbite_strike");
        float Frost()
        {
            // Every call reseeds, so the only difference between the two hits is the power
            // setting.
            UnityEngine.Random.InitState(Fires);
            return F(Regex.Match(Game.Run("/hit Eikthyr"), @"\(frost ([\d.]+)\)").Groups[1].Value);
        }
        float normal = Frost();
        Settings.AffixPower.Value = 2f;
        // Without invalidating, the rebuilt procs would not use the doubled power. The values are
        // compared to one decimal place.
        AffixRuntime.Invalidate(P);
        Assert.Equal(normal * 2f, Frost(), 1);
        Actions.Creature("Eikthyr").SetHealth(Actions.Creature("Eikthyr").GetMaxHealth());
    }

    [Fact]
    public void UsedBlockChargeAndRiposteArmAgainAtTheNewStrength()
    {
        Wear("ShieldBronzeBuckler", "kinetic_charge_shield");
        Wear("SwordIron", "riposte_dodge");
        var dodging = AccessTools.FieldRefAccess<Player, bool>("m_inDodge");
        // Sets the power, blocks an Eikthyr hit to build the charge, and holds the private dodge
        // flag over two waits to arm the riposte. It then reads both percentages and spends them
        // with a hit, so the next call starts unarmed.
        float[] Arm(float power)
        {
            Settings.AffixPower.Value = power;
            AffixRuntime.Invalidate(P);
            AffixRuntime.ResetCooldowns(P);
            Game.Run("/block on");
            UnityEngine.Random.InitState(Fires);
            Game.Run("/takehit Eikthyr");
            Game.Run("/block off");
            dodging(P) = true;
            Game.Run("/wait 2");
            dodging(P) = false;
            Game.Run("/wait 2");
            float[] armed = { AffixRuntime.State(P).ChargePct, AffixRuntime.State(P).RipostePct };
            Game.Run("/hit Eikthyr"); // the next strike uses both
            return armed;
        }
        // Power 2 is armed first, then power 1. Weak being half of strong shows that the second
        // arming takes the new power, not what was left over.
        float[] strong = Arm(2f), weak = Arm(1f);
        Assert.True(strong[0] > 0f && strong[1] > 0f);
        Assert.Equal(strong[0] / 2f, weak[0], 2);
        Assert.Equal(strong[1] / 2f, weak[1], 2);
        Actions.Creature("Eikthyr").SetHealth(Actions.Creature("Eikthyr").GetMaxHealth());
    }

    [Fact]
    public void ArmourBreakLowersTheTargetsArmourUntilItExpires()
    {
        Wear("SwordIron", "shattering_blow");
        Game.Run("/near Draugr"); // a live one
        Character draugr = Actions.Creature("Draugr");
        var inventory = ((Humanoid)draugr).GetInventory();
        // The bronze helmet gives the Draugr armour for the break to lower. Cooldowns are reset so
        // the first hit may fire.
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("HelmetBronze"), 1);
        ItemDrop.ItemData helmet = inventory.GetAllItems().First();
        ((Humanoid)draugr).EquipItem(helmet);
        draugr.SetHealth(draugr.GetMaxHealth());
        AffixRuntime.ResetCooldowns(P);
        float armour = draugr.GetBodyArmor();

        UnityEngine.Random.InitState(Fires);
        Game.Run("/hit Draugr");
        // The strong break is the armour lost to one hit at power 1.
        float strong = armour - draugr.GetBodyArmor();
        Assert.True(strong > 0f);
        Game.Run("/wait 300"); // 6 s of the 8
        Assert.True(draugr.GetBodyArmor() < armour);
        Game.Run("/wait 150");
        // After the 300 and 150 frame waits, the armour is back to full.
        Assert.Equal(armour, draugr.GetBodyArmor());

        // A weaker break after the strong one expired breaks only as much as it gives.
        Settings.AffixPower.Value = 0.5f;
        AffixRuntime.Invalidate(P);
        AffixRuntime.ResetCooldowns(P);
        draugr.SetHealth(draugr.GetMaxHealth());
        UnityEngine.Random.InitState(Fires);
        Game.Run("/hit Draugr");
        // At power 0.5 the break should be half the strong one, to two decimal places.
        Assert.Equal(strong / 2f, armour - draugr.GetBodyArmor(), 2);

        ((Humanoid)draugr).UnequipItem(helmet);
        // The helmet is taken back and health refilled, so the Draugr is as the test found it.
        inventory.RemoveItem(helmet);
        draugr.SetHealth(draugr.GetMaxHealth());
    }
}
