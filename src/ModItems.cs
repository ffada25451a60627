/*
 * Seeds the item catalog with a built-in classification of prefab names from several content mods.
 * Each name gets one item category (weapon, armor, cloak, ring, backpack, shield or skip) and one
 * scroll tier. Register runs once and calls one group method per mod. Those call small category
 * helpers, which all lead into Add, and Add hands every name to ItemCatalog.RegisterBuiltIn. One
 * group first has "_CAH" appended to its names by WithSuffix. The only state kept here is the
 * _registered flag; the catalog owns the entries, and Register ends by logging
 * ItemCatalog.BuiltInCount.
 */
using BepInEx;

namespace SeidrEnchanting
{
    // Дефолтная классификация предметов популярных боевых модов: Therzie, Southsil, CAH,
    // Path of Valheiman и Adventure Backpacks.
    internal static class ModItems
    {
        /// <summary>
        /// Set by the first Register call and never cleared, so the whole table is loaded at most
        /// once per process.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            // Repeated calls return here without touching the catalog. The flag is raised before
            // any group runs, so if a group method throws, later calls will not retry the
            // remaining groups.
            if (_registered) return;
            _registered = true;
            // Groups run in this fixed order, so names reach ItemCatalog.RegisterBuiltIn in the
            // order they appear in this file, group by group.
            RegisterArmory();
            RegisterWarfare();
            RegisterSouthsil();
            RegisterCah();
            RegisterPathOfValheiman();
            RegisterAdventureBackpacks();
            // BuiltInCount is read from the catalog after all groups have run, so the log shows
            // the catalog's own total, not a count kept in this class.
            Plugin.Log.LogInfo($"[Mods] встроенных предметов: {ItemCatalog.BuiltInCount} "
                + "(Therzie Armory/Warfare, SouthsilArmor, CAH, Path of Valheiman, Adventure Backpacks).");
        }

