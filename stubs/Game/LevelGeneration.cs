// Stand-in for the game's world pickup: the synchronized state of an item in the level and the
// game's own pickup, which exchanges a carried item of the same slot back into the level.
using System.Runtime.CompilerServices;
using Player;
using SNetwork;

namespace LevelGeneration;

public enum ePickupItemInteractionType : byte
{
    Place,
    Pickup,
}

public enum ePickupItemStatus : byte
{
    PlacedInLevel,
    PickedUp,
}

public struct pPickupItemInteraction
{
    public ePickupItemInteractionType type;
    public pPlayer pPlayer;
    public pItemData_Custom custom;
}

public struct pPickupItemState
{
    public ePickupItemStatus status;
    public pItemData_Custom custom;
}

public sealed class LG_PickupItem_Sync : UnityEngine.MonoBehaviour
{
    private pPickupItemState _state;

    internal LG_PickupItem_Sync(Item item)
    {
        this.item = item;
        _state.custom = item.pItemData.custom;
    }

    public Item item { get; }

    /// <summary>The game's interaction component of this world item.</summary>
    public Interact_Base Interact { get; internal set; } = null!;

    public pPickupItemState GetCurrentState() => _state;

    public pItemData_Custom GetCustomData() => _state.custom;

    public void SetCustomData(pItemData_Custom custom, bool sync) => _state.custom = custom;

    /// <summary>
    /// The game's own pickup: a carried item in the slot goes back to the level with its amount,
    /// and the world item moves into the slot with its synchronized amount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptInteract(pPickupItemInteraction interaction)
    {
        if (interaction.type != ePickupItemInteractionType.Pickup || _state.status != ePickupItemStatus.PlacedInLevel ||
            !interaction.pPlayer.TryGetPlayer(out SNet_Player? player) ||
            !PlayerBackpackManager.TryGetBackpack(player, out PlayerBackpack? backpack))
            return;

        InventorySlot slot = item.pItemData.slot;
        if (backpack.TryGetBackpackItem(slot, out BackpackItem? carried))
        {
            PlayerBackpackManager.MasterRemoveItem(carried.Instance, player);
            StandInGame.Current.Place(carried.Instance);
        }

        _state.status = ePickupItemStatus.PickedUp;
        item.pItemData.custom = _state.custom;
        item.PickupSync = null;
        PlayerBackpackManager.MasterAddItem(item, player);
    }
}
