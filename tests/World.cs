// Test helper: does the part of BepInEx and the game for one test, as the example does: a fresh
// config folder, a stand-in world with its own id, the plugin on a GameObject, frames and console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using MireNex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class World : IDisposable
{
    // The plugin reads Paths.ConfigPath into static fields once, so one folder serves the whole run.
    public static readonly string Config = Path.Combine(Path.GetTempPath(), "MireNexTests" + Environment.ProcessId);
    public static string CfgFile => Path.Combine(Config, MireNexPlugin.Guid + ".cfg");
    public static string PinsFile(long worldId) => Path.Combine(PinStore.PinsFolder, worldId + "_7.pins");
    private static long _nextWorld = 1;

    [ModuleInitializer]
    internal static void SetConfigPath() { Paths.ConfigPath = Config; }

    public readonly long Id = _nextWorld++;
    public readonly GameObject Host = new GameObject("BepInEx_Manager");
    public readonly Player Player = new GameObject("Player").AddComponent<Player>();
    public MireNexPlugin Plugin;
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public World()
    {
        if (Directory.Exists(Config)) Directory.Delete(Config, true);
        Directory.CreateDirectory(Config);
        PlayerPrefs.SetString("language", "English");
        Minimap.instance = new Minimap();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        ZNet.instance = new ZNet(Id);
        Game.instance = new Game(new PlayerProfile(7));
        Player.transform.position = new Vector3(0f, 30f, 0f);
        Player.m_localPlayer = Player;
        Console.SetOut(_out);
    }

    public string Log => _out.ToString();
    public PinStore Store => Plugin.Store;
    public Settings Settings => Plugin.Settings;
    public List<string> Pins => PinStore.AllMapPins().Select(p => p.m_name + "@" + p.m_pos.x + "," + p.m_pos.z).OrderBy(s => s).ToList();

    // Awake, then the game's console setup, which the plugin patches to add its command.
    public World Load()
    {
        Plugin = Host.AddComponent<MireNexPlugin>();
        Terminal.InitTerminal();
        return this;
    }

    public GameObject Spawn(string prefab, float x, float z, long creator = 0L, float y = 30f)
    {
        return ZNetScene.instance.Spawn(prefab, new Vector3(x, y, z), creator);
    }

    public GameObject Place(string location, float x, float z)
    {
        GameObject go = new GameObject(location + "(Clone)");
        go.AddComponent<Location>().transform.position = new Vector3(x, 30f, z);
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = location, m_name = location });
        return go;
    }

    public void Wait(float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; Time.time += 0.1f) Host.SendMessage("Update");
    }

    public void Leave() { Player.m_localPlayer = null; Host.SendMessage("Update"); }
    public void Enter() { Player.m_localPlayer = Player; Host.SendMessage("Update"); }

    // What the console prints for one typed line.
    public string Run(string line)
    {
        int from = Log.Length;
        new Terminal().TryRunCommand(line);
        return Log.Substring(from);
    }

    public void Dispose()
    {
        Host.SendMessage("OnDestroy");
        foreach (Location l in ((List<Location>)AccessTools.Field(typeof(Location), "s_allLocations").GetValue(null)).ToList()) l.gameObject.SendMessage("OnDestroy");
        Player.m_localPlayer = null;
        Console.SetOut(_console);
    }
}
