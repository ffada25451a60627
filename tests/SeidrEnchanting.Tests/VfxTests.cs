/*
 * Drives the running game through console commands and checks the textual effect listing that
 * "/fx" prints for equipped weapons, dropped items, hotbar weapons hung on the back, and a second
 * player who only sees a published ZDO string, plus the length, name and sample range of the
 * synthesised forge sounds. Each test sets up an item or setting, waits Refresh frames so periodic
 * checks run, reads "/fx", then restores the settings and inventory in a finally block. Later
 * tests depend on this restoration, because the shared "game" collection keeps every test in the
 * same world and player.
 */
using System;
using System.Linq;
using SeidrEnchanting.Example;
using UnityEngine;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>Jobs 28-30: gear effects, ground auras and loot beams, back items, forge sounds.</summary>
[Collection("game")]
public sealed class VfxTests
{
    private const int Refresh = 40; // frames: more than the 0.6 s between two aura checks

    [Theory]
    [InlineData("ember_blade", "Player/RightHand/SwordSilver/attach/SeidrDonorVfx/flames(Clone): particles, colour (1, 0.45, 0.1, 1)")]
    [InlineData("rime_edge", "Player/RightHand/SwordSilver/attach/SeidrDonorVfx/Clouds(Clone): particles, colour (0.5, 0.8, 1, 1)")]
    [InlineData("thunder_tip", "Player/RightHand/SwordSilver/attach/SeidrDonorVfx/Sparcs(Clone): particles, colour (0.6, 0.7, 1, 1)")]
    public void EquippedEnchantedWeaponCarriesItsElementsDonorEffectsUntilUnequipped(string affix, string effect)
    {
        // Enchanted returns the new sword with the affix at its best roll, so each data row tests
        // only which donor effect the element gets.
        ItemDrop.ItemData sword = Enchanted("SwordSilver", 10, affix);
        try
        {
            Game.Run("/equip Silver sword");
            Game.Run("/wait " + Refresh);
            string fx = Game.Run("/fx");
            // The sword's own node carries the effect root, and the donor copy sits under its
            // "attach" child.
            Assert.Contains("Player/RightHand/SwordSilver: SeidrEquipVfx", fx);
            Assert.Contains(effect, fx);

            Game.Run("/unequip Silver sword");
            Game.Run("/wait " + Refresh);
            // Without the wait the removal might not have been applied yet, and the assertion
            // would see the stale effect.
            Assert.DoesNotContain("SwordSilver", Game.Run("/fx"));
        }
        finally { Remove(sword); }
    }

    [Fact]
    public void LeaningDonorFanGetsAMirroredTwinAtEachPlace()
    {
        ItemDrop.ItemData sword = Enchanted("SwordSilver", 10, "rooting_strike");
        try
        {
            Game.Run("/equip Silver sword");
            Game.Run("/wait " + Refresh);
            // Counts only the particle lines of the cloned Spores system, so other lines that
            // mention the same path are ignored.
            int spores = Game.Run("/fx").Split('\n').Count(l => l.Contains("SeidrDonorVfx/Spores(Clone)") && l.Contains(": particles"));
            // An even count of at least two means every placement has its mirrored partner; an odd
            // count would show an unpaired fan.
            Assert.True(spores >= 2 && spores % 2 == 0, $"{spores} placements");
        }
        finally { Remove(sword); }
    }

