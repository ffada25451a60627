/*
 * Fills ItemCatalog with a fixed table of prefab names, each tied to a category (weapon, armor,
 * shield or skip) and a ScrollTier. Register is the entry point. It runs once, calls the four pack
 * methods in turn, then logs ItemCatalog.BuiltInCount. Each pack method lists names tier by tier
 * from E up to SPlus and passes them through small helpers. CahWeapon and CahShield append "_CAH"
 * through WithSuffix; Weapon, Armor, Shield and Skip choose the category; Add hands every name,
 * one at a time, to ItemCatalog.RegisterBuiltIn.
 */
namespace SeidrEnchanting;

/// <summary>
/// Built-in mod items (Therzie, CAH, Southsil).
/// </summary>
internal static class ModItems
{
    /// <summary>
    /// Guard flag for Register. Nothing shown ever resets it, so the table is loaded at most once
    /// per run.
    /// </summary>
    private static bool _registered;

    internal static void Register()
    {
        // The flag is set before any registration starts, so a second call returns at once instead
        // of sending every name to the catalog again. This holds even for a call made while the
        // first is still registering.
        if (_registered) return;
        _registered = true;

        // The order of these calls fixes the order in which names reach
        // ItemCatalog.RegisterBuiltIn: the armor pack first, then the weapon pack, the ss_ family
        // and the _CAH family.
        RegisterArmory();
        RegisterWarfare();
        RegisterSouthsil();
        RegisterCah();

        // The logged figure is the catalog's own BuiltInCount read after all four packs, not a
        // total kept in this class.
        Plugin.Log.LogInfo(
            $"[Mods] встроенных предметов: {ItemCatalog.BuiltInCount} " +
            "(Therzie Armory/Warfare, SouthsilArmor, CAH).");
    }

    // ------------------------------------------------------------------
    // Therzie Armory
    // ------------------------------------------------------------------

