using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;

namespace SelroTra.StackProMax;

[BepInPlugin("SelroTra.StackProMax", "StackProMax", "1.3.10")]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource? PluginLog;

    internal static ConfigEntry<bool>? ResourcePacksEnabled;
    internal static ConfigEntry<int>? ResourcePackStackLimit;
    internal static ConfigEntry<bool>? ConsumablesEnabled;
    internal static ConfigEntry<int>? ConsumableStackLimit;

    private static ConfigFile? _configFile;
    private static string _appliedConfigHash = string.Empty;
    private static bool _masterReadWarningLogged;
    private static bool _stackErrorLogged;

    public override void Load()
    {
        PluginLog = Log;
        _configFile = Config;
        ResourcePacksEnabled = Config.Bind("ResourcePacks", "Enabled", true,
            "Allow the host to merge pickups into the matching resource-pack stack.");
        ResourcePackStackLimit = Config.Bind("ResourcePacks", "MaxStackCount", 6,
            new ConfigDescription("Maximum full resource-pack units in one stack. Six units correspond to 120 normalized resource-pack ammo units.",
                new AcceptableValueRange<int>(1, 999)));
        ConsumablesEnabled = Config.Bind("Consumables", "Enabled", true,
            "Allow the host to merge pickups into the matching consumable stack.");
        ConsumableStackLimit = Config.Bind("Consumables", "MaxStackCount", 6,
            new ConfigDescription("Maximum consumable ammo units in one matching stack.",
                new AcceptableValueRange<int>(1, 999)));
        Config.Save();
        _appliedConfigHash = TryHashConfig(out _, out _) ? HashConfigFile() : string.Empty;

        var harmony = new Harmony("SelroTra.StackProMax");
        harmony.PatchAll(typeof(Plugin).Assembly);

        var transferTarget = AccessTools.Method(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract));
        if (transferTarget == null || !HasOwnPatch(harmony, transferTarget))
            throw new InvalidOperationException("Required host pickup stacking patch was not installed.");

        var consumptionTarget = AccessTools.Method(
            typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.UpdateBulletsInPack));
        if (consumptionTarget == null || !HasOwnPatch(harmony, consumptionTarget) || !HasSingleConsumptionEntry(consumptionTarget))
            throw new InvalidOperationException("Required native consumption seam patch was not installed as one prefix/postfix pair.");

        Log.LogInfo($"StackProMax 1.3.10 loaded; host-authoritative pickup stacking active; " +
                    $"resource packs={ResourcePacksEnabled.Value}, limit={ResourcePackStackLimit.Value}; " +
                    $"consumables={ConsumablesEnabled.Value}, limit={ConsumableStackLimit.Value}; " +
                    "native consumption seam hooked once (ammo types 3/5); config hot reload checks the stable cfg before each host pickup interaction.");
    }

    internal static bool IsHost()
    {
        try { return SNetwork.SNet.IsMaster; }
        catch (Exception ex)
        {
            if (!_masterReadWarningLogged)
            {
                _masterReadWarningLogged = true;
                PluginLog?.LogWarning("SNet.IsMaster could not be read; stacking remains disabled on this peer: " + ex.Message);
            }
            return false;
        }
    }

    internal static void TryReloadConfig()
    {
        if (_configFile == null) return;
        try
        {
            if (!TryHashConfig(out string diskHash, out long lastWriteUtcTicks))
                return;

            // DateTime.UtcNow is a cheap monotonic-enough wall-clock sample for a
            // 400 ms debounce and avoids substantially more work during combat.
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            if (!ConfigReloadPolicy.ShouldReload(_appliedConfigHash, diskHash, lastWriteUtcTicks, nowUtcTicks))
                return;

            _configFile.Reload();
            _appliedConfigHash = HashConfigFile();
            PluginLog?.LogInfo($"Config hot-reloaded: resource packs={ResourcePacksEnabled!.Value}/" +
                               $"{ResourcePackStackLimit!.Value}; consumables={ConsumablesEnabled!.Value}/" +
                               $"{ConsumableStackLimit!.Value}.");
        }
        catch (Exception ex) { PluginLog?.LogWarning("Config hot reload failed; previous values remain in use: " + ex.Message); }
    }

    internal static void LogWarningOnce(string message)
    {
        if (_stackErrorLogged) return;
        _stackErrorLogged = true;
        PluginLog?.LogWarning(message);
    }

    private static bool HasOwnPatch(Harmony harmony, System.Reflection.MethodBase target)
    {
        foreach (System.Reflection.MethodBase method in harmony.GetPatchedMethods())
            if (method == target) return true;
        return false;
    }

    private static bool HasSingleConsumptionEntry(System.Reflection.MethodBase target)
    {
        Patches? info = Harmony.GetPatchInfo(target);
        if (info == null) return false;

        int ownPrefixes = 0;
        foreach (Patch patch in info.Prefixes)
            if (patch.owner == "SelroTra.StackProMax")
                ownPrefixes++;

        int ownPostfixes = 0;
        foreach (Patch patch in info.Postfixes)
            if (patch.owner == "SelroTra.StackProMax")
                ownPostfixes++;
        return ownPrefixes == 1 && ownPostfixes == 1;
    }

    private static bool TryHashConfig(out string hash, out long lastWriteUtcTicks)
    {
        hash = string.Empty;
        lastWriteUtcTicks = 0;
        string path = _configFile == null ? string.Empty : _configFile.ConfigFilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        var firstInfo = new FileInfo(path);
        firstInfo.Refresh();
        byte[] bytes = File.ReadAllBytes(path);
        var lastInfo = new FileInfo(path);
        lastInfo.Refresh();
        if (!lastInfo.Exists || firstInfo.Length != lastInfo.Length ||
            bytes.Length != lastInfo.Length || lastInfo.LastWriteTimeUtc.Ticks != firstInfo.LastWriteTimeUtc.Ticks)
            return false;

        hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        lastWriteUtcTicks = lastInfo.LastWriteTimeUtc.Ticks;
        return true;
    }

    private static string HashConfigFile()
        => TryHashConfig(out string hash, out _) ? hash : string.Empty;
}