    [Theory]
    [InlineData(true, false, "ember_blade", "Player/RightHand/SwordSilver/SeidrStatus_Burning/particles: particles, colour (1, 0.5, 0.1, 1)")]
    [InlineData(false, false, "ember_blade", "Player/RightHand/SwordSilver/SeidrFire: particles")]
    [InlineData(false, true, "ember_blade", "Player/RightHand/SwordSilver/attach/SeidrDonorVfx/SeidrGlow: particles")]
    [InlineData(false, true, "thunder_tip", "Player/RightHand/SwordSilver/attach/SeidrDonorVfx/SeidrArc0: line")]
    public void EffectSettingsChooseBetweenDonorStatusOwnAndPlainParticles(bool statusVfx, bool ownVfx, string affix, string effect)
    {
        // The settings are changed after the item exists but before it is equipped, so the effects
        // are first built under the chosen mode.
        ItemDrop.ItemData sword = Enchanted("SwordSilver", 10, affix);
        Settings.UseDonorVfx.Value = ownVfx; // the own system is built where the donor copy would be
        Settings.UseGameStatusVfx.Value = statusVfx;
        Settings.UseOwnVfx.Value = ownVfx;
        try
        {
            Game.Run("/equip Silver sword");
            Game.Run("/wait " + Refresh);
            string fx = Game.Run("/fx");
            Assert.Contains(effect, fx);
            // None of these modes may build a cloned donor system, so any "(Clone)" in the listing
            // means the donor path still ran.
            Assert.DoesNotContain("(Clone)", fx);
        }
        finally
        {
            // These are the defaults the other tests expect: donor effects and status effects on,
            // the own system off.
            Settings.UseDonorVfx.Value = true;
            Settings.UseGameStatusVfx.Value = true;
            Settings.UseOwnVfx.Value = false;
            Remove(sword);
        }
    }

    [Fact]
    public void AuraColourFollowsTheItemsTier()
    {
        ItemDrop.ItemData low = Enchanted("SwordBronze", 10, null);
        ItemDrop.ItemData high = Enchanted("AxeBerzerkr", 10, null);
        try
        {
            // Equipping the second item replaces the first in the right hand, so each call should
            // find exactly one mote aura, as Single demands.
            string Mote(ItemDrop.ItemData item)
            {
                GameWorld.Player.EquipItem(item);
                Game.Run("/wait " + Refresh);
                return Game.Run("/fx").Split('\n').Single(l => l.Contains("/SeidrMoteAura: particles"));
            }
            string bronze = Mote(low), berzerkr = Mote(high);
            Assert.StartsWith("Player/RightHand/SwordBronze/", bronze);
            Assert.StartsWith("Player/RightHand/AxeBerzerkr/", berzerkr);
            // Only the text from "colour" onward is compared, because the paths before it differ
            // for the two items anyway.
            Assert.NotEqual(bronze.Substring(bronze.IndexOf("colour")), berzerkr.Substring(berzerkr.IndexOf("colour")));
        }
        finally { Remove(low); Remove(high); }
    }

