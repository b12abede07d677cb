/*
 * Declares every configuration entry and serves per-category values. The constructor turns
 * automatic saving off, binds the general entries and three entries per catalog category (enabled,
 * icon and label), and carries over any v1 keys found among the file's unbound entries. It then
 * saves once and restores the saving flag. Finally it forwards both individual setting changes and
 * whole-file reloads to the single Changed event. The lookup methods fall back to false, the
 * default icon or null when a category has no entry. ParseExtraPrefabs turns the free-text setting
 * into category and name pairs, skipping malformed parts with a warning.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MireNex
{
    public sealed class Settings
    {
        /// <summary>
        /// Section names form part of each stored key. Renaming one leaves the old values behind as
        /// unbound entries, and the settings fall back to their defaults.
        /// </summary>
        public const string GeneralSection = "1 - General";
        public const string IconSection = "Pin Icons";
        public const string LabelSection = "Pin Labels";

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> Language;
        public ConfigEntry<float> ScanInterval;
        public ConfigEntry<float> ScanRadius;
        public ConfigEntry<float> PinMergeDistance;
        public ConfigEntry<bool> RemoveDepletedPins;
        public ConfigEntry<string> ExtraPrefabs;
        public ConfigEntry<bool> CheckNamesOnLoad;

        /// <summary>
        /// Raised for any changed entry and for every reload of the file. It carries no detail, so
        /// listeners reapply everything.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// All three dictionaries are keyed by category Id, ignoring case, and are filled once in
        /// the constructor.
        /// </summary>
        public readonly Dictionary<string, ConfigEntry<bool>> CategoryEnabled = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ConfigEntry<PinIcon>> CategoryIcon = new Dictionary<string, ConfigEntry<PinIcon>>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ConfigEntry<string>> CategoryLabel = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        // Old v1 config keys, for the one time migration below.
        private static readonly Dictionary<string, string> V1PinKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Abomination", "ABOMINATION" },
            { "AshlandPotGreen", "ASHLANDPOTGREEN" },
            { "AshlandPotRed", "ASHLANDPOTRED" },
            { "Barley", "BARLEY" },
            { "BlueBerries", "BLUEBERRIES" },
            { "BonemawSerpent", "BONEMAWSERPENT" },
            { "CloudBerries", "CLOUDBERRIES" },
            { "Copper", "COPPER" },
            { "Crypt", "CRYPT" },
            { "DragonEgg", "DRAGONEGG" },
            { "DraugrSpawner", "DRAUGRSPAWNER" },
            { "DwarfSpawner", "DWARFSPAWNER" },
            { "Excavation", "EXCAVATION" },
            { "Fire", "FIRE" },
            { "Flax", "FLAX" },
            { "GiantBrain", "GIANTBRAIN" },
            { "GiantRibs", "GIANTRIBS" },
            { "GiantSkull", "GIANTSKULL" },
            { "GiantSword", "GIANTSWORD" },
            { "Iron", "IRON" },
            { "JotunPuffs", "JOTUNPUFFS" },
            { "Lantern", "LANTERN" },
            { "MageCaps", "MAGECAPS" },
            { "Meteorite", "METEORITE" },
            { "Mudpile", "MUDPILE" },
            { "Mushrooms", "MUSHROOMS" },
            { "Obsidian", "OBSIDIAN" },
            { "RaspBerries", "RASPBERRIES" },
            { "Seeds", "SEEDS" },
            { "SeekerBrute", "SEEKERBRUTE" },
            { "ShipwreckChest", "SHIPWRECKCHEST" },
            { "Silver", "SILVER" },
            { "Skeleton", "SKELETON" },
            { "Thistle", "THISTLE" },
            { "Tin", "TIN" },
            { "Totem", "TOTEM" },
            { "Treasure", "TREASURE" },
            { "TrollCave", "TROLLCAVE" },
            { "VoltureEgg", "VOLTUREEGG" }
        };

        public Settings(ConfigFile config, ManualLogSource log)
        {
            // The flag is saved and turned off so that each Bind and each migrated value does not
            // rewrite the file. A single Save follows at the end.
            bool saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            Enabled = config.Bind(GeneralSection, "Enabled", true, "Turn automatic pinning on or off.");
            Language = config.Bind(GeneralSection, "Language", "auto",
                "Language for pin names. 'auto' follows the game's language. Built in: en, ru, fr, de, es, pl, zh, pt. " +
                "Any other code works too if you add BepInEx/config/MireNex/translations/{code}.json.");

            // AcceptableValueRange clamps stored values into range, so 0.5 becomes 1 and 90
            // becomes 60.
            ScanInterval = config.Bind(GeneralSection, "ScanInterval", 5f,
                new ConfigDescription("Seconds between scans around the player.", new AcceptableValueRange<float>(1f, 60f)));
            ScanRadius = config.Bind(GeneralSection, "ScanRadius", 150f,
                new ConfigDescription("How far around you to look, in meters. The game only loads objects within roughly 150 to 200 meters, so larger values do not find more.", new AcceptableValueRange<float>(20f, 300f)));
            // A value of 0 disables merging for new pins, but the depletion check still uses at
            // least 5 m.
            PinMergeDistance = config.Bind(GeneralSection, "PinMergeDistance", 30f,
                new ConfigDescription("Things of the same kind closer together than this many meters share one pin. 0 pins every single one.", new AcceptableValueRange<float>(0f, 200f)));
            RemoveDepletedPins = config.Bind(GeneralSection, "RemoveDepletedPins", true,
                "Remove a pin once what it points to is gone, for example a copper deposit you mined out or treasure you dug up. " +
                "Only checked when you are close enough for the area to be loaded.");
            // Read through ParseExtraPrefabs every time the Scanner rebuilds.
            ExtraPrefabs = config.Bind(GeneralSection, "ExtraPrefabs", "",
                "Add prefab names to a category without waiting for an update. Format: CATEGORY:PrefabName, separated by commas. " +
                "Example: COPPER:rock4_copper_new, TIN:MineRock_Tin2. Use the console command 'autopinner names' to see real names near you.");
            CheckNamesOnLoad = config.Bind("2 - Troubleshooting", "CheckNamesOnLoad", true,
                "When a world loads, check every name in the pin list against the game and log any that no longer exist.");

            foreach (PinCategory category in PinCatalog.All)
            {
                // The enabled flag lives in the category's own section, while icons and labels
                // share two common sections, each keyed by Id.
                CategoryEnabled[category.Id] = config.Bind(category.Section, category.Id, category.DefaultEnabled, category.Description);
                CategoryIcon[category.Id] = config.Bind(IconSection, category.Id, category.DefaultIcon, "Map icon for " + category.Id + ".");
                CategoryLabel[category.Id] = config.Bind(LabelSection, category.Id, "",
                    "Text shown on the map for " + category.Id + " pins, for example a short 'C'. Leave empty to use the translated name. " +
                    "Existing pins update when you change it.");
            }

            // Must follow the binding, because SetSerializedValue targets bound entries and only
            // keys left unbound remain in the orphaned list.
            MigrateFromV1(config, log);
            // Writes the migrated values. Orphans removed from the list are no longer written, so
            // their keys leave the file.
            config.Save();
            config.SaveOnConfigSet = saveOnConfigSet;

            // Subscribed only after migration, so the values set during construction raise no
            // Changed.
            config.SettingChanged += (s, e) => { if (Changed != null) Changed(); };
            config.ConfigReloaded += (s, e) => { if (Changed != null) Changed(); };
        }

        public bool IsEnabled(PinCategory category)
        {
            ConfigEntry<bool> entry;
            // Both the master switch and the category flag must be on. An unknown Id gives false.
            return Enabled.Value && CategoryEnabled.TryGetValue(category.Id, out entry) && entry.Value;
        }

        public Minimap.PinType IconFor(PinCategory category)
        {
            ConfigEntry<PinIcon> entry;
            // PinIcon is cast by its numeric value to the game's pin type. An unknown Id uses the
            // category's default icon.
            return (Minimap.PinType)(CategoryIcon.TryGetValue(category.Id, out entry) ? entry.Value : category.DefaultIcon);
        }

        public string CustomLabel(PinCategory category)
        {
            ConfigEntry<string> entry;
            if (!CategoryLabel.TryGetValue(category.Id, out entry))
            {
                return null;
            }

            // An empty or whitespace-only label gives null, so the caller falls back to the
            // translated name.
            string value = (entry.Value ?? "").Trim();
            return value.Length > 0 ? value : null;
        }

        // Parses ExtraPrefabs into category + prefab name pairs.
        public IEnumerable<KeyValuePair<PinCategory, string>> ParseExtraPrefabs(ManualLogSource log)
        {
            string raw = ExtraPrefabs.Value ?? "";
            // Parts may be separated by commas or semicolons, and empty parts are skipped.
            // "COPPER:rock4_copper_new, TIN:MineRock_Tin2" yields two pairs, while "COPPER:a:b"
            // splits into three pieces and is warned about.
            foreach (string part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pieces = part.Split(':');
                if (pieces.Length != 2)
                {
                    log.LogWarning("ExtraPrefabs: ignoring '" + part.Trim() + "'. Use CATEGORY:PrefabName.");
                    continue;
                }

                // Whitespace around the category and the name is trimmed before use.
                PinCategory category = PinCatalog.Get(pieces[0].Trim());
                if (category == null)
                {
                    log.LogWarning("ExtraPrefabs: unknown category '" + pieces[0].Trim() + "'.");
                    continue;
                }

                yield return new KeyValuePair<PinCategory, string>(category, pieces[1].Trim());
            }
        }

        // If the file still has v1 keys, carry their values over once. The old keys are then removed so the file only has
        // what v2 uses.
        private void MigrateFromV1(ConfigFile config, ManualLogSource log)
        {
            Dictionary<ConfigDefinition, string> orphaned;
            try
            {
                // Read by reflection, with both public and non-public flags. Any failure simply
                // skips the migration.
                var property = typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                orphaned = property != null ? property.GetValue(config, null) as Dictionary<ConfigDefinition, string> : null;
            }
            catch (Exception e)
            {
                log.LogDebug("Could not read old config entries: " + e.Message);
                return;
            }

            // A file with no unbound keys has nothing to migrate.
            if (orphaned == null || orphaned.Count == 0)
            {
                return;
            }

            int moved = 0;
            // Iterates a copy, because matched keys are removed from the live dictionary during
            // the loop.
            foreach (var pair in new List<KeyValuePair<ConfigDefinition, string>>(orphaned))
            {
                string section = pair.Key.Section;
                string key = pair.Key.Key;
                string oldValue = pair.Value;
                bool matched = true;

                ConfigEntry<bool> pin;
                string categoryId;
                // The v1 key is mapped to a category Id and then to that category's enabled entry.
                // SetSerializedValue parses the old text as the entry's type.
                if (section == "Pins" && V1PinKeys.TryGetValue(key, out categoryId) && CategoryEnabled.TryGetValue(categoryId, out pin))
                {
                    pin.SetSerializedValue(oldValue);
                }
                else if (section == "Pins" && key == "PinMergeDistance")
                {
                    PinMergeDistance.SetSerializedValue(oldValue);
                }
                else if (section == "Scanning" && key == "ScanRadius")
                {
                    ScanRadius.SetSerializedValue(oldValue);
                }
                else if (section == "Scanning" && key == "ScanInterval")
                {
                    ScanInterval.SetSerializedValue(oldValue);
                }
                else if (section == "Localization" && key == "LanguageCode")
                {
                    // "en" is not copied, so Language keeps "auto". Any other code, such as "de",
                    // is carried over.
                    if (!string.Equals(oldValue.Trim(), "en", StringComparison.OrdinalIgnoreCase))
                    {
                        Language.SetSerializedValue(oldValue);
                    }
                }
                else if (section == "Pins" || section == "Scanning" || section == "Localization" ||
                         section == "Admin" || section == "Persistence" || section == "Debug" || section == "Fallback")
                {
                    // A v1 setting with nothing in v2 behind it. Just remove it.
                }
                else
                {
                    // Keys from unknown sections stay in the orphaned list and so remain in the
                    // file untouched.
                    matched = false;
                }

                if (matched)
                {
                    orphaned.Remove(pair.Key);
                    moved++;
                }
            }

            if (moved > 0)
            {
                log.LogInfo("Moved " + moved + " settings from the v1 config layout to v2. Your old choices were kept where they still apply.");
            }
        }
    }
}
