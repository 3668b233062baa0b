/*
 * Tests three pickup recovery policies against fakes that count their calls and replay scripted
 * reads: the refused-selection release step, the reactivation queue, and the wield-restore queue.
 * Each test builds a fake, runs a single PickupRefusalPolicy.Step or one RunOnce pass, and then
 * asserts on the returned outcome or steps and on the fake's counters. A read function that throws
 * stands for a probe failure, so the tests also pin down how each policy reports and discards such
 * entries. Queue entries are armed with the same fixed arguments, so only the time passed to
 * RunOnce changes between tests.
 */
using SelroTra.StackProMax;

namespace Tests;

/// <summary>Recovery rules: refused-pickup release, pickup reactivation, wield restore.</summary>
public class RecoveryRuleTests
{
    /// <summary>
    /// Stands in for the refused selection; its successive reads let a test script the state before
    /// Unselect, after Unselect and after ClearCurrentObject.
    /// </summary>
    private sealed class FakeSelection : IRefusalSelection
    {
        /// <summary>
        /// Each read takes the next function until only one is left, and that last one then answers
        /// every later read.
        /// </summary>
        private readonly Queue<Func<RefusalSelectionState>> _reads;
        /// <summary>
        /// Call counters the tests compare with expected tuples such as (Unselects, Clears,
        /// Revives).
        /// </summary>
        internal int Reads, Unselects, Clears, Revives;
        /// <summary>
        /// Sets what Reactivate reports; the default is success with the interactable active and
        /// enabled afterwards.
        /// </summary>
        internal (bool Ok, bool Active, bool Enabled) Revival = (true, true, true);

        internal FakeSelection(params Func<RefusalSelectionState>[] reads) => _reads = new(reads);

        /// <summary>
        /// Always returns true, so a failing read shows up only as an exception thrown out of the
        /// scripted function.
        /// </summary>
        public bool TryRead(out RefusalSelectionState state)
        {
            Reads++;
            // Dequeue only while more than one function remains, so a test with one read gets the
            // same state on every call.
            state = (_reads.Count > 1 ? _reads.Dequeue() : _reads.Peek())();
            return true;
        }

        public void Unselect() => Unselects++;
        public void ClearCurrentObject() => Clears++;

        /// <summary>
        /// Counts the call and copies the configured Revival flags into the out values.
        /// </summary>
        public bool Reactivate(out bool isActiveAfter, out bool enabledAfter)
        {
            Revives++;
            (isActiveAfter, enabledAfter) = (Revival.Active, Revival.Enabled);
            return Revival.Ok;
        }
    }

    /// <summary>
    /// With the defaults the owner matches, nothing is selected, and the interactable can be
    /// resolved but is inactive and disabled; the two fixed false flags are never varied here.
    /// </summary>
    private static Func<RefusalSelectionState> SelectionRead(bool owner = true, bool best = false, bool current = false,
        bool bestRefused = false, bool currentRefused = false, bool available = true, bool active = false, bool enabled = false) =>
        () => new RefusalSelectionState(owner, best, current, bestRefused, currentRefused, false, false, available, active, enabled, "s");

    /// <summary>
    /// Both the best and the current selection are set and both are refused, which is the state
    /// that Step has to release.
    /// </summary>
    private static readonly Func<RefusalSelectionState> Pinned = SelectionRead(best: true, current: true, bestRefused: true, currentRefused: true);
    /// <summary>
    /// Fails every read, for testing how the policies report exceptions.
    /// </summary>
    private static readonly Func<RefusalSelectionState> Throws = () => throw new InvalidOperationException("gone");

    [Fact]
    public void Step_NotPending_ReadsNothing()
    {
        var selection = new FakeSelection(Pinned);

        // With pending false, Step must return before it reads anything, as the zero Reads count
        // shows.
        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, pending: false);