        // ---- The Therzie Armory (armor-only; weapons come from Warfare below) --
        private static void RegisterArmory()
        {
            // Armor-only group: each Armor or Cloak call tags every listed name with that one
            // tier. Calls step from E up to SPlus, and each helmet, chest and legs triple is
            // listed inside a single call, so a set's pieces share a tier.
            Armor(ScrollTier.E,
                "HelmetLeather_TW", "ArmorLeatherChest_TW", "ArmorLeatherLegs_TW",
                "HelmetRazorback_TW", "ArmorRazorbackChest_TW", "ArmorRazorbackLegs_TW",
                "HelmetHunter_TW", "ArmorHunterChest_TW", "ArmorHunterLegs_TW",
                "HelmetRogue_TW", "ArmorRogueChest_TW", "ArmorRogueLegs_TW",
                "HelmetVigorous_TW", "ArmorVigorousChest_TW", "ArmorVigorousLegs_TW");
            Cloak(ScrollTier.E, "CapeTrollBlack_TW");
            Armor(ScrollTier.D,
                "HelmetHunterIron_TW", "ArmorHunterChestIron_TW", "ArmorHunterLegsIron_TW",
                "HelmetRogueIron_TW", "ArmorRogueIronChest_TW", "ArmorRogueIronLegs_TW",
                "HelmetVigorousIron_TW", "ArmorVigorousIronChest_TW", "ArmorVigorousIronLegs_TW",
                "HelmetWarrior_TW", "ArmorWarriorChest_TW", "ArmorWarriorLegs_TW");
            Armor(ScrollTier.C,
                "HelmetHunterSilver_TW", "ArmorHunterChestSilver_TW", "ArmorHunterLegsSilver_TW",
                "HelmetRogueSilver_TW", "ArmorRogueSilverChest_TW", "ArmorRogueSilverLegs_TW",
                "HelmetVigorousSilver_TW", "ArmorVigorousSilverChest_TW", "ArmorVigorousSilverLegs_TW",
                "HelmetWarriorSilver_TW", "ArmorWarriorSilverChest_TW", "ArmorWarriorSilverLegs_TW",
                "HelmetFenrir_TW", "ArmorFenrirChest_TW", "ArmorFenrirLegs_TW",
                "HelmetVidar_TW", "ArmorVidarChest_TW", "ArmorVidarLegs_TW");
            Armor(ScrollTier.B,
                "HelmetHunterBM_TW", "ArmorHunterChestBM_TW", "ArmorHunterLegsBM_TW",
                "HelmetRogueBM_TW", "ArmorRogueBMChest_TW", "ArmorRogueBMLegs_TW",
                "HelmetVigorousBM_TW", "ArmorVigorousBMChest_TW", "ArmorVigorousBMLegs_TW",
                "HelmetWarriorBM_TW", "ArmorWarriorBMChest_TW", "ArmorWarriorBMLegs_TW",
                "HelmetFenrirBM_TW", "ArmorFenrirBMChest_TW", "ArmorFenrirBMLegs_TW",
                "HelmetVidarBM_TW", "ArmorVidarBMChest_TW", "ArmorVidarBMLegs_TW",
                "HelmetBold_TW", "ArmorBoldChest_TW", "ArmorBoldLegs_TW");
            Armor(ScrollTier.A,
                "HelmetHunterCarapace_TW", "ArmorHunterChestCarapace_TW", "ArmorHunterLegsCarapace_TW",
                "HelmetRogueCarapace_TW", "ArmorRogueCarapaceChest_TW", "ArmorRogueCarapaceLegs_TW",
                "HelmetVigorousCarapace_TW", "ArmorVigorousCarapaceChest_TW", "ArmorVigorousCarapaceLegs_TW",
                "HelmetWarriorCarapace_TW", "ArmorWarriorCarapaceChest_TW", "ArmorWarriorCarapaceLegs_TW",
                "HelmetFenrirCarapace_TW", "ArmorFenrirCarapaceChest_TW", "ArmorFenrirCarapaceLegs_TW",
                "HelmetVidarCarapace_TW", "ArmorVidarCarapaceChest_TW", "ArmorVidarCarapaceLegs_TW",
                "HelmetBoldCarapace_TW", "ArmorBoldCarapaceChest_TW", "ArmorBoldCarapaceLegs_TW",
                "HelmetLegion_TW", "ArmorLegionChest_TW", "ArmorLegionLegs_TW");
            Armor(ScrollTier.S,
                "HelmetWarriorFlametal_TW", "ArmorWarriorFlametalChest_TW", "ArmorWarriorFlametalLegs_TW",
                "HelmetVidarFlametal_TW", "ArmorVidarFlametalChest_TW", "ArmorVidarFlametalLegs_TW",
                "HelmetBoldFlametal_TW", "ArmorBoldFlametalChest_TW", "ArmorBoldFlametalLegs_TW",
                "HelmetLegionFlametal_TW", "ArmorLegionFlametalChest_TW", "ArmorLegionFlametalLegs_TW");
            // BeltYmir_TW is classified as Armor, not as a separate accessory category, and sits
            // in the highest tier used in this group.
            Armor(ScrollTier.SPlus,
                "HelmetRogueTyranium_TW", "ArmorRogueTyraniumChest_TW", "ArmorRogueTyraniumLegs_TW",
                "HelmetVigorousTyranium_TW", "ArmorVigorousTyraniumChest_TW", "ArmorVigorousTyraniumLegs_TW",
                "HelmetFenrirTyranium_TW", "ArmorFenrirTyraniumChest_TW", "ArmorFenrirTyraniumLegs_TW",
                "BeltYmir_TW");
        }