    private static void RegisterArmory()
    {
        // Tiers here run E, D, C, B, A, S, SPlus. Sets mostly come as helmet, chest and legs
        // triples. The material word in a name tracks its tier: plain, Leather or Razorback at E,
        // Iron at D, Silver at C, BM at B, Carapace at A, Flametal at S and Tyranium at SPlus.
        Armor(ScrollTier.E,
            "HelmetLeather_TW", "ArmorLeatherChest_TW", "ArmorLeatherLegs_TW",
            "HelmetRazorback_TW", "ArmorRazorbackChest_TW", "ArmorRazorbackLegs_TW",
            "HelmetHunter_TW", "ArmorHunterChest_TW", "ArmorHunterLegs_TW",
            "HelmetRogue_TW", "ArmorRogueChest_TW", "ArmorRogueLegs_TW",
            "HelmetVigorous_TW", "ArmorVigorousChest_TW", "ArmorVigorousLegs_TW",
            "CapeTrollBlack_TW");

        // The plain Warrior set sits at D beside the Iron sets, while Warrior sets with Silver,
        // BM, Carapace or Flametal appear at the higher tiers. The qualifier, not the set word,
        // decides the tier.
        Armor(ScrollTier.D,
            "HelmetHunterIron_TW", "ArmorHunterChestIron_TW", "ArmorHunterLegsIron_TW",
            "HelmetRogueIron_TW", "ArmorRogueIronChest_TW", "ArmorRogueIronLegs_TW",
            "HelmetVigorousIron_TW", "ArmorVigorousIronChest_TW", "ArmorVigorousIronLegs_TW",
            "HelmetWarrior_TW", "ArmorWarriorChest_TW", "ArmorWarriorLegs_TW");

        // Fenrir and Vidar appear plain at C and again with a qualifier at higher tiers. Each
        // qualified variant is a separate string with its own entry.
        Armor(ScrollTier.C,
            "HelmetHunterSilver_TW", "ArmorHunterChestSilver_TW", "ArmorHunterLegsSilver_TW",
            "HelmetRogueSilver_TW", "ArmorRogueSilverChest_TW", "ArmorRogueSilverLegs_TW",
            "HelmetVigorousSilver_TW", "ArmorVigorousSilverChest_TW", "ArmorVigorousSilverLegs_TW",
            "HelmetWarriorSilver_TW", "ArmorWarriorSilverChest_TW", "ArmorWarriorSilverLegs_TW",
            "HelmetFenrir_TW", "ArmorFenrirChest_TW", "ArmorFenrirLegs_TW",
            "HelmetVidar_TW", "ArmorVidarChest_TW", "ArmorVidarLegs_TW");

        // The Hunter sets put BM after the slot (ArmorHunterChestBM_TW), while Rogue, Vigorous,
        // Warrior, Fenrir and Vidar put it before the slot (ArmorRogueBMChest_TW). Add passes
        // names through unchanged, so each spelling is listed exactly as written.
        Armor(ScrollTier.B,
            "HelmetHunterBM_TW", "ArmorHunterChestBM_TW", "ArmorHunterLegsBM_TW",
            "HelmetRogueBM_TW", "ArmorRogueBMChest_TW", "ArmorRogueBMLegs_TW",
            "HelmetVigorousBM_TW", "ArmorVigorousBMChest_TW", "ArmorVigorousBMLegs_TW",
            "HelmetWarriorBM_TW", "ArmorWarriorBMChest_TW", "ArmorWarriorBMLegs_TW",
            "HelmetFenrirBM_TW", "ArmorFenrirBMChest_TW", "ArmorFenrirBMLegs_TW",
            "HelmetVidarBM_TW", "ArmorVidarBMChest_TW", "ArmorVidarBMLegs_TW",
            "HelmetBold_TW", "ArmorBoldChest_TW", "ArmorBoldLegs_TW");

        // The plain Legion set is at A here, while the Flametal Legion set is at S.
        Armor(ScrollTier.A,
            "HelmetHunterCarapace_TW", "ArmorHunterChestCarapace_TW", "ArmorHunterLegsCarapace_TW",
            "HelmetRogueCarapace_TW", "ArmorRogueCarapaceChest_TW", "ArmorRogueCarapaceLegs_TW",
            "HelmetVigorousCarapace_TW", "ArmorVigorousCarapaceChest_TW", "ArmorVigorousCarapaceLegs_TW",
            "HelmetWarriorCarapace_TW", "ArmorWarriorCarapaceChest_TW", "ArmorWarriorCarapaceLegs_TW",
            "HelmetFenrirCarapace_TW", "ArmorFenrirCarapaceChest_TW", "ArmorFenrirCarapaceLegs_TW",
            "HelmetVidarCarapace_TW", "ArmorVidarCarapaceChest_TW", "ArmorVidarCarapaceLegs_TW",
            "HelmetBoldCarapace_TW", "ArmorBoldCarapaceChest_TW", "ArmorBoldCarapaceLegs_TW",
            "HelmetLegion_TW", "ArmorLegionChest_TW", "ArmorLegionLegs_TW");

        // Only four Flametal sets are listed at S; no Hunter, Rogue, Vigorous or Fenrir Flametal
        // names appear.
        Armor(ScrollTier.S,
            "HelmetWarriorFlametal_TW", "ArmorWarriorFlametalChest_TW", "ArmorWarriorFlametalLegs_TW",
            "HelmetVidarFlametal_TW", "ArmorVidarFlametalChest_TW", "ArmorVidarFlametalLegs_TW",
            "HelmetBoldFlametal_TW", "ArmorBoldFlametalChest_TW", "ArmorBoldFlametalLegs_TW",
            "HelmetLegionFlametal_TW", "ArmorLegionFlametalChest_TW", "ArmorLegionFlametalLegs_TW");

        // BeltYmir_TW is the one entry at this tier that is not part of a triple, and it is
        // registered as Armor like the capes.
        Armor(ScrollTier.SPlus,
            "HelmetRogueTyranium_TW", "ArmorRogueTyraniumChest_TW", "ArmorRogueTyraniumLegs_TW",
            "HelmetVigorousTyranium_TW", "ArmorVigorousTyraniumChest_TW", "ArmorVigorousTyraniumLegs_TW",
            "HelmetFenrirTyranium_TW", "ArmorFenrirTyraniumChest_TW", "ArmorFenrirTyraniumLegs_TW",
            "BeltYmir_TW");
    }

