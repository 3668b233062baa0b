/*
 * Recovers the local player's interaction after a pickup has been refused, in two phases.
 * PickupRefusalFlow.Note records the refused interaction's native identities under a lock. The
 * LocalPlayerAgent.Update postfix later calls StepLocal, which takes that request once, checks it
 * again against the live interaction and owner, and hands a NativeRefusalSelection to
 * PickupRefusalPolicy.Step. Step reads the selection, deselects, then clears the pinned object,
 * reading back after each call, and Revive then tries to lift the restriction on the refused
 * interactable. Report logs the combined RefusalRecoveryResult, and each game call is wrapped so
 * that a throw becomes an outcome instead of escaping.
 */
using SNetwork;
using System;

namespace SelroTra.StackProMax
{
    /// <summary>
    /// Immutable pair of outcomes: Outcome says how the selection ended up, Reactivation says what
    /// happened to the refused interactable, and Detail holds the text reported for both.
    /// </summary>
    internal readonly struct RefusalRecoveryResult
    {
        /// <summary>
        /// Selection-only result, used before revival has been looked at; Reactivation is None,
        /// which neither Reactivated nor Handled counts as a success.
        /// </summary>
        internal RefusalRecoveryResult(RefusalRecoveryOutcome outcome, string detail)
            : this(outcome, RefusalReactivation.None, detail)
        {
        }

        internal RefusalRecoveryResult(RefusalRecoveryOutcome outcome, RefusalReactivation reactivation, string detail)
        {
            Outcome = outcome;
            Reactivation = reactivation;
            Detail = detail;
        }

        internal RefusalRecoveryOutcome Outcome { get; }
        internal RefusalReactivation Reactivation { get; }

        // True when the interactable's restriction was lifted by `SetActive(true)`.
        internal bool Reactivated => Reactivation == RefusalReactivation.Reactivated;

        // The *selection* release outcome: which step cleared the pinned interaction.
        // Reactivation is not a release, so it never appears here; it is reported
        // separately through `Reactivation` (and `Detail`).
        internal RefusalRecoveryOutcome ClearedBy
        {
            get
            {
                if (Outcome == RefusalRecoveryOutcome.AlreadyFree
                    || Outcome == RefusalRecoveryOutcome.ClearedByUnselect
                    || Outcome == RefusalRecoveryOutcome.ClearedByObjectReset)
                {
                    return Outcome;
                }

                // SelectionMovedOn, StillSelected, Threw and Unavailable all map here, so
                // NotPending from this property means this step did not release the selection.
                return RefusalRecoveryOutcome.NotPending;
            }
        }

        /// <summary>
        /// Free text for the logs; it is empty for the not-pending result and otherwise usually
        /// ends with a selection snapshot.
        /// </summary>
        internal string Detail { get; }

        // True when the selection was cleared *and* the interactable is usable again
        // (no revival was needed, or the revival succeeded).
        internal bool Handled => (Outcome == RefusalRecoveryOutcome.AlreadyFree
                                  || Outcome == RefusalRecoveryOutcome.ClearedByUnselect
                                  || Outcome == RefusalRecoveryOutcome.ClearedByObjectReset)
                                 && (Reactivation == RefusalReactivation.NotNeeded
                                     || Reactivation == RefusalReactivation.Reactivated);
    }

