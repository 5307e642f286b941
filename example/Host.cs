/*
 * The host's part: what BepInEx does to load the plug-ins, and what the game does to spawn a
 * Galleon and fill its chests. The example and the tests both start the plug-in through here.
 */
using System;
using System.Reflection;
using Artisan_Mastery;
using BepInEx;
using BepInEx.Bootstrap;
using PassiveTree;
using UnityEngine;

namespace PoVGalleonCrate.Example;

public static class Host
{
    /// <summary>
    /// The two mods first, as the plug-in's dependencies make BepInEx load them first.
    /// </summary>
    public static readonly Type[] Plugins = { typeof(PathOfValheiman), typeof(ArtisanMastery), typeof(Plugin) };

    public static readonly ShipHiddenContainerSystem.StorageDef[] Chests = ShipHiddenContainerSystem.GetStorageDefs();

    // BepInEx lists every plug-in's metadata before any of them wakes, so Awake can check versions.
    public static void Load(params Type[] plugins)
    {
        foreach (var type in plugins)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        }
        foreach (var type in plugins) { new GameObject(type.Name).AddComponent(type); }
        Player.m_localPlayer ??= new GameObject("Player").AddComponent<Player>();
    }

    // A Galleon as the game spawns it: its view first, as the other components read its ZDO.
    public static Ship BuildGalleon()
    {
        var galleon = new GameObject("Galleon");
        galleon.AddComponent<ZNetView>();
        galleon.AddComponent<Piece>();
        galleon.AddComponent<ShipHiddenContainerRoot>();
        galleon.AddComponent<ShipUpgradeTable>();
        foreach (var chest in Chests)
        {
            var at = galleon.transform;
            foreach (var step in chest.VisualPath.Split('/'))
            {
                var child = at.Find(step);
                if (child == null) { child = new GameObject(step).transform; child.parent = at; }
                at = child;
            }
        }
        return galleon.AddComponent<Ship>();
    }

    public static ZDO Hull(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();

    // Opens the chest in the given slot the way a player does, which makes Artisan create its store.
    public static Container Chest(Ship ship, int slot, out ZDO store)
    {
        var chest = Array.Find(Chests, c => c.Slot == slot);
        var container = ship.GetComponent<ShipHiddenContainerRoot>().GetOrCreateStorageAuthority(chest, ship.transform.Find(chest.VisualPath), out var view);
        store = view.GetZDO();
        return container;
    }

    public static ItemDrop.ItemData Item(string name, int stack, float weight, bool teleportable = true) =>
        new() { m_stack = stack, m_shared = { m_name = name, m_weight = weight, m_teleportable = teleportable } };

    public static ItemDrop.ItemData Crate() => Item("Ship crate", 1, 50f);
}