        // ---- Therzie Warfare ---------------------------------------------------
        private static void RegisterWarfare()
        {
            // Weapons and shields get separate categories even at the same tier. A shield listed
            // through Weapon would be classified as a weapon, because the helper alone decides the
            // category.
            Weapon(ScrollTier.E,
                "AtgeirFlint_TW", "BastardFlint_TW", "BattleaxeFlint_TW", "BattleaxeBronze_TW",
                "BattlehammerElder_TW", "BowTrollBone_TW", "ClaymoreBronze_TW",
                "CrossbowWood_TW", "CrossbowEikthyr_TW", "CrossbowBronze_TW",
                "CudgelBronze_TW", "FistFlint_TW", "FistBronze_TW", "GreatClub_TW",
                "KnifeBronze_TW", "MaceFlint_TW", "SledgeStagbreaker_TW", "SledgeBronze_TW",
                "SwordFlint_TW", "ThrowAxeFlint_TW", "ThrowAxeBronze_TW", "WarpikeElder_TW");
            Weapon(ScrollTier.D,
                "BastardBone_TW", "BastardChitin_TW", "BattleaxeIron_TW", "BattlehammerTrollbone_TW",
                "BattlehammerIron_TW", "ClaymoreBone_TW", "ClaymoreChitin_TW", "ClaymoreIron_TW",
                "CrossbowChitin_TW", "CrossbowIron_TW", "CudgelIron_TW",
                "DualKnifeBone_TW", "DualKnifeChitin_TW", "DualKnifeIron_TW", "FistIron_TW", "FistChitin_TW",
                "KnifeIron_TW", "KnifeWrench_TW", "KnifeViper_TW", "MaceChitin_TW", "SledgeIron_TW",
                "SledgeBonemass_TW", "SwordBone_TW", "SwordChitin_TW", "ThrowAxeIron_TW",
                "WarpikeBone_TW", "WarpikeChitin_TW");
            Weapon(ScrollTier.C,
                "AxeSilver_TW", "AtgeirSilver_TW", "BastardSilver_TW", "BattleaxeSilver_TW",
                "BattleaxeCrystal_TW", "BattleaxeCrystalEmerald_TW", "BattleaxeCrystalAmethyst_TW",
                "BattleaxeCrystalSapphire_TW", "BattleaxeCrystalTopaz_TW",
                "BattlehammerSilver_TW", "ClaymoreSilver_TW", "CrossbowSilver_TW",
                "DualKnifeSilver_TW", "FistSilver_TW", "GreatbowModer_TW",
                "PickaxeSilver_TW", "SledgeSilver_TW", "ThrowAxeSilver_TW", "WarpikeObsidian_TW");
            Weapon(ScrollTier.B,
                "BastardBlackmetal_TW", "BattleaxeBlackmetal_TW",
                "BattlehammerBlackmetal_TW", "BladeYagluth_TW", "BowBlackmetal_TW",
                "ClaymoreBlackmetal_TW", "CrossbowBlackmetal_TW", "DualKnifeBM_TW", "FistBlackmetal_TW",
                "GreatbowBlackmetal_TW", "LanceBlackmetal_TW", "SledgeBlackmetal_TW", "SpearBlackmetal_TW",
                "ThrowAxeBlackMetal_TW", "TridentBlackmetal_TW", "WarpikeBlackmetal_TW",
                "DualSwordScimitar_TW", "SwordScimitar_TW");
            Weapon(ScrollTier.A,
                "AxeDvergr_TW", "BastardDvergr_TW", "BattleaxeDvergr_TW", "BattlehammerDvergr_TW",
                "FistDvergr_TW", "FistQueen_TW", "GreatbowDvergr_TW", "LanceDvergr_TW", "MaceDvergr_TW",
                "SledgeDemolisher_TW", "WarpikeDvergr_TW", "ClaymoreDvergr_TW", "ThrowAxeDvergr_TW");
            Weapon(ScrollTier.S,
                "AxeFlametal_TW", "BastardFlametal_TW", "BattleaxeFlametal_TW", "DualKnifeFlametal_TW",
                "DualaxeDemonic_TW", "DualScytheBloodthirst_TW", "FistFlametal_TW", "ScytheVampiric_TW",
                "SledgeFlametal_TW", "WarpikeFlametal_TW", "PickaxeFader_TW");
            // This cape is registered from the weapon group under Cloak at tier A, separate from
            // the armor group's E-tier cloak.
            Cloak(ScrollTier.A, "CapeRotten_TW");
            Shield(ScrollTier.E, "ShieldBronzeBanded_TW", "ShieldBronzeTower_TW");
            // ShieldBucklerChitin_TW and ShieldChitinBuckler_TW are distinct strings, so each gets
            // its own D-tier shield entry.
            Shield(ScrollTier.D, "ShieldChitin_TW", "ShieldChitinTower_TW", "ShieldBucklerChitin_TW", "ShieldChitinBuckler_TW");
            Shield(ScrollTier.C, "ShieldSilverBuckler_TW");
            Shield(ScrollTier.B, "ShieldBlackmetalBuckler_TW");
            Shield(ScrollTier.A, "ShieldCarapaceTower_TW");
            // Skip marks this name with ItemCategory.Skip. The tier E that goes with it is fixed
            // inside Skip and is not chosen here.
            Skip("BombSpirit_TW");
        }

