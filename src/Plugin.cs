/*
 * Sets up the plugin and runs its shared runtime services. Load binds the config entries, saves
 * the file and records its hash, then installs each Harmony patch class separately. The install
 * results decide which optional features are available, and Load throws if the pickup-stacking or
 * consumption-seam patch is missing. At runtime, TryReloadConfig compares a SHA-256 of the config
 * file on disk with the hash last applied, and ConfigReloadPolicy decides when a changed file has
 * been quiet long enough to reload. Everything here is static and reads state that Load fills in,
 * so calls made before Load see nulls and defaults.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using LevelGeneration;
using Player;
using SelroTra.DropItemEverywhere;
using UnityEngine;

namespace SelroTra.StackProMax;

[BepInPlugin(
    PluginInfo.Guid,
    PluginInfo.Name,
    PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource? PluginLog;
    /// <summary>
    /// These entries stay null until Load binds them; TryReloadConfig dereferences them with ! and
    /// relies on Load having run, since it also requires _configFile.
    /// </summary>
    internal static ConfigEntry<bool>? ResourcePacksEnabled;
    internal static ConfigEntry<int>? ResourcePackStackLimit;
    internal static ConfigEntry<bool>? ConsumablesEnabled;
    internal static ConfigEntry<int>? ConsumableStackLimit;
    internal static ConfigEntry<bool>? SplitEnabled;
    internal static ConfigEntry<KeyCode>? SplitHotkey;
    internal static ConfigEntry<bool>? VerboseLogging;

    /// <summary>
    /// Set at the start of Load, which lets the static reload and hash helpers reach the file path;
    /// TryReloadConfig does nothing while it is null.
    /// </summary>
    private static ConfigFile? _configFile;
    /// <summary>
    /// Uppercase hex SHA-256 of the bytes last applied, or empty if the file could not be read
    /// consistently. An empty value never equals a real disk hash, so the next stable poll reloads
    /// once.
    /// </summary>
    private static string? _appliedConfigHash;
    /// <summary>
    /// Makes IsHost log its read failure only once per session while still returning false on every
    /// failure.
    /// </summary>
    private static bool _masterReadWarningLogged;
    /// <summary>
    /// Holds its default value until Load stores the result of ExpansionAvailabilityPolicy.Resolve,
    /// which the properties below read.
    /// </summary>
    private static ExpansionAvailability _expansion;
    private static readonly WarningDeduplicator Warnings = new WarningDeduplicator();
    /// <summary>
    /// Maps each key to the realtime second before which further lines for that key are dropped.
    /// Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, float> ThrottledUntil = new Dictionary<string, float>();

    internal static bool ResourcePackExpansionEnabled => _expansion.ResourcePack;
    internal static bool ConsumableExpansionEnabled => _expansion.Consumable;
    internal static bool RefusalRecoveryAvailable { get; private set; }
    internal static bool VerboseLoggingEnabled => VerboseLogging != null && VerboseLogging.Value;

    /// <summary>
    /// Read on every use, so the split feature follows the DropItemEverywhere that is loaded now.
    /// </summary>
    internal static bool DropApiReady => DependencyContract.IsCompatible(ReportedDropApiVersion);

    internal static string DropApiMismatchMessage => DependencyContract.DescribeMismatch(ReportedDropApiVersion);

    /// <summary>
    /// A lambda is passed so DependencyContract.ReadReportedApiVersion controls how and when
    /// DropItemApi.ApiVersion is read, on each access.
    /// </summary>
    private static int ReportedDropApiVersion =>
        DependencyContract.ReadReportedApiVersion(() => DropItemApi.ApiVersion);

    internal static bool ExpansionEnabledFor(StackKind kind) => _expansion.For(kind);

    public override void Load()
    {
        PluginLog = Log;
        // Must be assigned before the hash below, because TryHashConfig reads the path through
        // this field.
        _configFile = Config;

        ResourcePacksEnabled = Config.Bind(
            "ResourcePacks",
            "Enabled",
            true,
            "Allow the host to merge pickups into the matching resource-pack stack.");
        // The range limits the entry to 1..StackPolicy.MaximumStackLimit. The other limit entry
        // uses the same range.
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
        SplitEnabled = Config.Bind(
            "Split",
            "Enabled",
            true,
            "Let the host drop half of the held resource-pack or consumable stack with the hotkey (needs DropItemEverywhere).");
        SplitHotkey = Config.Bind(
            "Split",
            "Hotkey",
            KeyCode.X,
            "The key that splits the held stack; None turns the hotkey off.");
        VerboseLogging = Config.Bind(
            "Logging",
            "Verbose",
            false,
            "Write the detailed pickup and amount diagnostics to the log.");

        // Writes any newly bound defaults to disk first, so the hash recorded next matches the
        // file that the reload loop will later hash.
        Config.Save();
        // TryHashConfig is used only as a success test here, and HashConfigFile then reads the
        // file a second time. A failed read leaves the applied hash empty.
        _appliedConfigHash = TryHashConfig(out _, out _)
            ? HashConfigFile()
            : string.Empty;

        // The Harmony id is the plugin Guid, which HasSingleConsumptionEntry matches against patch
        // owners. PickupStackPatchByValue is tried only if PickupStackPatch fails, because ||
        // short-circuits.
        Harmony harmony = new Harmony(PluginInfo.Guid);

        // Each class is installed on its own, so one that cannot be installed is reported and left
        // out while the others still load.
        bool pickupStack = Install(harmony, typeof(PickupStackPatch))
            || Install(harmony, typeof(PickupStackPatchByValue));
        Install(harmony, typeof(PickupMergeVerifyPatch));
        Install(harmony, typeof(ConsumptionSeamPatch));
        // This result feeds both RefusalRecoveryAvailable and the expansion resolution below.
        bool refusalRecovery = Install(harmony, typeof(PickupRefusalRecoveryPatch));
        Install(harmony, typeof(PickupReactivationWatchPatch));
        bool packCeilingRefresh = Install(harmony, typeof(PackCapRefreshPatch));
        bool consumableCeilingRefresh = Install(harmony, typeof(ConsumableCapRefreshPatch));
        Install(harmony, typeof(SplitHotkeyPatch));
        Install(harmony, typeof(PackHudSharePatch));
        bool applyScope = Install(harmony, typeof(PackApplicationApplyPackPatch));
        bool botApplyScope = Install(harmony, typeof(PackApplicationApplyPackBotPatch));
        // The apply scope counts as available only when both the player and bot ApplyPack patches
        // installed.
        PackApplicationScope.Available = applyScope && botApplyScope;
        // The share patches bind parameters by name, so the target signatures are checked first.
        // Player and sentry sharing are later combined into a single flag.
        bool playerShare = InstallChecked(harmony, typeof(PackSupplySharePatch),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveAmmoRel)), HarmonyTargetPolicy.CheckGiveAmmoRel);
        bool sentryShare = InstallChecked(harmony, typeof(PackSupplyShareSentryPatch),
            AccessTools.Method(typeof(SentryGunInstance), nameof(SentryGunInstance.GiveAmmoRel)), HarmonyTargetPolicy.CheckGiveAmmoRel);
        // The health and disinfection results are not used in any availability decision.
        InstallChecked(harmony, typeof(PackSupplyHealthPatch),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveHealth)), HarmonyTargetPolicy.CheckPackAmount);
        InstallChecked(harmony, typeof(PackSupplyDisinfectionPatch),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveDisinfection)), HarmonyTargetPolicy.CheckPackAmount);

        RefusalRecoveryAvailable = refusalRecovery;
        // For example, if refusal recovery installed but the sentry share did not, the second
        // argument is false.
        _expansion = ExpansionAvailabilityPolicy.Resolve(
            refusalRecovery, playerShare && sentryShare, packCeilingRefresh, consumableCeilingRefresh);

        MethodBase? pickupStackTarget = AccessTools.Method(
            typeof(LevelGeneration.LG_PickupItem_Sync),
            nameof(LevelGeneration.LG_PickupItem_Sync.AttemptInteract));
        // Load fails if the patch class failed, if the target method cannot be found, or if this
        // Harmony instance has not patched it.
        if (!pickupStack || pickupStackTarget is null || !HasOwnPatch(harmony, pickupStackTarget))
        {
            throw new InvalidOperationException(
                "Required host pickup stacking patch was not installed.");
        }

        MethodBase? consumptionTarget = AccessTools.Method(
            typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.UpdateBulletsInPack));
        // The consumption seam also has to carry exactly one prefix and one postfix owned by this
        // plugin.
        if (consumptionTarget is null || !HasOwnPatch(harmony, consumptionTarget) || !HasSingleConsumptionEntry(consumptionTarget))
        {
            throw new InvalidOperationException(
                "Required native consumption seam patch was not installed as one prefix/postfix pair.");
        }

        Log.LogInfo(
            $"{PluginInfo.Name} {PluginInfo.Version} loaded; " +
            "host-authoritative pickup stacking active; " +
            $"resource packs={ResourcePacksEnabled.Value}, limit={ResourcePackStackLimit.Value}, expansion={_expansion.ResourcePack}; " +
            $"consumables={ConsumablesEnabled.Value}, limit={ConsumableStackLimit.Value}, expansion={_expansion.Consumable}; " +
            $"split={SplitEnabled.Value} (hotkey {SplitHotkey.Value}, ready={DropApiReady}); " +
            "native consumption seam hooked once (ammo types 3/5); config hot reload checks the stable cfg before each host pickup interaction.");
    }

    internal static bool IsHost()
    {
        try
        {
            // Any exception while reading SNet.IsMaster is treated as "not host".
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

    internal static void TryReloadConfig()
    {
        if (_configFile is null)
            return;

        try
        {
            // Returns when the file is missing or changed while it was being read; the next call
            // tries again.
            if (!TryHashConfig(out string? diskHash, out long lastWriteUtcTicks))
                return;

            // DateTime.UtcNow is a cheap monotonic-enough wall-clock sample for a
            // 400 ms debounce and avoids substantially more work during combat.
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            // With the 400 ms debounce (4,000,000 ticks), a file written at T is skipped by a poll
            // at T+300 ms and reloaded by a poll at T+450 ms, provided its hash differs from the
            // applied one.
            if (!ConfigReloadPolicy.ShouldReload(
                    _appliedConfigHash,
                    diskHash,
                    lastWriteUtcTicks,
                    nowUtcTicks))
            {
                return;
            }

            _configFile.Reload();
            // The file is hashed again rather than reusing diskHash; if that read is inconsistent,
            // the applied hash becomes empty and a later poll reloads again.
            _appliedConfigHash = HashConfigFile();
            PluginLog?.LogInfo(
                $"Config hot-reloaded: resource packs={ResourcePacksEnabled!.Value}/{ResourcePackStackLimit!.Value}; " +
                $"consumables={ConsumablesEnabled!.Value}/{ConsumableStackLimit!.Value}.");
        }
        catch (Exception ex)
        {
            // Any failure, including one inside Reload, leaves the previous applied hash and entry
            // values untouched.
            PluginLog?.LogWarning(
                "Config hot reload failed; previous values remain in use: " + ex.Message);
        }
    }

    internal static void LogInfo(string message) => PluginLog?.LogInfo(message);

    /// <summary>
    /// Logged at Debug level. This method does not check VerboseLogging itself.
    /// </summary>
    internal static void LogDiagnostic(string message) => PluginLog?.LogDebug(message);

    internal static void LogWarningAlways(string message) => PluginLog?.LogWarning(message);

    /// <summary>
    /// One flag per key, so each kind of failure is logged once per session.
    /// </summary>
    internal static void LogWarningOnce(string key, string message)
    {
        if (Warnings.FirstTime(key))
            PluginLog?.LogWarning(message);
    }

    /// <summary>
    /// At most one line per key per interval of real time since startup.
    /// </summary>
    internal static void LogThrottled(string key, float seconds, string message)
    {
        // For example, a line logged at 10.0 s with seconds = 5 suppresses the key until 15.0; a
        // call at exactly 15.0 logs again, because now < until is false.
        float now = Time.realtimeSinceStartup;
        if (ThrottledUntil.TryGetValue(key, out float until) && now < until)
            return;

        ThrottledUntil[key] = now + seconds;
        PluginLog?.LogInfo(message);
    }

    /// <summary>
    /// Installs one patch class; a class that throws is reported with its exception and left out.
    /// </summary>
    private static bool Install(Harmony harmony, Type patchClass)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception ex)
        {
            // The whole exception, including its stack trace, is appended to the warning.
            PluginLog?.LogWarning(patchClass.Name + " was not installed and stays off for this session: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Installs a patch that binds the target's parameters by name, only after the target's
    /// parameter names and types were checked.
    /// </summary>
    private static bool InstallChecked(
        Harmony harmony,
        Type patchClass,
        MethodBase? target,
        Func<string[], string[], TargetSignatureProblem> check)
    {
        // A missing target yields empty arrays, and the check delegate decides what problem that
        // is.
        ParameterInfo[] parameters = target?.GetParameters() ?? Array.Empty<ParameterInfo>();
        // Null parameter names become empty strings, and types are compared by short name, not
        // full name.
        TargetSignatureProblem problem = check(
            Array.ConvertAll(parameters, parameter => parameter.Name ?? string.Empty),
            Array.ConvertAll(parameters, parameter => parameter.ParameterType.Name));
        if (problem != TargetSignatureProblem.None)
        {
            PluginLog?.LogWarning(
                patchClass.Name + " was not installed: its target has " + HarmonyTargetPolicy.Describe(problem) + ".");
            return false;
        }

        return Install(harmony, patchClass);
    }

    /// <summary>
    /// Harmony's instance GetPatchedMethods lists only methods patched under this instance's id.
    /// </summary>
    private static bool HasOwnPatch(Harmony harmony, MethodBase target)
    {
        foreach (MethodBase patchedTarget in harmony.GetPatchedMethods())
        {
            if (patchedTarget == target)
                return true;
        }

        return false;
    }

    private static bool HasSingleConsumptionEntry(MethodBase target)
    {
        // Null means the method carries no patches at all.
        Patches? info = Harmony.GetPatchInfo(target);
        if (info == null) return false;

        int ownPrefixes = 0;
        foreach (Patch patch in info.Prefixes)
            if (patch.owner == PluginInfo.Guid)
                ownPrefixes++;

        int ownPostfixes = 0;
        foreach (Patch patch in info.Postfixes)
            if (patch.owner == PluginInfo.Guid)
                ownPostfixes++;
        // Patches from other owners are ignored. Two own prefixes give a count of 2 and fail the
        // check.
        return ownPrefixes == 1 && ownPostfixes == 1;
    }

    private static bool TryHashConfig(out string? hash, out long lastWriteUtcTicks)
    {
        // Both outputs are set before any early return, so callers always see empty/0 on failure.
        hash = string.Empty;
        lastWriteUtcTicks = 0;

        string path = _configFile?.ConfigFilePath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        // The file is checked before and after the read. A vanished file, a changed length or
        // write time, or a short read all return false, so a file being rewritten is not hashed.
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

        // Convert.ToHexString produces uppercase hex, which the ordinal comparison in
        // ConfigReloadPolicy depends on staying consistent.
        hash = Convert.ToHexString(SHA256.HashData(bytes));
        lastWriteUtcTicks = after.LastWriteTimeUtc.Ticks;
        return true;
    }

    /// <summary>
    /// Returns empty when the file cannot be read consistently.
    /// </summary>
    private static string HashConfigFile() =>
        TryHashConfig(out string? hash, out _) ? hash! : string.Empty;

}
