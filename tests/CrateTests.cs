/*
 * Checks what the loaded plug-in makes of ShipCrate.Decide, HoldWeight, PortableShip and the crate
 * tooltip. Each test builds its own Galleon through Host, opens chests by slot, and fills their
 * stores or marks a store's ZDO as in use. Game.Start loads the mods and the plug-in only once per
 * process, and Game.Output captures what an action prints by swapping the console writer. Crates
 * come from Game.Pack or PackWith, which pack a whole Galleon, so the weight, portability and
 * tooltip the tests expect reflect what its chests hold.
 */
using PassiveTree;
using PoVGalleonCrate.Example;
using UnityEngine;
using Xunit;

namespace PoVGalleonCrate.Tests;

public class CrateTests
{
    /// <summary>
    /// The German case below expects this English text too, so a language without its own text is
    /// expected to fall back to it.
    /// </summary>
    private const string OpenChest = "Someone has a Galleon chest open - close it first";

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every one; only the first call
    /// loads anything.
    /// </summary>
    public CrateTests() => Game.Start();

    [Fact]
    public void RemovalIsRefusedWhileAChestIsOpen()
    {
        var galleon = Host.BuildGalleon();
        Host.Chest(galleon, 1, out var store);
        store.Set(ZDOVars.s_inUse, 1);
        // Starts as true, so the assertion fails if Decide never ran or answered true.
        var decided = true;
        // Decide runs inside Output, so the message that Player.Message prints to the console is
        // caught.
        Assert.Contains(OpenChest, Game.Output(() => decided = ShipCrate.Decide(galleon.GetComponent<Piece>())));
        Assert.False(decided);
    }

    [Fact]
    public void PiecesThatAreNotAnOpenGalleonAreDecidedAsBefore()
    {
        // The Karve has a Ship but none of the Galleon's chest components; the shown Decide finds
        // its Ship and answers true.
        var boat = new GameObject("Karve");
        boat.AddComponent<Ship>();
        Assert.True(ShipCrate.Decide(boat.AddComponent<Piece>()));
        var galleon = Host.BuildGalleon();
        Host.Chest(galleon, 1, out var store);
        // An in-use value of 0 counts as closed, so this Galleon is expected to be removable.
        store.Set(ZDOVars.s_inUse, 0);
        Assert.True(ShipCrate.Decide(galleon.GetComponent<Piece>()));
    }

    [Fact]
    public void TheCrateWeighsItsCargo() =>
        Assert.Equal(50f + 40f + 60f, ShipCrate.HoldWeight(Game.PackWith(Host.Item("Wood", 20, 2f), Host.Item("Iron", 5, 12f))));

    [Fact]
    public void OneItemThatMayNotTeleportMakesTheCrateNotPortable() =>
        Assert.False(ShipCrate.PortableShip(Game.PackWith(Host.Item("Wood", 20, 2f), Host.Item("Iron", 5, 12f, teleportable: false))));

    [Fact]
    public void ACrateWithoutCargoKeepsItsOwnWeightAndPortability()
    {
        // The crate's own flag is cleared after packing, so an empty hold must leave both weight
        // and flag untouched.
        var crate = Game.PackWith();
        crate.m_shared.m_teleportable = false;
        Assert.Equal(50f, ShipCrate.HoldWeight(crate));
        Assert.False(ShipCrate.PortableShip(crate));
    }

    [Fact]
    public void TheTooltipCountsUpgradesAndItems()
    {
        var galleon = Host.BuildGalleon();
        Host.Hull(galleon).Set("upgrade_cannon", 2);
        Host.Hull(galleon).Set("upgrade_figurehead", 1);
        Host.Chest(galleon, 0, out _).GetInventory().AddItem(Host.Item("Wood", 20, 2f));
        Host.Chest(galleon, 2, out _).GetInventory().AddItem(Host.Item("Iron", 5, 12f));
        // Two non-zero upgrades; items are counted by stack size, 20 Wood and 5 Iron giving 25
        // across the hold and locker.
        Assert.EndsWith("\nGalleon: 2 upgrades, 25 items in the chests", ItemDrop.ItemData.GetTooltip(Game.Pack(galleon), 1));
    }

    [Fact]
    public void OnlyNonZeroIntUpgradesCountTheSailColourAside()
    {
        var galleon = Host.BuildGalleon();
        var hull = Host.Hull(galleon);
        hull.Set("upgrade_cannon", 2);
        hull.Set("upgrade_lantern", 0);
        hull.Set("upgrade_sail_color", 5);
        hull.Set("upgrade_mark", "North Star");
        hull.Set("parrot_cycle", 1);
        // Only upgrade_cannon is expected to count: the lantern is 0, upgrade_sail_color is set
        // aside, upgrade_mark is a string, and parrot_cycle is not counted though it is a non-zero
        // int.
        Assert.EndsWith("Galleon: 1 upgrades, 0 items in the chests", ItemDrop.ItemData.GetTooltip(Game.Pack(galleon), 1));
    }

    [Theory]
    [InlineData("Ukrainian", "Хтось відкрив скриню галеона — спершу закрийте її", "Галеон: покращень 0, у скринях 20 шт.")]
    [InlineData("Russian", "Кто-то открыл сундук галеона — сначала закройте его", "Галеон: улучшений 0, в сундуках 20 шт.")]
    [InlineData("German", OpenChest, "Galleon: 0 upgrades, 20 items in the chests")]
    public void TheMessageAndTooltipFollowTheLanguage(string language, string message, string line)
    {
        var galleon = Host.BuildGalleon();
        Host.Chest(galleon, 0, out var store).GetInventory().AddItem(Host.Item("Wood", 20, 2f));
        // The language lives in a shared singleton, so the finally restores English for later
        // tests; test parallelization is off for the assembly, so no other test runs meanwhile.
        Localization.instance.SetLanguage(language);
        try
        {
            store.Set(ZDOVars.s_inUse, 1);
            Assert.Contains(message, Game.Output(() => ShipCrate.Decide(galleon.GetComponent<Piece>())));
            store.Set(ZDOVars.s_inUse, 0);
            // No upgrades were set and the one Wood stack of 20 gives the item count.
            Assert.EndsWith(line, ItemDrop.ItemData.GetTooltip(Game.Pack(galleon), 1));
        }
        finally { Localization.instance.SetLanguage("English"); }
    }
}
