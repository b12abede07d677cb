// The start: does the part of the game and BepInEx that loads the plugin, in a stand-in world read
// from a text file, then reads typed lines (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using MireNex;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads as one and a half whatever the machine's
    /// locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // The game keeps the character's saved map pins; here one file in the run folder does, a line a pin: X Y Z TYPE NAME.
    const string MapFile = "map_pins.txt";

    static void Main(string[] args)
    {
        // Must be set before the plugin is added, because BaseUnityPlugin's constructor builds the
        // .cfg path from it; a relative folder is made absolute against the working directory.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("BepInEx", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Minimap.instance = new Minimap();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        Player player = null;
        var objects = new System.Collections.Generic.List<GameObject>();
        // Words are split on spaces, and blank lines and lines starting with # are skipped. The
        // first word picks the kind of line, and an unknown word is ignored. For example "object
        // rock4_copper 20 30 10" spawns a prefab at (20, 30, 10) with creator 0, so it gets no
        // Piece.
        foreach (string[] w in File.ReadAllLines(args[0]).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length > 0 && w[0][0] != '#'))
        {
            switch (w[0])
            {
                case "world": ZNet.instance = new ZNet(long.Parse(w[1])); break;
                case "player":
                    Game.instance = new Game(new PlayerProfile(long.Parse(w[1])));
                    player = new GameObject("Player").AddComponent<Player>();
                    player.transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                    break;
                case "object": objects.Add(ZNetScene.instance.Spawn(w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])), w.Length > 5 ? long.Parse(w[5]) : 0L)); break;
                case "location":
                    // The "(Clone)" suffix lets Utils.GetPrefabName give back the bare name. Each
                    // location is also listed in ZoneSystem.m_locations under that same name.
                    new GameObject(w[1] + "(Clone)").AddComponent<Location>().transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                    ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = w[1], m_name = w[1] });
                    break;
                case "language": PlayerPrefs.SetString("language", w[1]); break;
            }
        }
        Player.m_localPlayer = player;
        // Each line is split into at most five parts, so a pin name may hold spaces; lines with
        // fewer than five parts are skipped.
        if (File.Exists(MapFile))
            foreach (string[] p in File.ReadAllLines(MapFile).Select(l => l.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length == 5))
                Minimap.instance.AddPin(new Vector3(F(p[0]), F(p[1]), F(p[2])), (Minimap.PinType)int.Parse(p[3]), p[4], true, false);

        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<MireNexPlugin>();
        Terminal.InitTerminal();
        var terminal = new Terminal();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            switch (w[0])
            {
                case "wait":
                    // Advances game time in 0.1 s steps and sends Update to the host at each step,
                    // so "wait 1" runs about ten frames.
                    for (float end = Time.time + F(w[1]); Time.time < end; Time.time += 0.1f) host.SendMessage("Update");
                    break;
                case "move": player.transform.position = new Vector3(F(w[1]), F(w[2]), F(w[3])); break;
                case "take":
                    var at = new Vector3(F(w[1]), 0f, F(w[2]));
                    // Removes the tracked object nearest the point on the ground plane, whatever
                    // its height; with no objects left, First throws.
                    GameObject taken = objects.OrderBy(o => Utils.DistanceXZ(o.transform.position, at)).First();
                    objects.Remove(taken);
                    ZNetScene.instance.Destroy(taken);
                    break;
                // A radius of float.MaxValue makes this delete the nearest pin at any distance.
                case "unpin": Minimap.instance.RemovePin(new Vector3(F(w[1]), 0f, F(w[2])), float.MaxValue); break;
                case "pins":
                    foreach (Minimap.PinData p in PinStore.AllMapPins()) Console.WriteLine(p.m_name + "  " + p.m_type + "  " + p.m_pos);
                    break;
                // Clears the local player, then runs one frame, so the plugin sees the player
                // gone.
                case "leave": Player.m_localPlayer = null; host.SendMessage("Update"); break;
                case "enter": Player.m_localPlayer = player; host.SendMessage("Update"); break;
                case "quit":
                    // Sends the quit and destroy messages before the pin file is written, then
                    // saves in the same X Y Z TYPE NAME form that is read at start, with invariant
                    // number formatting.
                    host.SendMessage("OnApplicationQuit");
                    host.SendMessage("OnDestroy");
                    File.WriteAllLines(MapFile, PinStore.AllMapPins().Where(p => p.m_save).Select(p => FormattableString.Invariant($"{p.m_pos.x} {p.m_pos.y} {p.m_pos.z} {(int)p.m_type} {p.m_name}")));
                    return;
                default: terminal.TryRunCommand(line); break;
            }
        }
    }
}
