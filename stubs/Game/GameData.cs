// Stand-in for the game's item data blocks: the item id, its inventory slot and its native stack size.
namespace GameData;

public sealed class ItemDataBlock
{
    public ItemDataBlock(string name, uint persistentID, Player.InventorySlot inventorySlot, int consumableAmmoMax)
    {
        this.name = name;
        this.persistentID = persistentID;
        this.inventorySlot = inventorySlot;
        ConsumableAmmoMax = consumableAmmoMax;
    }

    public string name { get; }

    public uint persistentID { get; }

    public Player.InventorySlot inventorySlot { get; }

    public int ConsumableAmmoMax { get; }
}