    /// <summary>
    /// Decides and performs the release of a refused pickup's selection through IRefusalSelection
    /// alone, so it holds no game state of its own.
    /// </summary>
    internal static class PickupRefusalPolicy
    {
        /// <summary>
        /// Makes at most two game writes, Unselect and then ClearCurrentObject, and stops at the
        /// first read-back that shows the refused object no longer pinned. Each path after the
        /// owner check ends in Revive, which gets the last state that was read successfully.
        /// Example: the refused object is selected and pinned, and Unselect leaves it pinned with
        /// the current object still the refused one. ClearCurrentObject then unpins it, which gives
        /// ClearedByObjectReset followed by the revival check.
        /// </summary>
        internal static RefusalRecoveryResult Step(IRefusalSelection selection, bool pending)
        {
            // A call that is not pending returns at once with an empty detail and touches nothing,
            // not even Revive.
            if (!pending)
            {
                return new RefusalRecoveryResult(RefusalRecoveryOutcome.NotPending, string.Empty);
            }

            // Without a selection there is nothing to read or revive, so this returns before any
            // game call.
            if (selection == null)
            {
                return new RefusalRecoveryResult(RefusalRecoveryOutcome.Unavailable, "no local interaction");
            }

            // 1. Read the current selection state.
            RefusalSelectionState state;
            try
            {
                // A failed first read ends here without revival, because no state exists yet to
                // judge the interactable by.
                if (!selection.TryRead(out state))
                {
                    return new RefusalRecoveryResult(RefusalRecoveryOutcome.Unavailable, "the selection state could not be read");
                }
            }
            catch (Exception exception)
            {
                return new RefusalRecoveryResult(
                    RefusalRecoveryOutcome.Threw,
                    "reading the selection threw " + exception.GetType().Name + ": " + exception.Message);
            }

            // Never act on an interaction that belongs to somebody else.
            if (!state.OwnerMatches)
            {
                // This return also skips Revive, so an interactable is never reactivated through
                // another owner's interaction.
                return new RefusalRecoveryResult(
                    RefusalRecoveryOutcome.Unavailable,
                    "the resolved interaction belongs to another owner; nothing was touched: " + state.Snapshot);
            }

            // Nothing is selected at all, so no selection call is needed and only the revival
            // check runs.
            if (!state.Selected && !state.HasBestSelected)
            {
                return Revive(selection, new RefusalRecoveryResult(RefusalRecoveryOutcome.AlreadyFree, state.Snapshot), state);
            }

            // Something is selected, but the refused object is not pinned, so the selection is
            // left as the player has it.
            if (!state.RefusedObjectIsPinned)
            {
                return Revive(
                    selection,
                    new RefusalRecoveryResult(
                        RefusalRecoveryOutcome.SelectionMovedOn,
                        "the selection points at a different object, so it is left alone: " + state.Snapshot),
                    state);
            }

            // 2. Ask the game to release the selection.
            try
            {
                selection.Unselect();
            }
            catch (Exception exception)
            {
                // A throwing deselection still gets the revival attempt, judged on the state read
                // before the call.
                return Revive(
                    selection,
                    new RefusalRecoveryResult(
                        RefusalRecoveryOutcome.Threw,
                        "the game's deselection threw " + exception.GetType().Name + ": " + exception.Message + " (" + state.Snapshot + ")"),
                    state);
            }

            RefusalSelectionState afterUnselect;
            string unselectError;
            // The read-back decides success; the Unselect call returning normally is not taken as
            // proof that it worked.
            if (!TryReadAfter(selection, out afterUnselect, out unselectError))
            {
                return Revive(selection, new RefusalRecoveryResult(RefusalRecoveryOutcome.Unavailable, unselectError), state);
            }

            // First exit with success: deselection alone unpinned the refused object.
            if (!afterUnselect.RefusedObjectIsPinned)
            {
                return Revive(
                    selection,
                    new RefusalRecoveryResult(RefusalRecoveryOutcome.ClearedByUnselect, afterUnselect.Snapshot),
                    afterUnselect);
            }

            // Clearing the current object only helps when it is the refused one; otherwise the
            // remaining pin is reported as StillSelected without a second write.
            if (!afterUnselect.CurrentObjectIsRefused)
            {
                return Revive(
                    selection,
                    new RefusalRecoveryResult(
                        RefusalRecoveryOutcome.StillSelected,
                        "the deselection left the selection on the refused object: " + afterUnselect.Snapshot),
                    afterUnselect);
            }

            // 3. Clear the pinned interaction object (the only field deselection does not touch).
            try
            {
                selection.ClearCurrentObject();
            }
            catch (Exception exception)
            {
                // Revival is judged on the state read after Unselect, the latest one known to have
                // been read.
                return Revive(
                    selection,
                    new RefusalRecoveryResult(
                        RefusalRecoveryOutcome.Threw,
                        "clearing the pinned interaction object threw " + exception.GetType().Name + ": " + exception.Message + " (" + afterUnselect.Snapshot + ")"),
                    afterUnselect);
            }

            RefusalSelectionState afterClear;
            string clearError;
            if (!TryReadAfter(selection, out afterClear, out clearError))
            {
                // When the final read-back fails, the post-Unselect state is reused for the
                // revival decision.
                return Revive(selection, new RefusalRecoveryResult(RefusalRecoveryOutcome.Unavailable, clearError), afterUnselect);
            }

            if (!afterClear.RefusedObjectIsPinned)
            {
                return Revive(
                    selection,
                    new RefusalRecoveryResult(RefusalRecoveryOutcome.ClearedByObjectReset, afterClear.Snapshot),
                    afterClear);
            }

            // Both writes ran and the refused object is still pinned; the interactable is still
            // offered to Revive.
            return Revive(
                selection,
                new RefusalRecoveryResult(RefusalRecoveryOutcome.StillSelected, afterClear.Snapshot),
                afterClear);
        }

