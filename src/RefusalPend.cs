using System;
using HarmonyLib;
using Player;
using LevelGeneration;
using UnityEngine;

namespace SelroTra.StackProMax;

/// <summary>
/// A request for the game's native refusal of a full-hand pickup, recorded per interaction.
/// </summary>
internal readonly struct RefusalRequest
{
    internal RefusalRequest(
        bool armed,
        nint interaction,
        nint owner,
        nint interactable,
        nint currentObject,
        int slot,
        uint itemId,
        float raisedAt)
    {
        // default(RefusalRequest) has Armed false and every pointer zero, which is how "no
        // request" is told apart.
        Armed = armed;
        Interaction = interaction;
        Owner = owner;
        Interactable = interactable;
        CurrentObject = currentObject;
        Slot = slot;
        ItemId = itemId;
        RaisedAt = raisedAt;
    }

    /// <summary>Whether a request was recorded for this interaction.</summary>
    internal bool Armed { get; }

    internal nint Interaction { get; }
    internal nint Owner { get; }
    internal nint Interactable { get; }
    internal nint CurrentObject { get; }
    internal int Slot { get; }
    internal uint ItemId { get; }
    internal float RaisedAt { get; }
}

/// <summary>
/// The pure arm-once policy, separated from the native reads and writes so it is testable on its own.
/// </summary>
internal static class RefusalPendingPolicy
{
    /// <summary>
    /// The stale-request expiry, a backstop well above an interaction's few frames.
    /// </summary>
    internal const float DefaultMaxAgeSeconds = 0.5f;

    /// <summary>
    /// Builds the request, or returns <c>default(RefusalRequest)</c> (not armed) when there is no
    /// interaction.
    /// </summary>
    internal static RefusalRequest Arm(
        nint interaction,
        nint owner,
        nint interactable,
        nint currentObject,
        int slot,
        uint itemId,
        float now)
    {
        // Only a zero interaction refuses to arm. The other pointers may be zero in an armed
        // request.
        if (interaction == IntPtr.Zero)
        {
            return default;
        }

        // raisedAt is the caller's clock. DefaultMaxAgeSeconds is not applied here and is left to
        // the reader of the request.
        return new RefusalRequest(true, interaction, owner, interactable, currentObject, slot, itemId, now);
    }

    /// <summary>
    /// Releases the request only for the live interaction and owner it was recorded for, while it
    /// is at most maxAge old. Each refusal names the first check that failed.
    /// </summary>
    internal static RefusalConsumeOutcome TryConsume(
        RefusalRequest pending,
        nint interaction,
        nint owner,
        float now,
        float maxAge,
        out RefusalRequest consumed)
    {
        consumed = default;
        if (!pending.Armed)
        {
            return RefusalConsumeOutcome.NotArmed;
        }

        if (interaction == IntPtr.Zero)
        {
            return RefusalConsumeOutcome.Unresolved;
        }

        if (interaction != pending.Interaction)
        {
            return RefusalConsumeOutcome.WrongInteraction;
        }

        if (owner != pending.Owner)
        {
            return RefusalConsumeOutcome.WrongOwner;
        }

        if (!PackShareSourcePolicy.IsFresh(now, pending.RaisedAt, maxAge))
        {
            return RefusalConsumeOutcome.Stale;
        }

        consumed = pending;
        return RefusalConsumeOutcome.Consumed;
    }
}
