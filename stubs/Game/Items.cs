// Stands in for Valheim's items: item data and drops, inventories saved through ZPackage, and
// containers whose inventory is kept in their ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;

    // Leaves the item lying in the world; an amount of 0 drops the whole stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item;
        if (amount > 0) { item.m_stack = amount; }
        return drop;
    }

    public class ItemData
    {
        public Dictionary<string, string> m_customData = new();
        public int m_stack = 1;
        public SharedData m_shared = new();

        // -1 weighs the whole stack.
        public float GetWeight(int stack) => m_shared.m_weight * (stack < 0 ? m_stack : stack);

        public static string GetTooltip(ItemData item, int qualityLevel) =>
            $"{item.m_shared.m_name}\nWeight: {item.GetWeight(-1):0.0}";

        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public bool m_teleportable = true;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int slots;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) => slots = w * h;

    // One item a slot; false when every slot is taken.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= slots) { return false; }
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return true;
    }

    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Moves what fits and leaves the rest in the other inventory.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToArray())
        {
            if (!AddItem(item)) { break; }
            fromInventory.m_inventory.Remove(item);
        }
        fromInventory.m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_shared.m_weight);
            pkg.Write(item.m_shared.m_teleportable ? 1 : 0);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (var count = pkg.ReadInt(); count-- > 0;)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = pkg.ReadString() } };
            item.m_stack = pkg.ReadInt();
            item.m_shared.m_weight = pkg.ReadSingle();
            item.m_shared.m_teleportable = pkg.ReadInt() != 0;
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    // Every change of the inventory is saved into the ZDO's s_items, as other peers read it there.
    private void Awake()
    {
        m_inventory = new Inventory(name, null, 4, 2);
        var view = GetComponent<ZNetView>();
        if (view == null) { return; }
        m_inventory.m_onChanged = () =>
        {
            var pkg = new ZPackage();
            m_inventory.Save(pkg);
            view.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        };
    }

    public Inventory GetInventory() => m_inventory;
}
