/*
 * Loads the plugin in a test world and checks three things: its patches run, its pieces are
 * registered, and every $DA_ token in the source has an English string.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using DvergerAutomation;
using Xunit;

namespace Tests;

public class LoaderTests : WorldTest
{
    [Fact]
    public void PluginLoadsWithLivePatchesAndRegisteredPieces()
    {
        Container chest = Place("piece_chest_wood", 3, 0).GetComponent<Container>();

        // Container.Awake's patch registered the chest.
        Assert.Equal(StorageRegistry.Kind.Chest, StorageRegistry.KindOf(chest));
        foreach (string piece in new[] { "DA_Autosorter", "DA_SeekingTable", "DA_Lighter", "DA_Grinder", GrinderFeed.PrefabName })
            Assert.NotNull(ZNetScene.instance.GetPrefab(piece));
        Assert.Contains("Grinder", Play("place DA_Grinder 5 5", "hover 2 0"));
    }

    [Fact]
    public void EveryTokenTheCodeShowsHasAnEnglishString()
    {
        string src = Path.Combine(Root(), "src");
        Dictionary<string, string> english = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(src, "Translations", "English", "english.json")));
        // Every $DA_ word in a .cs file directly under src must be a key in english.json. GetFiles
        // reads only the top folder, not subfolders.
        foreach (string file in Directory.GetFiles(src, "*.cs"))
            foreach (Match token in Regex.Matches(File.ReadAllText(file), @"\$(DA_\w+)"))
                Assert.True(english.ContainsKey(token.Groups[1].Value), $"{Path.GetFileName(file)} shows ${token.Groups[1].Value}, which has no English string");
        // Localizing two tokens checks that the strings are also loaded at run time, not only
        // present in the file.
        Assert.DoesNotContain("$DA_", Localization.instance.Localize("$DA_seek_name $DA_grinder_name"));
    }

    private static string Root()
    {
        // Climbs from the test binary's folder until a folder holding src is found. If none is,
        // GetDirectoryName of the root gives null and Path.Combine throws.
        string dir = System.AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "src"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