        // Revival only lifts the post-interaction restriction on the refused interactable,
        // via the game's public `SetActive`. The selection outcome is always carried over.
        private static RefusalRecoveryResult Revive(
            IRefusalSelection selection,
            RefusalRecoveryResult selectionResult,
            RefusalSelectionState state)
        {
            // These checks use the state passed in, which can predate the last write in Step; the
            // live component is only touched through Reactivate.
            if (!state.RefusedInteractableAvailable)
            {
                // The interactable could not be re-resolved; the selection state is still reported.
                return new RefusalRecoveryResult(
                    selectionResult.Outcome,
                    RefusalReactivation.Unavailable,
                    "the refused interactable could not be re-resolved, so it was not revived and may still be un-interactable: " + selectionResult.Detail);
            }

            if (state.IsActive && state.Enabled)
            {
                // Already usable: revival is a no-op.
                return new RefusalRecoveryResult(selectionResult.Outcome, RefusalReactivation.NotNeeded, selectionResult.Detail);
            }

            bool active;
            bool enabled;
            string detail;
            try
            {
                // A false return leaves active and enabled unread, so Unavailable is reported
                // instead of Failed.
                if (!selection.Reactivate(out active, out enabled))
                {
                    return new RefusalRecoveryResult(
                        selectionResult.Outcome,
                        RefusalReactivation.Unavailable,
                        "the refused interactable refused to be revived (identity or availability changed), so it may still be un-interactable: " + selectionResult.Detail);
                }
            }
            catch (Exception exception)
            {
                // A throw here keeps the selection outcome, so a cleared selection is still
                // reported as cleared, with Reactivation set to Threw.
                return new RefusalRecoveryResult(
                    selectionResult.Outcome,
                    RefusalReactivation.Threw,
                    "reviving the refused interaction threw " + exception.GetType().Name + ": " + exception.Message + " (selection: " + selectionResult.Detail + ")");
            }

            // Example: a state with IsActive=true and Enabled=false reaches Reactivate; if both
            // flags then read true, the result is Reactivated with detail "IsActive=True,
            // enabled=True (selection: ...)".
            detail = "IsActive=" + active + ", enabled=" + enabled + " (selection: " + selectionResult.Detail + ")";
            // If either flag is still false after SetActive(true), the result is Failed, which
            // Report raises as a warning.
            if (!(active && enabled))
            {
                return new RefusalRecoveryResult(selectionResult.Outcome, RefusalReactivation.Failed, detail);
            }

            return new RefusalRecoveryResult(selectionResult.Outcome, RefusalReactivation.Reactivated, detail);
        }