    // ------------------------------------------------------------------
    // Therzie Warfare
    // ------------------------------------------------------------------

    private static void RegisterWarfare()
    {
        // Each tier is a single list, and every name in it, including bows, crossbows and throwing
        // axes, goes under ItemCategory.Weapon.
        Weapon(ScrollTier.E,
            "AtgeirFlint_TW", "BastardFlint_TW", "BattleaxeFlint_TW", "BattleaxeBronze_TW",
            "BattlehammerElder_TW", "BowTrollBone_TW", "ClaymoreBronze_TW", "CrossbowWood_TW",
            "CrossbowEikthyr_TW", "CrossbowBronze_TW", "CudgelBronze_TW", "FistFlint_TW", "FistBronze_TW",
            "GreatClub_TW", "KnifeBronze_TW", "MaceFlint_TW", "SledgeStagbreaker_TW", "SledgeBronze_TW",
            "SwordFlint_TW", "ThrowAxeFlint_TW", "ThrowAxeBronze_TW", "WarpikeElder_TW");

        Weapon(ScrollTier.D,
            "BastardBone_TW", "BastardChitin_TW", "BattleaxeIron_TW", "BattlehammerTrollbone_TW",
            "BattlehammerIron_TW", "ClaymoreBone_TW", "ClaymoreChitin_TW", "ClaymoreIron_TW",
            "CrossbowChitin_TW", "CrossbowIron_TW", "CudgelIron_TW", "DualKnifeBone_TW", "DualKnifeChitin_TW",
            "DualKnifeIron_TW", "FistIron_TW", "FistChitin_TW", "KnifeIron_TW", "KnifeWrench_TW", "KnifeViper_TW",
            "MaceChitin_TW", "SledgeIron_TW", "SledgeBonemass_TW", "SwordBone_TW", "SwordChitin_TW",
            "ThrowAxeIron_TW", "WarpikeBone_TW", "WarpikeChitin_TW");

        // The Crystal battleaxe variants with gem words are each listed at C. GuessCategory's gem
        // exclusions test only the start of a name, and these names start with Battleaxe.
        Weapon(ScrollTier.C,
            "AxeSilver_TW", "AtgeirSilver_TW", "BastardSilver_TW", "BattleaxeSilver_TW",
            "BattleaxeCrystal_TW", "BattleaxeCrystalEmerald_TW", "BattleaxeCrystalAmethyst_TW",
            "BattleaxeCrystalSapphire_TW", "BattleaxeCrystalTopaz_TW", "BattlehammerSilver_TW", "ClaymoreSilver_TW",
            "CrossbowSilver_TW", "DualKnifeSilver_TW", "FistSilver_TW", "GreatbowModer_TW", "PickaxeSilver_TW",
            "SledgeSilver_TW", "ThrowAxeSilver_TW", "WarpikeObsidian_TW");

        Weapon(ScrollTier.B,
            "BastardBlackmetal_TW", "BattleaxeBlackmetal_TW", "BattlehammerBlackmetal_TW", "BladeYagluth_TW",
            "BowBlackmetal_TW", "ClaymoreBlackmetal_TW", "CrossbowBlackmetal_TW", "DualKnifeBM_TW",
            "FistBlackmetal_TW", "GreatbowBlackmetal_TW", "LanceBlackmetal_TW", "SledgeBlackmetal_TW",
            "SpearBlackmetal_TW", "ThrowAxeBlackMetal_TW", "TridentBlackmetal_TW", "WarpikeBlackmetal_TW",
            "DualSwordScimitar_TW", "SwordScimitar_TW");

        Weapon(ScrollTier.A,
            "AxeDvergr_TW", "BastardDvergr_TW", "BattleaxeDvergr_TW", "BattlehammerDvergr_TW",
            "FistDvergr_TW", "FistQueen_TW", "GreatbowDvergr_TW", "LanceDvergr_TW",
            "MaceDvergr_TW", "SledgeDemolisher_TW", "WarpikeDvergr_TW", "ClaymoreDvergr_TW",
            "ThrowAxeDvergr_TW");

        // PickaxeFader_TW is registered as a Weapon at S, just as PickaxeSilver_TW is at C, so
        // pickaxes in these lists count as weapons.
        Weapon(ScrollTier.S,
            "AxeFlametal_TW", "BastardFlametal_TW", "BattleaxeFlametal_TW", "DualKnifeFlametal_TW",
            "DualaxeDemonic_TW", "DualScytheBloodthirst_TW", "FistFlametal_TW", "ScytheVampiric_TW",
            "SledgeFlametal_TW", "WarpikeFlametal_TW", "PickaxeFader_TW");

        // CapeRotten_TW sits in the weapon pack's method yet is registered as Armor at A, the same
        // category the other capes use.
        Armor(ScrollTier.A, "CapeRotten_TW");

        // Shields get their own category at each tier. D lists both ShieldBucklerChitin_TW and
        // ShieldChitinBuckler_TW as separate strings.
        Shield(ScrollTier.E, "ShieldBronzeBanded_TW", "ShieldBronzeTower_TW");
        Shield(ScrollTier.D, "ShieldChitin_TW", "ShieldChitinTower_TW",
               "ShieldBucklerChitin_TW", "ShieldChitinBuckler_TW");
        Shield(ScrollTier.C, "ShieldSilverBuckler_TW");
        Shield(ScrollTier.B, "ShieldBlackmetalBuckler_TW");
        Shield(ScrollTier.A, "ShieldCarapaceTower_TW");

        // BombSpirit_TW is the only name registered under ItemCategory.Skip.
        Skip("BombSpirit_TW");
    }

