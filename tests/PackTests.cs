/*
 * Checks what the loaded plug-in keeps when ShipyardCrate.Pack packs a Galleon and what Unpack
 * puts back: hull values of each kind, fitted upgrades, chest cargo, and the chests' store ZDOs.
 * Each test builds Galleons through Host and packs with Game.Pack or PackWith. It then reads the
 * result from the crate's m_customData keys, from the deployed hull and chests, or from ZDOMan,
 * where a destroyed store's id no longer resolves. Items turns a chest into "name xstack" strings,
 * so whole inventories compare as arrays.
 */
using System;
using System.Linq;
using Artisan_Mastery;
using PassiveTree;
using PoVGalleonCrate.Example;
using UnityEngine;
using Xunit;

namespace PoVGalleonCrate.Tests;

public class PackTests
{
    public PackTests() => Game.Start();

    /// <summary>
    /// Order follows the inventory, so the expected arrays list items as they were added.
    /// </summary>
    private static string[] Items(Container chest) => chest.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}").ToArray();

    [Fact]
    public void ARoundTripBringsBackValuesUpgradesAndCargo()
    {
        var galleon = Host.BuildGalleon();
        // One value of each kind: int, string, float and long; each is read back below with the
        // getter of the same kind.
        var hull = Host.Hull(galleon);
        hull.Set("upgrade_cannon", 2);
        hull.Set("upgrade_sail_color", 5);
        hull.Set("upgrade_figurehead", 1);
        hull.Set("navigation_mark_ship_id", "North Star");
        hull.Set("parrot_cycle", 0.5f);
        hull.Set("parrot_upgrade_mask", 6L);
        Host.Chest(galleon, 0, out var hold).GetInventory().AddItem(Host.Item("Wood", 20, 2f));
        Host.Chest(galleon, 1, out var cabin).GetInventory().AddItem(Host.Item("Iron", 5, 12f, teleportable: false));

        var deployed = Host.BuildGalleon();
        // Packing and unpacking run back to back on two ships, with no crate item dropped in
        // between.
        ShipyardCrate.Unpack(deployed, Game.Pack(galleon));

        hull = Host.Hull(deployed);
        Assert.Equal((2, 5, 1), (hull.GetInt("upgrade_cannon"), hull.GetInt("upgrade_sail_color"), hull.GetInt("upgrade_figurehead")));
        Assert.Equal("North Star", hull.GetString("navigation_mark_ship_id"));
        Assert.Equal(0.5f, hull.GetFloat("parrot_cycle".GetStableHashCode()));
        Assert.Equal(6L, hull.GetLong("parrot_upgrade_mask".GetStableHashCode()));
        // Fitted is filled only by ForceReapplyAllUpgrades, so these entries expect Unpack to have
        // run it on the deployed table.
        Assert.Equal(2, deployed.GetComponent<ShipUpgradeTable>().Fitted["upgrade_cannon"]);
        Assert.Equal(1, deployed.GetComponent<ShipUpgradeTable>().Fitted["upgrade_figurehead"]);
        Assert.Equal(["Wood x20"], Items(Host.Chest(deployed, 0, out _)));
        Assert.Equal(["Iron x5"], Items(Host.Chest(deployed, 1, out _)));
        // The source Galleon's stores are expected to be destroyed by packing, so their ids no
        // longer resolve.
        Assert.Null(ZDOMan.instance.GetZDO(hold.m_uid));
        Assert.Null(ZDOMan.instance.GetZDO(cabin.m_uid));
    }

    [Fact]
    public void EmptyAndUnreadableChestsLeaveNoKey()
    {
        var galleon = Host.BuildGalleon();
        // Three cases: a store that never got items and has no s_items value; one whose s_items
        // holds only a count of 0, as Inventory.Save writes for an empty inventory; and three
        // bytes, too short for the Int32 count that Load reads first.
        Host.Chest(galleon, 0, out var neverOpened);
        Host.Chest(galleon, 1, out var emptied);
        emptied.Set(ZDOVars.s_items, BitConverter.GetBytes(0));
        Host.Chest(galleon, 2, out var unreadable);
        unreadable.Set(ZDOVars.s_items, new byte[] { 1, 2, 3 });

        var crate = Game.Pack(galleon);

        // Chest keys are named "gr.galleon.chest." plus the slot, as the next test shows; none is
        // expected here.
        Assert.DoesNotContain(crate.m_customData.Keys, k => k.StartsWith("gr.galleon.chest."));
        // Both empty stores are expected destroyed, while the unreadable one is expected to
        // remain.
        Assert.Null(ZDOMan.instance.GetZDO(neverOpened.m_uid));
        Assert.Null(ZDOMan.instance.GetZDO(emptied.m_uid));
        Assert.NotNull(ZDOMan.instance.GetZDO(unreadable.m_uid));
    }

    [Fact]
    public void AStoreWithoutItsHullLinkIsFoundByStableIdAndSlot()
    {
        var galleon = Host.BuildGalleon();
        Host.Chest(galleon, 1, out var store).GetInventory().AddItem(Host.Item("Wood", 20, 2f));
        // The default ZDOID breaks the hull's link, leaving only the store's
        // galleon_parent_ship_stable_id and galleon_container_slot values, set when it was
        // created, to find it by.
        Host.Hull(galleon).Set(Host.Chests[1].LinkKey, default(ZDOID));

        var crate = Game.Pack(galleon);

        Assert.True(crate.m_customData.ContainsKey("gr.galleon.chest.1"));
        Assert.Null(ZDOMan.instance.GetZDO(store.m_uid));
    }

    [Fact]
    public void CargoForAChestThatHoldsItemsSpillsIntoCargoCratesByTheShip()
    {
        // The hold of the deployed ship already holds Stone, and "before" records every existing
        // container, so the difference after Unpack is the spilled one.
        var crate = Game.PackWith(Host.Item("Wood", 20, 2f));
        var deployed = Host.BuildGalleon();
        Host.Chest(deployed, 0, out _).GetInventory().AddItem(Host.Item("Stone", 30, 2f));
        var before = UnityEngine.Object.FindObjectsOfType<Container>();

        ShipyardCrate.Unpack(deployed, crate);

        Assert.Equal(["Stone x30"], Items(Host.Chest(deployed, 0, out _)));
        // FindObjectsOfType scans every GameObject made so far, so Except leaves just the new one.
        var spilled = Assert.Single(UnityEngine.Object.FindObjectsOfType<Container>().Except(before));
        // The spilled container is a copy of ZNetScene's CargoCrate prefab; Instantiate keeps the
        // prefab's name.
        Assert.Equal("CargoCrate", spilled.name);
        Assert.Equal(["Wood x20"], Items(spilled));
    }

    [Fact]
    public void ACrateWithoutTheVersionKeyDeploysUntouched()
    {
        var crate = Game.PackWith(Host.Item("Wood", 20, 2f));
        // Without the gr.galleon.v key the crate's cargo is expected to be ignored: the hold stays
        // empty although Wood was packed.
        crate.m_customData.Remove("gr.galleon.v");
        var deployed = Host.BuildGalleon();

        ShipyardCrate.Unpack(deployed, crate);

        Assert.Empty(Items(Host.Chest(deployed, 0, out _)));
    }
}