        /// <summary>
        /// Read-back wrapper that turns both a false TryRead and an exception into false plus an
        /// error text, so Step handles the two cases the same way.
        /// </summary>
        static bool TryReadAfter(IRefusalSelection selection, out RefusalSelectionState state, out string error)
        {
            try
            {
                if (selection.TryRead(out state))
                {
                    error = string.Empty;
                    return true;
                }

                error = "the selection state could not be read back";
                return false;
            }
            catch (Exception exception)
            {
                // The out parameter must be assigned on the exception path; on a normal return
                // TryRead has already assigned it.
                state = default(RefusalSelectionState);
                error = "reading the selection back threw " + exception.GetType().Name + ": " + exception.Message;
                return false;
            }
        }
    }

    internal static partial class PickupRefusalFlow
    {
        /// <summary>
        /// Guards _pending and _refusedInteractable together, so StepLocal never pairs a request
        /// with the component from a different refusal.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Holds at most one request: a new refusal overwrites one still waiting, and StepLocal
        /// resets it to default after taking it.
        /// </summary>
        static RefusalRequest _pending;
        /// <summary>
        /// Managed reference kept beside the request; it is only used while its Pointer still
        /// equals the request's interactable.
        /// </summary>
        static Interact_Base _refusedInteractable;

        /// <summary>
        /// Records a refusal without touching the selection. It captures the interaction, its best
        /// selected interactable, the owner and the pickup's GameObject as native pointers, lets
        /// RefusalPendingPolicy.Arm build the request, and stores it for the next StepLocal. A
        /// capture that throws leaves its pointer at IntPtr.Zero, and Arm decides whether such a
        /// request can still be used.
        /// </summary>
        internal static void Note(SNet_Player player, LevelGeneration.LG_PickupItem_Sync sync, int slot, uint itemId)
        {
            try
            {
                PlayerInteraction interaction = ResolveInteraction(player);
                // Players that are not local resolve to null here, so their refusals are only
                // logged.
                if (interaction == null)
                {
                    Plugin.LogThrottled("pickup.reset.unavailable", 3f,
                        "pickup refused and kept on the ground, but the local interaction could not be resolved, so its "
                        + "selection is left to the game; if the prompt looks stuck, look away and back or free some space.");
                    return;
                }

                // Capture the identities now, before the next frame of this player's own Update.
                IntPtr interactionPointer = IntPtr.Zero;
                IntPtr selectedInteractable = IntPtr.Zero;
                IntPtr owner = IntPtr.Zero;
                Interact_Base refusedComponent = null;
                try
                {
                    interactionPointer = interaction.Pointer;
                    IInteractable chosen = interaction.m_bestSelectedInteract;
                    if (chosen != null)
                    {
                        selectedInteractable = chosen.Pointer;
                        // TryCast gives null when the selected interactable is not an
                        // Interact_Base; revival then reports Unavailable, because
                        // TryRefusedComponent cannot match a null component.
                        refusedComponent = chosen.TryCast<Interact_Base>();
                    }

                    Player.LocalPlayerAgent agent = interaction.m_owner;
                    if (agent != null)
                    {
                        owner = agent.Pointer;
                    }
                }
                catch (Exception exception)
                {
                    Plugin.LogDiagnostic("the refused interaction's selection could not be captured: " + exception.GetType().Name);
                }

                IntPtr objectPointer = IntPtr.Zero;
                try
                {
                    UnityEngine.GameObject go = sync == null ? null : sync.gameObject;
                    if (go != null)
                    {
                        objectPointer = go.Pointer;
                    }
                }
                catch (Exception exception)
                {
                    Plugin.LogDiagnostic("the refused pickup's GameObject could not be read: " + exception.GetType().Name);
                }

                // Now() is the arm time that TryConsume later compares against
                // DefaultMaxAgeSeconds.
                RefusalRequest request = RefusalPendingPolicy.Arm(
                    interactionPointer, owner, selectedInteractable, objectPointer, slot, itemId, Now());

                if (!request.Armed)
                {
                    // Shares its throttle key with the unresolved case above and with Report's
                    // Unavailable log.
                    Plugin.LogThrottled("pickup.reset.unavailable", 3f,
                        "pickup refused and kept on the ground, but the local interaction had no identity to record, so its "
                        + "selection is left to the game; if the prompt looks stuck, look away and back or free some space.");
                    return;
                }

                // The request and its component are written together under the same lock that
                // StepLocal reads them under.
                lock (Gate)
                {
                    _pending = request;
                    _refusedInteractable = refusedComponent;
                }

                Plugin.LogThrottled("pickup.ceiling.refused", 1f,
                    "pickup refused at the configured ceiling (slot " + slot + ", item " + itemId + "): the world item is untouched and the "
                    + "interaction reset is recorded for the next frame of this player's own update, so it never runs inside the pickup state machine. "
                    + "The next press selects and evaluates again.");
            }
            catch (Exception exception)
            {
                Plugin.LogThrottled("pickup.reset.note", 5f,
                    "recording the refused pickup failed; the item stays on the ground and nothing was changed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        // Called from the local player's `Update`, after vanilla, where nothing is re-entered.
        internal static void StepLocal()
        {
            // The request is taken and cleared under the lock before any game call, so each
            // recorded refusal is processed at most once, even if the work below throws.
            RefusalRequest pending;
            Interact_Base refusedComponent;
            lock (Gate)
            {
                if (!_pending.Armed)
                {
                    return;
                }
                pending = _pending;
                refusedComponent = _refusedInteractable;
                _pending = default(RefusalRequest);
                _refusedInteractable = null;
            }

            try
            {
                // The live interaction and owner are resolved again on each call and compared in
                // TryConsume; a mismatch or a request past the default age is dropped without
                // touching anything.
                PlayerInteraction interaction = ResolveInteraction(LocalPlayer());
                IntPtr interactionPointer = interaction == null ? IntPtr.Zero : interaction.Pointer;
                IntPtr owner = IntPtr.Zero;
                try
                {
                    Player.LocalPlayerAgent agent = interaction == null ? null : interaction.m_owner;
                    if (agent != null)
                    {
                        owner = agent.Pointer;
                    }
                }
                catch (Exception exception)
                {
                    Plugin.LogDiagnostic("the interaction owner could not be re-read: " + exception.GetType().Name);
                }

                RefusalRequest consumed;
                RefusalConsumeOutcome consume = RefusalPendingPolicy.TryConsume(
                    pending, interactionPointer, owner, Now(), RefusalPendingPolicy.DefaultMaxAgeSeconds, out consumed);

                if (consume != RefusalConsumeOutcome.Consumed)
                {
                    Plugin.LogThrottled("pickup.reset.dropped", 3f,
                        "a refused pickup's deferred reset was dropped (" + consume + "): it was recorded for interaction "
                        + "#" + pending.Interaction.ToInt64() + " owner #" + pending.Owner.ToInt64() + " (slot " + pending.Slot + ", item " + pending.ItemId + ") "
                        + "but the live one is #" + interactionPointer.ToInt64() + " owner #" + owner.ToInt64() + ". Nothing was touched; the world item is unaffected.");
                    return;
                }

                // Only reached with a consumed request, so the wrapper starts from identities that
                // were just checked; pending is passed as true so that Step runs the full
                // sequence.
                NativeRefusalSelection selection = new NativeRefusalSelection(interaction, consumed, refusedComponent);
                RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);
                Report(result, consumed.Slot, consumed.ItemId);
            }
            catch (Exception exception)
            {
                Plugin.LogWarningOnce("pickup.reset.throw",
                    "The deferred reset of a refused pickup failed; the item stays on the ground and nothing is merged, but the selection "
                    + "may remain until the interactable is looked at again: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        // Logs the selection outcome and the revival outcome of a refused pickup.
        static void Report(RefusalRecoveryResult result, int slot, uint itemId)
        {
            string what = DescribeSelection(result.Outcome);
            string revival = DescribeReactivation(result);
            string note = "slot " + slot + ", item " + itemId + "; " + result.Detail;

            // This warning comes in addition to the outcome log in the switch below, not in place
            // of it.
            if (result.Reactivation == RefusalReactivation.Failed || result.Reactivation == RefusalReactivation.Threw)
            {
                // The restriction could NOT be proven lifted
                Plugin.LogWarningOnce("pickup.reset.reactivate.failed",
                    "A refused pickup: " + what + ", but its interaction component was not revived (" + revival + "), so that item may remain "
                    + "un-interactable (look at it again or free some space): " + result.Detail
                    + ". Nothing was merged, trimmed or removed.");
            }

            switch (result.Outcome)
            {
                case RefusalRecoveryOutcome.AlreadyFree:
                case RefusalRecoveryOutcome.ClearedByUnselect:
                case RefusalRecoveryOutcome.ClearedByObjectReset:
                    Plugin.LogThrottled("pickup.ceiling.reset", 1f,
                        "pickup refused: " + what + "; " + revival + " - " + note);
                    break;
                case RefusalRecoveryOutcome.SelectionMovedOn:
                    // The game already moved on and the selection was left alone; only a
                    // revival that was needed is worth more than a diagnostic.
                    if (result.Reactivation != RefusalReactivation.NotNeeded)
                    {
                        Plugin.LogThrottled("pickup.ceiling.reset", 1f, "pickup refused: " + what + "; " + revival + " - " + note);
                    }
                    else
                    {
                        Plugin.LogDiagnostic("pickup.reset.moved: " + what + "; " + revival + " - " + note);
                    }
                    break;
                case RefusalRecoveryOutcome.StillSelected:
                    // StillSelected means both writes, or the only one that applied, ran and read
                    // back as still pinned, so it is raised as a warning rather than throttled.
                    Plugin.LogWarningOnce("pickup.reset.stuck",
                        "A refused pickup: " + what + "; " + revival + ". The world item is untouched; report this line - it is the in-game evidence for the "
                        + "remaining stuck-selection case: " + note + ".");
                    break;
                case RefusalRecoveryOutcome.Threw:
                    Plugin.LogWarningOnce("pickup.reset.throw",
                        "A game call for the refused pickup threw and was caught: " + what + "; " + revival + ". The world item is untouched and nothing was merged: " + note + ".");
                    break;
                case RefusalRecoveryOutcome.Unavailable:
                    Plugin.LogThrottled("pickup.reset.unavailable", 3f,
                        "pickup refused and kept on the ground, but the interaction state could not be resolved/read (" + what + "; " + revival + "): "
                        + note + "; if the prompt looks stuck, look away and back or free some space.");
                    break;
            }
        }

        /// <summary>
        /// Maps each outcome to its log wording; NotPending and any other value fall through to the
        /// default text.
        /// </summary>
        static string DescribeSelection(RefusalRecoveryOutcome outcome)
        {
            switch (outcome)
            {
                case RefusalRecoveryOutcome.AlreadyFree: return "the local selection is already free (observed, nothing was called)";
                case RefusalRecoveryOutcome.ClearedByUnselect: return "the native selection was cleared and read back (ClearedByUnselect)";
                case RefusalRecoveryOutcome.ClearedByObjectReset: return "the native selection was cleared and read back (ClearedByObjectReset)";
                case RefusalRecoveryOutcome.SelectionMovedOn: return "the selection points at another object and was left alone (not cleared)";
                case RefusalRecoveryOutcome.StillSelected: return "the selection is still on the refused object";
                case RefusalRecoveryOutcome.Threw: return "a selection call threw";
                case RefusalRecoveryOutcome.Unavailable: return "the selection state could not be resolved/read";
                default: return "no selection change";
            }
        }

        /// <summary>
        /// None and any other unlisted value fall through to the default "not examined" text.
        /// </summary>
        static string DescribeReactivation(RefusalRecoveryResult result)
        {
            switch (result.Reactivation)
            {
                case RefusalReactivation.Reactivated: return "the item's interaction was re-activated (SetActive(true), IsActive=True, enabled=True)";
                case RefusalReactivation.NotNeeded: return "the item's interaction needed no revival (already active and enabled)";
                case RefusalReactivation.Failed: return "the item's interaction is STILL DISABLED after SetActive(true)";
                case RefusalReactivation.Threw: return "reviving the item's interaction threw and was caught";
                case RefusalReactivation.Unavailable: return "the item's interaction could not be re-identified, so it was not revived";
                default: return "the item's interaction was not examined";
            }
        }

        /// <summary>
        /// Finds the local player through the local backpack's owner; a throw is logged as a
        /// diagnostic and yields null, which ResolveInteraction treats as having no interaction.
        /// </summary>
        internal static SNet_Player LocalPlayer()
        {
            try
            {
                Player.PlayerBackpack backpack = Player.PlayerBackpackManager.LocalBackpack;
                return backpack == null ? null : backpack.Owner;
            }
            catch (Exception exception)
            {
                Plugin.LogDiagnostic("the local player could not be resolved: " + exception.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Returns the interaction only when the player is local and its agent is a locally owned
        /// PlayerAgent; every other case, including a throw, returns null, so callers need only one
        /// null check.
        /// </summary>
        internal static PlayerInteraction ResolveInteraction(SNet_Player player)
        {
            try
            {
                if (player == null || !player.IsLocal)
                {
                    return null;
                }

                SNet_IPlayerAgent iAgent = player.m_playerAgent;
                if (iAgent == null)
                {
                    return null;
                }

                Player.PlayerAgent agent = iAgent.TryCast<Player.PlayerAgent>();
                if (agent == null || !agent.IsLocallyOwned)
                {
                    return null;
                }

                return agent.Interaction;
            }
            catch (Exception exception)
            {
                Plugin.LogDiagnostic("the local PlayerInteraction could not be resolved: " + exception.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Unscaled seconds since startup; if reading them throws, 0 is returned instead.
        /// </summary>
        static float Now()
        {
            try
            {
                return UnityEngine.Time.realtimeSinceStartup;
            }
            catch
            {
                return 0f;
            }
        }

        // Crosses the policy seam. Only ever constructed with an interaction whose identity
        // was just re-proven against the pending request.
        sealed partial class NativeRefusalSelection : IRefusalSelection
        {
            /// <summary>
            /// The refused identities and the owner are copied from the consumed request, while
            /// each live flag is read from _interaction on demand.
            /// </summary>
            readonly PlayerInteraction _interaction;
            readonly Interact_Base _refusedComponent;
            readonly IntPtr _refusedInteractable;
            readonly IntPtr _refusedObject;
            readonly IntPtr _owner;

            // Built by `PickupRefusalFlow.StepLocal` after the pending request was consumed
            // against the live interaction and its owner.
            internal NativeRefusalSelection(
                PlayerInteraction interaction,
                RefusalRequest request,
                Interact_Base refusedComponent)
            {
                _interaction = interaction;
                _refusedComponent = refusedComponent;
                _refusedInteractable = request.Interactable;
                _refusedObject = request.CurrentObject;
                _owner = request.Owner;
            }

            // => `UnSelectCurrentBestInteraction`, the game's own deselection.
            public void Unselect()
            {
                _interaction.UnSelectCurrentBestInteraction();
            }

            // => `PlayerInteraction.m_currentInteractionObj`, which deselection alone leaves
            // pinned to the refused object.
            public void ClearCurrentObject()
            {
                _interaction.m_currentInteractionObj = null;
            }

            // Re-activates the refused interactable through `Interact_Base.SetActive(true)`
            // and reports whether it is active and enabled afterwards. It writes nothing to
            // the selection.
            public bool Reactivate(out bool isActiveAfter, out bool enabledAfter)
            {
                // Both out values start false, and Revive does not read them when this returns
                // false.
                isActiveAfter = false;
                enabledAfter = false;

                Interact_Base refusedComponent;
                if (!TryRefusedComponent(out refusedComponent))
                {
                    return false;
                }

                // The flags are read back right after the call rather than assumed, so a SetActive
                // that does not take effect shows up as Failed in Revive.
                refusedComponent.SetActive(true);
                isActiveAfter = refusedComponent.IsActive;
                enabledAfter = refusedComponent.enabled;
                return true;
            }

            /// <summary>
            /// A read that throws counts as not set up, which makes TryRead return false instead of
            /// throwing.
            /// </summary>
            bool SafeIsSetup()
            {
                try
                {
                    return _interaction.m_isSetup;
                }
                catch
                {
                    return false;
                }
            }

            // Reads every flag from the live interaction; the refused identities are the ones
            // recorded with the request.
            public bool TryRead(out RefusalSelectionState state)
            {
                // The state is set to default first, so a false return carries an empty state.
                state = default(RefusalSelectionState);
                if (!SafeIsSetup())
                {
                    return false;
                }

                Player.LocalPlayerAgent owner = _interaction.m_owner;
                IInteractable best = _interaction.m_bestSelectedInteract;
                UnityEngine.GameObject current = _interaction.m_currentInteractionObj;
                // Each identity check is a pointer comparison against the recorded value; a null
                // field counts as no match.
                bool ownerMatches = owner != null && owner.Pointer == _owner;
                bool bestIsRefused = best != null && best.Pointer == _refusedInteractable;
                bool currentIsRefused = current != null && current.Pointer == _refusedObject;
                bool timerActive = _interaction.m_interactionTimerActive;
                bool promptShown = _interaction.m_promptShown;
                Interact_Base refusedComponent;
                // Availability and both flags come from the recorded component, not from the
                // current selection, so revival can still be judged after the selection has moved
                // on.
                bool available = TryRefusedComponent(out refusedComponent);
                bool isActive = available && refusedComponent.IsActive;
                bool enabled = available && refusedComponent.enabled;
                string snapshot = "owner matches=" + ownerMatches + ", best selected=" + (best != null) + " (refused=" + bestIsRefused + ")"
                    + ", current object=" + (current != null) + " (refused=" + currentIsRefused + "), timer=" + timerActive
                    + ", prompt=" + promptShown + ", refused interactable available=" + available + ", IsActive=" + isActive + ", enabled=" + enabled;
                state = new RefusalSelectionState(
                    ownerMatches, best != null, current != null, bestIsRefused, currentIsRefused,
                    timerActive, promptShown, available, isActive, enabled, snapshot);
                return true;
            }

            // The component recorded with the refusal, while its pointer is still the recorded
            // interactable's.
            bool TryRefusedComponent(out Interact_Base component)
            {
                component = _refusedComponent;
                // A null component, or one whose pointer no longer equals the request's
                // interactable, returns false with component set to null.
                if (component != null && component.Pointer == _refusedInteractable)
                {
                    return true;
                }

                component = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Runs after every LocalPlayerAgent.Update, so recovery happens in a later frame, outside the
    /// pickup's own call chain.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player.LocalPlayerAgent), nameof(Player.LocalPlayerAgent.Update))]
    internal static class PickupRefusalRecoveryPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Player.LocalPlayerAgent __instance)
        {
            // Skips agents whose owner is missing or not local, so only the local player's update
            // drives the pending refusal.
            if (__instance == null || __instance.Owner == null || !__instance.Owner.IsLocal)
            {
                return;
            }

            // Refusal recovery runs before PickupReactivationWatch on each frame.
            PickupRefusalFlow.StepLocal();
            PickupReactivationWatch.StepLocal();
        }
    }
}
