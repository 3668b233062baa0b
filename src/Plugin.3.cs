using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SelroTra.StackProMax;

[BepInPlugin(
    PluginInfo.Guid,
    PluginInfo.Name,
    PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource? PluginLog;
    internal static ConfigEntry<bool>? ResourcePacksEnabled;
    internal static ConfigEntry<int>? ResourcePackStackLimit;
    internal static ConfigEntry<bool>? ConsumablesEnabled;
    internal static ConfigEntry<int>? ConsumableStackLimit;

    private static ConfigFile? _configFile;
    private static string? _appliedConfigHash;
    private static bool _masterReadWarningLogged;
    private static bool _stackErrorLogged;

    public override void Load()
    {
        PluginLog = Log;
        _configFile = Config;

        ResourcePacksEnabled = Config.Bind(
            "ResourcePacks",
            "Enabled",
            true,
            "Allow the host to merge pickups into the matching resource-pack stack.");
        ResourcePackStackLimit = Config.Bind(
            "ResourcePacks",
            "MaxStackCount",
            StackPolicy.DefaultStackLimit,
            new ConfigDescription(
                "Maximum full resource-pack units in one stack. Six units correspond to 120 normalized resource-pack ammo units.",
                new AcceptableValueRange<int>(
                    1,
                    StackPolicy.MaximumStackLimit)));
        ConsumablesEnabled = Config.Bind(
            "Consumables",
            "Enabled",
            true,
            "Allow the host to merge pickups into the matching consumable stack.");
        ConsumableStackLimit = Config.Bind(
            "Consumables",
            "MaxStackCount",
            StackPolicy.DefaultStackLimit,
            new ConfigDescription(
                "Maximum consumable ammo units in one matching stack.",
                new AcceptableValueRange<int>(
                    1,
                    StackPolicy.MaximumStackLimit)));

        // Saving before hashing makes the first hash match the file just written, so the first
        // pickup does not reload it.
        Config.Save();
        // If hashing fails here, the next readable hash differs and triggers a reload.
        _appliedConfigHash = TryHashConfig(out _, out _)
            ? HashConfigFile()
            : string.Empty;

        Harmony harmony = new Harmony(PluginInfo.Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);

        MethodBase? pickupStackTarget = AccessTools.Method(
            typeof(LevelGeneration.LG_PickupItem_Sync),
            nameof(LevelGeneration.LG_PickupItem_Sync.AttemptInteract));
        // The pickup patch must be confirmed, because without it the plugin does nothing. A
        // missing patch makes loading fail instead.
        if (pickupStackTarget is null || !HasOwnPatch(harmony, pickupStackTarget))
        {
            throw new InvalidOperationException(
                "Required host pickup stacking patch was not installed.");
        }

        Log.LogInfo(
            $"{PluginInfo.Name} {PluginInfo.Version} loaded; " +
            "host-authoritative pickup stacking active; " +
            $"resource packs={ResourcePacksEnabled.Value}, limit={ResourcePackStackLimit.Value}; " +
            $"consumables={ConsumablesEnabled.Value}, limit={ConsumableStackLimit.Value}; " +
            "config hot reload checks the stable cfg before each host pickup interaction.");
    }

    internal static bool IsHost()
    {
        try
        {
            // If the flag cannot be read, this peer is treated as a non-host. The warning is
            // logged once.
            return SNetwork.SNet.IsMaster;
        }
        catch (Exception ex)
        {
            if (!_masterReadWarningLogged)
            {
                _masterReadWarningLogged = true;
                PluginLog?.LogWarning(
                    "SNet.IsMaster could not be read; stacking remains disabled on this peer: " +
                    ex.Message);
            }

            return false;
        }
    }

    /// <summary>
    /// Runs before each host pickup. On any failure the previously loaded values stay in effect.
    /// </summary>
    internal static void TryReloadConfig()
    {
        if (_configFile is null)
            return;

        try
        {
            if (!TryHashConfig(out string? diskHash, out long lastWriteUtcTicks))
                return;

            long nowUtcTicks = DateTime.UtcNow.Ticks;
            if (!ConfigReloadPolicy.ShouldReload(
                    _appliedConfigHash,
                    diskHash,
                    lastWriteUtcTicks,
                    nowUtcTicks))
            {
                return;
            }

            _configFile.Reload();
            // The hash is re-read from disk after the reload. A failed read stores an empty hash,
            // so the next pickup tries again.
            _appliedConfigHash = HashConfigFile();
            PluginLog?.LogInfo(
                $"Config hot-reloaded: resource packs={ResourcePacksEnabled!.Value}/{ResourcePackStackLimit!.Value}; " +
                $"consumables={ConsumablesEnabled!.Value}/{ConsumableStackLimit!.Value}.");
        }
        catch (Exception ex)
        {
            PluginLog?.LogWarning(
                "Config hot reload failed; previous values remain in use: " + ex.Message);
        }
    }

    /// <summary>
    /// One flag covers all stack failures, so only the first failure in a session is logged.
    /// </summary>
    internal static void LogWarningOnce(string message)
    {
        if (_stackErrorLogged)
            return;

        _stackErrorLogged = true;
        PluginLog?.LogWarning(message);
    }

    private static bool HasOwnPatch(Harmony harmony, MethodBase target)
    {
        // This only sees methods patched by this Harmony instance id.
        foreach (MethodBase patchedTarget in harmony.GetPatchedMethods())
        {
            if (patchedTarget == target)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the file between two metadata snapshots. A change in size or write time during the
    /// read means a write was still in progress, so it returns false.
    /// </summary>
    private static bool TryHashConfig(out string? hash, out long lastWriteUtcTicks)
    {
        hash = string.Empty;
        lastWriteUtcTicks = 0;

        string path = _configFile?.ConfigFilePath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        FileInfo before = new FileInfo(path);
        before.Refresh();

        byte[] bytes = File.ReadAllBytes(path);

        FileInfo after = new FileInfo(path);
        after.Refresh();

        if (!after.Exists ||
            before.Length != after.Length ||
            before.LastWriteTimeUtc.Ticks != after.LastWriteTimeUtc.Ticks ||
            bytes.Length != after.Length)
        {
            return false;
        }

        hash = Convert.ToHexString(SHA256.HashData(bytes));
        lastWriteUtcTicks = after.LastWriteTimeUtc.Ticks;
        return true;
    }

    private static string HashConfigFile() =>
        TryHashConfig(out string? hash, out _) ? hash! : string.Empty;

}
