namespace SelroTra.StackProMax;

/// <summary>
/// Marks the span in which a resource pack's <c>ApplyPack</c> runs, and arms a short-lived mark for the giver's owner
/// that a later stage can read or consume.
///
/// The depth is counted per thread; the owner mark is shared and expires after <see cref="ArmSeconds"/>.
/// </summary>
internal static class PackApplicationScope
{
    /// <summary>
    /// How long the armed owner mark stays valid.
    /// </summary>
    internal const float ArmSeconds = 0.35f;

    /// <summary>
    /// The depth is per thread, so an apply on one thread never makes Active true on another. The
    /// owner mark below is static and shared across threads.
    /// </summary>
    [System.ThreadStatic] private static int _depth;
    private static bool _armed;
    private static ulong _armedOwner;
    private static double _armedAt;

    /// <summary>
    /// Whether the scope is available.
    /// </summary>
    internal static bool Available { get; set; }

    /// <summary>True while at least one apply is unwinding on this thread.</summary>
    internal static bool Active => _depth > 0;

    /// <summary>
    /// Opens the scope for one apply and arms the owner mark.
    /// </summary>
    internal static void Enter(Player.PlayerAgent giver)
    {
        // The depth is raised before arming, so an early return in Arm (null owner) still leaves
        // Exit something to balance.
        _depth++;
        Arm(giver);
    }

    /// <summary>Closes the scope; tolerates an extra exit so the depth cannot underflow.</summary>
    internal static void Exit()
    {
        // Enter may have thrown inside the prefix while the finalizer still calls Exit. This guard
        // keeps the depth from going negative.
        if (_depth > 0)
        {
            _depth--;
        }
    }

    private static void Arm(Player.PlayerAgent giver)
    {
        try
        {
            if (giver == null || giver.Owner == null)
            {
                return;
            }

            // Overwrites any earlier mark; only the latest giver's owner is remembered.
            _armed = true;
            _armedOwner = giver.Owner.Lookup;
            // Unscaled real time, so the freshness window is not stretched by Unity's time scale.
            _armedAt = UnityEngine.Time.realtimeSinceStartup;
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack-application marker could not be armed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Whether the armed mark belongs to this giver's owner and is younger than <see cref="ArmSeconds"/> — the
    /// read-only half of <see cref="Consume"/>.
    /// </summary>
    internal static bool IsArmedFor(Player.PlayerAgent giver)
    {
        try
        {
            if (!_armed || giver == null || giver.Owner == null)
            {
                return false;
            }

            // Matched by the owner's Lookup, not by the agent instance.
            if (_armedOwner != giver.Owner.Lookup)
            {
                return false;
            }

            return PackShareSourcePolicy.IsFresh(
                UnityEngine.Time.realtimeSinceStartup, _armedAt, ArmSeconds);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack-application arm could not be read: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Reads and clears the mark, requiring that it still belongs to this owner and is younger than
    /// <see cref="ArmSeconds"/>, so a single apply can be matched only once.
    /// </summary>
    internal static bool Consume(Player.PlayerAgent giver)
    {
        if (!IsArmedFor(giver))
        {
            return false;
        }

        // Clearing the mark makes a second Consume for the same apply fail.
        _armed = false;
        _armedOwner = 0UL;
        _armedAt = 0d;
        return true;
    }
}

/// <summary>
/// Opens the pack-application scope around <c>ApplyPack</c>.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Gear.ResourcePackFirstPerson), nameof(Gear.ResourcePackFirstPerson.ApplyPack))]
internal static class PackApplicationApplyPackPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Gear.ResourcePackFirstPerson __instance)
    {
        try
        {
            // A null owner still enters the scope; Arm then skips the mark.
            PackApplicationScope.Enter(__instance == null ? null : __instance.Owner);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the pack-application scope could not be entered: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A finalizer runs even when ApplyPack throws, so the depth is always unwound.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    private static void Finalizer()
    {
        PackApplicationScope.Exit();
    }
}

/// <summary>Opens the pack-application scope around the bot apply.</summary>
[HarmonyLib.HarmonyPatch(typeof(Gear.ResourcePackFirstPerson), nameof(Gear.ResourcePackFirstPerson.ApplyPackBot))]
internal static class PackApplicationApplyPackBotPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Player.PlayerAgent ownerAgent)
    {
        try
        {
            PackApplicationScope.Enter(ownerAgent);
        }
        catch (Exception ex)
        {
            Plugin.LogDiagnostic("the bot pack-application scope could not be entered: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Same unwinding as the player apply, including when the bot apply throws.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    private static void Finalizer()
    {
        PackApplicationScope.Exit();
    }
}