[HarmonyPatch(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract))]
internal static class PickupStackPatch
{
    [HarmonyPrefix]
    private static bool Prefix(LG_PickupItem_Sync __instance, pPickupItemInteraction interaction)
    {
        if (!Plugin.IsHost())
            return true;
        Plugin.TryReloadConfig();

        try
        {
            if (__instance == null || interaction.type != ePickupItemInteractionType.Pickup)
                return true;
            Item? pickupItem = __instance.item;
            if (pickupItem == null)
                return true;

            StackKind kind = pickupItem.pItemData.slot switch
            {
                InventorySlot.Consumable => StackKind.Consumable,
                InventorySlot.ResourcePack => StackKind.ResourcePack,
                _ => StackKind.None
            };
            if (kind == StackKind.None)
                return true;

            bool enabled = kind == StackKind.ResourcePack
                ? Plugin.ResourcePacksEnabled!.Value
                : Plugin.ConsumablesEnabled!.Value;
            if (!enabled)
                return true;
            int configuredLimit = kind == StackKind.ResourcePack
                ? Plugin.ResourcePackStackLimit!.Value
                : Plugin.ConsumableStackLimit!.Value;

            if (!interaction.pPlayer.TryGetPlayer(out SNetwork.SNet_Player player) ||
                player == null || !player.HasCharacterSlot)
                return true;
            PlayerBackpack? backpack = null;
            if (!PlayerBackpackManager.TryGetBackpack(player, ref backpack) || backpack == null)
                return true;

            uint pickupCrc = pickupItem.pItemData.itemID_gearCRC;
            BackpackItem? existingBackpackItem = null;
            bool hasExisting = backpack.TryGetBackpackItem(pickupItem.pItemData.slot, ref existingBackpackItem)
                && existingBackpackItem != null && existingBackpackItem.Instance != null;
            if (!hasExisting)
                return true;

            Item existingItem = existingBackpackItem!.Instance;
            bool sameItem = existingItem.pItemData.itemID_gearCRC == pickupCrc;
            if (!sameItem)
                return true;
            if (backpack.AmmoStorage == null)
                return true;

            bool resourcePack = kind == StackKind.ResourcePack;
            AmmoType ammoType = (AmmoType)(resourcePack
                ? ResourcePackOverflowPolicy.ResourcePackAmmoType
                : ConsumableOverflowPolicy.ConsumableAmmoType);
            float storedAmmo = backpack.AmmoStorage.GetAmmoInPack(ammoType);
            float pickupAmmo = pickupItem.pItemData.custom.ammo;
            bool regularInteraction = interaction.type == ePickupItemInteractionType.Pickup;
            bool registryEnabled = enabled;
            if (!StackPolicy.TryPlan(
                    (int)pickupItem.pItemData.slot,
                    true,
                    regularInteraction,
                    registryEnabled,
                    hasExisting,
                    sameItem,
                    configuredLimit,
                    storedAmmo,
                    pickupAmmo,
                    out StackPlan plan))
                return true;

            pItemData_Custom originalCustomData = pickupItem.GetCustomData();
            return TryApplyPlan(
                __instance,
                backpack,
                existingItem,
                player,
                backpack.AmmoStorage!,
                pickupItem.pItemData.slot,
                pickupItem.pItemData.itemID_gearCRC,
                ammoType,
                storedAmmo,
                originalCustomData,
                plan);
        }
        catch (Exception ex)
        {
            Plugin.LogWarningOnce("Stack evaluation failed before mutation; vanilla pickup continues: " + ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    private static bool TryApplyPlan(
        LG_PickupItem_Sync sync,
        PlayerBackpack backpack,
        Item existingItem,
        SNetwork.SNet_Player player,
        PlayerAmmoStorage ammoStorage,
        InventorySlot inventorySlot,
        uint itemIdGearCrc,
        AmmoType ammoType,
        float originalStoredAmmo,
        pItemData_Custom originalCustomData,
        StackPlan plan)
    {
        pItemData_Custom retainedCustomData = originalCustomData;
        retainedCustomData.ammo = plan.PickupAmmo;
        bool customDataMutated = false;
        bool existingRemoved = false;
        bool overflowMutated = false;
        try
        {
            customDataMutated = true;
            sync.SetCustomData(retainedCustomData, true);
            if (plan.RemoveExistingItem)
            {
                existingRemoved = true;
                PlayerBackpackManager.MasterRemoveItem(existingItem, player);
            }
            else
            {
                if (plan.OverflowAmmo > 0f)
                {
                    overflowMutated = true;
                    ammoStorage.SetAmmo(ammoType, plan.OverflowAmmo);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            bool rollbackComplete = true;
            if (overflowMutated)
                try { ammoStorage.SetAmmo(ammoType, originalStoredAmmo); }
                catch { rollbackComplete = false; }
            if (existingRemoved)
                try
                {
                    // Add back only when the native remove call failed before it
                    // detached the instance. A successful native remove followed by
                    // a later fault must not create a second duplicate item.
                    BackpackItem? current = null;
                    if (!backpack.TryGetBackpackItem(inventorySlot, itemIdGearCrc, ref current) || current == null || current.Instance == null)
                        PlayerBackpackManager.MasterAddItem(existingItem, player);
                }
                catch { rollbackComplete = false; }
            if (customDataMutated)
                try { sync.SetCustomData(originalCustomData, true); }
                catch { rollbackComplete = false; }
            Plugin.LogWarningOnce("Stack transaction failed; vanilla pickup cancelled and rollbackComplete=" + rollbackComplete + " (" + ex.GetType().Name + ": " + ex.Message + ").");
            return false;
        }
    }
}