    // ------------------------------------------------------------------
    // Southsil (SouthsilArmor)
    // ------------------------------------------------------------------

    private static void RegisterSouthsil()
    {
        // Most names in this pack carry no shared prefix or suffix, and only some start with ss_.
        // ModSupport's name-based fallback handles only ss_ names, so the explicit entries here
        // are what place names such as neckhelm or knighthelm.
        Armor(ScrollTier.E,
            "neckhelm", "neckchest", "necklegs",
            "chiefhelmboar", "chiefhelmdeer", "chiefchest", "chieflegs",
            "trollhelm", "trolllegs", "bronzetrollhelm",
            "heavybronzehelm", "heavybronzechest", "heavybronzelegs",
            "ancienthelm", "ancientchest", "ancientlegs",
            "ss_cape_boar");

        // Both ss_lightwraithlegs and ss_lightwraith_legs are listed, so either spelling is
        // registered at D.
        Armor(ScrollTier.D,
            "ss_lightwraithhelm", "ss_lightwraith", "ss_lightwraithlegs", "ss_lightwraith_legs",
            "ss_cape_lightwraith",
            "knighthelm", "knightlegs", "knightchest",
            "bonetitanhelm", "bonetitanchest", "bonetitanlegs",
            "swamphelm", "swampchest", "swamplegs");

        Armor(ScrollTier.C,
            "ancientironhelm", "ancientironchest", "ancientironlegs",
            "heavywolfhelm", "heavywolfchest", "heavywolflegs",
            "skoghelm", "skogchest", "skoglegs",
            "sven", "svenchest", "svenlegs");

        // norahhelmalt is its own entry next to norahhelm, at the same tier.
        Armor(ScrollTier.B,
            "norahhelm", "norahlegs", "norahchest", "norahhelmalt",
            "bphelm", "bpchest", "bplegs",
            "bearhelm", "bearlegs", "bearchest",
            "loxhunthelm", "loxhuntchest", "loxhuntlegs",
            "ss_barbhelm", "ss_barbchest", "ss_barblegs",
            "ss_serpentcape");

        // The bearhelm2 set at A is distinct from the bearhelm set at B; the trailing 2 makes them
        // different strings.
        Armor(ScrollTier.A,
            "frostmagehelm", "frostmagechest", "frostmagelegs",
            "obswolfhelm", "obswolfchest", "obswolflegs",
            "druidhelm", "druidchest", "druidlegs",
            "heavycarhelm", "heavycarchest", "heavycarlegs",
            "runeknighthelm", "runeknightchest", "runeknightlegs",
            "bearhelm2", "bearchest2", "bearlegs2",
            "samuraihelm", "samuraichest", "samurailegs");

        Armor(ScrollTier.S,
            "ss_wraithhelm", "ss_wraithchest", "ss_wraithlegs",
            "valkhelm", "valkchest", "valklegs",
            "warlordhelm", "warlordchest", "warlordlegs",
            "stjudehelm", "stjudechest", "stjudelegs",
            "heavybearhelm", "heavybearchest", "heavybearlegs",
            "ss_korokhelm", "ss_korokchest", "ss_koroklegs",
            "lagihelmalt", "lagichest", "lagipants",
            "ss_ashcape");

        // sven3 stands alone with no chest or legs listed, unlike the sven and sven2 sets.
        Armor(ScrollTier.SPlus,
            "trueskoghelm", "trueskogchest", "trueskoglegs",
            "ss_dragonlordhelm", "ss_dragonlordchest", "ss_dragonlordlegs",
            "sven2", "sven2chest", "sven2legs",
            "sven3",
            "ss_frodehelm", "ss_frodechest", "ss_frodelegs",
            "ss_storrhelm", "ss_storrchest", "ss_storrlegs",
            "wshelm", "wschest", "wslegs",
            "ss_storrcape");
    }

