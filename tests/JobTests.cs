// One short test for each job in DESIGN.md, through the plugin as BepInEx and the game join it.
using System.IO;
using System.Linq;
using MireNex;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void Load_WritesSettingsMovesV1KeysNotesOldFolderAndAddsCommand()
    {
        using (var w = new World())
        {
            // Five keys sit under the four old sections (Copper, PinMergeDistance, ScanRadius,
            // LanguageCode, Verbose), which is the "Moved 5 settings" the log must show. The
            // [Other mod] key is bound by nothing, so ConfigFile keeps it as an orphan and writes
            // it back.
            File.WriteAllText(World.CfgFile, "[Pins]\nCopper = false\nPinMergeDistance = 12\n\n[Scanning]\nScanRadius = 50\n\n" +
                "[Localization]\nLanguageCode = de\n\n[Debug]\nVerbose = true\n\n[Other mod]\nKeep = 1\n");
            Directory.CreateDirectory(Path.Combine(World.Config, "MireNexFiles"));
            // The command table is static, so it is cleared first to make the later Contains prove
            // that this load registered the command.
            Terminal.commands.Clear();
            w.Load();
            string cfg = File.ReadAllText(World.CfgFile);
            Assert.Contains("Moved 5 settings", w.Log);
            Assert.Contains("Found the v1 folder", w.Log);
            Assert.False(w.Settings.CategoryEnabled["COPPER"].Value);
            Assert.Equal(12f, w.Settings.PinMergeDistance.Value);
            Assert.Equal(50f, w.Settings.ScanRadius.Value);
            Assert.Contains("Language = de", cfg);
            Assert.Contains("[Pin Labels]", cfg);
            Assert.Contains("[Other mod]", cfg);
            Assert.DoesNotContain("[Pins]", cfg);
            // Verbose is counted among the moved keys, yet no line of the rewritten file may name
            // it.
            Assert.DoesNotContain("Verbose", cfg);
            Assert.Contains("autopinner", Terminal.commands.Keys);
        }
    }

    [Fact]
    public void Scan_PinsOnePerCategoryWithinMergeDistance()
    {
        using (var w = new World())
        {
            // The second copper is at (35, 12), about 15.1 m from the first (√(15² + 2²)). The
            // test expects no pin for it, nor for the copper at height 5000 or the one at x = 200.
            w.Spawn("rock4_copper", 20, 10);
            w.Spawn("rock4_copper", 35, 12);
            w.Spawn("MineRock_Obsidian", -30, 5);
            w.Spawn("rock4_copper", 10, 10, y: 5000);
            w.Spawn("rock4_copper", 200, 0);
            w.Place("Crypt2", 0, -40);
            w.Load().Wait(10);
            Assert.Equal(new[] { "Burial chamber@0,-40", "Copper@20,10", "Obsidian@-30,5" }, w.Pins);
        }
    }

    [Fact]
    public void PinList_SavedEveryMinuteOnLeaveAndQuit_LinkedOnReturn()
    {
        using (var w = new World())
        {
            w.Spawn("rock4_copper", 20, 10);
            // After 62 s the pin file must already hold the copper record. Its fields are
            // category, x, y, z, a kind word and a flag.
            w.Load().Wait(62);
            Assert.Contains("COPPER|20.0|30.0|10.0|pin|0", File.ReadAllLines(World.PinsFile(w.Id)));
            w.Spawn("MineRock_Obsidian", -30, 5);
            w.Wait(6);
            // The obsidian appears after the first save, so its record can only come from the save
            // made on leaving.
            w.Leave();
            Assert.Contains("OBSIDIAN|-30.0|30.0|5.0|pin|0", File.ReadAllLines(World.PinsFile(w.Id)));
            w.Enter();
            w.Wait(12);
            // On return the plugin reports the two stored records and links each to a map pin, so
            // no duplicates appear.
            Assert.Contains("(2 entries)", w.Log);
            Assert.All(w.Store.Records, r => Assert.NotNull(r.Pin));
            Assert.Equal(new[] { "Copper@20,10", "Obsidian@-30,5" }, w.Pins);
            w.Place("Crypt2", 0, -40);
            w.Wait(6);
            w.Host.SendMessage("OnApplicationQuit");
            Assert.Contains("CRYPT|0.0|30.0|-40.0|pin|0", File.ReadAllLines(World.PinsFile(w.Id)));
        }
    }

    [Fact]
    public void PinDeletedByHand_IsNotPinnedAgain()
    {
        using (var w = new World())
        {
            w.Spawn("rock4_copper", 20, 10);
            w.Load().Wait(7);
            // A one-metre radius around the pin stands in for the player deleting it on the map.
            Minimap.instance.RemovePin(new Vector3(20, 0, 10), 1f);
            w.Wait(12);
            Assert.Empty(w.Pins);
            // The record stays in the store, marked as dismissed, so later scans do not pin the
            // deposit again.
            Assert.True(w.Store.Records.Single().Dismissed);
        }
    }

    [Fact]
    public void DepletedDeposit_LosesItsPinAfterThreeMissedScans()
    {
        using (var w = new World())
        {
            GameObject rock = w.Spawn("rock4_copper", 20, 10);
            w.Load().Wait(8);
            ZNetScene.instance.Destroy(rock);
            // The asserts put the pin's removal between 10 and 15 s after the rock goes, and its
            // record is dropped with it.
            w.Wait(10);
            Assert.Single(w.Pins);
            w.Wait(5);
            Assert.Empty(w.Pins);
            Assert.Empty(w.Store.Records);
        }
    }

    [Fact]
    public void SettingsChangedWhilePlaying_RenameAndReiconPins_AndFileEditsAreReloaded()
    {
        using (var w = new World())
        {
            w.Spawn("rock4_copper", 20, 10);
            w.Load().Wait(7);
            w.Settings.CategoryIcon["COPPER"].Value = PinIcon.Fire;
            w.Settings.Language.Value = "de";
            w.Wait(1);
            Minimap.PinData pin = PinStore.AllMapPins().Single();
            Assert.Equal("Kupfer", pin.m_name);
            // PinIcon.Fire is 0 and casts to Minimap.PinType.Icon0, the first value of that enum.
            Assert.Equal(Minimap.PinType.Icon0, pin.m_type);
            w.Wait(4);
            // This rewrites the empty COPPER label in the file on disk. The plugin must notice the
            // change, log the reload and rename the pin without a restart.
            File.WriteAllText(World.CfgFile, File.ReadAllText(World.CfgFile).Replace("COPPER = \n", "COPPER = Cu\n"));
            w.Wait(4);
            Assert.Contains("Settings file changed on disk, reloaded.", w.Log);
            Assert.Equal(new[] { "Cu@20,10" }, w.Pins);
        }
    }

    [Fact]
    public void Languages_AutoFollowsTheGame_AndAFileAddsALanguage()
    {
        using (var w = new World())
        {
            // The game's language preference is set before loading, so the language setting's
            // automatic choice follows it to German.
            PlayerPrefs.SetString("language", "German");
            w.Spawn("rock4_copper", 20, 10);
            w.Spawn("MineRock_Obsidian", -30, 5);
            w.Load().Wait(7);
            Assert.Contains("Kupfer@20,10", w.Pins);
            Directory.CreateDirectory(Localizer.TranslationsFolder);
            // The added file names only COPPER, so the expected pins keep the English name for
            // obsidian.
            File.WriteAllText(Path.Combine(Localizer.TranslationsFolder, "xx.json"), "{ \"COPPER\": \"Xx copper\" }");
            w.Settings.Language.Value = "xx";
            w.Wait(1);
            Assert.Equal(new[] { "Obsidian@-30,5", "Xx copper@20,10" }, w.Pins);
        }
    }

    [Fact]
    public void ExtraPrefabs_AddNamesAndWarnAboutBadParts()
    {
        using (var w = new World())
        {
            // Entries are split on commas and semicolons. "TIN:a:b" has two colons and is
            // rejected, NOPE is not a category, and only COPPER:my_copper takes effect.
            File.WriteAllText(World.CfgFile, "[1 - General]\nExtraPrefabs = COPPER:my_copper, TIN:a:b; NOPE:x\n");
            w.Spawn("my_copper", 20, 10);
            w.Load().Wait(7);
            Assert.Equal(new[] { "Copper@20,10" }, w.Pins);
            Assert.Contains("ExtraPrefabs: ignoring 'TIN:a:b'. Use CATEGORY:PrefabName.", w.Log);
            Assert.Contains("ExtraPrefabs: unknown category 'NOPE'.", w.Log);
        }
    }

    [Fact]
    public void NameCheck_OnLoadLogsNamesTheGameLacks()
    {
        using (var w = new World())
        {
            w.Spawn("rock4_copper", 20, 10);
            w.Load().Wait(7);
            Assert.Contains("pin names were not found", w.Log);
            Assert.Contains("COPPER: MineRock_Copper", w.Log);
            // The game knows rock4_copper because it was spawned, so it must not head the COPPER
            // list of missing names, while MineRock_Copper, never spawned, must be listed.
            Assert.DoesNotContain("COPPER: rock4_copper,", w.Log);
        }
    }

    [Fact]
    public void Console_EverySubcommandAnswersAndActs()
    {
        using (var w = new World())
        {
            w.Spawn("rock4_copper", 20, 10);
            w.Spawn("rock4_copper", 25, 10);
            w.Spawn("MineRock_Obsidian", -30, 5);
            w.Load().Wait(7);
            Assert.Contains("autopinner rescan", w.Run("autopinner help"));
            // Three objects but two prefab names, which is also the count that dump writes.
            Assert.Contains("Names within 50m (2):", w.Run("autopinner names 50"));
            Assert.Contains("names not found:", w.Run("autopinner check"));
            Assert.Contains("Wrote 2 names to", w.Run("autopinner dump"));
            Assert.Equal(new[] { "MineRock_Obsidian", "rock4_copper" }, File.ReadAllLines(NameTools.DumpFile).OrderBy(s => s));

            Minimap.instance.RemovePin(new Vector3(20, 0, 10), 1f);
            w.Wait(6);
            Assert.Contains("Bringing back the last 1 deleted pin.", w.Run("autopinner undelete"));
            w.Wait(1);
            Assert.Contains("Copper@20,10", w.Pins);
            Minimap.instance.RemovePin(new Vector3(20, 0, 10), 1f);
            w.Wait(6);
            // After the second deletion, restore brings back the deleted pin within 40 m of the
            // player.
            Assert.Contains("Restoring 1 deleted pins within 40m.", w.Run("autopinner restore 40"));
            w.Wait(1);
            Assert.Contains("Copper@20,10", w.Pins);

            w.Settings.CategoryEnabled["COPPER"].Value = false;
            // The two coppers, 5 m apart, share one pin, so switching copper off removes exactly
            // one pin. The clear that follows removes the remaining obsidian pin.
            Assert.Contains("Removed 1 pins for switched-off types.", w.Run("autopinner clean"));
            Assert.Contains("Removed 1 auto pins.", w.Run("autopinner clear"));
            Assert.Empty(w.Pins);
            Assert.Contains("Scanning.", w.Run("autopinner rescan"));
            w.Wait(1);
            // Copper is still switched off, so the rescan pins obsidian alone.
            Assert.Equal(new[] { "Obsidian@-30,5" }, w.Pins);
        }
    }
}
