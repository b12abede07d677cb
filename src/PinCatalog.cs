/*
 * Defines every scan target as a PinCategory, each giving an id, a section heading, a description,
 * whether it is on by default, a default icon, whether it matches objects or locations, whether it
 * is depletable, and the names that count as a match. The static constructor fills All once, in
 * the order the entries are written, and then builds a case-insensitive lookup from it, so Get
 * works from the first time the class is touched. Obj and Loc are shorthands that fix Kind, and
 * Loc also fixes Depletable to false. The portal entry is the one entry that sets
 * IncludePlayerBuilt, so it is written out in full.
 */
using System.Collections.Generic;

namespace MireNex
{
    // Everything the mod scans for, in one table. Adding a target is one new line here.
    public static class PinCatalog
    {
        /// <summary>
        /// Section values shared by the entries of one biome; every entry written with the same
        /// constant carries an identical Section string.
        /// </summary>
        public const string Meadows = "Biome 1 - Meadows";
        public const string BlackForest = "Biome 2 - Black Forest";
        public const string Swamp = "Biome 3 - Swamp";
        public const string Mountains = "Biome 4 - Mountains";
        public const string Plains = "Biome 5 - Plains";
        public const string Ocean = "Biome 6 - Ocean";
        public const string Mistlands = "Biome 7 - Mistlands";
        public const string Ashlands = "Biome 8 - Ashlands";
        public const string DeepNorth = "Biome 9 - Deep North";
        /// <summary>
        /// Section used only by the portal entry at the end of the table.
        /// </summary>
        public const string PlayerBuilt = "Player Structures";

        /// <summary>
        /// Every category in the order the static constructor adds them. ById is built from this
        /// list once, so the two agree only as long as the list is not changed afterwards.
        /// </summary>
        public static readonly List<PinCategory> All;

        /// <summary>
        /// Lookup from Id to category, keyed without regard to case; it is filled from All and
        /// never changed after that.
        /// </summary>
        private static readonly Dictionary<string, PinCategory> ById;

        /// <summary>
        /// Returns the entry whose Id matches regardless of case, so "copper" and "Copper" both
        /// find the COPPER entry. An unknown or null id gives null instead of throwing, and
        /// PinStore checks for that null to skip or drop records whose category is not in the
        /// table.
        /// </summary>
        public static PinCategory Get(string id)
        {
            PinCategory c;
            // The null test must come first because Dictionary.TryGetValue throws on a null key.
            return id != null && ById.TryGetValue(id, out c) ? c : null;
        }

        private static Dictionary<string, PinCategory> BuildById()
        {
            // OrdinalIgnoreCase compares characters without culture rules, so lookups behave the
            // same whatever language the game is running in.
            var d = new Dictionary<string, PinCategory>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in All)
            {
                // Indexer assignment rather than Add, so a repeated Id replaces the earlier entry
                // instead of throwing and the later one in All wins.
                d[c.Id] = c;
            }
            return d;
        }

        // An object that carries the prefab.
        private static PinCategory Obj(string id, string section, string desc, bool on, PinIcon icon,
            bool depletable, params string[] names)
        {
            // Kind is fixed to Prefab; the depletable flag and the names come straight from the
            // caller.
            return new PinCategory
            {
                Id = id, Section = section, Description = desc, DefaultEnabled = on, DefaultIcon = icon,
                Kind = MatchKind.Prefab, Depletable = depletable, Names = names,
            };
        }

        // A location; locations are never depletable.
        private static PinCategory Loc(string id, string section, string desc, bool on, PinIcon icon, params string[] names)
        {
            // Depletable is always false here, which is why Loc takes no parameter for it.
            return new PinCategory
            {
                Id = id, Section = section, Description = desc, DefaultEnabled = on, DefaultIcon = icon,
                Kind = MatchKind.Location, Depletable = false, Names = names,
            };
        }