    // ------------------------------------------------------------------
    // CAH
    // ------------------------------------------------------------------

    private static void RegisterCah()
    {
        // The names in this method are base names. CahWeapon appends _CAH before registering, so
        // OrcSword is stored as OrcSword_CAH.
        CahWeapon(ScrollTier.E,
            "OrcSword", "OrcBattleaxe", "OrcMace", "OrcDagger", "OrcSpear", "OrcAtgeir", "OrcFists", "OrcBow", "OrcStaff",
            "ForestGreatsword", "ForestGreataxe", "ForestMace", "ForestDagger", "ForestSpear", "ForestScythe",
            "ForestFists", "ForestBow", "ForestChakram",
            "BeastlyBerry", "Ravencall", "RamHammer", "Goldtooth", "Ephemerance", "VioletReaper",
            "JestersToss", "SkullStrike", "Cervideus");

        // Each tier lists its weapons first and then its shields through CahShield, which appends
        // the same suffix.
        CahShield(ScrollTier.E, "OrcShield", "ForestShield");

        CahWeapon(ScrollTier.D,
            "BloodstoneSword", "BloodstoneAxe", "BloodstoneMaul", "BloodstoneDaggers", "BloodstonePike",
            "BloodstoneClaws", "BloodstoneBow", "BloodstoneStaff",
            "Bonecleaver", "SoulThief", "SnakeSwordAxe", "Spiritbreakers", "SoulGlaive", "SaurusScythe",
            "HornedHandscythes", "DemonfaceMace", "FurnaceDagger", "FurnaceBow",
            "Carpshot", "Crabhammer", "OceanTrident", "SeaSong", "WaveCrusher");

        CahShield(ScrollTier.D, "BloodstoneShield", "FurnaceBuckler");

        CahWeapon(ScrollTier.C,
            "SilvercrystalGreatsword", "SilvercrystalAxes", "SilvercrystalHammer", "SilvercrystalDagger",
            "SilvercrystalSpear", "SilvercrystalAtgeir", "SilvercrystalKatars", "SilvercrystalBow", "SilvercrystalStaff",
            "Astralis", "FlowerVeil", "MountainCleaver", "Goldcleave", "Goldvein", "EchoCutter",
            "ToxifrostCrushers", "BloodcurseGlaives", "KrystaliumCrashers", "HallowsGrip", "WindHowl");

        CahShield(ScrollTier.C, "SilvercrystalShield", "Shiverwall");

        CahWeapon(ScrollTier.B,
            "SoulburnDualblades", "SoulburnGreatsword", "SoulburnAxe", "SoulburnGreathammer",
            "SoulburnDaggers", "SoulburnSpear", "SoulburnScythe", "SoulburnBow", "SoulburnCrossbow",
            "Arondight", "Vane", "Warmonger", "Corruptum", "Demora", "SicklySickle", "Tinkerblade",
            "Warbringer", "SolsticeSpear", "Sunforger", "SunfistWarpicks", "WildwindBow");

        CahShield(ScrollTier.B, "SoulburnShield");

        CahWeapon(ScrollTier.A,
            "SuccubineKatana", "SuccubineGreatsword", "SuccubineGreataxe", "SuccubineMace", "SuccubineDagger",
            "SuccubineSpear", "SuccubineScythe", "SuccubineSlicers", "SuccubineBow", "SuccubineRifle",
            "BlossomSong", "Infernus", "Jadecutter", "Soulrend", "Voidheart", "VoidAxes", "Voidshot",
            "DarkmoonReaper", "ReachCryonic", "ReachInfernal", "EmpiricGreataxe", "EmpiricSickles", "EmpiricSpear",
            "Malevolence", "Harrower", "Sparkgrinder", "Nocturata");

        CahShield(ScrollTier.A, "SuccubineShield", "Soulguard", "Sparkshield");

        CahWeapon(ScrollTier.S,
            "VolcanoKatana", "VolcanoGreatsword", "VolcanoGreataxe", "VolcanoGreathammer", "VolcanoDagger",
            "VolcanoCleavers", "VolcanoPike", "VolcanoGuantlets", "VolcanicBow", "VolcanoLauncher",
            "Laevateinn", "Rupture", "BloodsoulVane", "Arumeria", "Auretia", "Carmine", "TinkerersGlory",
            "Goldstride", "Deignfall", "Magmarium", "Titansbane", "DragonBow", "ThunderSteel",
            "UnholyStar", "EmeraldFlame");

        CahShield(ScrollTier.S, "VolcanoBuckler", "VolcanoShield");

        CahWeapon(ScrollTier.SPlus,
            "Kalduin", "Corundum", "Agnarr", "SunPiercer", "Drellvar", "StrideBreaker", "Xellumari",
            "Regalia", "Regulator", "Starshot", "Vastrix", "Sacrilege", "Voidmourne",
            "Frigada", "Agareth", "StormWalker", "StormSinger", "StormSlayers", "Sorrowshard", "Skulghasters",
            "Rahvitas", "Withercusp", "Shiverdeath", "DeathfrostShot", "Sieglinde", "Permafrost");

        CahShield(ScrollTier.SPlus, "Gauntreid");
    }

