/*
 * Checks that the plugin patches the game when it finds Path of Valheiman 7.5 and Artisan Mastery
 * 1.1, and turns itself off when the Path of Valheiman minor version differs.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PoVGalleonCrate.Example;
using Xunit;

namespace PoVGalleonCrate.Tests;

public class StartTests
{
    [Fact]
    public void With75And11AllSixPatchesAreOn()
    {
        Assert.Contains("A Galleon packed by the Open Shipyard keeps its upgrades and the cargo of every chest on board.", Game.Start());
        // Counts each patched method with Plugin.Guid among its patch owners.
        Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
    }

    /// <summary>
    /// Same plugin id, but version 7.4.0, so the minor version does not match 7.5.
    /// </summary>
    [BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "7.4.0")]
    private sealed class OlderPathOfValheiman : BaseUnityPlugin { }

    [Fact]
    public void AnotherMinorVersionTurnsItOff()
    {
        Game.Start();
        string output;
        try { output = Game.Output(() => Host.Load(typeof(OlderPathOfValheiman), typeof(Plugin))); }
        finally { Host.Load(typeof(PathOfValheiman)); }
        Assert.Contains("Made for Path of Valheiman 7.5 and Artisan Mastery 1.1, found 7.4.0 and 1.1.0: turned off.", output);
        Assert.DoesNotContain("keeps its upgrades", output);
        // Pack is left with exactly one postfix after the mismatched load.
        Assert.Single(Harmony.GetPatchInfo(typeof(ShipyardCrate).GetMethod("Pack")).Postfixes);
    }
}