    [Fact]
    public void SecondPlayersGearShowsWhatTheFirstPublishedInItsZdo()
    {
        ItemDrop.ItemData sword = Enchanted("SwordSilver", 10, "ember_blade");
        try
        {
            // Checked before equipping, so an effect left over from an earlier test cannot make
            // the later positive check pass by accident.
            Assert.DoesNotContain("SeidrEquipVfx", Game.Run("/fx Player2"));
            Game.Run("/equip Silver sword");
            Game.Run("/wait " + Refresh);
            Assert.StartsWith("Player2 wears 1 items and got the player's ZDO", Game.Run("/peer"));
            // Only the leading fields of the published string are asserted; whatever follows them
            // may vary.
            Assert.StartsWith("10:2:0:", GameWorld.Other.GetComponent<ZNetView>().GetZDO().GetString("seidr.equip"));
            Game.Run("/wait " + Refresh);
            string fx = Game.Run("/fx Player2");
            Assert.Contains("Player2/RightHand/SwordSilver: SeidrEquipVfx", fx);
            // The second player gets the same status particles as the first, built only from the
            // published string.
            Assert.Contains("Player2/RightHand/SwordSilver/SeidrStatus_Burning/particles: particles", fx);

            // Clearing the enchantments must republish the ZDO string, which the "0:" prefix below
            // confirms, and must then remove the peer's effects after another wait.
            Game.Run("seidr clear");
            Game.Run("/wait " + Refresh);
            Assert.StartsWith("Player2 wears 1 items and got the player's ZDO", Game.Run("/peer"));
            Assert.StartsWith("0:", GameWorld.Other.GetComponent<ZNetView>().GetZDO().GetString("seidr.equip"));
            Game.Run("/wait " + Refresh);
            Assert.DoesNotContain("SeidrEquipVfx", Game.Run("/fx Player2"));
        }
        finally
        {
            Remove(sword);
            // Runs the peer sync once more so the second player matches the first again after the
            // sword is gone.
            Game.Run("/peer");
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EnchantedDropGetsItsGroundAuraUnlessTurnedOff(bool aura)
    {
        // The returned item is not kept, because the drop command takes it from the inventory and
        // ClearDrops removes the world copy.
        Enchanted("SwordSilver", 10, "ember_blade");
        Settings.EnableAura.Value = aura;
        try
        {
            Game.Run("/drop Silver sword");
            string fx = Game.Run("/fx Silver sword");
            Assert.Contains("SwordSilver(Clone): SeidrAura", fx);
            Assert.Equal(aura, fx.Contains("SwordSilver(Clone): SeidrEquipVfx"));
            Assert.Equal(aura, fx.Contains("SwordSilver(Clone)/attach/SeidrDonorVfx/flames(Clone): particles"));
            // The trailing space in the "off" pattern stops "emission 0.5" from matching, and
            // "0\.[1-9]" demands a non-zero first decimal when the aura is on.
            Assert.Matches(aura ? @"SwordSilver\(Clone\)/SeidrAuraLight: light, colour .+, emission 0\.[1-9]" : @"SwordSilver\(Clone\)/SeidrAuraLight: light, colour .+, emission 0 ", fx);
        }
        finally
        {
            Settings.EnableAura.Value = true;
            ClearDrops("SwordSilver");
        }
    }

    [Fact]
    public void ScrollDropGetsItsLootBeam()
    {
        try
        {
            Game.Run("seidr drop B 1");
            string fx = Game.Run("/fx Enchanting scroll B");
            Assert.Contains("SeidrScroll_B(Clone): LootBeam", fx);
            // The beam must report both a colour and an emission, and only their bracketed form is
            // checked.
            Assert.Matches(@"SeidrScroll_B\(Clone\)/SeidrLootBeam: mesh, colour \(.+\), emission \(", fx);
            Assert.Contains("SeidrScroll_B(Clone)/SeidrLootGlow: mesh", fx);
            Assert.Contains("SeidrScroll_B(Clone)/SeidrLootIcon: sprite", fx);
        }
        finally { ClearDrops("SeidrScroll_B"); }
    }

    [Theory]
    [InlineData(true, 6)]
    [InlineData(true, 2)]
    [InlineData(false, 6)]
    public void HotbarWeaponsHangOnTheBackUpToTheLimit(bool show, int limit)
    {
        // Taken before the settings change. Hotbar() leaves out equipped items, so this is the
        // leftmost weapon not yet in hand.
        ItemDrop.ItemData first = Hotbar()[0];
        Settings.ShowHotbarOnBack.Value = show;
        Settings.HotbarOnBackLimit.Value = limit;
        try
        {
            Game.Run("/wait " + Refresh);
            // Back slots are numbered from zero in hotbar order. With limit 2 and weapons A, B and
            // C, the expected lines are SeidrBack_0 with A and SeidrBack_1 with B, and the list is
            // empty when showing is off.
            var expected = show ? Hotbar().Take(limit).Select((w, i) => $"Player/BackRight_attach/SeidrBack_{i}: back item, model {w.m_dropPrefab.name}").ToList() : new();
            Assert.Equal(expected, Backs(Game.Run("/fx")));

            // A weapon taken in hand leaves the back; the next one of the row takes its place.
            GameWorld.Player.EquipItem(first);
            Game.Run("/wait " + Refresh);
            string fx = Game.Run("/fx");
            Assert.DoesNotContain("model " + first.m_dropPrefab.name, string.Join("\n", Backs(fx)));
            // Hotbar() now leaves out the equipped weapon. With limit 2 and three weapons, two
            // remain after equipping, so two back items are still expected.
            Assert.Equal(show ? Math.Min(limit, Hotbar().Count) : 0, Backs(fx).Count);
        }
        finally
        {
            // The settings are reset before the final wait, so the back items are gone before the
            // next test starts.
            GameWorld.Player.UnequipItem(first);
            Settings.ShowHotbarOnBack.Value = false;
            Settings.HotbarOnBackLimit.Value = 6;
            Game.Run("/wait " + Refresh);
        }
    }

    [Fact]
    public void EnchantedBackItemCarriesItsGlow()
    {
        ItemDrop.ItemData sword = Enchanted("SwordSilver", 10, "ember_blade");
        // Swapping grid positions puts the new sword in the first hotbar slot, so it becomes
        // SeidrBack_0 without the row being rebuilt.
        ItemDrop.ItemData displaced = GameWorld.Player.GetInventory().GetItemAt(0, 0);
        displaced.m_gridPos = sword.m_gridPos;
        sword.m_gridPos = new Vector2i(0, 0);
        Settings.ShowHotbarOnBack.Value = true;
        try
        {
            Game.Run("/wait " + Refresh);
            string fx = Game.Run("/fx");
            Assert.Contains("Player/BackRight_attach/SeidrBack_0: back item, model SwordSilver", fx);
            Assert.Contains("Player/BackRight_attach/SeidrBack_0: SeidrEquipVfx", fx);
            Assert.Contains("Player/BackRight_attach/SeidrBack_0/attach/SeidrDonorVfx/flames(Clone): particles", fx);
        }
        finally
        {
            // The tuple assignment swaps the two grid positions back before the sword is removed,
            // which returns the displaced item to (0, 0).
            Settings.ShowHotbarOnBack.Value = false;
            (displaced.m_gridPos, sword.m_gridPos) = (sword.m_gridPos, displaced.m_gridPos);
            Remove(sword);
            Game.Run("/wait " + Refresh);
        }
    }

    [Theory]
    [InlineData("success", 1.7f)]
    [InlineData("safe_fail", 0.7f)]
    [InlineData("fail", 0.85f)]
    [InlineData("destroy", 1.1f)]
    [InlineData("salvage", 0.7f)]
    [InlineData("open", 0.6f)]
    public void ForgeSoundsAreSynthesisedAtLoadWithTheirLengths(string sound, float seconds)
    {
        // "fail" maps to the Downgrade outcome, and any unknown name falls through to the open
        // sound.
        switch (sound)
        {
            case "success": SeidrAudio.PlayResult(EnchantOutcome.Success); break;
            case "safe_fail": SeidrAudio.PlayResult(EnchantOutcome.SafeFail); break;
            case "fail": SeidrAudio.PlayResult(EnchantOutcome.Downgrade); break;
            case "destroy": SeidrAudio.PlayResult(EnchantOutcome.Destroyed); break;
            case "salvage": SeidrAudio.PlaySalvage(); break;
            default: SeidrAudio.PlayOpen(); break;
        }
        // Takes the most recent entry of the engine's play record, so earlier plays in the same
        // run do not matter.
        AudioClip clip = EngineHost.Played.Last().Clip;
        Assert.Equal("seidr_" + sound, clip.name);
        // The expected sample count is the length times 44100 samples per second, rounded up to a
        // whole sample.
        Assert.Equal((int)Math.Ceiling(seconds * 44100), clip.samples);
        float[] samples = new float[clip.samples];
        clip.GetData(samples, 0);
        // At least one sample must pass 0.05 in magnitude, which rules out a silent clip; the next
        // line keeps every sample within the -1 to 1 range.
        Assert.Contains(samples, s => Math.Abs(s) > 0.05f);
        Assert.All(samples, s => Assert.InRange(s, -1f, 1f));
    }

    [Theory]
    [InlineData(0.5f, 1)]
    [InlineData(0f, 0)]
    public void ForgeOpensWithItsSoundAtTheSetVolume(float volume, int played)
    {
        Settings.SoundVolume.Value = volume;
        // The count taken before is compared with the count after, because the play record keeps
        // entries from earlier tests.
        int before = EngineHost.Played.Count;
        try
        {
            Game.Run("/key Y");
            Assert.True(ForgePanel.IsOpen);
            // At volume 0 the open sound is not played at all, rather than being played silently.
            Assert.Equal(played, EngineHost.Played.Count - before);
            if (played > 0)
            {
                Assert.Equal("seidr_open", EngineHost.Played.Last().Clip.name);
                // Compared to three decimal places, so small float differences in the scaling do
                // not fail the check.
                Assert.Equal(0.25f, EngineHost.Played.Last().Volume, 3);
            }
        }
        finally
        {
            Settings.SoundVolume.Value = 0.8f;
            // Pressing Y again only while the panel is open, so a failed open is not turned into
            // an unwanted open.
            if (ForgePanel.IsOpen) Game.Run("/key Y");
        }
    }

    /// <summary>A new <paramref name="prefab"/> in the inventory at <paramref name="level"/>, with <paramref name="affix"/> at its best roll as its only affix.</summary>
    private static ItemDrop.ItemData Enchanted(string prefab, int level, string affix)
    {
        Inventory inventory = GameWorld.Player.GetInventory();
        inventory.AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        // Picks the last inventory item with this prefab, which the caller expects to be the one
        // just added.
        ItemDrop.ItemData item = inventory.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        SeidrData data = SeidrData.Load(item);
        data.Level = level;
        // Every slot is emptied, so slot 0 holds the only affix; with a null affix the item keeps
        // the level and has no affixes.
        Array.Clear(data.Slots);
        if (affix != null)
        {
            // The tier comes from the level, and the maximum of that tier's roll range is stored
            // while the minimum is discarded.
            int tier = Affixes.TierForLevel(level);
            Affixes.RollRange(Affixes.Def(affix), tier, out _, out float max);
            data.Slots[0] = new Affix(affix, tier, max);
        }
        // The changes to the loaded data only reach the item once Save writes them back.
        data.Save(item);
        return item;
    }

    private static void Remove(ItemDrop.ItemData item)
    {
        // The item is unequipped before removal, so no hand or back effect stays attached to it,
        // and the wait lets the effect checks clear.
        GameWorld.Player.UnequipItem(item);
        GameWorld.Player.GetInventory().RemoveItem(item);
        Game.Run("/wait " + Refresh);
    }

    private static void ClearDrops(string prefab)
    {
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith(prefab)))
            UnityEngine.Object.Destroy(drop.gameObject);
        // Unity's Destroy takes effect only at the end of the frame, so one frame is waited before
        // the next lookup.
        Game.Run("/wait 1");
    }

    /// <summary>The weapons of the hotbar row that are not in hand, left to right.</summary>
    private static System.Collections.Generic.List<ItemDrop.ItemData> Hotbar()
        => GameWorld.Player.GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0 && !i.m_equipped && DonorWeaponKinds.KindOf(i) != DonorKind.None)
            .OrderBy(i => i.m_gridPos.x).ToList();

    /// <summary>
    /// Keeps only the back item lines and drops their effect children, whose lines hold other
    /// markers.
    /// </summary>
    private static System.Collections.Generic.List<string> Backs(string fx)
        => fx.Split('\n').Where(l => l.Contains(": back item")).ToList();
}