    // ------------------------------------------------------------------
    // Registration helpers
    // ------------------------------------------------------------------

    private static void CahWeapon(ScrollTier tier, params string[] names) => Weapon(tier, WithSuffix(names, "_CAH"));

    /// <summary>
    /// Mirrors CahWeapon for shields: suffix first, then Shield with the same tier.
    /// </summary>
    private static void CahShield(ScrollTier tier, params string[] names) => Shield(tier, WithSuffix(names, "_CAH"));

    /// <summary>
    /// Builds a new array of the same length, so the caller's params array is not changed. For
    /// example, {"Vane"} with "_CAH" yields {"Vane_CAH"}. An empty input gives an empty array, and
    /// nothing gets registered.
    /// </summary>
    private static string[] WithSuffix(string[] names, string suffix)
    {
        var result = new string[names.Length];
        for (int i = 0; i < names.Length; i++) result[i] = names[i] + suffix;
        return result;
    }

    /// <summary>
    /// Weapon, Armor and Shield differ only in the category they pass to Add; the tier and the
    /// names go through unchanged.
    /// </summary>
    private static void Weapon(ScrollTier tier, params string[] names) =>
        Add(ItemCategory.Weapon, tier, names);

    private static void Armor(ScrollTier tier, params string[] names) =>
        Add(ItemCategory.Armor, tier, names);

    private static void Shield(ScrollTier tier, params string[] names) =>
        Add(ItemCategory.Shield, tier, names);

    /// <summary>
    /// Add requires a tier, so Skip always supplies ScrollTier.E whatever the name.
    /// </summary>
    private static void Skip(params string[] names) =>
        Add(ItemCategory.Skip, ScrollTier.E, names);

    /// <summary>
    /// Shared last step of every helper. It walks names in array order and registers each with the
    /// same category and tier. It does no null, empty or duplicate checks of its own, so how such
    /// names are treated is left to ItemCatalog.RegisterBuiltIn.
    /// </summary>
    private static void Add(ItemCategory category, ScrollTier tier, string[] names)
    {
        for (int i = 0; i < names.Length; i++)
            ItemCatalog.RegisterBuiltIn(names[i], category, tier);
    }
}
