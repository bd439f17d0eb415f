/*
 * Runs the plugin end to end in two ways. The first test starts the example assembly as a child
 * dotnet process in a temporary folder whose config turns Search off. The second plays the
 * example's sample script in the shared in-process World. Solution finds the folder to read that
 * script from by walking up to README.md.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BetterChests.Tests;

public class FeatureTests
{
    [Fact]
    public void FeatureTurnedOffInTheSettingsIsNotPatched()
    {
        // The fresh temporary folder becomes the child's working directory, so the relative
        // BepInEx/config path below is where the child looks.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "norvedor.betterchests.cfg"), "[Features]\nSearch = false\n");
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Example.Session).Assembly.Location);
        using Process example = Process.Start(start);
        example.StandardInput.Write("chest A 0 2\ngive A Stone 5\ninteract A\nshow panel\nclick TakeAll\nshow player\n");
        // Closing standard input ends the script, which lets the child finish so that ReadToEnd
        // below can return.
        example.StandardInput.Close();
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        // Search is missing from the patched list, as the config asks, and the search box
        // assertion confirms the panel has none.
        Assert.Contains("Patched features: Auto deposit, Combos skip debug keys, Key hints, Nearby chests in tooltips, Split stack controls\n", output);
        Assert.Contains("[Panel] search box: none", output);
        Assert.Contains("[Show] player: (0, 0) Stone x5", output);
    }

    [Fact]
    public void ExampleScriptShowsEnglishTextOnly()
    {
        World.Enter();
        string output = World.Play(File.ReadAllLines(Path.Combine(Solution(), "example", "sample.txt")));

        Assert.Contains("[Center] Restocked", output);
        Assert.DoesNotContain("$betterchests_", output);
    }

    private static string Solution()
    {
        string folder = Directory.GetCurrentDirectory();
        while (!File.Exists(Path.Combine(folder, "README.md")))
            folder = Path.GetDirectoryName(folder);
        return folder;
    }
}
