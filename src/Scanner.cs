/*
 * Finds pinnable things around the player and hands them to the PinStore. Rebuild turns the
 * catalog and the user's ExtraPrefabs into two lookups: one by prefab hash for spawned network
 * objects and one by name for locations. Scan walks the scene's live objects and then the static
 * location list, filters them by height, distance and builder, and passes each match to Found.
 * Found records the match and adds a pin when no pin of that category is nearby. RemoveDepleted
 * then compares stored pins with what this scan recorded and drops pins that went unseen several
 * scans in a row.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace MireNex
{
    public sealed class Scanner
    {
        /// <summary>
        /// Objects above this height are skipped, and the whole scan is skipped while the player is
        /// above it.
        /// </summary>
        private const float DungeonHeight = 1000f;
        /// <summary>
        /// Number of consecutive scans a depletable pin must go unseen before removal, so a single
        /// missed scan does not delete it.
        /// </summary>
        private const int MissesBeforeRemoval = 3;

        private readonly ManualLogSource _log;
        private readonly Settings _settings;
        private readonly PinStore _store;

        // Which categories a ZDO with this prefab hash belongs to. Built from the configured name lists only.
        private readonly Dictionary<int, PinCategory> _byPrefabHash = new Dictionary<int, PinCategory>();

        // Which categories a location with this prefab name belongs to.
        private readonly Dictionary<string, PinCategory> _byLocationName = new Dictionary<string, PinCategory>(StringComparer.OrdinalIgnoreCase);

        // Everything seen in the most recent scan, for depletion checks.
        private readonly Dictionary<string, List<Vector3>> _foundThisScan = new Dictionary<string, List<Vector3>>();

        /// <summary>
        /// Rebuild runs here, so the lookups are ready before the first Scan.
        /// </summary>
        public Scanner(ManualLogSource log, Settings settings, PinStore store)
        {
            _log = log;
            _settings = settings;
            _store = store;
            Rebuild();
        }

        private static Dictionary<ZDO, ZNetView> Instances(ZNetScene scene)
        {
            // Reads the scene's non-public instance table by reflection. A value that is not this
            // dictionary type yields an empty one, so Scan finds nothing instead of failing.
            return InstancesField.GetValue(scene) as Dictionary<ZDO, ZNetView> ?? new Dictionary<ZDO, ZNetView>();
        }

        // Every (name, category) pair from the catalog plus anything extra the user configured.
        public IEnumerable<KeyValuePair<string, PinCategory>> AllNames()
        {
            // Lazy enumeration. ParseExtraPrefabs runs again on every pass, so bad entries are
            // warned about on each Rebuild.
            foreach (PinCategory category in PinCatalog.All)
            {
                foreach (string name in category.Names)
                {
                    yield return new KeyValuePair<string, PinCategory>(name, category);
                }
            }

            foreach (KeyValuePair<PinCategory, string> extra in _settings.ParseExtraPrefabs(_log))
            {
                yield return new KeyValuePair<string, PinCategory>(extra.Value, extra.Key);
            }
        }

        public void Rebuild()
        {
            // Later pairs overwrite earlier ones, so a name listed twice ends up in the category
            // enumerated last, and user extras come last.
            _byPrefabHash.Clear();
            _byLocationName.Clear();

            foreach (KeyValuePair<string, PinCategory> pair in AllNames())
            {
                // A config string cannot say whether it names a location or a prefab, so extras go
                // into both lookups. Catalog names go only where their category's Kind puts them.
                if (pair.Value.Kind == MatchKind.Location || IsExtra(pair))
                {
                    _byLocationName[pair.Key] = pair.Value;
                }

                if (pair.Value.Kind == MatchKind.Prefab || IsExtra(pair))
                {
                    // Keyed by the same stable hash that ZDO.GetPrefab returns, so matching needs
                    // no name lookup per object.
                    _byPrefabHash[pair.Key.GetStableHashCode()] = pair.Value;
                }
            }
        }

        private static bool IsExtra(KeyValuePair<string, PinCategory> pair)
        {
            // A pair counts as extra when its name is missing from its own category's Names array.
            // The comparison is case-sensitive.
            return Array.IndexOf(pair.Value.Names, pair.Key) < 0;
        }

        public void Scan(Vector3 playerPos)
        {
            if (!_store.IsReady || ZNetScene.instance == null)
            {
                return;
            }

            if (playerPos.y > DungeonHeight)
            {
                return;
            }

            float radius = _settings.ScanRadius.Value;
            // Lists are emptied rather than discarded, so a category found in an earlier scan
            // keeps an empty list when nothing turns up now.
            foreach (List<Vector3> list in _foundThisScan.Values)
            {
                list.Clear();
            }

            foreach (KeyValuePair<ZDO, ZNetView> pair in Instances(ZNetScene.instance))
            {
                ZDO zdo = pair.Key;
                ZNetView view = pair.Value;
                if (zdo == null || view == null)
                {
                    continue;
                }

                PinCategory category;
                if (!_byPrefabHash.TryGetValue(zdo.GetPrefab(), out category))
                {
                    continue;
                }

                Vector3 worldPos = view.transform.position;
                if (worldPos.y > DungeonHeight)
                {
                    continue;
                }

                // Distance is measured in the XZ plane only, so height differences within range do
                // not matter.
                if (Utils.DistanceXZ(worldPos, playerPos) > radius)
                {
                    continue;
                }

                if (!category.IncludePlayerBuilt)
                {
                    // For categories that exclude player-built objects, a Piece with a nonzero
                    // creator is skipped. Objects without a Piece always count.
                    var piece = view.GetComponent<Piece>();
                    if (piece != null && piece.GetCreator() != 0L)
                    {
                        continue;
                    }
                }

                Found(category, worldPos);
            }

            // Locations.
            var locations = AllLocationsField != null ? AllLocationsField.GetValue(null) as List<Location> : null;
            // If the static location field is missing or is not a list, the location pass is
            // skipped.
            if (locations != null)
            {
                foreach (Location location in locations)
                {
                    if (location == null)
                    {
                        continue;
                    }

                    Vector3 worldPos = location.transform.position;
                    if (worldPos.y > DungeonHeight || Utils.DistanceXZ(worldPos, playerPos) > radius)
                    {
                        continue;
                    }

                    PinCategory category;
                    // The name lookup ignores case, unlike IsExtra.
                    if (_byLocationName.TryGetValue(Utils.GetPrefabName(location.gameObject), out category))
                    {
                        Found(category, worldPos);
                    }
                }
            }

            if (_settings.RemoveDepletedPins.Value)
            {
                // Runs after both passes, because it relies on the complete set of finds from this
                // scan.
                RemoveDepleted(playerPos, radius);
            }
        }

        /// <summary>
        /// Every match is recorded, even for disabled categories or places that already have a pin,
        /// so the depletion check can still see it. A pin is added only when the category is
        /// enabled and no pin of it is nearby.
        /// </summary>
        private void Found(PinCategory category, Vector3 pos)
        {
            List<Vector3> list;
            if (!_foundThisScan.TryGetValue(category.Id, out list))
            {
                _foundThisScan[category.Id] = list = new List<Vector3>();
            }
            list.Add(pos);

            if (_settings.IsEnabled(category) && !_store.HasNearby(category, pos))
            {
                _store.Add(category, pos);
            }
        }

        // A pin whose object has been harvested away. Only checked for pins close enough that their zone is loaded.
        private void RemoveDepleted(Vector3 playerPos, float radius)
        {
            // A radius of 150 gives min(150, 100) × 0.6 = 60 m. A radius of 50 gives 30 m. Only
            // pins well inside the scanned area are judged.
            float checkRadius = Mathf.Min(radius, 100f) * 0.6f;
            // The 5 m floor means a merge distance of 0 still tolerates small position offsets. A
            // merge distance of 30 is used as is.
            float mergeDistance = Mathf.Max(_settings.PinMergeDistance.Value, 5f);

            // Iterates a copy, because Remove changes Records during the loop.
            foreach (PinStore.Record record in new List<PinStore.Record>(_store.Records))
            {
                if (record.Pin == null || record.Dismissed)
                {
                    continue;
                }

                PinCategory category = PinCatalog.Get(record.CategoryId);
                // Only depletable prefab categories qualify. Location pins are never removed here.
                if (category == null || !category.Depletable || category.Kind != MatchKind.Prefab)
                {
                    continue;
                }

                if (Utils.DistanceXZ(record.Position, playerPos) > checkRadius)
                {
                    continue;
                }

                // If the zone is not loaded we cannot tell, so never treat absence as depletion.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(record.Position))
                {
                    continue;
                }

                bool stillThere = false;
                List<Vector3> found;
                if (_foundThisScan.TryGetValue(record.CategoryId, out found))
                {
                    foreach (Vector3 pos in found)
                    {
                        if (Utils.DistanceXZ(pos, record.Position) <= mergeDistance)
                        {
                            stillThere = true;
                            break;
                        }
                    }
                }

                if (stillThere)
                {
                    // One sighting resets the count, so the misses must be consecutive.
                    record.Misses = 0;
                    continue;
                }

                // With a ScanInterval of 5, a pin missed at t=0, 5 and 10 is removed on the scan
                // at t=10.
                if (++record.Misses >= MissesBeforeRemoval)
                {
                    _log.LogDebug("Removing depleted " + record.CategoryId + " pin at " + record.Position);
                    _store.Remove(record);
                }
            }
        }

        /// <summary>
        /// Both fields are resolved once, when the class is first used.
        /// </summary>
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static readonly FieldInfo AllLocationsField = AccessTools.Field(typeof(Location), "s_allLocations");
    }
}
