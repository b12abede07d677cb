/*
 * A Harmony postfix on terminal setup builds the console command by reflection, and each
 * subcommand is routed to the plugin singleton's store, scanner and name tools. Register finds a
 * constructor whose first three parameters fit, fills any later ones through GameApi.DefaultFor
 * and invokes it. Run reads the subcommand, lowercased and defaulting to help, and writes its
 * results back to the terminal it was called from. Subcommands that change dismissed or deleted
 * pins then call ScanNow. Any failure during registration is caught inside the postfix and logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MireNex
{
    // Registers the 'autopinner' console command.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class Commands
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Register throws MissingMethodException when no constructor fits, and catching it
            // here keeps that exception from leaving the postfix.
            try
            {
                Register();
            }
            catch (Exception e)
            {
                // If the plugin instance is not set yet, the warning is dropped without a trace.
                MireNexPlugin.Instance?.Log.LogWarning("Console commands not available: " + e);
            }
        }

        private const string Help =
            "autopinner names [meters]  - list the real names of everything near you (default 30m)\n" +
            "autopinner check           - check the pin list against this version of the game\n" +
            "autopinner dump            - write every prefab and location name to a file\n" +
            "autopinner clean           - remove this mod's pins for types you switched off\n" +
            "autopinner clear           - remove every pin this mod made in this world (your own pins stay)\n" +
            "autopinner undelete [count] - bring back the last pin(s) you deleted by hand (default 1)\n" +
            "autopinner restore [meters] - bring back all pins you deleted, or only those nearby\n" +
            "autopinner rescan          - scan now";

        // Takes the first constructor of the command class that starts with name, description and handler.
        // Game versions differ in the trailing flags, so those get their defaults instead of pinning one shape.
        private static void Register()
        {
            // Holding Run in a typed ConsoleEvent variable gives an argument whose type matches
            // the third-parameter check below.
            Terminal.ConsoleEvent action = Run;
            foreach (ConstructorInfo c in typeof(Terminal.ConsoleCommand).GetConstructors()
                         .Where(c => c.GetParameters().Length >= 3
                                     && c.GetParameters()[0].ParameterType == typeof(string)
                                     && c.GetParameters()[1].ParameterType == typeof(string)
                                     && c.GetParameters()[2].ParameterType == typeof(Terminal.ConsoleEvent)))
            {
                ParameterInfo[] p = c.GetParameters();
                object[] args = new object[p.Length];
                args[0] = "autopinner";
                args[1] = "Renvatra Auto Pinner tools. Type 'autopinner help'.";
                args[2] = action;
                // Trailing parameters get their declared defaults, or zero, false or null; for
                // example, a six-parameter constructor has indexes 3 to 5 filled this way.
                for (int i = 3; i < p.Length; i++) args[i] = GameApi.DefaultFor(p[i]);
                // The constructed object is not kept; only the call itself is used.
                c.Invoke(args);
                // Only the first qualifying constructor is invoked, in whatever order
                // GetConstructors returns them.
                return;
            }
            // Reached only when no constructor starts with string, string and ConsoleEvent.
            throw new MissingMethodException("Terminal.ConsoleCommand constructor not found");
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            MireNexPlugin p = MireNexPlugin.Instance;
            Terminal term = args.Context;
            // Without the plugin or a calling terminal there is nowhere to send output, so the
            // command does nothing.
            if (p == null || term == null) return;
            // args[0] is the command word itself, so the subcommand is args[1]; with none given,
            // the help text is shown.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "help";

            // This is null outside a loaded world, and only names and the radius form of restore
            // need it.
            Player player = Player.m_localPlayer;
            switch (sub)
            {
                case "names":
                    if (player == null) { term.AddString("Load into a world first."); break; }
                    float meters = 30f;
                    // Invariant culture makes "12.5" parse the same whatever the system locale is; a
                    // value that does not parse keeps the default.
                    if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float given)) meters = given;
                    List<string> found = NameTools.Nearby(player.transform.position, meters);
                    term.AddString("Names within " + meters + "m (" + found.Count + "):");
                    // At most 40 lines go to the terminal; for example, 55 matches show 40 lines
                    // plus "... 15 more", and the full list always goes to the log.
                    foreach (string line in found.Take(40)) term.AddString(line);
                    if (found.Count > 40) term.AddString("... " + (found.Count - 40) + " more in the BepInEx log.");
                    p.Log.LogInfo("[names] within " + meters + "m:\n" + string.Join("\n", found.ToArray()));
                    break;
                case "check":
                {
                    // An empty result also comes back when the game names could not be read at
                    // all, so this message can appear before the game data is loaded.
                    var bad = NameTools.CheckNames(p.Scanner, p.Log);
                    term.AddString(bad.Count == 0
                        ? "All pin names exist in this version of Valheim."
                        : bad.Count + " names not found: " + string.Join(", ", bad.ToArray()));
                    break;
                }
                case "dump":
                    term.AddString("Wrote " + NameTools.DumpAll() + " names to " + NameTools.DumpFile);
                    break;
                case "clean":
                    term.AddString("Removed " + p.Store.RemoveDisabled() + " pins for switched-off types.");
                    break;
                case "clear":
                    term.AddString("Removed " + p.Store.RemoveAll() + " auto pins. Your own pins were not touched.");
                    break;
                case "undelete":
                    int n = 1;
                    if (args.Length > 2 && int.TryParse(args[2], out int count)) n = count;
                    int restored = p.Store.Undelete(n);
                    term.AddString(restored == 0
                        ? "No deleted pins to bring back."
                        : "Bringing back the last " + restored + " deleted pin" + (restored == 1 ? "" : "s") + ". They reappear as you get near them.");
                    // Rescanning right away lets restored pins be placed again as the player comes
                    // near them.
                    p.ScanNow();
                    break;
                // "forget" is an alias that the help text does not list.
                case "restore": case "forget":
                    int cleared;
                    // The radius form is used only when a number parses and a player exists;
                    // otherwise every deleted pin is restored.
                    if (args.Length > 2 && player != null && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float near))
                    {
                        cleared = p.Store.ForgetDismissed(player.transform.position, near);
                        term.AddString("Restoring " + cleared + " deleted pins within " + near + "m. They come back as you get near them.");
                    }
                    else
                    {
                        cleared = p.Store.ForgetDismissed(null, 0f);
                        term.AddString("Restoring " + cleared + " deleted pins. They come back as you get near them.");
                    }
                    p.ScanNow();
                    break;
                case "rescan":
                    p.ScanNow();
                    term.AddString("Scanning.");
                    break;
                default:
                    // Both "help" and any unknown subcommand end up here.
                    foreach (string line in Help.Split('\n')) term.AddString(line);
                    break;
            }
        }
    }
}
