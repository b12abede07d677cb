// The rules the jobs rest on: merging, skipping, depletion, linking, the file formats, settings
// migration, languages and the console's arguments.
using System.IO;
using System.Linq;
using MireNex;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void MergeDistance_ZeroStillKeepsTwoMetresApart()
    {
        using (var w = new World())
        {
            // The merge distance is set to zero, yet the rock at 21 sits 1 m from the one at 20
            // and gets no pin of its own. The rock at 23 is 3 m from the pin at 20 and is pinned.
            File.WriteAllText(World.CfgFile, "[1 - General]\nPinMergeDistance = 0\n");
            w.Spawn("rock4_copper", 20, 10);
            w.Spawn("rock4_copper", 21, 10);
            w.Spawn("rock4_copper", 23, 10);
            w.Load().Wait(7);
            Assert.Equal(new[] { "Copper@20,10", "Copper@23,10" }, w.Pins);
        }
    }

    [Fact]
    public void Scan_SkipsPlayerBuiltButPortals_DisabledCategories_AndAboveDungeonHeight()
    {
        using (var w = new World())
        {
            // A nonzero creator marks an object as player-built. The fire pit at 40 is skipped
            // while the unbuilt one at 50 is pinned. The portal at -50 is kept although it has a
            // creator.
            w.Spawn("fire_pit", 40, 0, creator: 5);
            w.Spawn("fire_pit", 50, 0);
            w.Spawn("portal_wood", -50, 0, creator: 5);
            w.Spawn("MineRock_Tin", 0, 50);
            w.Load();
            // These categories are switched on after Load. The scans that follow must pick up the
            // change.
            w.Settings.CategoryEnabled["FIRE"].Value = true;
            w.Settings.CategoryEnabled["PORTAL"].Value = true;
            // At a height of 5000 the player is above dungeon height, so nothing may be pinned
            // until the player moves back down.
            w.Player.transform.position = new Vector3(0, 5000, 0);
            w.Wait(7);
            Assert.Empty(w.Pins);
            w.Player.transform.position = new Vector3(0, 30, 0);
            w.Wait(5);
            Assert.Equal(new[] { "Campfire@50,0", "Portal@-50,0" }, w.Pins);
        }
    }

    [Fact]
    public void Depletion_NeedsThreeMissesInARow_InALoadedZone_AndOnlyForDeposits()
    {
        using (var w = new World())
        {
            GameObject rock = w.Spawn("rock4_copper", 20, 10);
            GameObject crypt = w.Place("Crypt2", 0, -40);
            w.Load().Wait(8);
            // The rock is destroyed, respawned, then destroyed again. Both waits of 10 seconds
            // pass without its pin going, so the count stays at copper plus crypt.
            ZNetScene.instance.Destroy(rock);
            w.Wait(10);
            rock = w.Spawn("rock4_copper", 20, 10);
            w.Wait(5);
            ZNetScene.instance.Destroy(rock);
            w.Wait(10);
            Assert.Equal(2, w.Pins.Count);
            // With no active area the zone counts as unloaded. Twenty seconds of missing rock must
            // not remove its pin.
            ZoneSystem.instance.m_activeArea = -1;
            w.Wait(20);
            Assert.Equal(2, w.Pins.Count);
            ZoneSystem.instance.m_activeArea = 2;
            // The crypt's object goes away, but its pin stays because depletion applies only to
            // deposits. Back in a loaded zone, the copper pin is removed.
            crypt.SendMessage("OnDestroy");
            w.Wait(5);
            Assert.Equal(new[] { "Burial chamber@0,-40" }, w.Pins);
        }
    }

    [Fact]
    public void FirstSync_LinksRecordsToSavedPins_DismissesTheRest_AndSkipsBadLines()
    {
        using (var w = new World())
        {
            Directory.CreateDirectory(PinStore.PinsFolder);
            // The spaced, lower-case copper line is trimmed and upper-cased. The three-field line
            // and the line with x as a number are skipped, which leaves 3 entries.
            File.WriteAllLines(World.PinsFile(w.Id), new[] {
                "# comment", "", " copper |20.0|30.0|10.0", "OBSIDIAN|-30.0|30.0|5.0|pin|0", "TIN|1.0|30.0|1.0|dismissed|5",
                "COPPER|1.0|30.0", "COPPER|x|30.0|1.0" });
            // The saved pin is 0.4 m off on x and z and 50 m off in height, yet it is linked to
            // the copper record.
            Minimap.PinData saved = Minimap.instance.AddPin(new Vector3(20.4f, 80, 9.6f), Minimap.PinType.Icon3, "Copper", true, false);
            Minimap.instance.AddPin(new Vector3(-30, 30, 5), Minimap.PinType.Icon3, "Obsidian", false, false);
            w.Load().Wait(5.5f);
            Assert.Contains("(3 entries)", w.Log);
            PinStore.Record[] r = w.Store.Records.ToArray();
            Assert.Equal(new[] { "COPPER", "OBSIDIAN", "TIN" }, r.Select(x => x.CategoryId));
            Assert.Same(saved, r[0].Pin);
            // The obsidian pin was added with save set to false, so its record is dismissed at
            // load time, later than 5.
            Assert.True(r[1].Dismissed && r[1].Pin == null && r[1].DismissedAt > 5);
            Assert.Equal(5, r[2].DismissedAt);
            w.Leave();
            // On leaving, the already dismissed tin line is written back unchanged.
            Assert.Equal("TIN|1.0|30.0|1.0|dismissed|5", File.ReadAllLines(World.PinsFile(w.Id))[3]);
        }
    }

    [Fact]
    public void V1PinList_AdoptedWhenTheWorldHasNoFile_UnmatchedAndMalformedDropped()
    {
        using (var w = new World())
        {
            Directory.CreateDirectory(Path.Combine(World.Config, "MireNexFiles"));
            // The v1 field order puts the category last. The unknown category, the five-field line
            // and the line with x as a number are not counted. The second copper line has no map
            // pin at 50,50 and is dropped.
            File.WriteAllLines(Path.Combine(World.Config, "MireNexFiles", "Pins.txt"), new[] {
                "20|30|10|COPPER", "50|30|50|COPPER", "1|2|3|NOPE", "1|2|3|COPPER|pin", "x|2|3|COPPER" });
            Minimap.PinData saved = Minimap.instance.AddPin(new Vector3(20, 30, 10), Minimap.PinType.Icon3, "Copper", true, false);
            w.Load().Wait(5.5f);
            Assert.Contains("Found 2 pins from v1", w.Log);
            Assert.Same(saved, w.Store.Records.Single().Pin);
        }
    }

    [Fact]
    public void V1LanguageCodeEn_KeepsAuto()
    {
        using (var w = new World())
        {
            File.WriteAllText(World.CfgFile, "[Localization]\nLanguageCode = en\n");
            w.Load();
            Assert.Contains("Moved 1 settings", w.Log);
            Assert.Equal("auto", w.Settings.Language.Value);
        }
    }

    [Fact]
    public void NameCheck_OffOrWithoutGameData_LogsNothing()
    {
        using (var w = new World())
        {
            w.Load().Wait(7);
            // The check is turned off by editing the saved config file on disk rather than the
            // setting.
            File.WriteAllText(World.CfgFile, File.ReadAllText(World.CfgFile).Replace("CheckNamesOnLoad = True", "CheckNamesOnLoad = False"));
            w.Wait(4);
            w.Spawn("rock4_copper", 20, 10);
            w.Leave();
            w.Enter();
            w.Wait(7);
            Assert.DoesNotContain("[NameCheck]", w.Log);
        }
    }

    [Fact]
    public void Console_ArgumentsThatDoNotParse_AndNoPlayer()
    {
        using (var w = new World())
        {
            w.Load();
            // A distance that does not parse falls back to 30 m.
            Assert.Contains("Names within 30m (0):", w.Run("autopinner names abc"));
            Assert.Contains("No deleted pins to bring back.", w.Run("autopinner undelete abc"));
            Assert.Contains("Restoring 0 deleted pins. They", w.Run("autopinner forget abc"));
            Assert.Contains("autopinner names [meters]", w.Run("autopinner bogus"));
            w.Leave();
            // With no local player, names refuses to run, while restore still answers.
            Assert.Contains("Load into a world first.", w.Run("autopinner names"));
            Assert.Contains("Restoring 0 deleted pins. They", w.Run("autopinner restore 40"));
        }
    }
}
