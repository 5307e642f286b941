// Stands in for Artisan Mastery 1.1: its plug-in class, the Galleon's hidden chest stores and its
// upgrade table, with the members that the Galleon patches bind to by name.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Artisan_Mastery;

[BepInPlugin("Solrirex.Artisan_Mastery", "Artisan Mastery", "1.1.0")]
public sealed class ArtisanMastery : BaseUnityPlugin { }

public static class ShipHiddenContainerSystem
{
    public sealed class StorageDef
    {
        public int Slot;
        public string VisualPath, HiddenPrefabName, LinkKey;
    }

    public static StorageDef[] GetStorageDefs() =>
    [
        new() { Slot = 0, VisualPath = "interior/hold", HiddenPrefabName = "galleon_hidden_hold", LinkKey = "galleon_hold_store" },
        new() { Slot = 1, VisualPath = "interior/cabin", HiddenPrefabName = "galleon_hidden_cabin", LinkKey = "galleon_cabin_store" },
        new() { Slot = 2, VisualPath = "deck/locker", HiddenPrefabName = "galleon_hidden_locker", LinkKey = "galleon_locker_store" },
    ];
}

// On the Galleon: owns the hidden stores of its chests, each a ZDO of its own linked from the hull.
public sealed class ShipHiddenContainerRoot : MonoBehaviour
{
    private const string StableIdKey = "galleon_container_ship_stable_id";
    private readonly Dictionary<ZDOID, Container> stores = new();

    private ZDO Hull => GetComponent<ZNetView>().GetZDO();

    private void Awake()
    {
        if (Hull.GetString(StableIdKey) == "") { Hull.Set(StableIdKey, Guid.NewGuid().ToString("N")); }
    }

    public Container GetOrCreateStorageAuthority(ShipHiddenContainerSystem.StorageDef def, Transform parent, out ZNetView view)
    {
        var hull = Hull;
        if (stores.TryGetValue(hull.GetZDOID(def.LinkKey), out var linked))
        {
            view = linked.GetComponent<ZNetView>();
            if (view.IsValid()) { return linked; }
        }
        var store = new GameObject(def.HiddenPrefabName);
        store.transform.parent = parent;
        view = store.AddComponent<ZNetView>();
        var zdo = view.GetZDO();
        zdo.Set("galleon_container_slot", def.Slot);
        zdo.Set("galleon_parent_ship_stable_id", hull.GetString(StableIdKey));
        hull.Set(def.LinkKey, zdo.m_uid);
        var container = store.AddComponent<Container>();
        stores[zdo.m_uid] = container;
        return container;
    }
}

// On the Galleon: the upgrades a hull can carry, each kept as a level under its ZDO key.
public sealed class ShipUpgradeTable : MonoBehaviour
{
    public sealed class UpgradeDefinition
    {
        public string ZdoKey;
    }

    public static readonly List<UpgradeDefinition> UpgradeDefinitions =
    [
        new() { ZdoKey = "upgrade_cannon" },
        new() { ZdoKey = "upgrade_sail" },
        new() { ZdoKey = "upgrade_figurehead" },
    ];

    // The level each upgrade is fitted at; the mod shows it on the ship.
    public readonly Dictionary<string, int> Fitted = new();

    public void ForceReapplyAllUpgrades()
    {
        var hull = GetComponent<ZNetView>().GetZDO();
        foreach (var definition in UpgradeDefinitions) { Fitted[definition.ZdoKey] = hull.GetInt(definition.ZdoKey); }
    }
}
