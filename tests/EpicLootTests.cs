using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

/// <summary>With Epic Loot there: the example host started with the argument epicloot, in a process of
/// its own, since the mod decides once per process whether Epic Loot is loaded.</summary>
public class EpicLootTests
{
    /// <summary>Plays the actions in a fresh host with Epic Loot; returns what each one printed.</summary>
    private static string[] PlayWithEpicLoot(params string[] lines)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add("epicloot");
        using Process host = Process.Start(start);
        host.StandardInput.Write(string.Join("\n", lines) + "\n");
        host.StandardInput.Close();
        string printed = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60_000));
        Assert.Contains("Loading [Epic Loot", printed);
        return printed.Split("\n$ ").Skip(1).Select(chunk => chunk + "\n").ToArray();
    }

    private const string Magic = "Bronze sword (Emberbite: Fire, Speed)";

    [Fact]
    public void MagicItemsAreListedApartFoundByEnchantmentAndTakenStillMagic()
    {
        string[] shown = PlayWithEpicLoot("place DA_SeekingTable 0 2", "place piece_chest_wood 3 0", "put 2 SwordBronze 1", "put 2 SwordBronze 1",
            "enchant 2 SwordBronze Emberbite Fire,Speed Coal:4", "use 1", "panel", "tab 10", "tab 1", "search ember", "search @fire", "search @bronze",
            "search", "click 1", "show me", "show 2");
        Assert.Contains("search: '' (Search... (@ for enchantments))", shown[6]);
        Assert.Equal(new[] { "Bronze sword", Magic }, SeekingTests.Cells(shown[6]));
        Assert.Contains("tab 10* Magic [Magic]: Kinds of items: 1", shown[7]);
        Assert.Equal(new[] { Magic }, SeekingTests.Cells(shown[7]));
        Assert.Equal(new[] { Magic }, SeekingTests.Cells(shown[9]));
        Assert.Equal(new[] { Magic }, SeekingTests.Cells(shown[10]));
        Assert.Empty(SeekingTests.Cells(shown[11]));
        // That very sword, its custom data kept, goes into the pack; the plain one stays.
        Assert.Contains("Pack: " + Magic + " x1", shown[14]);
        Assert.Contains("Wood chest (5x2): Bronze sword x1\n", shown[15]);
    }

    [Fact]
    public void MagicItemsGrindIntoCraftingAndEnchantingMaterialsAsTheSettingsAllow()
    {
        const string enchant = "enchant 2 SwordBronze Emberbite Fire,Speed Coal:4";
        string[] shown = PlayWithEpicLoot("place DA_Grinder 0 0", "wait 12", "put 2 SwordBronze 1", "put 2 SwordBronze 1", enchant, "use 1 0", "wait 21", "show 1",
            "set GrinderMagicMundane false", "put 2 SwordBronze 1", enchant, "use 1 0", "wait 11", "show 1",
            "set GrinderMagicEnchant false", "put 2 SwordBronze 1", enchant, "use 1 0", "wait 11", "show 1");
        // Each sword at 50 %: 4 Bronze and 1 Wood, and the magic one 2 of its 4 Coal besides.
        Assert.Contains("Grinder Store (8x4): Bronze x8, Wood x2, Coal x4\n", shown[13]);
        Assert.Contains("Grinder Store (8x4): Bronze x8, Wood x2, Coal x4, " + Magic + " x1\n", shown[19]);
    }
}