        /// <summary>
        /// Runs once, before any static member is first used. Entries go into a local list and are
        /// published to All only at the end, so nothing outside sees a half-built table.
        /// </summary>
        static PinCatalog()
        {
            // Each call passes id, section, description, on by default, icon, then for objects the
            // depletable flag, then every name that belongs to the category.
            var all = new List<PinCategory>();

            // ------- Meadows -------
            all.Add(Obj("RASPBERRIES", Meadows, "Raspberry bushes.", false, PinIcon.Dot, false, "RaspberryBush"));
            // One category can carry several names; both mushroom colours belong to MUSHROOMS.
            all.Add(Obj("MUSHROOMS", Meadows, "Red and yellow mushrooms.", false, PinIcon.Dot, false,
                "Pickable_Mushroom", "Pickable_Mushroom_yellow"));
            // Depletable is true here, unlike the bushes and mushrooms listed before it.
            all.Add(Obj("BEEHIVE", Meadows, "Wild beehives (issue #16).", false, PinIcon.Dot, true, "Beehive"));
            // Default icon is Fire rather than the Dot most entries use; IncludePlayerBuilt is not
            // set here, unlike the portal entry.
            all.Add(Obj("FIRE", Meadows, "Campfires found in the world. Your own fires are never pinned.", false,
                PinIcon.Fire, false, "fire_pit"));

            // ------- Black Forest -------
            all.Add(Obj("COPPER", BlackForest, "Copper deposits.", true, PinIcon.Dot, true,
                "rock4_copper", "rock4_copper_frac", "MineRock_Copper"));
            // Off by default even though other ores like copper are on; both the rock and the
            // pickable name count as TIN.
            all.Add(Obj("TIN", BlackForest, "Tin ore on shorelines.", false, PinIcon.Dot, true, "MineRock_Tin", "Pickable_Tin"));
            all.Add(Obj("BLUEBERRIES", BlackForest, "Blueberry bushes.", false, PinIcon.Dot, false, "BlueberryBush"));
            all.Add(Obj("THISTLE", BlackForest, "Thistle.", false, PinIcon.Dot, false, "Pickable_Thistle"));
            all.Add(Obj("SEEDS", BlackForest, "Carrot, turnip and onion seeds.", false, PinIcon.Dot, false,
                "Pickable_SeedCarrot", "Pickable_SeedTurnip", "Pickable_SeedOnion"));
            // Spawners such as this nest are depletable and use the Hammer icon.
            all.Add(Obj("DWARFSPAWNER", BlackForest, "Greydwarf nests.", true, PinIcon.Hammer, true, "Spawner_GreydwarfNest"));
            // Caves and crypts go through Loc, so they match locations and are never depletable.
            all.Add(Loc("TROLLCAVE", BlackForest, "Troll caves.", true, PinIcon.Dot, "TrollCave02"));
            // Three numbered variants share one category and one default.
            all.Add(Loc("CRYPT", BlackForest, "Burial chambers.", true, PinIcon.Dot, "Crypt2", "Crypt3", "Crypt4"));
            all.Add(Obj("TREASURE", BlackForest, "Buried treasure chests.", false, PinIcon.Dot, true, "TreasureChest_meadows_buried"));

            // ------- Swamp -------
            all.Add(Loc("SUNKENCRYPT", Swamp, "Sunken crypts.", true, PinIcon.Dot,
                "SunkenCrypt1", "SunkenCrypt2", "SunkenCrypt3", "SunkenCrypt4"));
            // Three name variants, including the beacon pile, all count as MUDPILE.
            all.Add(Obj("MUDPILE", Swamp, "Muddy scrap piles (iron).", true, PinIcon.Dot, true, "mudpile", "mudpile2", "mudpile_beacon"));
            // Off by default; the mined rock and the pickable bog ore both count as IRON.
            all.Add(Obj("IRON", Swamp, "Iron deposits and bog iron outside crypts.", false, PinIcon.Dot, true,
                "MineRock_Iron", "Pickable_BogIronOre"));
            // Hammer icon and depletable, like the other spawners.
            all.Add(Obj("SKELETON", Swamp, "Bone piles that spawn skeletons.", false, PinIcon.Hammer, true, "BonePileSpawner"));
            all.Add(Obj("DRAUGRSPAWNER", Swamp, "Draugr spawners.", false, PinIcon.Hammer, true, "Spawner_DraugrPile"));
            // Matched as an object by name, on by default, and depletable.
            all.Add(Obj("ABOMINATION", Swamp, "Abominations hiding as roots.", true, PinIcon.Dot, true, "Abomination"));

            // ------- Mountains -------
            all.Add(Obj("SILVER", Mountains, "Silver veins.", true, PinIcon.Dot, true,
                "rock3_silver", "rock3_silver_frac", "silvervein", "silvervein_frac"));
            // Both the rock form and the pickable form are listed, so either one matches.
            all.Add(Obj("OBSIDIAN", Mountains, "Obsidian.", true, PinIcon.Dot, true, "MineRock_Obsidian", "Pickable_Obsidian"));
            all.Add(Obj("DRAGONEGG", Mountains, "Dragon eggs.", true, PinIcon.Dot, true, "Pickable_DragonEgg"));
            // Location entry, so depletable does not apply.
            all.Add(Loc("ICECAVE", Mountains, "Frost caves (issue #13).", true, PinIcon.Dot, "MountainCave02"));

            // ------- Plains -------
            all.Add(Obj("BARLEY", Plains, "Wild barley.", false, PinIcon.Dot, false, "Pickable_Barley_Wild"));
            all.Add(Obj("FLAX", Plains, "Wild flax.", false, PinIcon.Dot, false, "Pickable_Flax_Wild"));
            all.Add(Obj("CLOUDBERRIES", Plains, "Cloudberry bushes.", false, PinIcon.Dot, false, "CloudberryBush"));
            // Not depletable, yet it uses the Hammer icon: icon and depletable are set
            // independently of each other.
            all.Add(Obj("TAR", Plains, "Tar pits.", true, PinIcon.Hammer, false, "Pickable_Tar", "Pickable_TarBig"));
            // Totems use the Hammer icon and are depletable.
            all.Add(Obj("TOTEM", Plains, "Fuling totems.", true, PinIcon.Hammer, true, "goblin_totempole"));
            all.Add(Obj("METEORITE", Plains, "Meteorite rocks.", true, PinIcon.Dot, true, "MineRock_Meteorite", "Pickable_Meteorite"));

            // ------- Ocean -------
            all.Add(Obj("SHIPWRECKCHEST", Ocean, "Shipwreck chests on beaches.", true, PinIcon.Dot, true, "shipwreck_karve_chest"));

            // ------- Mistlands -------
            all.Add(Obj("MAGECAPS", Mistlands, "Magecaps.", true, PinIcon.Dot, false, "Pickable_Mushroom_Magecap"));
            // Uses the default Dot icon and is not depletable, like the magecaps above it.
            all.Add(Obj("JOTUNPUFFS", Mistlands, "Jotun puffs (issue #10).", true, PinIcon.Dot, false, "Pickable_Mushroom_JotunPuffs"));
            all.Add(Obj("VOLTUREEGG", Mistlands, "Volture eggs.", true, PinIcon.Dot, true, "Pickable_VoltureEgg"));
            all.Add(Obj("LANTERN", Mistlands, "Dvergr lanterns.", true, PinIcon.Dot, true, "Pickable_DvergrLantern"));
            // Two numbered sword variants share one category.
            all.Add(Obj("GIANTSWORD", Mistlands, "Giant swords.", true, PinIcon.Dot, true, "giant_sword1", "giant_sword2"));
            all.Add(Obj("GIANTRIBS", Mistlands, "Giant ribs.", true, PinIcon.Dot, true, "giant_ribs"));
            all.Add(Obj("GIANTSKULL", Mistlands, "Giant skulls.", true, PinIcon.Dot, true, "giant_skull"));
            // The _frac name sits next to the whole one so either form matches; several other
            // entries pair names the same way.
            all.Add(Obj("GIANTBRAIN", Mistlands, "Giant brains (soft tissue).", true, PinIcon.Dot, true,
                "giant_brain", "giant_brain_frac"));
            // Three excavation variants under one location category.
            all.Add(Loc("EXCAVATION", Mistlands, "Excavation sites.", true, PinIcon.Dot,
                "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3"));
            all.Add(Loc("INFESTEDMINE", Mistlands, "Infested mine entrances.", true, PinIcon.Dot,
                "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2"));
            // A creature entry, matched as an object and off by default.
            all.Add(Obj("SEEKERBRUTE", Mistlands, "Seeker soldiers.", false, PinIcon.Dot, true, "SeekerBrute"));

            // ------- Ashlands -------
            all.Add(Obj("ASHLANDPOTGREEN", Ashlands, "Green Ashlands pots.", true, PinIcon.Dot, true, "ashland_pot1_green"));
            // Two red pot variants share one category, separate from the green pot above.
            all.Add(Obj("ASHLANDPOTRED", Ashlands, "Red Ashlands pots.", true, PinIcon.Dot, true,
                "ashland_pot2_red", "ashland_pot3_red"));
            all.Add(Loc("CHARREDFORTRESS", Ashlands, "Charred fortresses (issue #8).", true, PinIcon.Dot, "CharredFortress"));
            // A location that uses the Hammer icon rather than the Dot.
            all.Add(Loc("MORGENHOLE", Ashlands, "Morgen holes (issue #8).", true, PinIcon.Hammer,
                "MorgenHole1", "MorgenHole2", "MorgenHole3"));
            all.Add(Obj("FLAMETAL", Ashlands, "Flametal ore (issue #8).", true, PinIcon.Dot, true,
                "FlametalRockstand", "FlametalRockstand_frac"));
            // Off by default and depletable, like the other creature entries.
            all.Add(Obj("BONEMAWSERPENT", Ashlands, "Bonemaw serpents.", false, PinIcon.Dot, true, "BonemawSerpent"));

            // ------- Deep North -------
            all.Add(Loc("MORKHALLA", DeepNorth, "Morkhalla.", true, PinIcon.Dot, "MorkBorg", "Morkhalla_jotun_gate", "Morkborg_gate"));
            all.Add(Loc("WINDINGTUNNELS", DeepNorth, "Winding tunnels.", true, PinIcon.Dot, "TheHole01"));
            all.Add(Loc("THEDARKESTHOLE", DeepNorth, "The Darkest Hole.", true, PinIcon.Hammer, "TheDarkestHole"));
            all.Add(Loc("DEEPNORTHBOSS", DeepNorth, "Deep North boss room.", true, PinIcon.Hammer, "DN_Bossroom"));
            // Home is the icon for settlement-like places here: villages, lumber camps and huts.
            all.Add(Loc("NORTHVILLAGE", DeepNorth, "North villages.", true, PinIcon.Home, "NorthVillage"));
            all.Add(Loc("NORTHMEMORIAL", DeepNorth, "Memorial sites.", true, PinIcon.Hammer, "NorthMemorialPlace"));
            all.Add(Loc("LUMBERCAMP", DeepNorth, "Lumber camps.", true, PinIcon.Home, "LumberCamp"));
            all.Add(Loc("DEEPNORTHHUT", DeepNorth, "Northern huts.", true, PinIcon.Home, "DN_hut01"));
            // Fire icon, shared only with the campfire entry.
            all.Add(Loc("HOTSPRING", DeepNorth, "Hot springs.", true, PinIcon.Fire, "HotSpring1", "HotSpring2", "HotSpring3"));
            all.Add(Loc("ICEPOND", DeepNorth, "Ice ponds.", true, PinIcon.Dot, "IcePond1"));
            // Shipwrecks and frozen ships of several numbers share one category.
            all.Add(Loc("DEEPNORTHSHIPWRECK", DeepNorth, "Frozen shipwrecks.", true, PinIcon.Dot,
                "ShipWreck01_DN", "ShipWreck02_DN", "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN"));
            all.Add(Loc("SHIPSETTING", DeepNorth, "Ship graves.", true, PinIcon.Dot, "ShipSetting02", "ShipSetting03"));
            // Rock fragments, a gold vein and dead or fractured frost trolls all count as this one
            // category.
            all.Add(Obj("PETRIFIEDGAMMELTROLL", DeepNorth, "Petrified gammeltrolls (gold).", true, PinIcon.Dot, true,
                "DN_gammeltrollFrac01", "DN_gammeltrollFrac02", "goldvein", "TrollFrost_Dead", "TrollFrost_Frac"));
            all.Add(Obj("FROSTCORE", DeepNorth, "Frost cores.", true, PinIcon.Dot, true, "Pickable_FrostCoreHanger"));
            all.Add(Obj("LINGONBERRIES", DeepNorth, "Lingonberry bushes.", false, PinIcon.Dot, false, "LingonberryBush"));
            all.Add(Obj("KALESEEDS", DeepNorth, "Kale seeds.", false, PinIcon.Dot, false, "Pickable_SeedKale"));
            // Chests from villages, memorials and the Morkhalla area are gathered under one
            // category.
            all.Add(Obj("DEEPNORTHTREASURE", DeepNorth, "Northern treasure chests.", true, PinIcon.Dot, true,
                "TreasureChest_deepnorth_village", "TreasureChest_memorial_buried",
                "Morkhalla_ChestAncient", "Pickable_MorkHallaTreasure"));
            // Off by default and not depletable, like the berries and seeds in this section.
            all.Add(Obj("GLOWWORM", DeepNorth, "Luminous larvae.", false, PinIcon.Dot, false, "Pickable_GlowWorm"));
            // Hammer icon and depletable, as with the two spawner entries that follow.
            all.Add(Obj("MALICIOUSICE", DeepNorth, "Malicious ice spawners.", true, PinIcon.Hammer, true, "BlackIce_Core"));
            all.Add(Obj("HEXAHEDRICPULP", DeepNorth, "Hexahedric pulp spawners.", true, PinIcon.Hammer, true, "BlobMorkBig"));
            all.Add(Obj("WARDROBESHAFT", DeepNorth, "Wardrobe shafts.", true, PinIcon.Hammer, true, "Spawner_Hole"));

            // ------- Player Structures (off by default) -------
            // Portals, offered because issue #17 asked for the ones a player built.
            all.Add(new PinCategory
            {
                Id = "PORTAL",
                Section = PlayerBuilt,
                Description = "Portals, including ones you built (issue #17). Off by default.",
                DefaultEnabled = false,
                DefaultIcon = PinIcon.Rune,
                Kind = MatchKind.Prefab,
                Depletable = true,
                IncludePlayerBuilt = true,
                Names = new[] { "portal_wood", "portal_stone", "portal" },
            });

            // All is assigned before BuildById runs because BuildById reads All; with the order
            // swapped it would iterate a null list.
            All = all;
            ById = BuildById();
        }
    }
}
