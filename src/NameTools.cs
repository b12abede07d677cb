/*
 * Answers naming questions against the running game: the set of every prefab and location name,
 * which of the scanner's pin names are missing from that set, what lies near a point, and a sorted
 * export file. Collections the game does not expose publicly are read through AccessTools by field
 * name. Each reader gives an empty or partial result when a game object or field is absent.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MireNex
{
    public static class NameTools
    {
        // ZNetScene keeps no public list of what's in the world right now, only
        // this, so read it by name rather than referencing game internals.
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
        /// <summary>
        /// This is a static field, so it is read with GetValue(null); it is null if the field does
        /// not exist, which Nearby checks.
        /// </summary>
        private static readonly FieldInfo AllLocationsField = AccessTools.Field(typeof(Location), "s_allLocations");

        public static readonly string DumpFile =
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "MireNex"), "AllGameNames.log");

        private static Dictionary<ZDO, ZNetView> Instances(ZNetScene scene)
        {
            // The as-cast yields null when the value is missing or has another type, and an empty
            // dictionary takes its place.
            return InstancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>
                   ?? new Dictionary<ZDO, ZNetView>();
        }

        // Every name the game itself knows, unloaded too, so a name from a region
        // that has never been explored still counts as existing.
        public static HashSet<string> GameNames()
        {
            // Ignoring case means names that differ only in case count once, and CheckNames
            // matches them regardless of case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (ZNetScene.instance != null)
            {
                foreach (string n in ZNetScene.instance.GetPrefabNames()) names.Add(n);
            }

            // Errors while reading locations are swallowed, and the prefab names gathered so far
            // are kept.
            try { AddLocationNames(names); } catch (Exception) {}
            return names;
        }

        private static void AddLocationNames(HashSet<string> names)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.m_locations != null)
            {
                foreach (ZoneSystem.ZoneLocation z in ZoneSystem.instance.m_locations)
                {
                    if (z == null) continue;
                    // Both the prefab name and the plain name are added, so a pin list can use
                    // either one.
                    if (!string.IsNullOrEmpty(z.m_prefabName)) names.Add(z.m_prefabName);
                    if (!string.IsNullOrEmpty(z.m_name)) names.Add(z.m_name);
                }
            }
        }

        // Logs and returns the pin names that no longer match anything in this
        // version of the game, so a rename is noticed rather than silently hidden.
        public static List<string> CheckNames(Scanner scanner, ManualLogSource log)
        {
            var missing = new List<string>();
            HashSet<string> known = GameNames();
            // With no game data loaded the set is empty, and nothing is reported rather than every
            // name.
            if (known.Count == 0) return missing;

            foreach (KeyValuePair<string, PinCategory> kv in scanner.AllNames())
            {
                // Each entry reads "categoryId: name", so the log shows which category holds the
                // unknown name.
                if (!known.Contains(kv.Key)) missing.Add(kv.Value.Id + ": " + kv.Key);
            }

            if (missing.Count == 0)
            {
                // AllNames is enumerated a second time here just to count it.
                log.LogInfo("[NameCheck] All " + scanner.AllNames().Count() + " pin names exist in this version of Valheim.");
            }
            else
            {
                log.LogWarning("[NameCheck] " + missing.Count
                    + " pin names were not found in this version of Valheim. These won't be pinned until the name "
                    + "is fixed (or added through ExtraPrefabs): " + string.Join(", ", missing.ToArray()));
            }
            return missing;
        }

        // Everything loaded near a point, with the distance, for answering
        // "what is that thing called" without opening the game files.
        public static List<string> Nearby(Vector3 center, float radius)
        {
            // For each name, this keeps the nearest distance seen and how many copies were found.
            var best = new Dictionary<string, KeyValuePair<float, int>>(StringComparer.OrdinalIgnoreCase);
            Action<string, float> add = (name, dist) =>
            {
                KeyValuePair<float, int> have;
                // For example, two "Tree" objects at 12m and 7m end as (7, 2) and print as "    7m
                // Tree  x2".
                best[name] = best.TryGetValue(name, out have)
                    ? new KeyValuePair<float, int>(Mathf.Min(have.Key, dist), have.Value + 1)
                    : new KeyValuePair<float, int>(dist, 1);
            };

            if (ZNetScene.instance != null)
            {
                foreach (ZNetView v in Instances(ZNetScene.instance).Values)
                {
                    if (v == null) continue;
                    // Distance ignores height, so an object far above or below still counts if it
                    // is close on the ground plane.
                    float d = Utils.DistanceXZ(v.transform.position, center);
                    if (d <= radius) add(Utils.GetPrefabName(v.gameObject), d);
                }
            }

            var locations = AllLocationsField != null
                ? AllLocationsField.GetValue(null) as List<Location>
                : null;
            if (locations != null)
            {
                foreach (Location loc in locations)
                {
                    if (loc == null) continue;
                    float d = Utils.DistanceXZ(loc.transform.position, center);
                    // The prefix keeps a location apart from a prefab that has the same name.
                    if (d <= radius) add("[location] " + Utils.GetPrefabName(loc.gameObject), d);
                }
            }

            // Sorted nearest first; the distance is right-aligned in five characters and rounded
            // to whole metres.
            return best.OrderBy(kv => kv.Value.Key)
                .Select(kv => string.Format("{0,5:F0}m  {1}{2}", kv.Value.Key, kv.Key,
                    kv.Value.Value > 1 ? "  x" + kv.Value.Value : ""))
                .ToList();
        }

        // Every prefab name, plus every location, sorted and written to a file.
        public static int DumpAll()
        {
            var names = GameNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // Creates the config subfolder if it is missing, and each run rewrites the whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(DumpFile));
            File.WriteAllLines(DumpFile, names.ToArray());
            return names.Count;
        }
    }
}
