/*
 * The start: loads the plug-in as BepInEx would, then plays what the game does when a player packs
 * a loaded Galleon with the Open Shipyard and deploys the crate into a new one.
 */
using System;
using System.Linq;
using Artisan_Mastery;
using PassiveTree;
using PoVGalleonCrate.Example;

// Must run before any Galleon is built: it wakes the two mods and the plug-in, then sets
// Player.m_localPlayer if none is set yet.
Host.Load(Host.Plugins);

var galleon = Host.BuildGalleon();
var hull = Host.Hull(galleon);
// The values below are stored as an int, a string, a float and a long, and a ZDO here finds a
// value only through a getter of the same kind, so the read-back further down uses GetFloat and
// GetLong for the last two.
hull.Set("upgrade_cannon", 2);
hull.Set("upgrade_sail_color", 5);
hull.Set("upgrade_figurehead", 1);
hull.Set("navigation_mark_ship_id", "North Star");
hull.Set("parrot_cycle", 0.5f);
hull.Set("parrot_upgrade_mask", 6L);
// The second call for slot 0 returns the same hold, since the hull's link key still points at a
// valid store, so Wood and Iron share one inventory.
Host.Chest(galleon, 0, out _).GetInventory().AddItem(Host.Item("Wood", 20, 2f));
Host.Chest(galleon, 0, out _).GetInventory().AddItem(Host.Item("Iron", 5, 12f, teleportable: false));
Host.Chest(galleon, 1, out var open).GetInventory().AddItem(Host.Item("Cannonball", 12, 1.5f));
// Slot 2 gets a store but no items.
Host.Chest(galleon, 2, out _);

// The in-use mark goes on the chest store's ZDO, not on the hull.
open.Set(ZDOVars.s_inUse, 1);
Console.WriteLine($"May it be removed while a chest is open? {ShipCrate.Decide(galleon.GetComponent<Piece>())}");
open.Set(ZDOVars.s_inUse, 0);
Console.WriteLine($"May it be removed once the chest is closed? {ShipCrate.Decide(galleon.GetComponent<Piece>())}");

var crate = Host.Crate();
ShipyardCrate.Pack(galleon, crate);
Console.WriteLine($"Crate weight: {ShipCrate.HoldWeight(crate)}, portable: {ShipCrate.PortableShip(crate)}");
Console.WriteLine($"Crate tooltip:\n{ItemDrop.ItemData.GetTooltip(crate, 1)}");

// A freshly built Galleon with its own hull ZDO and stable id receives the crate.
var deployed = Host.BuildGalleon();
ShipyardCrate.Unpack(deployed, crate);
hull = Host.Hull(deployed);
Console.WriteLine($"Restored: upgrade_cannon {hull.GetInt("upgrade_cannon")}, upgrade_sail_color {hull.GetInt("upgrade_sail_color")}, "
                  + $"upgrade_figurehead {hull.GetInt("upgrade_figurehead")}, navigation_mark_ship_id {hull.GetString("navigation_mark_ship_id")}, "
                  + $"parrot_cycle {hull.GetFloat("parrot_cycle".GetStableHashCode())}, parrot_upgrade_mask {hull.GetLong("parrot_upgrade_mask".GetStableHashCode())}");
// Fitted holds only keys from UpgradeDefinitions, filled by ForceReapplyAllUpgrades, so
// upgrade_sail_color never shows here and the list is empty unless that method ran.
Console.WriteLine("Upgrades fitted: " + string.Join(", ", deployed.GetComponent<ShipUpgradeTable>().Fitted.Select(u => $"{u.Key} {u.Value}")));
// Opening every slot creates any store that is still missing, so each chest prints a line, "empty"
// when nothing came back into it.
foreach (var chest in Host.Chests)
{
    var items = Host.Chest(deployed, chest.Slot, out _).GetInventory().GetAllItems();
    Console.WriteLine($"Chest {chest.Slot} ({chest.VisualPath}): " + (items.Count == 0 ? "empty" : string.Join(", ", items.Select(i => $"{i.m_shared.m_name} x{i.m_stack}"))));
}
