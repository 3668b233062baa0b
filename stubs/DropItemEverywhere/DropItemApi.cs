// Stand-in for the DropItemEverywhere partner mod's API (version 2): reads the local player's
// wielded stack, lowers it and places the dropped part in the level as a world item.
using Player;

namespace SelroTra.DropItemEverywhere;

public static class DropItemApi
{
    /// <summary>A property, so a caller reads the version of the build that is loaded.</summary>
    public static int ApiVersion { get; set; } = 2;

    public static bool TryGetHeldAmount(out float heldAmmo, out string error)
    {
        heldAmmo = 0f;
        if (!TryHeld(out PlayerBackpack? backpack, out ItemEquippable? item, out error))
            return false;

        heldAmmo = AmountOf(backpack, item);
        return true;
    }

    /// <summary>Drops up to ammo from the wielded stack; dropping all of it drops the item itself.</summary>
    public static bool TryDropHeldAmount(float ammo, out float droppedAmmo, out string error)
    {
        droppedAmmo = 0f;
        if (!TryHeld(out PlayerBackpack? backpack, out ItemEquippable? item, out error))
            return false;
        float held = AmountOf(backpack, item);
        if (!(ammo > 0f))
        {
            error = "nothing to drop";
            return false;
        }

        droppedAmmo = Math.Min(ammo, held);
        if (droppedAmmo >= held)
        {
            PlayerBackpackManager.MasterRemoveItem(item, backpack.Owner);
            StandInGame.Current.Place(item);
            return true;
        }

        if (PlayerAmmoStorage.PoolOf(item.pItemData.slot) is AmmoType pool)
        {
            backpack.AmmoStorage.SetAmmo(pool, held - droppedAmmo);
        }
        else
        {
            pItemData_Custom custom = item.GetCustomData();
            custom.ammo = held - droppedAmmo;
            item.SetCustomData(custom, true);
        }

        StandInGame.Current.Place(StandInGame.CreateLike(item, droppedAmmo));
        return true;
    }

    private static float AmountOf(PlayerBackpack backpack, Item item) =>
        PlayerAmmoStorage.PoolOf(item.pItemData.slot) is AmmoType pool
            ? backpack.AmmoStorage.GetAmmoInPack(pool)
            : item.GetCustomData().ammo;

    private static bool TryHeld(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PlayerBackpack? backpack,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ItemEquippable? item,
        out string error)
    {
        backpack = PlayerBackpackManager.LocalBackpack;
        item = backpack == null ? null : backpack.Agent.Inventory.WieldedItem;
        error = item == null ? "the local player holds nothing" : string.Empty;
        return item != null;
    }
}
