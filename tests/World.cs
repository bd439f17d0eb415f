using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterChests.Tests;

// Starts the plugin and the stand-in world once for the whole run, as the loader and the game
// do, and plays the example's commands, returning what they printed.
internal static class World
{
    private static readonly StringWriter Output = new StringWriter();
    private static int _areas;

    static World()
    {
        System.Console.SetOut(Output);
        Session.Start();
        StartLog = Output.ToString();
    }

    internal static string StartLog { get; }

    // A corner of the world of its own, far from other tests' chests: nothing open, the player at
    // (X, 0, 0) facing +z, carrying nothing.
    internal static float Enter()
    {
        float x = ++_areas * 100f;
        Play("close", $"player {x} 0", "look none");
        Player.m_localPlayer.GetInventory().GetAllItems().Clear();
        return x;
    }

    internal static string Play(params string[] lines)
    {
        Output.GetStringBuilder().Clear();
        foreach (string line in lines)
            Session.Run(line);
        return Output.ToString();
    }
}