        // ---- SouthsilArmor -----------------------------------------------------
        private static void RegisterSouthsil()
        {
            // Names in this group have no shared prefix or suffix and are mostly lower-case. They
            // are registered exactly as written, so a spelling or case difference would produce a
            // different string.
            Armor(ScrollTier.E, "neckhelm", "neckchest", "necklegs",
                "chiefhelmboar", "chiefhelmdeer", "chiefchest", "chieflegs",
                "trollhelm", "trolllegs", "bronzetrollhelm",
                "heavybronzehelm", "heavybronzechest", "heavybronzelegs",
                "ancienthelm", "ancientchest", "ancientlegs");
            Cloak(ScrollTier.E, "ss_cape_boar");
            // ss_lightwraithlegs and ss_lightwraith_legs are both listed, which gives two D-tier
            // armor entries.
            Armor(ScrollTier.D, "ss_lightwraithhelm", "ss_lightwraith", "ss_lightwraithlegs",
                "ss_lightwraith_legs", "knighthelm", "knightlegs", "knightchest",
                "bonetitanhelm", "bonetitanchest", "bonetitanlegs",
                "swamphelm", "swampchest", "swamplegs");
            Cloak(ScrollTier.D, "ss_cape_lightwraith");
            Armor(ScrollTier.C, "ancientironhelm", "ancientironchest", "ancientironlegs",
                "heavywolfhelm", "heavywolfchest", "heavywolflegs",
                "skoghelm", "skogchest", "skoglegs",
                "sven", "svenchest", "svenlegs");
            // norahhelmalt is registered beside norahhelm at the same tier, B.
            Armor(ScrollTier.B, "norahhelm", "norahlegs", "norahchest", "norahhelmalt",
                "bphelm", "bpchest", "bplegs",
                "bearhelm", "bearlegs", "bearchest",
                "loxhunthelm", "loxhuntchest", "loxhuntlegs",
                "ss_barbhelm", "ss_barbchest", "ss_barblegs");
            Cloak(ScrollTier.B, "ss_serpentcape");
            Armor(ScrollTier.A, "frostmagehelm", "frostmagechest", "frostmagelegs",
                "obswolfhelm", "obswolfchest", "obswolflegs",
                "druidhelm", "druidchest", "druidlegs",
                "heavycarhelm", "heavycarchest", "heavycarlegs",
                "runeknighthelm", "runeknightchest", "runeknightlegs",
                "bearhelm2", "bearchest2", "bearlegs2",
                "samuraihelm", "samuraichest", "samurailegs");
            Armor(ScrollTier.S, "ss_wraithhelm", "ss_wraithchest", "ss_wraithlegs",
                "valkhelm", "valkchest", "valklegs",
                "warlordhelm", "warlordchest", "warlordlegs",
                "stjudehelm", "stjudechest", "stjudelegs",
                "heavybearhelm", "heavybearchest", "heavybearlegs",
                "ss_korokhelm", "ss_korokchest", "ss_koroklegs",
                "lagihelmalt", "lagichest", "lagipants");
            Cloak(ScrollTier.S, "ss_ashcape");
            // sven, sven2 and sven3 are separate names: sven was placed in C, while sven2 and
            // sven3 go to SPlus here.
            Armor(ScrollTier.SPlus, "trueskoghelm", "trueskogchest", "trueskoglegs",
                "ss_dragonlordhelm", "ss_dragonlordchest", "ss_dragonlordlegs",
                "sven2", "sven2chest", "sven2legs", "sven3",
                "ss_frodehelm", "ss_frodechest", "ss_frodelegs",
                "ss_storrhelm", "ss_storrchest", "ss_storrlegs",
                "wshelm", "wschest", "wslegs");
            Cloak(ScrollTier.SPlus, "ss_storrcape");
        }

        // ---- Combat Arts Haven (all variants) -----------------------------------
        private static void CahWeapon(ScrollTier tier, params string[] names)
            => Weapon(tier, WithSuffix(names, "_CAH"));

        /// <summary>
        /// CahShield and CahWeapon pass the suffixed array straight into the params parameter of
        /// Shield or Weapon, so it is registered as one batch under that helper's category. Callers
        /// write bare names like "OrcShield", and the catalog receives "OrcShield_CAH".
        /// </summary>
        private static void CahShield(ScrollTier tier, params string[] names)
            => Shield(tier, WithSuffix(names, "_CAH"));

        /// <summary>
        /// Builds a new array instead of altering the caller's, each element being the name plus
        /// the suffix. For ["OrcSword", "OrcMace"] and "_CAH" it returns ["OrcSword_CAH",
        /// "OrcMace_CAH"]. An empty input yields an empty array, so nothing is registered.
        /// </summary>
        private static string[] WithSuffix(string[] names, string suffix)
        {
            var result = new string[names.Length];
            for (int i = 0; i < names.Length; i++) result[i] = names[i] + suffix;
            return result;
        }

