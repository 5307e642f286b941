/*
 * Carries a Galleon's state through the Open Shipyard crate by patching the shipyard and crate
 * types through reflection. Bind resolves the foreign types, members and chest definitions into
 * static fields and lists that every later call reads, so it must run once before Patch. On
 * packing, the hull's ZDO values become one base64 package and each chest's item blob is stored
 * under a per-slot key in the crate item's custom data. On deploying, the values go back, the
 * upgrades are reapplied and the chests are refilled or spilled. The weight, portability and
 * tooltip patches read the same custom data through a cached measurement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PoVGalleonCrate;

// The Open Shipyard packs a Galleon into a crate. Packing copies the ship's
// values and the storage of each chest into the crate's own data, under its
// own keys, and destroys the chest storages. Deploying writes the values back,
// refits the upgrades and refills the chests through Artisan's own storage
// setup; a chest that cannot be rebuilt spills its cargo into crates by the ship.

internal static class Galleon
{
    // Values stored on the hull's own ZDO.
    static readonly string[] KnownValues =
    {
        "upgrade_lantern", "upgrade_cannon", "upgrade_nest", "upgrade_bell", "upgrade_brazier",
        "upgrade_hull", "upgrade_sail", "upgrade_barrel", "upgrade_anvil", "upgrade_mark",
        "upgrade_anchor", "upgrade_seating", "upgrade_quarters", "upgrade_boarding",
        "upgrade_mist", "upgrade_repair", "upgrade_cartography",
        "upgrade_sail_color", "ship_props_removed",
        "navigation_mark_ship_id", "parrot_cycle", "parrot_cycle_index", "parrot_initialized", "parrot_upgrade_mask",
    };

    /// <summary>
    /// One hidden chest as the storage definitions describe it; Def keeps the definition object
    /// itself so it can be passed back to GetOrCreateStorageAuthority on refill.
    /// </summary>
    private sealed class Chest
    {
        /// <summary>
        /// Identifies the chest in the crate's keys and in the fallback search by SlotKey.
        /// </summary>
        public int Slot;
        /// <summary>
        /// Path under the ship's transform where the chest is rebuilt; a path that does not resolve
        /// makes the chest spill instead.
        /// </summary>
        public string VisualPath;
        /// <summary>
        /// Name of the hull ZDO key that holds the ZDOID of this chest's store.
        /// </summary>
        public string LinkKey;
        public object Def;
    }

    static Type rootType, tableType;
    static MethodInfo getOrCreate, reapply;
    static FieldInfo objectsById;
    /// <summary>
    /// Resolved once by Bind; all are set once it returns null, except tooltip, which may stay null
    /// and then goes unpatched.
    /// </summary>
    static MethodInfo pack, unpack, decide, holdWeight, portable, tooltip;

    /// <summary>
    /// Filled by Bind and read by every patch; its order sets the order in which chests are
    /// refilled on deploy.
    /// </summary>
    static readonly List<Chest> chests = new();
    /// <summary>
    /// Stable hashes of the hidden storage prefab names, used to accept a ZDO as a chest store.
    /// </summary>
    static readonly HashSet<int> hiddenPrefabs = new();
    /// <summary>
    /// Every hull key that is saved: KnownValues followed by any upgrade-table keys not already
    /// among them.
    /// </summary>
    static readonly List<string> values = new();

    // An Artisan-free or foreign crate simply has no trace of any of this.
    const string VersionKey = "gr.galleon.v";
    /// <summary>
    /// Holds the hull values package written by SaveValues; absent when the hull had none set.
    /// </summary>
    const string ValuesKey = "gr.galleon.values";
    /// <summary>
    /// Followed by the slot number, so slot 3 gives gr.galleon.chest.3; the value is that chest's
    /// item blob in base64.
    /// </summary>
    const string ChestPrefix = "gr.galleon.chest.";
    /// <summary>
    /// Keys the chest stores use to point back at their ship, read only by the fallback search in
    /// StoreOf.
    /// </summary>
    const string StableIdKey = "galleon_container_ship_stable_id";
    const string ParentStableIdKey = "galleon_parent_ship_stable_id";
    const string SlotKey = "galleon_container_slot";
    /// <summary>
    /// First int of every values package; LoadValues refuses any other.
    /// </summary>
    const int FormatVersion = 1;

    // The kind of each packed value.
    const int StringValue = 's';
    /// <summary>
    /// Like the other kinds, a char code written as an int after each key; Upgrades counts only
    /// entries of this kind.
    /// </summary>
    const int IntValue = 'i';
    const int FloatValue = 'f';
    const int LongValue = 'l';

    /// <summary>
    /// Resolves everything by name and returns the first missing piece, so the plugin's warning can
    /// name it; the types are checked before any member lookup uses them.
    /// </summary>
    internal static string Bind()
    {
        rootType = AccessTools.TypeByName("Artisan_Mastery.ShipHiddenContainerRoot");
        tableType = AccessTools.TypeByName("Artisan_Mastery.ShipUpgradeTable");
        var system = AccessTools.TypeByName("Artisan_Mastery.ShipHiddenContainerSystem");
        var yard = AccessTools.TypeByName("PassiveTree.ShipyardCrate");
        var crate = AccessTools.TypeByName("PassiveTree.ShipCrate");
        if (rootType == null) { return "ShipHiddenContainerRoot"; }
        if (tableType == null) { return "ShipUpgradeTable"; }
        if (system == null) { return "ShipHiddenContainerSystem"; }
        if (yard == null) { return "ShipyardCrate"; }
        if (crate == null) { return "ShipCrate"; }
        getOrCreate = AccessTools.Method(rootType, "GetOrCreateStorageAuthority");
        reapply = AccessTools.Method(tableType, "ForceReapplyAllUpgrades");
        objectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        pack = AccessTools.Method(yard, "Pack", new[] { typeof(Ship), typeof(ItemDrop.ItemData) });
        unpack = AccessTools.Method(yard, "Unpack", new[] { typeof(Ship), typeof(ItemDrop.ItemData) });
        decide = AccessTools.Method(crate, "Decide");
        holdWeight = AccessTools.Method(crate, "HoldWeight", new[] { typeof(ItemDrop.ItemData) });
        portable = AccessTools.Method(crate, "PortableShip", new[] { typeof(ItemDrop.ItemData) });
        if (getOrCreate == null) { return "ShipHiddenContainerRoot.GetOrCreateStorageAuthority"; }
        if (reapply == null) { return "ShipUpgradeTable.ForceReapplyAllUpgrades"; }
        if (objectsById == null) { return "ZDOMan.m_objectsByID"; }
        if (pack == null) { return "ShipyardCrate.Pack"; }
        if (unpack == null) { return "ShipyardCrate.Unpack"; }
        if (decide == null) { return "ShipCrate.Decide"; }
        if (holdWeight == null) { return "ShipCrate.HoldWeight"; }
        if (portable == null) { return "ShipCrate.PortableShip"; }

        // Every chest with its own visual location and its own ZDO key.
        var defs = AccessTools.Method(system, "GetStorageDefs")?.Invoke(null, null) as Array;
        // An empty definition list counts as missing, since there would be no chests to carry.
        if (defs == null || defs.Length == 0) { return "ShipHiddenContainerSystem.GetStorageDefs"; }
        // The element type is taken from the array itself, so its fields resolve without the type
        // being named.
        var defType = defs.GetType().GetElementType();
        var slot = AccessTools.Field(defType, "Slot");
        var path = AccessTools.Field(defType, "VisualPath");
        var prefab = AccessTools.Field(defType, "HiddenPrefabName");
        var link = AccessTools.Field(defType, "LinkKey");
        if (slot == null || path == null || prefab == null || link == null) { return "StorageDef"; }
        foreach (var def in defs)
        {
            chests.Add(new Chest { Slot = (int)slot.GetValue(def), VisualPath = (string)path.GetValue(def), LinkKey = (string)link.GetValue(def), Def = def });
            // Only the hash is kept, because StoreOf compares it with ZDO.GetPrefab, which returns
            // a hash.
            hiddenPrefabs.Add(((string)prefab.GetValue(def)).GetStableHashCode());
        }
        values.AddRange(KnownValues);

        // The keys of the upgrade table's own definitions too.
        if (AccessTools.Field(tableType, "UpgradeDefinitions")?.GetValue(null) is IEnumerable definitions)
        {
            foreach (var definition in definitions)
            {
                var zdoKey = definition == null ? null : AccessTools.Field(definition.GetType(), "ZdoKey")?.GetValue(definition) as string;
                // Skips empty keys and ones already listed, so no key is saved twice.
                if (!string.IsNullOrEmpty(zdoKey) && !values.Contains(zdoKey)) { values.Add(zdoKey); }
            }
        }

        // The static ItemData.GetTooltip that takes the item first.
        tooltip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static)
                      .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                                           && m.GetParameters().Length != 0
                                           && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
        // Null means everything required was found; a missing tooltip overload is not treated as a
        // failure.
        return null;
    }

    /// <summary>
    /// Uses the members stored by Bind, so it must only run after Bind returned null.
    /// </summary>
    internal static void Patch(Harmony harmony)
    {
        // The values are taken out as the crate is made and put back as it is deployed.
        harmony.Patch(pack, postfix: new HarmonyMethod(typeof(Galleon), nameof(Packed)));
        harmony.Patch(unpack, postfix: new HarmonyMethod(typeof(Galleon), nameof(Deployed)));
        // Removing the ship is refused while one of its chests is open.
        harmony.Patch(decide, prefix: new HarmonyMethod(typeof(Galleon), nameof(BeforeRemove)));
        // The crate weighs its cargo and is not portable when any of it is not.
        harmony.Patch(holdWeight, postfix: new HarmonyMethod(typeof(Galleon), nameof(Weight)));
        // Both postfixes change the result only for crates that carry chest cargo.
        harmony.Patch(portable, postfix: new HarmonyMethod(typeof(Galleon), nameof(Portable)));
        if (tooltip != null)
        {
            // Low priority makes this postfix run after higher-priority ones, so the Galleon line
            // is appended after their text.
            harmony.Patch(tooltip, postfix: new HarmonyMethod(typeof(Galleon), nameof(Tooltip)) { priority = Priority.Low });
        }
    }

    // Copies the values and the chest storages into the crate, then destroys the storages.
    static void Packed(Ship ship, ItemDrop.ItemData crate)
    {
        // Any exception is logged and kept from propagating out of Pack.
        try
        {
            var zdo = GalleonZdo(ship);
            // Ships without ShipHiddenContainerRoot or without a valid ZNetView yield no ZDO and
            // are left untouched.
            if (zdo == null || crate == null) { return; }

            var data = SaveValues(zdo, out var count);
            // Every store is collected before anything is written or destroyed.
            var storages = new List<(Chest Chest, ZDO Store, string Items)>();
            foreach (var chest in chests)
            {
                var store = StoreOf(zdo, chest);
                if (store == null) { continue; }
                var blob = store.GetByteArray(ZDOVars.s_items, null);
                // An empty storage counts as never opened.
                storages.Add((chest, store, blob == null || blob.Length == 0 ? null : Convert.ToBase64String(blob)));
            }

            crate.m_customData ??= new Dictionary<string, string>();
            // Marks the crate as carrying Galleon data even when no values or cargo follow;
            // Deployed and the crate patches look only for this key.
            crate.m_customData[VersionKey] = FormatVersion.ToString(CultureInfo.InvariantCulture);
            if (count > 0) { crate.m_customData[ValuesKey] = data; }
            var filled = 0;
            var destroy = new List<ZDO>();
            // Each store ends one of three ways: with no blob it is destroyed; with unreadable
            // cargo it is kept; with readable cargo it is destroyed, its blob stored under its
            // slot key only if it holds at least one item.
            foreach (var (chest, store, items) in storages)
            {
                if (items == null) { destroy.Add(store); continue; }   // never opened

                // A chest whose cargo cannot be read keeps its storage; an
                // empty one is destroyed without being stored.
                var cargo = Measure(items);
                if (!cargo.Read)
                {
                    Plugin.Log.LogWarning($"Galleon chest {chest.Slot}: its cargo could not be read and stays behind.");
                    continue;
                }
                if (cargo.Items > 0)
                {
                    crate.m_customData[ChestPrefix + chest.Slot.ToString(CultureInfo.InvariantCulture)] = items;
                    filled++;
                }
                destroy.Add(store);
            }

            foreach (var store in destroy)
            {
                // Ownership is taken first when another peer owns the store, so the destroy comes
                // from its owner.
                if (!store.IsOwner()) { store.SetOwner(ZDOMan.GetSessionID()); }
                ZDOMan.instance.DestroyZDO(store);
            }
            Plugin.Log.LogInfo($"Galleon packed: {count} ship values, {filled} of {storages.Count} chests with cargo.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Galleon packing: {ex}");
        }
    }

    // Writes the values back, refits the upgrades and refills the chests; a
    // chest that cannot be rebuilt spills its cargo by the ship.
    static void Deployed(Ship ship, ItemDrop.ItemData crate)
    {
        var custom = crate?.m_customData;
        // Crates packed without this patch have no version key and deploy as before.
        if (custom == null || !custom.ContainsKey(VersionKey)) { return; }
        var zdo = GalleonZdo(ship);
        if (zdo == null) { return; }

        var restored = 0;
        // Values and upgrades sit in their own try, so a failure there still lets the chests be
        // refilled.
        try
        {
            if (custom.TryGetValue(ValuesKey, out var data)) { restored = LoadValues(zdo, data); }

            // Searches inactive children too; with no ShipUpgradeTable the values are written but
            // not reapplied.
            var table = ship.GetComponentInChildren(tableType, true);
            if (table != null) { reapply.Invoke(table, null); }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Galleon upgrades: {ex}");
        }

        // May be null; Refill then returns false and every stored chest spills.
        var artisan = ship.GetComponent(rootType);
        var refilled = 0;
        var spilled = 0;
        foreach (var chest in chests)
        {
            // Slots with no stored cargo were empty or never opened at packing and are skipped.
            if (!custom.TryGetValue(ChestPrefix + chest.Slot.ToString(CultureInfo.InvariantCulture), out var items) || string.IsNullOrEmpty(items)) { continue; }
            var filled = false;
            // A throwing refill counts as not filled, so its cargo is spilled rather than lost.
            try { filled = Refill(artisan, ship, chest, items); }
            catch (Exception ex) { Plugin.Log.LogError($"Galleon chest {chest.Slot}: {ex}"); }
            if (filled) { refilled++; }
            else { Spill(ship, items); spilled++; }
        }
        Plugin.Log.LogInfo($"Galleon deployed: {restored} ship values, {refilled} chests refilled" + (spilled > 0 ? $", {spilled} spilled into crates by the ship." : "."));
    }

    // Refuses removal while anyone has one of the Galleon's chests open.
    static bool BeforeRemove(Piece piece, ref bool __result)
    {
        try
        {
            var zdo = GalleonZdo(piece ? piece.GetComponentInChildren<Ship>() : null);
            // Returning true lets Decide run as usual for anything that is not a Galleon.
            if (zdo == null) { return true; }
            foreach (var chest in chests)
            {
                var store = StoreOf(zdo, chest);
                // A store whose in-use flag is 1 is open; the first one found blocks removal.
                if (store == null || store.GetInt(ZDOVars.s_inUse) != 1) { continue; }
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Text("Хтось відкрив скриню галеона — спершу закрийте її", "Кто-то открыл сундук галеона — сначала закройте его", "Someone has a Galleon chest open - close it first"));
                // Setting the result and returning false skips Decide, which then reports false.
                __result = false;
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Galleon chest check: {ex}");
        }
        return true;
    }

    /// <summary>
    /// __0 is Harmony's name for HoldWeight's first argument, the crate item; the chest weight is
    /// added to what HoldWeight already computed.
    /// </summary>
    static void Weight(ItemDrop.ItemData __0, ref float __result)
    {
        if (Chests(__0, out var all)) { __result += all.Weight; }
    }

    static void Portable(ItemDrop.ItemData __0, ref bool __result)
    {
        // Only ever turns true into false: one non-teleportable item in any chest makes the crate
        // not portable.
        if (__result && Chests(__0, out var all) && !all.Portable) { __result = false; }
    }

    // Names the packed upgrades and the number of items in the chests.
    static void Tooltip(object[] __args, ref string __result)
    {
        // The GetTooltip overload is matched only by its first parameter, so the item is taken
        // from the argument array.
        if (__args == null || __args.Length == 0 || !(__args[0] is ItemDrop.ItemData item)
            || item.m_customData == null || !item.m_customData.ContainsKey(VersionKey))
        {
            return;
        }
        // The return value is ignored; with no chest keys the item count is 0.
        Chests(item, out var all);
        __result += "\n" + string.Format(Text(
            "Галеон: покращень {0}, у скринях {1} шт.", "Галеон: улучшений {0}, в сундуках {1} шт.",
            "Galleon: {0} upgrades, {1} items in the chests"), Upgrades(item), all.Items);
    }

    /// <summary>
    /// Null unless the ship has the hidden container root, so other ships are never touched.
    /// </summary>
    static ZDO GalleonZdo(Ship ship)
    {
        if (ship == null || ship.GetComponent(rootType) == null) { return null; }
        var view = ship.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    // The linked store of a hull's chest, else the one found by the ship's
    // stable id and the chest's slot.
    static ZDO StoreOf(ZDO ship, Chest chest)
    {
        // The linked ZDO is accepted only if its prefab is one of the hidden storage prefabs.
        var link = ship.GetZDOID(chest.LinkKey);
        if (!link.IsNone())
        {
            var store = ZDOMan.instance.GetZDO(link);
            if (store != null && hiddenPrefabs.Contains(store.GetPrefab())) { return store; }
        }

        // The fallback scans every ZDO the manager holds, matching slot and parent stable id; a
        // hull without a stable id has no fallback.
        var id = ship.GetString(StableIdKey, "");
        if (string.IsNullOrEmpty(id) || !(objectsById?.GetValue(ZDOMan.instance) is IDictionary zdos)) { return null; }
        foreach (var value in zdos.Values)
        {
            if (value is ZDO zdo && hiddenPrefabs.Contains(zdo.GetPrefab())
                && zdo.GetInt(SlotKey, -1) == chest.Slot
                && zdo.GetString(ParentStableIdKey, "") == id)
            {
                return zdo;
            }
        }
        return null;
    }

    // Every known value that is set, in its own type, as one base64 package.
    static string SaveValues(ZDO zdo, out int count)
    {
        // Each key is probed in all four kinds, with a sentinel default standing for unset; a key
        // set in several kinds yields one entry per kind.
        var found = new List<(string Key, int Type, object Value)>();
        foreach (var key in values)
        {
            var hash = key.GetStableHashCode();
            var text = zdo.GetString(hash, null);
            if (text != null) { found.Add((key, StringValue, text)); }
            var whole = zdo.GetInt(hash, int.MinValue);
            if (whole != int.MinValue) { found.Add((key, IntValue, whole)); }
            var part = zdo.GetFloat(hash, float.NaN);
            if (!float.IsNaN(part)) { found.Add((key, FloatValue, part)); }
            var long64 = zdo.GetLong(hash, long.MinValue);
            if (long64 != long.MinValue) { found.Add((key, LongValue, long64)); }
        }

        // Layout is the format version, the entry count, then key, kind and value per entry;
        // upgrade_cannon set to 2 writes the key, the int code of 'i' and 2.
        var package = new ZPackage();
        package.Write(FormatVersion);
        package.Write(found.Count);
        foreach (var (key, type, value) in found)
        {
            package.Write(key);
            package.Write(type);
            switch (type)
            {
                case StringValue: package.Write((string)value); break;
                case IntValue: package.Write((int)value); break;
                case FloatValue: package.Write((float)value); break;
                default: package.Write((long)value); break;
            }
        }
        count = found.Count;
        return package.GetBase64();
    }

    // Writes the packed values back and returns how many there were.
    static int LoadValues(ZDO zdo, string data)
    {
        // Read back in the order SaveValues wrote it; each key is hashed again to address the
        // hull's ZDO.
        var package = new ZPackage(data);
        if (package.ReadInt() != FormatVersion) { throw new InvalidOperationException("unknown format of the crate's Galleon values"); }
        var count = package.ReadInt();
        for (var i = 0; i < count; i++)
        {
            var hash = package.ReadString().GetStableHashCode();
            switch (package.ReadInt())
            {
                case StringValue: zdo.Set(hash, package.ReadString()); break;
                case IntValue: zdo.Set(hash, package.ReadInt()); break;
                case FloatValue: zdo.Set(hash, package.ReadSingle()); break;
                case LongValue: zdo.Set(hash, package.ReadLong()); break;
                // An unknown kind throws, since its value length is unknown and the rest could not
                // be read.
                default: throw new InvalidOperationException("unknown value kind in the crate's Galleon values");
            }
        }
        return count;
    }

    // Creates the chest's storage through Artisan and loads the saved items
    // into it, unless it already holds items.
    static bool Refill(Component artisan, Ship ship, Chest chest, string items)
    {
        // Returns false in every case where the chest cannot be rebuilt, which makes Deployed
        // spill the cargo.
        if (artisan == null) { return false; }
        var parent = ship.transform.Find(chest.VisualPath);
        if (parent == null) { return false; }
        // The third slot is an out parameter that GetOrCreateStorageAuthority fills with the
        // store's ZNetView.
        var args = new object[] { chest.Def, parent, null };
        var container = getOrCreate.Invoke(artisan, args) as Container;
        var view = args[2] as ZNetView;
        // A chest that already holds items is not overwritten; its saved cargo spills instead.
        if (container == null || view == null || !view.IsValid() || container.GetInventory().NrOfItems() > 0) { return false; }
        // Both the store's ZDO and the live inventory receive the cargo.
        view.GetZDO().Set(ZDOVars.s_items, Convert.FromBase64String(items));
        container.GetInventory().Load(new ZPackage(items));
        return true;
    }

    // Puts the cargo into cargo crates by the ship and drops what does not fit.
    static void Spill(Ship ship, string items)
    {
        // A 16 by 16 scratch inventory, 256 slots, holds the cargo while it is moved.
        var inventory = new Inventory(ChestPrefix, null, 16, 16);
        inventory.Load(new ZPackage(items));
        var at = ship.transform.position + Vector3.up * 3f;
        var crate = ZNetScene.instance.GetPrefab("CargoCrate_DO") ?? ZNetScene.instance.GetPrefab("CargoCrate");
        // At most 16 crates; the loop stops when no crate prefab exists, when a crate has no
        // Container, or when nothing more moved into it.
        for (var tries = 0; tries < 16 && crate != null && inventory.NrOfItems() > 0; tries++)
        {
            var container = UnityEngine.Object.Instantiate(crate, at + UnityEngine.Random.insideUnitSphere, Quaternion.identity).GetComponent<Container>();
            var before = inventory.NrOfItems();
            container?.GetInventory().MoveAll(inventory);
            if (container == null || inventory.NrOfItems() >= before) { break; }
        }
        // Whatever did not fit in a crate is dropped as loose items at the same point.
        foreach (var item in inventory.GetAllItems().ToList()) { ItemDrop.DropItem(item, 0, at, Quaternion.identity); }
        Plugin.Log.LogWarning("A Galleon chest could not be made again; its cargo is in crates by the ship.");
    }

    /// <summary>
    /// Read is false when the blob could not be loaded; the other fields then hold only what was
    /// summed before the failure.
    /// </summary>
    private struct Cargo
    {
        public float Weight;
        public int Items;
        public bool Portable;
        public bool Read;
    }

    /// <summary>
    /// Keyed by the base64 cargo string; cleared whole once it grows past 64 entries.
    /// </summary>
    static readonly Dictionary<string, Cargo> measured = new();

    // Weight, item count and portability summed over the chests in the crate;
    // each measurement is cached by its saved string.
    static bool Chests(ItemDrop.ItemData item, out Cargo total)
    {
        // Portable starts true so that combining the chests with AND can only lower it.
        total = new Cargo { Portable = true };
        if (item?.m_customData == null || !item.m_customData.ContainsKey(VersionKey)) { return false; }
        var held = false;
        foreach (var pair in item.m_customData)
        {
            if (!pair.Key.StartsWith(ChestPrefix, StringComparison.Ordinal)) { continue; }
            var one = Measure(pair.Value);
            total.Weight += one.Weight;
            total.Items += one.Items;
            total.Portable &= one.Portable;
            held = true;
        }
        // True only when at least one chest key exists, so crates without cargo keep their base
        // weight and portability.
        return held;
    }

    static Cargo Measure(string items)
    {
        // Failed reads are cached too, so a bad blob is not parsed and logged again on every
        // tooltip.
        if (measured.TryGetValue(items, out var hit)) { return hit; }
        var result = new Cargo { Portable = true };
        try
        {
            var inventory = new Inventory(ChestPrefix, null, 16, 16);
            inventory.Load(new ZPackage(items));
            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_shared is null) { continue; }
                result.Weight += item.GetWeight(-1);
                // Counts stack sizes, so a stack of 20 adds 20.
                result.Items += item.m_stack;
                result.Portable &= item.m_shared.m_teleportable;
            }
            result.Read = true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Galleon chest cargo: {ex.Message}");
        }
        if (measured.Count > 64) { measured.Clear(); }
        measured[items] = result;
        return result;
    }

    // How many upgrade values are not zero, the sail colour aside.
    static int Upgrades(ItemDrop.ItemData item)
    {
        // Reads the values package without writing anything, skipping each value by its kind.
        if (!item.m_customData.TryGetValue(ValuesKey, out var data)) { return 0; }
        var sum = 0;
        try
        {
            var package = new ZPackage(data);
            package.ReadInt();
            for (var count = package.ReadInt(); count-- > 0;)
            {
                var key = package.ReadString();
                switch (package.ReadInt())
                {
                    case FloatValue: package.ReadSingle(); break;
                    case LongValue: package.ReadLong(); break;
                    case StringValue: package.ReadString(); break;
                    default:
                    {
                        var value = package.ReadInt();
                        // Entries of int kind land here: upgrade_cannon 2 counts, while
                        // upgrade_sail_color 5 and parrot_cycle 1 do not, giving 1.
                        if (value != 0 && key.StartsWith("upgrade_", StringComparison.Ordinal) && key != "upgrade_sail_color") { sum++; }
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Galleon crate values: {ex.Message}");
        }
        return sum;
    }

    /// <summary>
    /// Chooses by the selected language name and falls back to English, also when Localization does
    /// not exist yet.
    /// </summary>
    static string Text(string ukrainian, string russian, string english) => Localization.instance?.GetSelectedLanguage() switch
    {
        "Ukrainian" => ukrainian,
        "Russian" => russian,
        _ => english,
    };
}
