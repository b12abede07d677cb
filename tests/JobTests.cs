// One short test for each job in DESIGN.md, through the plugin as BepInEx and the game join it.
using System.IO;
using System.Linq;
using MireNex;
using Xunit;

public class JobTests
{
    [Fact]
    public void Scan_PinsOnePerCategoryWithinMergeDistance()
    {
        using (var w = new World())
        {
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
}