        // ---- Path of Valheiman ------------------------------------------------
        private static void RegisterPathOfValheiman()
        {
            // Staffs and the sceptre go through Weapon, so they share the weapon category with
            // melee and ranged items. Rings use their own Ring category and span tiers E to S.
            Weapon(ScrollTier.E, "PT_StaffSpark", "PT_StaffBloodSeal", "PT_StaffKindling",
                "PT_StaffCinder", "PT_StaffBoneCall", "PT_SceptrePious");
            Weapon(ScrollTier.D, "PT_StaffRot", "PT_StaffGraveCall", "PT_StaffBarrowCall");
            Weapon(ScrollTier.C, "PT_StaffRime", "PT_StaffFrostboneCall");
            Weapon(ScrollTier.B, "PT_StaffStorm", "PT_StaffWarboneCall");
            Ring(ScrollTier.E, "PT_Ring_Physical", "PT_Ring_Fire");
            Ring(ScrollTier.D, "PT_Ring_Poison");
            Ring(ScrollTier.C, "PT_Ring_Frost");
            Ring(ScrollTier.B, "PT_Ring_Lightning");
            Ring(ScrollTier.A, "PT_Ring_Spirit");
            Ring(ScrollTier.S, "PT_Ring_GraveCall");
        }

        // ---- Combat Arts Haven ---------------------------------------------------
        private static void RegisterCah()
        {
            // Every name in this group goes through CahWeapon or CahShield, so all of them reach
            // the catalog with "_CAH" appended. A name added through plain Weapon or Shield would
            // be registered without the suffix.
            CahWeapon(ScrollTier.E,
                "OrcSword", "OrcBattleaxe", "OrcMace", "OrcDagger", "OrcSpear",
                "OrcAtgeir", "OrcFists", "OrcBow", "OrcStaff",
                "ForestGreatsword", "ForestGreataxe", "ForestMace", "ForestDagger",
                "ForestSpear", "ForestScythe", "ForestFists", "ForestBow", "ForestChakram",
                "BeastlyBerry", "Ravencall", "RamHammer", "Goldtooth", "Ephemerance",
                "VioletReaper", "JestersToss", "SkullStrike", "Cervideus");
            CahShield(ScrollTier.E, "OrcShield", "ForestShield");
            CahWeapon(ScrollTier.D,
                "BloodstoneSword", "BloodstoneAxe", "BloodstoneMaul", "BloodstoneDaggers",
                "BloodstonePike", "BloodstoneClaws", "BloodstoneBow", "BloodstoneStaff",
                "Bonecleaver", "SoulThief", "SnakeSwordAxe", "Spiritbreakers",
                "SoulGlaive", "SaurusScythe", "HornedHandscythes", "DemonfaceMace",
                "FurnaceDagger", "FurnaceBow",
                "Carpshot", "Crabhammer", "OceanTrident", "SeaSong", "WaveCrusher");
            CahShield(ScrollTier.D, "BloodstoneShield", "FurnaceBuckler");
            CahWeapon(ScrollTier.C,
                "SilvercrystalGreatsword", "SilvercrystalAxes", "SilvercrystalHammer",
                "SilvercrystalDagger", "SilvercrystalSpear", "SilvercrystalAtgeir",
                "SilvercrystalKatars", "SilvercrystalBow", "SilvercrystalStaff",
                "Astralis", "FlowerVeil", "MountainCleaver", "Goldcleave",
                "Goldvein", "EchoCutter", "ToxifrostCrushers", "BloodcurseGlaives",
                "KrystaliumCrashers", "HallowsGrip", "WindHowl");
            CahShield(ScrollTier.C, "SilvercrystalShield", "Shiverwall");
            CahWeapon(ScrollTier.B,
                "SoulburnDualblades", "SoulburnGreatsword", "SoulburnAxe", "SoulburnGreathammer",
                "SoulburnDaggers", "SoulburnSpear", "SoulburnScythe", "SoulburnBow", "SoulburnCrossbow",
                "Arondight", "Vane", "Warmonger", "Corruptum", "Demora",
                "SicklySickle", "Tinkerblade", "Warbringer", "SolsticeSpear",
                "Sunforger", "SunfistWarpicks", "WildwindBow");
            CahShield(ScrollTier.B, "SoulburnShield");
            CahWeapon(ScrollTier.A,
                "SuccubineKatana", "SuccubineGreatsword", "SuccubineGreataxe", "SuccubineMace",
                "SuccubineDagger", "SuccubineSpear", "SuccubineScythe", "SuccubineSlicers",
                "SuccubineBow", "SuccubineRifle",
                "BlossomSong", "Infernus", "Jadecutter", "Soulrend",
                "Voidheart", "VoidAxes", "Voidshot", "DarkmoonReaper",
                "ReachCryonic", "ReachInfernal", "EmpiricGreataxe", "EmpiricSickles",
                "EmpiricSpear", "Malevolence", "Harrower", "Sparkgrinder", "Nocturata");
            CahShield(ScrollTier.A, "SuccubineShield", "Soulguard", "Sparkshield");
            CahWeapon(ScrollTier.S,
                "VolcanoKatana", "VolcanoGreatsword", "VolcanoGreataxe", "VolcanoGreathammer",
                "VolcanoDagger", "VolcanoCleavers", "VolcanoPike", "VolcanoGuantlets",
                "VolcanicBow", "VolcanoLauncher", "Laevateinn",
                "Rupture", "BloodsoulVane", "Arumeria", "Auretia", "Carmine",
                "TinkerersGlory", "Goldstride", "Deignfall", "Magmarium", "Titansbane",
                "DragonBow", "ThunderSteel", "UnholyStar", "EmeraldFlame");
            CahShield(ScrollTier.S, "VolcanoBuckler", "VolcanoShield");
            // SPlus is the top tier used in this group, and a single shield follows it.
            CahWeapon(ScrollTier.SPlus,
                "Kalduin", "Corundum", "Agnarr", "SunPiercer", "Drellvar", "StrideBreaker", "Xellumari",
                "Regalia", "Regulator", "Starshot", "Vastrix", "Sacrilege", "Voidmourne",
                "Frigada", "Agareth",
                "StormWalker", "StormSinger", "StormSlayers", "Sorrowshard", "Skulghasters",
                "Rahvitas", "Withercusp", "Shiverdeath", "DeathfrostShot", "Sieglinde", "Permafrost");
            CahShield(ScrollTier.SPlus, "Gauntreid");
        }

