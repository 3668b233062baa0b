// Stand-in for the game's items: the item with its data and data block, the equippable and
// in-level kinds, and the interaction component a world item is picked up through.
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using Player;

public class Item : Il2CppObjectBase
{
    public pItemData pItemData;

    protected Item(ItemDataBlock block, float ammo)
    {
        ItemDataBlock = block;
        pItemData.slot = block.inventorySlot;
        pItemData.itemID_gearCRC = block.persistentID;
        pItemData.custom.ammo = ammo;
    }

    public ItemDataBlock ItemDataBlock { get; }

    /// <summary>The world pickup while the item lies in the level.</summary>
    internal LG_PickupItem_Sync? PickupSync { get; set; }

    public pItemData_Custom GetCustomData() => pItemData.custom;

    /// <summary>Sets the item's own copy and, for an item in the level, its synchronized state.</summary>
    public virtual void SetCustomData(pItemData_Custom custom, bool sync)
    {
        pItemData.custom = custom;
        PickupSync?.SetCustomData(custom, sync);
    }
}

public class ItemEquippable : Item
{
    public ItemEquippable(ItemDataBlock block, float ammo)
        : base(block, ammo)
    {
    }

    /// <summary>The agent whose backpack holds the item.</summary>
    public PlayerAgent? Owner { get; internal set; }
}

public class ItemInLevel : Item
{
    protected ItemInLevel(ItemDataBlock block, float ammo)
        : base(block, ammo)
    {
    }
}

public interface IInteractable
{
    nint Pointer { get; }

    T? TryCast<T>() where T : Il2CppObjectBase;
}

public sealed class Interact_Base : UnityEngine.MonoBehaviour, IInteractable
{
    public bool IsActive { get; private set; } = true;

    public void SetActive(bool active) => IsActive = active;
}
