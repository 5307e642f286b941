// Starts the mods and the plug-in once, through the example's host, and reads what they print.
using System;
using System.IO;
using PassiveTree;
using PoVGalleonCrate.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoVGalleonCrate.Tests;

public static class Game
{
    private static readonly Lazy<string> started = new(() => Output(() => Host.Load(Host.Plugins)));

    /// <summary>
    /// Awake runs once a process, as in the game; returns what loading printed.
    /// </summary>
    public static string Start() => started.Value;

    public static ItemDrop.ItemData Pack(Ship galleon)
    {
        var crate = Host.Crate();
        ShipyardCrate.Pack(galleon, crate);
        return crate;
    }

    // A Galleon with this cargo in its hold, packed.
    public static ItemDrop.ItemData PackWith(params ItemDrop.ItemData[] cargo)
    {
        var galleon = Host.BuildGalleon();
        foreach (var item in cargo) { Host.Chest(galleon, 0, out _).GetInventory().AddItem(item); }
        return Pack(galleon);
    }

    public static string Output(Action act)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { act(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}
