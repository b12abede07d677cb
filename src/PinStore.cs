/*
 * Keeps, for one store key at a time, a list of records (category, position, and whether the
 * player dismissed it) and keeps that list in step with the map's pins. Open loads the key's .pins
 * file or, when there is none, adopts entries from the older shared pin list. The first Sync with
 * a map present links records to map pins by position, and Add does nothing until that has
 * happened. Later Syncs turn records whose pin has gone from the map into dismissed tombstones,
 * which HasNearby still counts so the spot is not pinned again. Every change sets a dirty flag,
 * and Save rewrites the whole file only when the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace MireNex
{
    // Where the pins live: one file per store key.
    //
    // Every line carries its own position, so the store works out which of the map pins
    // are ours by matching position.
    //
    // A pin you have discovered and dismissed is remembered as a tombstone rather than
    // forgotten, so it never comes back as "new" again (issue #18).
    //
    // v1 pins that are still on the map are adopted rather than thrown away.
    public sealed class PinStore
    {
        /// <summary>
        /// Each key gets a file here named after the key plus ".pins".
        /// </summary>
        public static readonly string PinsFolder = Path.Combine(Paths.ConfigPath, "MireNex" + Path.DirectorySeparatorChar + "pins");
        /// <summary>
        /// The older shared list; it is read only when a key has no file of its own.
        /// </summary>
        private static readonly string LegacyPinsFile = Path.Combine(Paths.ConfigPath, "MireNexFiles" + Path.DirectorySeparatorChar + "Pins.txt");
        /// <summary>
        /// Reflection handle on the map's private pin list, read by AllMapPins.
        /// </summary>
        private static readonly FieldInfo MapPinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        // How far, on each of x and z, a map pin may lie from a record and still be its pin.
        private const float LinkTolerance = 0.5f;

        // The smallest radius within which a second pin of the same category is refused.
        private const float MinSameSpotDistance = 2f;

        /// <summary>
        /// One stored pin, in one of three states: live with Pin set; dismissed with Pin null and a
        /// timestamp; or loaded but not yet linked (Pin null, Dismissed false) until the first
        /// Sync.
        /// </summary>
        public sealed class Record
        {
            public string CategoryId;
            public Vector3 Position;
            public bool Dismissed;
            public long DismissedAt;  // ticks, UTC; used to undo the right one first
            public Minimap.PinData Pin;       // the pin currently on screen; null once dismissed
            public bool Legacy;               // adopted from v1 and not yet matched to a map pin
            public int Misses;
        }

        private readonly ManualLogSource _log;
        private readonly Settings _settings;
        private readonly Localizer _localizer;
        private readonly List<Record> _records = new List<Record>();
        private string _file;
        /// <summary>
        /// Set by every change; Save does nothing while it is false and clears it only after the
        /// file has been written.
        /// </summary>
        private bool _dirty;
        private bool _linked;  // became true after the first sweep

        /// <summary>
        /// Null while no list is open, and Sync ignores calls until it is set again.
        /// </summary>
        public string Key { get; private set; }
        public IList<Record> Records { get { return _records; } }

        public PinStore(ManualLogSource log, Settings settings, Localizer localizer)
        {
            _log = log;
            _settings = settings;
            _localizer = localizer;
        }

        /// <summary>
        /// Null when no map exists yet, and Sync treats that as nothing to do for now.
        /// </summary>
        public static List<Minimap.PinData> AllMapPins()
        {
            if (Minimap.instance == null)
            {
                return null;
            }
            return MapPinsField.GetValue(Minimap.instance) as List<Minimap.PinData>;
        }

        /// <summary>
        /// Saves the previous key first, because its records are cleared right after; _linked is
        /// reset so the next Sync links the new records. For example, key "abc" uses pins/abc.pins.
        /// </summary>
        public void Open(string key)
        {
            Save();
            _records.Clear();
            _linked = false;
            Key = key;
            Directory.CreateDirectory(PinsFolder);
            _file = Path.Combine(PinsFolder, key + ".pins");
            // The older list is adopted only for a key with no file; the first Sync then sets the
            // dirty flag, so the next Save creates the file and later opens skip adoption.
            if (File.Exists(_file))
            {
                Load();
            }
            else
            {
                AdoptLegacyPins();
            }
            _log.LogInfo("Pin list for this world and character: " + _file + " (" + _records.Count + " entries)");
        }

        /// <summary>
        /// Saves before clearing, so records changed since the last save are written before they
        /// are dropped.
        /// </summary>
        public void Close()
        {
            Save();
            _records.Clear();
            Key = null;
            _file = null;
            _linked = false;
        }

        /// <summary>
        /// Writes one line per record with invariant culture and one decimal, for example
        /// COPPER|12.3|30.0|-45.6|pin|0, or "dismissed" plus the tick count for a tombstone.
        /// </summary>
        public void Save()
        {
            if (!_dirty || _file == null)
            {
                return;
            }
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# MireNex v2 pin list. One line per pin: CATEGORY|x|y|z|state|deletedAtTicks");
                foreach (var r in _records)
                {
                    sb.AppendLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}|{1:F1}|{2:F1}|{3:F1}|{4}|{5}",
                        r.CategoryId, r.Position.x, r.Position.y, r.Position.z,
                        r.Dismissed ? "dismissed" : "pin", r.DismissedAt));
                }
                // Written whole and swapped in, so a crash mid-write cannot leave
                // half a file.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Move throws if the target exists, so the old file is deleted first.
                if (File.Exists(_file))
                {
                    File.Delete(_file);
                }
                File.Move(tmp, _file);
                // Reached only if the write and move succeed; after an exception the flag stays
                // set, so the next Save tries again.
                _dirty = false;
            }
            catch (Exception e)
            {
                _log.LogWarning("Could not save pins: " + e.Message);
            }
        }

        /// <summary>
        /// Skips blank lines, lines starting with #, lines with fewer than four fields and lines
        /// whose coordinates don't parse. State and timestamp are optional, so a line with only
        /// CATEGORY|x|y|z loads as a live record with DismissedAt 0.
        /// </summary>
        private void Load()
        {
            try
            {
                foreach (var raw in File.ReadAllLines(_file))
                {
                    if (raw.Length == 0 || raw[0] == '#')
                    {
                        continue;
                    }
                    var f = raw.Split('|');
                    if (f.Length < 4)
                    {
                        continue;
                    }
                    float x, y, z;
                    if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                        !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                        !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        continue;
                    }
                    // The id is trimmed and upper-cased but not checked against PinCatalog;
                    // unknown ids stay in the list until RemoveDisabled drops them.
                    _records.Add(new Record
                    {
                        CategoryId = f[0].Trim().ToUpperInvariant(),
                        Position = new Vector3(x, y, z),
                        Dismissed = f.Length > 4 && f[4].Trim() == "dismissed",
                        DismissedAt = f.Length > 5 ? ParseLong(f[5]) : 0,
                    });
                }
            }
            catch (Exception e)
            {
                // A failure partway keeps the records already read.
                _log.LogWarning("Could not read " + _file + ": " + e.Message);
            }
        }

        /// <summary>
        /// Older lines are x|y|z|CATEGORY with exactly four fields, and the category must be known
        /// to PinCatalog in any case. The catalog's own Id is stored, and with no state field each
        /// adopted record starts live and flagged Legacy.
        /// </summary>
        private void AdoptLegacyPins()
        {
            if (!File.Exists(LegacyPinsFile))
            {
                return;
            }
            try
            {
                foreach (var raw in File.ReadAllLines(LegacyPinsFile))
                {
                    var f = raw.Split('|');
                    if (f.Length != 4)
                    {
                        continue;
                    }
                    float x, y, z;
                    if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                        !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                        !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        continue;
                    }
                    var cat = PinCatalog.Get(f[3].Trim());
                    if (cat == null)
                    {
                        continue;
                    }
                    _records.Add(new Record
                    {
                        CategoryId = cat.Id,
                        Position = new Vector3(x, y, z),
                        Legacy = true,
                    });
                }
                // Open cleared _records just before, so this count is the number of entries
                // adopted.
                _log.LogInfo("Found " + _records.Count + " pins from v1. Any that are on this world's map will be managed by v2.");
            }
            catch (Exception e)
            {
                _log.LogWarning("Could not read the v1 pin list: " + e.Message);
            }
        }

        // ----------------------------------------------------------------------
        // Keeping the store and the map in step

        // The first sweep after opening links each record to the map pin at its position.
        // A record with no pin there is dropped if it came from v1, and dismissed otherwise.
        // Later sweeps dismiss every record whose pin is no longer on the map.
        public void Sync()
        {
            var pins = AllMapPins();
            if (pins == null || Key == null)
            {
                return;
            }

            if (!_linked)
            {
                // Runs backwards because legacy records are removed by index inside the loop.
                for (int i = _records.Count - 1; i >= 0; i--)
                {
                    var r = _records[i];
                    // Tombstones have no pin to find and are left unchanged.
                    if (r.Dismissed)
                    {
                        continue;
                    }
                    r.Pin = FindMapPin(pins, r.Position);
                    if (r.Pin == null)
                    {
                        if (r.Legacy)
                        {
                            _records.RemoveAt(i);  // v1 already had the user's dismissals
                        }
                        else
                        {
                            Dismiss(r);
                        }
                    }
                    // Whatever survives this pass is treated like any other record from now on.
                    r.Legacy = false;
                }
                _linked = true;
                // Dirty even when nothing changed, so the next Save writes the file.
                _dirty = true;
                // The vanish check starts on the next call, once every record has had its chance
                // to link.
                return;
            }

            // A set makes each membership test cheap instead of a scan of the whole pin list per
            // record.
            var present = new HashSet<Minimap.PinData>(pins);
            foreach (var r in _records)
            {
                // Only linked records are checked; when a pin has left the map's list, its record
                // becomes a tombstone.
                if (r.Pin != null && !present.Contains(r.Pin))
                {
                    Dismiss(r);
                }
            }
        }

        // True once the first sweep has happened.
        public bool IsReady { get { return _linked; } }

        // The first saved map pin within the tolerance of the position, or null.
        private static Minimap.PinData FindMapPin(List<Minimap.PinData> pins, Vector3 pos)
        {
            // Pins with m_save false are skipped. Only x and z are compared, each within 0.5, so a
            // record at (10.0, 5, 20.0) links to a pin at (10.4, 80, 19.6) but not to one at
            // (10.6, 5, 20.0). The first pin that fits wins.
            foreach (var pin in pins)
            {
                if (!pin.m_save)
                {
                    continue;
                }
                if (Mathf.Abs(pin.m_pos.x - pos.x) <= LinkTolerance && Mathf.Abs(pin.m_pos.z - pos.z) <= LinkTolerance)
                {
                    return pin;
                }
            }
            return null;
        }

        // ----------------------------------------------------------------------
        // Adding, removing, undo

        // "There is already one here" is just "there is one of the same category nearby",
        // within PinMergeDistance but never less than 2 m.
        public bool HasNearby(PinCategory category, Vector3 pos)
        {
            // Radius is the setting but never below 2, so a setting of 0.5 gives 2 and 10 gives
            // 10. Distance is measured in the XZ plane with a strict less-than. Tombstones count
            // too, which is what keeps a dismissed spot from being pinned again.
            float radius = Mathf.Max(_settings.PinMergeDistance.Value, MinSameSpotDistance);
            foreach (var r in _records)
            {
                if (r.CategoryId == category.Id && Utils.DistanceXZ(r.Position, pos) < radius)
                {
                    return true;
                }
            }
            return false;
        }

        public void Add(PinCategory category, Vector3 pos)
        {
            // Adds nothing until the first Sync has linked the existing records, and nothing
            // without a map.
            if (Minimap.instance == null || !_linked)
            {
                return;
            }
            // Rounded to one decimal, the precision Save writes, so the stored position survives a
            // save and reload unchanged.
            pos = new Vector3(Round(pos.x), Round(pos.y), Round(pos.z));
            var type = _settings.IconFor(category);
            // The returned pin is kept on the record so later Syncs can tell when it leaves the
            // map.
            var pin = GameApi.AddPin(pos, type, LabelFor(category), true, false);
            _records.Add(new Record { CategoryId = category.Id, Position = pos, Pin = pin });
            _dirty = true;
        }

        // A record being removed for a reason other than the user dismissing it: its category
        // turned off, or cleanup said so.
        public void Remove(Record r)
        {
            // Unlike Dismiss, this leaves no tombstone, so a later scan may pin the spot again.
            if (r.Pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(r.Pin);
            }
            _records.Remove(r);
            _dirty = true;
        }

        /// <summary>
        /// Deletes every record, tombstones included, but counts only those that had a pin on the
        /// map. The loop walks a copy because Remove changes _records.
        /// </summary>
        public int RemoveAll()
        {
            int removed = 0;
            foreach (var r in new List<Record>(_records))
            {
                if (r.Pin != null)
                {
                    removed++;
                }
                Remove(r);
            }
            return removed;
        }

        /// <summary>
        /// Drops records whose category is disabled or missing from PinCatalog, tombstones
        /// included; the count covers only pins that were on the map.
        /// </summary>
        public int RemoveDisabled()
        {
            int removed = 0;
            foreach (var r in new List<Record>(_records))
            {
                var cat = PinCatalog.Get(r.CategoryId);
                if (cat != null && _settings.IsEnabled(cat))
                {
                    continue;
                }
                if (r.Pin != null)
                {
                    removed++;
                }
                Remove(r);
            }
            return removed;
        }

        // Tombstones are kept rather than deleted when a pin is removed, so a re-scan
        // never brings one back (issue #18).
        private void Dismiss(Record r)
        {
            // Pin is cleared so later Syncs skip the record; the UTC timestamp sets its place in
            // Undelete's order.
            r.Pin = null;
            r.Dismissed = true;
            r.DismissedAt = DateTime.UtcNow.Ticks;
            _dirty = true;
        }

        /// <summary>
        /// A blank or unparsable value gives 0, which sorts as the oldest in Undelete.
        /// </summary>
        private static long ParseLong(string s)
        {
            long v;
            return long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // Makes hidden pins eligible for scanning again: the whole list, or only those
        // within `radius` of `near` in the XZ plane. Returns how many were removed.
        public int ForgetDismissed(Vector3? near = null, float radius = 0f)
        {
            // With near null every tombstone goes. Otherwise the distance is compared with
            // less-or-equal, so passing a position with the default radius of 0 removes only
            // tombstones at exactly that XZ spot.
            int removed = _records.RemoveAll(r => r.Dismissed
                && (near == null || Utils.DistanceXZ(r.Position, near.Value) <= radius));
            if (removed > 0)
            {
                _dirty = true;
            }
            return removed;
        }

        // Relabels and repins everything that is on screen, and nothing else, so pins
        // already on the map pick up the current label and icon. A pin is rebuilt with
        // RemovePin/AddPin and keeps its checked state.
        public int RefreshAppearance()
        {
            if (Minimap.instance == null)
            {
                return 0;
            }
            int changed = 0;
            foreach (var r in _records)
            {
                if (r.Pin == null)
                {
                    continue;
                }
                var cat = PinCatalog.Get(r.CategoryId);
                if (cat == null)
                {
                    continue;
                }
                var label = LabelFor(cat);
                var type = _settings.IconFor(cat);
                // A pin whose label and icon already match is skipped and not counted.
                if (r.Pin.m_name == label && r.Pin.m_type == type)
                {
                    continue;
                }
                // Read before the removal so the rebuilt pin keeps the player's checked mark.
                bool wasChecked = r.Pin.m_checked;
                Minimap.instance.RemovePin(r.Pin);
                // The position comes from the old pin object rather than from the record, so the
                // new pin lands exactly where the old one was.
                r.Pin = GameApi.AddPin(r.Pin.m_pos, type, label, true, wasChecked);
                changed++;
            }
            return changed;
        }

        // A label set for the category in the settings wins; otherwise the localized default.
        public string LabelFor(PinCategory category)
        {
            return _settings.CustomLabel(category) ?? _localizer.Label(category.Id);
        }

        /// <summary>
        /// One decimal place, for example 12.36 becomes 12.4 and -3.04 becomes -3.0.
        /// </summary>
        private static float Round(float v)
        {
            return Mathf.Round(v * 10f) / 10f;
        }

        // Forgets up to `count` of the most recently dismissed pins, so the next scan
        // can pin them again. Returns how many were forgotten.
        public int Undelete(int count)
        {
            // Newest DismissedAt first, and a negative count counts as 0. For tombstones at ticks
            // 5, 9 and 7, a count of 2 removes those at 9 and 7. The sort is stable, so ties such
            // as 0 from older lines keep their list order.
            var last = _records
                .Where(r => r.Dismissed)
                .OrderByDescending(r => r.DismissedAt)
                .Take(Math.Max(count, 0))
                .ToList();

            foreach (var r in last)
            {
                _records.Remove(r);
            }
            // The dirty flag is set only when something was removed, so a call that finds no
            // tombstones does not trigger a rewrite.
            if (last.Count > 0)
            {
                _dirty = true;
            }
            return last.Count;
        }
    }
}
