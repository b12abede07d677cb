/*
 * Hosts the plugin. On load it builds one Settings object and hands it to the Localizer, PinStore
 * and Scanner, then applies the Harmony patches declared on Commands. Every frame, Update runs
 * Tick. Tick first polls the config file for edits, then tracks the active world and profile: a
 * new key opens the store, Sync waits for a short delay, and only after that do name checks,
 * settings reapplication, timed scans and periodic saves run. Settings events, file reloads and
 * the first Sync all raise one flag, which Tick consumes once per frame. The store is also saved
 * on quit and on destroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MireNex
{
    [BepInPlugin(Guid, Name, Version)]
    public class MireNexPlugin : BaseUnityPlugin
    {
        public const string Guid = "alvadex.autopinner";
        public const string Name = "MireNex";
        public const string Version = "2.0.0";

        /// <summary>
        /// Set in Awake, so it is null until the plugin has loaded.
        /// </summary>
        public static MireNexPlugin Instance { get; private set; }

        public ManualLogSource Log => Logger;
        public Settings Settings { get; private set; }
        public PinStore Store { get; private set; }
        public Scanner Scanner { get; private set; }

        private Localizer _localizer;
        private Harmony _harmony;
        /// <summary>
        /// Raised by Settings.Changed, by a reload of the file and after the first Sync. Tick
        /// clears it and reapplies everything once, so several changes in one frame cost a single
        /// rebuild.
        /// </summary>
        private bool _settingsChanged;
        /// <summary>
        /// Time.time when the current world key was opened. Sync is held back until LinkDelay
        /// seconds after this.
        /// </summary>
        private float _worldOpenedAt;
        private bool _namesChecked;

        private float _nextScan;
        private float _nextSave;
        private float _nextConfigCheck;
        /// <summary>
        /// UTC write time of the config file at the last check, or DateTime.MinValue if the file is
        /// missing or unreadable. Any different value triggers a reload.
        /// </summary>
        private DateTime _configWriteTime;
        /// <summary>
        /// Tick errors are logged at most once per 10 seconds. Exceptions inside that window are
        /// dropped without a log line.
        /// </summary>
        private float _nextErrorLog;

        /// <summary>
        /// A world opened at t=100 starts calling Sync from t=105 and schedules its first scan for
        /// t=106.
        /// </summary>
        private const float LinkDelay = 5f;
        private const float SaveEvery = 60f;
        private const float ConfigFileCheckEvery = 3f;

        private void Awake()
        {
            Instance = this;

            // Store and Scanner receive Settings in their constructors, and the Scanner
            // constructor already calls Rebuild, which reads ExtraPrefabs, so Settings must exist
            // first.
            Settings = new Settings(Config, Logger);
            _localizer = new Localizer(Logger);
            Store = new PinStore(Logger, Settings, _localizer);
            Scanner = new Scanner(Logger, Settings, Store);

            // The handler only sets a flag. The real work happens later in Tick.
            Settings.Changed += () => _settingsChanged = true;
            // Baseline value, so the first file check does not reload a file that was just read.
            _configWriteTime = ConfigWriteTime();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Commands));

            NoteLegacyFolder();
            Logger.LogInfo(Name + " " + Version + " loaded. Settings: " + Config.ConfigFilePath);
        }

        /// <summary>
        /// An exception abandons the rest of that frame's Tick, and the next frame starts over.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (Time.time < _nextErrorLog)
                {
                    return;
                }

                _nextErrorLog = Time.time + 10f;
                Logger.LogError(e);
            }
        }

        private void Tick()
        {
            WatchConfigFile();

            // Null while no player, map, network or game exists. Leaving a world closes the store
            // once, because Store.Key is null afterwards.
            string key = CurrentWorldKey();
            if (key == null)
            {
                if (Store.Key != null)
                {
                    Store.Close();
                }

                return;
            }

            // A different key means another world or another character. The frame ends after
            // reopening, so the timers start fresh.
            if (key != Store.Key)
            {
                _localizer.Load(Settings.Language.Value);
                Store.Open(key);
                _worldOpenedAt = Time.time;
                _namesChecked = false;
                _nextScan = Time.time + LinkDelay + 1f;
                _nextSave = Time.time + SaveEvery;
                return;
            }

            // Until the store reports ready, nothing else runs. After the delay, Sync is retried
            // every frame, and the flag makes the first ready frame apply the settings.
            if (!Store.IsReady)
            {
                if (Time.time - _worldOpenedAt >= LinkDelay)
                {
                    Store.Sync();
                    _settingsChanged = true;
                }

                return;
            }

            // Runs once per opened world, and only once the scene exists.
            if (!_namesChecked && ZNetScene.instance != null)
            {
                _namesChecked = true;
                if (Settings.CheckNamesOnLoad.Value)
                {
                    NameTools.CheckNames(Scanner, Logger);
                }
            }

            // The order matters: language first, then Rebuild so edited ExtraPrefabs are matched,
            // then existing pins are renamed or re-iconed.
            if (_settingsChanged)
            {
                _settingsChanged = false;
                _localizer.Load(Settings.Language.Value);
                Scanner.Rebuild();
                int updated = Store.RefreshAppearance();
                Logger.LogInfo("Settings applied. Updated the name or icon of " + updated + " pins.");
            }

            if (Time.time >= _nextScan)
            {
                // The next scan is scheduled before scanning, so a throwing scan still waits a
                // full interval. Sync runs even while pinning is disabled.
                _nextScan = Time.time + Settings.ScanInterval.Value;
                Store.Sync();
                if (Settings.Enabled.Value)
                {
                    Scanner.Scan(Player.m_localPlayer.transform.position);
                }
            }

            if (Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveEvery;
                Store.Save();
            }
        }

        public void ScanNow()
        {
            // Zero makes the next ready Tick scan immediately.
            _nextScan = 0f;
        }

        private void OnApplicationQuit()
        {
            // Store is null if Awake failed before creating it.
            if (Store != null)
            {
                Store.Save();
            }
        }

        private void OnDestroy()
        {
            if (Store != null)
            {
                Store.Save();
            }

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        // The key combines the host's world id and the local profile id.
        private static string CurrentWorldKey()
        {
            // Any missing piece makes the key null, which Tick treats as being outside a world.
            if (Player.m_localPlayer == null || Minimap.instance == null || ZNet.instance == null || Game.instance == null)
            {
                return null;
            }

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null)
            {
                return null;
            }

            // A world id 123 and a player id 456 give the key "123_456".
            return ZNet.instance.GetWorldUID() + "_" + profile.GetPlayerID();
        }

        // Reload the file when it changes, for example after editing it by hand.
        private void WatchConfigFile()
        {
            // The file is polled every 3 seconds rather than every frame.
            if (Time.time < _nextConfigCheck)
            {
                return;
            }

            _nextConfigCheck = Time.time + ConfigFileCheckEvery;
            DateTime current = ConfigWriteTime();
            if (current == _configWriteTime)
            {
                return;
            }

            // The new time is stored before reloading, so a file that fails to reload is not
            // retried until it changes again.
            _configWriteTime = current;
            try
            {
                Config.Reload();
                // Read again after the reload, so the next check compares against the file as it
                // is now.
                _configWriteTime = ConfigWriteTime();
                _settingsChanged = true;
                Logger.LogInfo("Settings file changed on disk, reloaded.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not reload settings: " + e.Message);
            }
        }

        private DateTime ConfigWriteTime()
        {
            try
            {
                // A missing or unreadable file gives MinValue, so a file that stays missing never
                // counts as changed.
                return System.IO.File.Exists(Config.ConfigFilePath)
                    ? System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath)
                    : DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private void NoteLegacyFolder()
        {
            // Only logs a warning. Nothing is moved or deleted.
            string oldFolder = System.IO.Path.Combine(Paths.ConfigPath, "MireNexFiles");
            if (!System.IO.Directory.Exists(oldFolder))
            {
                return;
            }

            Logger.LogWarning("Found the v1 folder " + oldFolder + ". v2 no longer uses it: all settings are in " +
                System.IO.Path.GetFileName(Config.ConfigFilePath) + ". v1 pins are taken over the first time you load each world. " +
                "Custom translations go in " + Localizer.TranslationsFolder + ". You can delete the old folder once you have loaded your worlds.");
        }
    }
}