        Assert.Equal(RefusalRecoveryOutcome.NotPending, result.Outcome);
        Assert.Equal(0, selection.Reads);
    }

    [Fact]
    public void Step_OwnerMismatch_TouchesNothing()
    {
        // When the owner does not match, the result is Unavailable and the fake is left untouched,
        // even though the state is otherwise pinned.
        var selection = new FakeSelection(SelectionRead(owner: false, best: true, current: true, bestRefused: true, currentRefused: true));

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.Unavailable, result.Outcome);
        Assert.Equal(RefusalReactivation.None, result.Reactivation);
        Assert.Equal((0, 0, 0), (selection.Unselects, selection.Clears, selection.Revives));
    }

    [Fact]
    public void Step_AlreadyFree_StillRevivesTheInteractable()
    {
        // Nothing is selected, so nothing is unselected, yet the inactive and disabled
        // interactable from the default read is still reactivated once.
        var selection = new FakeSelection(SelectionRead());

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.AlreadyFree, result.Outcome);
        Assert.Equal(RefusalReactivation.Reactivated, result.Reactivation);
        Assert.Equal((0, 1), (selection.Unselects, selection.Revives));
    }

    [Fact]
    public void Step_SelectionMovedOn_IsLeftAloneAndAUsableInteractableIsNotRevived()
    {
        // A selection that is set but not refused counts as moved on, and an active, enabled
        // interactable needs no reactivation.
        var selection = new FakeSelection(SelectionRead(best: true, current: true, active: true, enabled: true));

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.SelectionMovedOn, result.Outcome);
        Assert.Equal(RefusalReactivation.NotNeeded, result.Reactivation);
        Assert.Equal((0, 0, 0), (selection.Unselects, selection.Clears, selection.Revives));
    }

    [Fact]
    public void Step_UnselectReleases_WithoutClearingTheObject()
    {
        // The second read, taken after Unselect, already shows a free selection, so Step stops
        // there and never calls ClearCurrentObject.
        var selection = new FakeSelection(Pinned, SelectionRead());

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.ClearedByUnselect, result.Outcome);
        Assert.Equal((1, 0), (selection.Unselects, selection.Clears));
    }

    [Fact]
    public void Step_UnselectThenClearObject_AndARevivalThatLeavesItDisabledFails()
    {
        // Reads are pinned, pinned after Unselect, then free after the clear; Reactivate returns
        // true but leaves the interactable disabled, and that is reported as Failed.
        var selection = new FakeSelection(Pinned, Pinned, SelectionRead()) { Revival = (true, true, false) };

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.ClearedByObjectReset, result.Outcome);
        Assert.Equal(RefusalReactivation.Failed, result.Reactivation);
        Assert.Equal((1, 1), (selection.Unselects, selection.Clears));
    }

    [Fact]
    public void Step_CurrentObjectNotTheRefusedOne_IsNeverCleared()
    {
        // After Unselect the current object is no longer refused, although best still is, so Step
        // must not clear it and reports StillSelected.
        var selection = new FakeSelection(Pinned, SelectionRead(best: true, current: true, bestRefused: true));

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.StillSelected, result.Outcome);
        Assert.Equal((1, 0), (selection.Unselects, selection.Clears));
    }

    [Fact]
    public void Step_ThrowingRead_ReportsThrewWithoutRevival()
    {
        // A throw on the first read gives Threw with no reactivation attempt.
        var selection = new FakeSelection(Throws);

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.Threw, result.Outcome);
        Assert.Equal(RefusalReactivation.None, result.Reactivation);
        Assert.Equal(0, selection.Revives);
    }

    [Fact]
    public void Step_ReadBackThrowsAfterUnselect_RevivesFromTheStateReadBefore()
    {
        // The read after Unselect throws, so the outcome is Unavailable, but reactivation still
        // goes ahead using the pinned state from the first read.
        var selection = new FakeSelection(Pinned, Throws);

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalRecoveryOutcome.Unavailable, result.Outcome);
        Assert.Equal(RefusalReactivation.Reactivated, result.Reactivation);
    }

    [Fact]
    public void Step_InteractableNotResolvable_IsNotRevived()
    {
        // If the interactable cannot be resolved, reactivation is reported as Unavailable and
        // Reactivate is never called.
        var selection = new FakeSelection(SelectionRead(available: false));

        RefusalRecoveryResult result = PickupRefusalPolicy.Step(selection, true);

        Assert.Equal(RefusalReactivation.Unavailable, result.Reactivation);
        Assert.Equal(0, selection.Revives);
    }

    /// <summary>
    /// Answers each entry's read from a table keyed by its Sync value, so a test can give entries
    /// in one queue different states.
    /// </summary>
    private sealed class FakeProbe : IReactivationProbe
    {
        internal readonly Dictionary<nint, Func<ReactivationProbeResult>> Reads = new();
        /// <summary>
        /// A test can replace this with a throwing function to make the reactivation call itself
        /// fail.
        /// </summary>
        internal Func<(bool Ok, bool Active, bool Enabled)> Revival = () => (true, true, true);
        internal int Revives;

        public ReactivationProbeResult TryRead(in PickupReactivationEntry entry) => Reads[entry.Sync]();

        public bool TryReactivate(in PickupReactivationEntry entry, out bool isActiveAfter, out bool isEnabledAfter)
        {
            Revives++;
            var revival = Revival();
            (isActiveAfter, isEnabledAfter) = (revival.Active, revival.Enabled);
            return revival.Ok;
        }
    }

    /// <summary>
    /// A placed read with the last two flags false; the same read with them true is dropped as
    /// AlreadyActive further down.
    /// </summary>
    private static readonly Func<ReactivationProbeResult> Disabled = () => ReactivationProbeResult.Placed(true, false, false, "d");

    /// <summary>
    /// Arms one entry for each sync key, with all other entry arguments identical.
    /// </summary>
    private static PickupReactivationQueue Queue(params nint[] syncs)
    {
        var queue = new PickupReactivationQueue();
        foreach (nint sync in syncs)
            queue.Arm(new PickupReactivationEntry(sync, 1u, 4, 0f, null));
        return queue;
    }

    [Fact]
    public void Reactivation_ThrowingRead_DropsThatEntryAsUnreachableAndRevivesTheOther()
    {
        var probe = new FakeProbe();
        probe.Reads[1] = Disabled;
        probe.Reads[2] = () => throw new InvalidOperationException("gone");
        var queue = Queue(1, 2);
        var steps = new List<ReactivationStep>();

        // Both entries leave the queue in one pass: the throwing one as an Unreachable drop, the
        // other revived.
        PickupReactivationPolicy.RunOnce(1f, queue, probe, steps);

        ReactivationStep thrown = steps.Single(s => s.Entry.Sync == 2);
        Assert.Equal((ReactivationDecision.Drop, ReactivationDropReason.Unreachable), (thrown.Decision, thrown.Reason));
        Assert.True(steps.Single(s => s.Entry.Sync == 1).Revived);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void Reactivation_ThrowingRevival_IsAThrewStepAndNotRetried()
    {
        // A throw from the reactivation call is recorded as a Threw step and the entry is removed,
        // so it is not retried next pass.
        var probe = new FakeProbe { Revival = () => throw new InvalidOperationException("boom") };
        probe.Reads[1] = Disabled;
        var queue = Queue(1);
        var steps = new List<ReactivationStep>();

        PickupReactivationPolicy.RunOnce(1f, queue, probe, steps);

        Assert.Equal(ReactivationDecision.Threw, Assert.Single(steps).Decision);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void Reactivation_WaitsBeforeTheSettleTimeAndRevivesAtIt()
    {
        var probe = new FakeProbe();
        probe.Reads[1] = Disabled;
        var queue = Queue(1);
        var steps = new List<ReactivationStep>();

        // At 0.34 the entry is not yet due, so no step is recorded, it stays queued and nothing is
        // revived; at 0.35 it is handled and removed.
        PickupReactivationPolicy.RunOnce(0.34f, queue, probe, steps);
        Assert.Empty(steps);
        Assert.Equal((1, 0), (queue.Count, probe.Revives));

        PickupReactivationPolicy.RunOnce(0.35f, queue, probe, steps);
        Assert.True(Assert.Single(steps).Revived);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void Reactivation_AlreadyUsableAfterSettle_IsDroppedUntouched()
    {
        var probe = new FakeProbe();
        probe.Reads[1] = () => ReactivationProbeResult.Placed(true, true, true, "d");
        var steps = new List<ReactivationStep>();

        // After the settle time an entry that is already active and enabled is dropped without
        // calling TryReactivate.
        PickupReactivationPolicy.RunOnce(0.5f, Queue(1), probe, steps);

        Assert.Equal(ReactivationDropReason.AlreadyActive, Assert.Single(steps).Reason);
        Assert.Equal(0, probe.Revives);
    }

    [Fact]
    public void Reactivation_NullProbe_ClearsTheQueueSilently()
    {
        var queue = Queue(1, 2);
        var steps = new List<ReactivationStep>();

        // With no probe the queue is emptied and no steps are recorded.
        PickupReactivationPolicy.RunOnce(1f, queue, null, steps);

        Assert.Equal(0, queue.Count);
        Assert.Empty(steps);
    }

    /// <summary>
    /// Counts wield calls and reports wieldedAfter equal to the call's result, with pendingAfter
    /// always false.
    /// </summary>
    private sealed class FakeWield : IWieldRestoreProbe
    {
        internal readonly Dictionary<nint, Func<WieldRestoreProbeResult>> Reads = new();
        internal Func<bool> Wield = () => true;
        internal int Wields;

        public WieldRestoreProbeResult TryRead(in PickupWieldRestoreEntry entry) => Reads[entry.Sync]();

        public bool TrySyncWield(in PickupWieldRestoreEntry entry, out bool wieldedAfter, out bool pendingAfter)
        {
            Wields++;
            bool ok = Wield();
            (wieldedAfter, pendingAfter) = (ok, false);
            return ok;
        }
    }

    /// <summary>
    /// Only the slot-switched flag varies; every other field of the read is fixed.
    /// </summary>
    private static Func<WieldRestoreProbeResult> WieldRead(bool switched = false) =>
        () => new WieldRestoreProbeResult(true, true, true, true, false, false, false, switched, true, true, "i");

    private static PickupWieldRestoreQueue WieldQueue(params nint[] syncs)
    {
        var queue = new PickupWieldRestoreQueue();
        foreach (nint sync in syncs)
            queue.Arm(new PickupWieldRestoreEntry(sync, 9, 1u, 4, 4, 0f));
        return queue;
    }

    [Fact]
    public void WieldRestore_ThrowingRead_DropsThatEntryAsUnreachableAndAppliesTheOther()
    {
        // Unlike reactivation, a throwing read here ends with a Done decision and the Unreachable
        // reason, and the other entry is still applied.
        var probe = new FakeWield();
        probe.Reads[1] = WieldRead();
        probe.Reads[2] = () => throw new InvalidOperationException("gone");
        var queue = WieldQueue(1, 2);
        var steps = new List<WieldRestoreStep>();

        PickupWieldRestorePolicy.RunOnce(0.3f, queue, probe, steps);

        WieldRestoreStep thrown = steps.Single(s => s.Entry.Sync == 2);
        Assert.Equal((WieldRestoreDecision.Done, WieldRestoreDropReason.Unreachable), (thrown.Decision, thrown.Reason));
        Assert.True(steps.Single(s => s.Entry.Sync == 1).Applied);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void WieldRestore_ThrowingWieldCall_IsAThrewStep()
    {
        // A throw from the wield call is recorded with both the decision and the reason set to
        // Threw, and the entry is removed.
        var probe = new FakeWield { Wield = () => throw new InvalidOperationException("boom") };
        probe.Reads[1] = WieldRead();
        var queue = WieldQueue(1);
        var steps = new List<WieldRestoreStep>();

        PickupWieldRestorePolicy.RunOnce(0.3f, queue, probe, steps);

        WieldRestoreStep step = Assert.Single(steps);
        Assert.Equal((WieldRestoreDecision.Threw, WieldRestoreDropReason.Threw), (step.Decision, step.Reason));
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void WieldRestore_WaitsBeforeTheSettleTimeAndAppliesAtIt()
    {
        var probe = new FakeWield();
        probe.Reads[1] = WieldRead();
        var queue = WieldQueue(1);
        var steps = new List<WieldRestoreStep>();

        // At 0.19 nothing happens and no wield call is made; at 0.2 the wield is applied and the
        // entry removed.
        PickupWieldRestorePolicy.RunOnce(0.19f, queue, probe, steps);
        Assert.Empty(steps);
        Assert.Equal((1, 0), (queue.Count, probe.Wields));

        PickupWieldRestorePolicy.RunOnce(0.2f, queue, probe, steps);
        Assert.True(Assert.Single(steps).Applied);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void WieldRestore_UserSlotSwitchInsideTheSettle_EndsTheRecordWithoutACall()
    {
        var probe = new FakeWield();
        probe.Reads[1] = WieldRead(switched: true);
        var steps = new List<WieldRestoreStep>();

        // At 0.1, before the settle time, a switched slot already ends the record, so the read is
        // checked before the wait and no wield call is made.
        PickupWieldRestorePolicy.RunOnce(0.1f, WieldQueue(1), probe, steps);

        WieldRestoreStep step = Assert.Single(steps);
        Assert.Equal((WieldRestoreDecision.Done, WieldRestoreDropReason.UserSwitchedSlot), (step.Decision, step.Reason));
        Assert.Equal(0, probe.Wields);
    }

    [Fact]
    public void WieldRestore_NullProbe_ClearsTheQueueSilently()
    {
        var queue = WieldQueue(1, 2);
        var steps = new List<WieldRestoreStep>();

        // With no probe the wield queue is emptied and no steps are recorded.
        PickupWieldRestorePolicy.RunOnce(1f, queue, null!, steps);

        Assert.Equal(0, queue.Count);
        Assert.Empty(steps);
    }
}
