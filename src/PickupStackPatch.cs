using System;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;

namespace SelroTra.StackProMax;

[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract))]
internal static class PickupStackPatch
{
    [HarmonyPrefix]
    private static bool Prefix(
        LG_PickupItem_Sync __instance,
        pPickupItemInteraction interaction)
    {
        // Only the host merges stacks. On other peers the vanilla pickup always runs unchanged.
        if (!Plugin.IsHost())
            return true;

        // The reload runs first so that edited limits already apply to this pickup.
        Plugin.TryReloadConfig();

        // Nothing is changed inside this try, so any exception can fall back to the vanilla
        // pickup.
        try
        {
            if (__instance == null ||
                interaction.type != ePickupItemInteractionType.Pickup)
            {
                return true;
            }

            Item? pickupItem = __instance.item;
            if (pickupItem == null)
                return true;

            InventorySlot slot = pickupItem.pItemData.slot;
            // StackPolicy works on the numeric slot value, so its slot constants must match
            // InventorySlot.
            StackKind kind = StackPolicy.KindForSlot((int)slot);
            if (kind == StackKind.None)
                return true;

            bool featureEnabled = kind == StackKind.ResourcePack
                ? Plugin.ResourcePacksEnabled!.Value
                : Plugin.ConsumablesEnabled!.Value;
            if (!featureEnabled)
                return true;

            int stackLimit = kind == StackKind.ResourcePack
                ? Plugin.ResourcePackStackLimit!.Value
                : Plugin.ConsumableStackLimit!.Value;

            if (!interaction.pPlayer.TryGetPlayer(out SNet_Player? player) ||
                player == null || !player.HasCharacterSlot)
            {
                return true;
            }

            PlayerBackpack? backpack = null;
            if (!PlayerBackpackManager.TryGetBackpack(player, ref backpack) ||
                backpack is null)
            {
                return true;
            }

            BackpackItem? backpackItem = null;
            bool hasExistingItem = backpack.TryGetBackpackItem(slot, ref backpackItem) &&
                                   backpackItem is not null &&
                                   backpackItem.Instance != null;
            if (!hasExistingItem)
                return true;

            // Non-null because hasExistingItem checked both the entry and its Instance.
            Item existingItem = backpackItem!.Instance;
            bool itemIdsMatch = existingItem.pItemData.itemID_gearCRC ==
                                pickupItem.pItemData.itemID_gearCRC;
            if (!itemIdsMatch)
                return true;

            PlayerAmmoStorage? ammoStorage = backpack.AmmoStorage;
            if (ammoStorage is null)
                return true;

            AmmoType ammoType = kind == StackKind.ResourcePack
                ? AmmoType.ResourcePackPlayer
                : AmmoType.CurrentConsumable;

            // Stored ammo in the pack stands for the carried item. Incoming ammo comes from the
            // item's custom data.
            float existingAmmo = ammoStorage.GetAmmoInPack(ammoType);
            float incomingAmmo = pickupItem.pItemData.custom.ammo;

            bool isPickupInteraction =
                interaction.type == ePickupItemInteractionType.Pickup;

            // TryPlan repeats the checks above so that it stays the single rule for when a merge
            // happens.
            if (!StackPolicy.TryPlan(
                    (int)slot,
                    isHost: true,
                    isPickupInteraction,
                    featureEnabled,
                    hasExistingItem,
                    itemIdsMatch,
                    stackLimit,
                    existingAmmo,
                    incomingAmmo,
                    out StackPlan plan))
            {
                return true;
            }

            // This is kept unchanged so the pickup item's data can be restored if applying the
            // plan fails.
            pItemData_Custom originalCustomData = pickupItem.GetCustomData();
            // Returning true lets the vanilla pickup run on the updated item. Returning false
            // cancels it.
            return TryApplyPlan(
                __instance,
                backpack,
                existingItem,
                player,
                ammoStorage,
                slot,
                pickupItem.pItemData.itemID_gearCRC,
                ammoType,
                existingAmmo,
                originalCustomData,
                plan);
        }
        catch (Exception ex)
        {
            Plugin.LogWarningOnce(
                "Stack evaluation failed before mutation; vanilla pickup continues: " +
                ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Applies the plan in order: pickup data, then removal or overflow. Each flag is set before
    /// its call, so a throw partway through still rolls that step back.
    /// </summary>
    private static bool TryApplyPlan(
        LG_PickupItem_Sync sync,
        PlayerBackpack backpack,
        Item existingItem,
        SNet_Player player,
        PlayerAmmoStorage ammoStorage,
        InventorySlot inventorySlot,
        uint itemIdGearCrc,
        AmmoType ammoType,
        float originalStoredAmmo,
        pItemData_Custom originalCustomData,
        StackPlan plan)
    {
        pItemData_Custom updatedCustomData = originalCustomData;
        // The pickup item takes the merged ammo, or the full capacity when there is overflow.
        updatedCustomData.ammo = plan.PickupAmmo;

        bool customDataWritten = false;
        bool removed = false;
        bool storageChanged = false;

        try
        {
            customDataWritten = true;
            sync.SetCustomData(updatedCustomData, true);

            if (plan.RemoveExistingItem)
            {
                removed = true;
                PlayerBackpackManager.MasterRemoveItem(existingItem, player);
            }
            else if (plan.OverflowAmmo > 0f)
            {
                storageChanged = true;
                ammoStorage.SetAmmo(ammoType, plan.OverflowAmmo);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Rollback runs in reverse order of the apply steps. Each undo step catches its own
            // failure so the later steps still run.
            bool rollbackComplete = true;

            if (storageChanged)
            {
                try { ammoStorage.SetAmmo(ammoType, originalStoredAmmo); }
                catch { rollbackComplete = false; }
            }

            if (removed)
            {
                try
                {
                    BackpackItem? restoredItem = null;
                    // The item is re-added only if it is no longer found by slot and ID, so a
                    // removal that never happened is not undone twice.
                    bool restored = backpack.TryGetBackpackItem(inventorySlot,
                        itemIdGearCrc, ref restoredItem) &&
                                    restoredItem is not null &&
                                    restoredItem.Instance != null;
                    if (!restored)
                        PlayerBackpackManager.MasterAddItem(existingItem, player);
                }
                catch { rollbackComplete = false; }
            }

            if (customDataWritten)
            {
                try { sync.SetCustomData(originalCustomData, true); }
                catch { rollbackComplete = false; }
            }

            Plugin.LogWarningOnce(
                "Stack transaction failed; vanilla pickup cancelled and rollbackComplete=" +
                rollbackComplete + " (" + ex.GetType().Name + ": " + ex.Message + ").");
            // The vanilla pickup is cancelled so it does not act on a partly applied merge.
            return false;
        }
    }
}