        // ---- Adventure Backpacks --------------------------------------------------
        private static void RegisterAdventureBackpacks()
        {
            // CapeIronBackpack and CapeSilverBackpack are registered as Backpack despite the Cape
            // prefix, because the helper, not the name, sets the category.
            Backpack(ScrollTier.E, "BackpackMeadows");
            Backpack(ScrollTier.D, "BackpackBlackForest", "CapeIronBackpack");
            Backpack(ScrollTier.C, "BackpackSwamp", "BackpackMountains", "CapeSilverBackpack");
            Backpack(ScrollTier.B, "BackpackPlains");
            Backpack(ScrollTier.A, "BackpackMistlands");
            // Two backpacks share tier S, and no backpack reaches SPlus in this group.
            Backpack(ScrollTier.S, "BackpackAshlands", "BackpackDeepNorth");
        }

        // ---- helpers -----------------------------------------------------------

        private static void Weapon(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Weapon, tier, names);

        /// <summary>
        /// Each category helper is a one-line forward that fixes the ItemCategory. The helper a
        /// name is listed under is therefore the only thing that decides its category.
        /// </summary>
        private static void Armor(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Armor, tier, names);

        private static void Cloak(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Cloak, tier, names);

        private static void Ring(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Ring, tier, names);

        private static void Backpack(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Backpack, tier, names);

        private static void Shield(ScrollTier tier, params string[] names)
            => Add(ItemCategory.Shield, tier, names);

        /// <summary>
        /// Unlike the other helpers, Skip takes no tier from the caller and always passes
        /// ScrollTier.E.
        /// </summary>
        private static void Skip(params string[] names)
            => Add(ItemCategory.Skip, ScrollTier.E, names);

        /// <summary>
        /// Shared sink for every helper. It walks the names in array order and registers each one
        /// with the same category and tier. A zero-length array registers nothing, and repeated
        /// names are not checked here.
        /// </summary>
        private static void Add(ItemCategory category, ScrollTier tier, string[] names)
        {
            // Each name goes to ItemCatalog.RegisterBuiltIn in its own call, so however the
            // catalog handles a repeated name applies call by call.
            for (int i = 0; i < names.Length; i++)
                ItemCatalog.RegisterBuiltIn(names[i], category, tier);
        }
    }
}
