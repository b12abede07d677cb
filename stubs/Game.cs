/*
 * Stand-in for the game's own types, which are not rebuilt here: the minimap and its pins, the
 * local player and profile, the network scene with its spawned objects, locations and zones, the
 * console, and the small helpers the plugin calls. Only called members, plus what the example and
 * the tests need to build a world and drive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private readonly List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    // What the player does on the map: deletes the pin nearest to a point within a radius.
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData nearest = m_pins.Where(p => Utils.DistanceXZ(p.m_pos, pos) <= radius)
            .OrderBy(p => Utils.DistanceXZ(p.m_pos, pos)).FirstOrDefault();
        return nearest != null && m_pins.Remove(nearest);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID) { m_playerID = playerID; }

    public long GetPlayerID() { return m_playerID; }
}

public class Game
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile;

    public Game(PlayerProfile profile) { m_playerProfile = profile; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public class ZNet
{
    public static ZNet instance;
    private readonly long m_worldUID;

    public ZNet(long worldUID) { m_worldUID = worldUID; }

    public long GetWorldUID() { return m_worldUID; }
}

public class ZDO
{
    private readonly int m_prefab;

    public ZDO(int prefab) { m_prefab = prefab; }

    public int GetPrefab() { return m_prefab; }
}

public class ZNetView : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() { return m_creator; }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    private void Awake() { s_allLocations.Add(this); }

    private void OnDestroy() { s_allLocations.Remove(this); }
}

public class ZNetScene
{
    public static ZNetScene instance;

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<string> m_prefabNames = new List<string>();

    public List<string> GetPrefabNames() { return m_prefabNames; }

    // Places an object of a prefab in the world; a creator id marks it as built by a player.
    public GameObject Spawn(string prefabName, Vector3 pos, long creator = 0L)
    {
        var go = new GameObject(prefabName + "(Clone)");
        go.transform.position = pos;
        if (creator != 0L) go.AddComponent<Piece>().m_creator = creator;
        m_instances[new ZDO(prefabName.GetStableHashCode())] = go.AddComponent<ZNetView>();
        if (!m_prefabNames.Contains(prefabName)) m_prefabNames.Add(prefabName);
        return go;
    }

    public void Destroy(GameObject go)
    {
        foreach (ZDO zdo in m_instances.Where(p => p.Value.gameObject == go).Select(p => p.Key).ToList()) m_instances.Remove(zdo);
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public string m_prefabName;
        public string m_name;
    }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    // How many 64 m zones around the player's own zone are loaded.
    public int m_activeArea = 2;

    public bool IsZoneLoaded(Vector3 point)
    {
        if (Player.m_localPlayer == null) return false;
        Vector3 p = Player.m_localPlayer.transform.position;
        return Math.Abs(Zone(point.x) - Zone(p.x)) <= m_activeArea && Math.Abs(Zone(point.z) - Zone(p.z)) <= m_activeArea;
    }

    private static int Zone(float v) { return (int)Math.Floor((v + 32f) / 64f); }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;

        public ConsoleEventArgs(string line, Terminal context)
        {
            m_args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public Terminal Context { get; }
        public int Length { get { return m_args.Length; } }
        public string this[int i] { get { return m_args[i]; } }
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    // The game sets up its console commands here; plugins add theirs after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    public void AddString(string text) { Console.WriteLine(text); }

    // Runs a line typed into the console.
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        ConsoleCommand command;
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}
