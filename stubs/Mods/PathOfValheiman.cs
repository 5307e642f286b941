// Stands in for Path of Valheiman 7.5: its plug-in class and the two ship crate types that the
// Galleon patches bind to by name.
using BepInEx;

namespace PassiveTree;

[BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "7.5.0")]
public sealed class PathOfValheiman : BaseUnityPlugin { }

// The Open Shipyard: packs a ship into a crate item and deploys one into a built ship.
public static class ShipyardCrate
{
    public const string ShipKey = "pov.ship";

    public static void Pack(Ship ship, ItemDrop.ItemData crate)
    {
        crate.m_customData ??= new();
        crate.m_customData[ShipKey] = ship.name;
    }

    public static void Unpack(Ship ship, ItemDrop.ItemData crate) => crate.m_customData.Remove(ShipKey);
}

public static class ShipCrate
{
    // Whether the ship that the piece belongs to may be removed.
    public static bool Decide(Piece piece) => piece && piece.GetComponentInChildren<Ship>();

    public static float HoldWeight(ItemDrop.ItemData crate) => crate.GetWeight(-1);

    public static bool PortableShip(ItemDrop.ItemData crate) => crate.m_shared.m_teleportable;
}
