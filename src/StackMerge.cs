/*
 * Decides, on the host, what happens when a player picks up a resource pack or a consumable from
 * the world: merge it whole into the carried stack, top the stack up and leave the rest on the
 * item, hand the pickup to the game, or refuse it. TryMerge wraps Evaluate, which reads the
 * carried and incoming amounts and routes to HandPackPickupBackToGame, HandFullStackToVanilla,
 * TryTopUp or TryApplyPlan. The boolean these return decides whether the game's own pickup runs:
 * true lets it continue, false cancels it. Every write to the world item goes through
 * PublishWorldItemAmount and is read back. A merge arms _pendingVerification and a full hand-back
 * arms _pendingFullHandBack; VerifyApplied and VerifyFullHandBack consume them after the game's
 * pickup has run on the same sync.
 */
using BepInEx.Configuration;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using System;
using System.Collections.Generic;

namespace SelroTra.StackProMax
{
    /// <summary>
    /// All state is static and shared by every pickup. Each pending record holds a single entry, so
    /// arming a new one replaces an earlier record that was never consumed.
    /// </summary>
    internal static class StackMerge
    {
        /// <summary>
        /// Re-entrancy flag, true only while Evaluate runs. If anything called during an evaluation
        /// enters TryMerge again, the inner call returns true at once, so only the outer evaluation
        /// decides and writes.
        /// </summary>
        private static bool _mergeInProgress = false;

        // Set by a successful merge and consumed by the postfix of the same sync.
        private static MergeExpectation _pendingVerification =
            default(MergeExpectation);

        // Describes a full-slot pickup that was handed back to the game's own slot<->world exchange.
        private static FullHandBackRecord _pendingFullHandBack = default(FullHandBackRecord);

        /// <summary>
        /// Entry point for one pickup interaction. It runs only on the host, guards against
        /// re-entry and turns any exception that escapes Evaluate into a one-time warning with a
        /// true result, so the game's pickup still runs. writeInteractionCustom is passed through
        /// to TryApplyPlan, which copies the merged custom data into the interaction only when it
        /// is true.
        /// </summary>
        internal static bool TryMerge(LG_PickupItem_Sync sync, ref pPickupItemInteraction interaction, bool writeInteractionCustom)
        {
            // Only the host takes part in the decision below. A client always returns true and
            // leaves its own pickup untouched.
            if (!Plugin.IsHost()) return true; // clients never mutate world items or backpacks for a world pickup.
            // Called before any configured value (enable flags, stack limits) is read in Evaluate,
            // so this pickup is judged against the values loaded at this point.
            Plugin.TryReloadConfig();
            if (_mergeInProgress)
            {
                return true;
            }

            // Set outside the try so that the finally below always clears it. If the flag stayed
            // set after an exception, every later pickup would return at the re-entry check and
            // never be evaluated.
            _mergeInProgress = true;
            try
            {
                return Evaluate(sync, ref interaction, writeInteractionCustom);
            }
            catch (Exception ex)
            {
                // A caught exception is reported only once under this key, so repeated failures do
                // not flood the log. The pickup then falls through to the game.
                Plugin.LogWarningOnce("merge.evaluate", "Stack evaluation failed before mutation; vanilla pickup continues: " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
            finally
            {
                _mergeInProgress = false;
            }
        }

        /// <summary>
        /// Runs the gates in order: expansion hooks, interaction type, item and slot kind, per-kind
        /// hooks, config enable, then player, backpack and ammo storage. Any gate that fails
        /// returns true, which leaves the pickup to the game. After the gates it reads the carried
        /// amount and the incoming amount, rejects unusable slots, and sends the overflow decision
        /// to the full hand-back, the top-up or the whole-item merge. Only that last path goes
        /// through StackPolicy.Evaluate and PickupGate.
        /// </summary>
        private static bool Evaluate(LG_PickupItem_Sync sync, ref pPickupItemInteraction interaction, bool writeInteractionCustom)
        {
            // Expansion gate first: without the required hooks the game's own pickup runs unchanged.
            if (!Plugin.ResourcePackExpansionEnabled && !Plugin.ConsumableExpansionEnabled)
            {
                // Logged once per session under a fixed key. Until the hooks are present every
                // pickup takes this early return.
                Plugin.LogWarningOnce(
                    "merge.expansion.disabled",
                    "StackProMax stacking expansion is disabled for this session because a required hook is not installed (see the load line and the install errors above): the configured stack ceiling is NOT enforced, no pickup is merged, no resource-pack ceiling is raised or released by the pickup path and no interaction is refused or cancelled - every pickup is handled by the game unchanged.");
                return true;
            }

            // Only a Pickup interaction on a real sync is evaluated. Every other interaction type
            // is left to the game, and for that reason isPickupInteraction further down is always
            // true.
            if (sync == null || interaction.type != ePickupItemInteractionType.Pickup) return true;
            Item item = sync.item;
            if (item == null) return true;
            // The item's inventory slot alone picks the stacking kind. A slot that StackPolicy
            // does not map to a kind returns here untouched.
            int rawInventorySlot = (int)item.pItemData.slot;
            StackKind kind = StackPolicy.KindForSlot(rawInventorySlot);
            if (kind == StackKind.None) return true;

            // Per-kind expansion gate: the other kind is unaffected.
            if (!Plugin.ExpansionEnabledFor(kind))
            {
                // The log key includes the kind, so each kind warns once on its own. A missing
                // hook for packs does not silence the consumable warning, and the reverse holds
                // too.
                Plugin.LogWarningOnce(
                    "merge.expansion.disabled." + kind.ToString(),
                    "StackProMax stacking is disabled for " + StackPolicy.DescribeKind(kind) +
                    " pickups in this session because a hook that kind depends on is not installed (see the load line and the install errors above): this pickup is handled by the game unchanged - nothing is merged, no ceiling is raised by this path and nothing is refused. The other stacking kind is unaffected.");
                return true;
            }

            // Each kind has its own enable switch, read on every pickup. The same value is later
            // passed to StackPolicy.Evaluate as kindEnabled.
            bool kindEnabled = kind == StackKind.ResourcePack
                ? Plugin.ResourcePacksEnabled.Value
                : Plugin.ConsumablesEnabled.Value;
            if (!kindEnabled) return true;

            // The configured limit is a count (uses for packs, items for consumables), and
            // CapacityFor turns it into the amount unit that every comparison below uses. The
            // refusal text words a pack capacity as the limit times 20 ammo.
            int stackLimit = kind == StackKind.ResourcePack ? Plugin.ResourcePackStackLimit.Value : Plugin.ConsumableStackLimit.Value;
            float capacity = StackPolicy.CapacityFor(kind, stackLimit);

            SNet_Player player = null;
            // The interacting player must resolve and must have a character slot. Without one the
            // pickup goes to the game unchanged.
            if (!interaction.pPlayer.TryGetPlayer(out player) || player == null || !player.HasCharacterSlot) return true;
            PlayerBackpack backpack;
            if (!PlayerBackpackManager.TryGetBackpack(player, out backpack) || backpack == null) return true;
            PlayerAmmoStorage ammoStorage = backpack.AmmoStorage;
            if (ammoStorage == null) return true;

            // The slot drives both the amount pool and the backpack lookup. Packs add into
            // ResourcePackRel and consumables into CurrentConsumable, and this ammoType is reused
            // for the grant, the cap reads and the logs.
            InventorySlot inventorySlot = item.pItemData.slot;
            // The native ammo pool each class adds into.
            AmmoType ammoType = kind == StackKind.ResourcePack ? AmmoType.ResourcePackRel : AmmoType.CurrentConsumable;

            BackpackItem existing;
            // Counts as present only when the backpack item and its Instance are both non-null.
            // Every later existing.Instance access is reached only when this is true.
            bool hasBackpackItem = backpack.TryGetBackpackItem(inventorySlot, out existing)
                                   && existing != null && existing.Instance != null;
            // Short-circuits to false when the slot is empty, so an empty slot never counts as a
            // matching item. The match compares gear CRCs only.
            bool itemIdsMatch = hasBackpackItem && existing.Instance.pItemData.itemID_gearCRC == item.pItemData.itemID_gearCRC;

            float storedAmmo;
            AmountSource storedSource;
            if (kind == StackKind.ResourcePack)
            {
                // The raise-only pack ceiling is brought up to the configured limit before the
                // carried amount is read, so the read and the later cap gate see the same ceiling.
                PackCapGuard.EnsureFor(backpack, stackLimit, "pickup evaluation");
                // ReadPackAmmo returns 0 with source None when the amount cannot be read. The pack
                // branch below tests the source, never the 0, to tell an empty stack from an
                // unreadable one.
                storedAmmo = ReadPackAmmo(ammoStorage, existing, hasBackpackItem, out storedSource);
            }
            else
            {
                // Same raise-only step for the consumable slot. It is per slot because slots 5 and
                // 6 are resolved differently.
                ConsumableCapGuard.EnsureFor(ammoStorage, rawInventorySlot, stackLimit, "pickup evaluation");

                // A consumable's amount lives in the shared consumable pool; every read carries its source.
                AmountResolution amount = ConsumableAmountPolicy.Resolve(
                    rawInventorySlot,
                    ammoStorage.GetAmmoInPack(ammoType),
                    ReadOwnAmmo(existing, hasBackpackItem),
                    hasBackpackItem);
                // The resolver picks between the shared pool and the item's own ammo by slot. Its
                // Source is None when neither gives a usable amount, and the consumable branch
                // then hands the pickup back.
                storedAmmo = amount.Amount;
                storedSource = amount.Source;
            }
            if (kind == StackKind.Consumable)
            {
                // Verbose-only log that shows the pool and both consumable slots next to the
                // chosen value, so a wrong choice can be traced.
                LogConsumableSources(backpack, rawInventorySlot, storedAmmo, storedSource);
            }
            // The incoming amount is taken from three readings: the interaction payload, the
            // sync's state and the raw item copy. IncomingAmountPolicy picks one and records the
            // others in Readings.
            IncomingAmount resolvedIncoming = ResolveIncomingAmount(sync, interaction, item);
            float incomingAmmo = resolvedIncoming.Amount;
            if (resolvedIncoming.SourcesDisagree)
            {
                // Throttled per key so that a world item whose readings disagree on every frame is
                // reported at most at this rate. The chosen source is named so the log shows which
                // reading was used.
                Plugin.LogThrottled(
                    "pickup.amount.sources",
                    1f,
                    "pickup.amount.sources: slot " + rawInventorySlot + " (item " + item.pItemData.itemID_gearCRC + ") - the amount of this world item " +
                    "reads differently per source (" + resolvedIncoming.Readings + "); using " + resolvedIncoming.Amount.ToString("F0") + " from " + resolvedIncoming.Source + ". The raw " +
                    "pItemData copy is not what the game moves or shows (the placed item publishes and reads the synchronized state), so it is only a last resort here.");
            }
            // Does nothing unless verbose logging is on. It records the full state this decision
            // was based on.
            LogMergeSnapshot("evaluate", item, rawInventorySlot, backpack, existing, hasBackpackItem, itemIdsMatch, ammoType, storedAmmo, incomingAmmo, interaction, stackLimit);

            // Resource packs: the slot must hold a readable pack with the same item id. Anything else
            // hands the pickup back to the game unchanged.
            if (kind == StackKind.ResourcePack)
            {
                // Null means the carried pack can be merged into. Otherwise it names why not: an
                // empty slot, a carried amount that cannot be read, or a different item id. The
                // unreadable case is checked before the id mismatch, so a pack that is both
                // unreadable and different is reported as unreadable.
                PackFallback? unusableReason = null;
                if (hasBackpackItem)
                {
                    if (storedSource == AmountSource.None)
                    {
                        unusableReason = PackFallback.UnreadableCarried;
                    }
                    else if (!itemIdsMatch)
                    {
                        unusableReason = PackFallback.DifferentItem;
                    }
                }
                else
                {
                    unusableReason = PackFallback.EmptySlot;
                }
                // The amount guard first: an unreadable incoming amount is never decided on.
                PackVanillaVerdict packVerdict = PackQuotaPolicy.JudgeAmount(incomingAmmo) != PackVanillaVerdict.Allow
                    ? PackVanillaVerdict.RefuseAmountUnknown
                    : unusableReason.HasValue
                        ? PackQuotaPolicy.Judge(
                            unusableReason.Value,
                            storedAmmo,
                            storedSource != AmountSource.None,
                            incomingAmmo,
                            capacity)
                        : PackVanillaVerdict.Allow;
                // With a usable slot the verdict can only be Allow or RefuseAmountUnknown. The
                // only way a usable slot leaves here is therefore an unreadable incoming amount,
                // which the next statement maps to the AmountUnreadable exit.
                if (unusableReason.HasValue || packVerdict != PackVanillaVerdict.Allow)
                {
                    // The exit that HandPackPickupBackToGame turns into the prefix result. An
                    // unreadable amount on a usable slot gets its own exit; every unusable slot is
                    // routed by its fallback reason and by whether the carried amount was
                    // readable.
                    PackPickupExit handBack = !unusableReason.HasValue &&
                        packVerdict == PackVanillaVerdict.RefuseAmountUnknown
                        ? PackPickupExit.AmountUnreadable
                        : PackPickupRoutingPolicy.ForFallback(
                            unusableReason.GetValueOrDefault(),
                            storedSource != AmountSource.None);
                    return HandPackPickupBackToGame(
                        item, rawInventorySlot, stackLimit, capacity, storedAmmo,
                        storedSource != AmountSource.None, incomingAmmo,
                        packVerdict, unusableReason, handBack);
                }
            }
            else
            {
                // The consumable checks below all return true and write nothing, so the game
                // handles the pickup. They run in the order empty slot, unreadable carried amount,
                // different item id.
                if (!hasBackpackItem)
                {
                    Plugin.LogDiagnostic("stack skipped: no matching backpack item in slot " + rawInventorySlot + " (a competing Prefix may have merged it already).");
                    return true;
                }
                if (storedSource == AmountSource.None)
                {
                    // Without a trustworthy carried amount the ceiling cannot be evaluated: hand the
                    // pickup back unchanged.
                    Plugin.LogThrottled(
                        "stack.amount.unknown",
                        3f,
                        "stacking skipped: neither the shared ammo pool nor slot " + rawInventorySlot +
                        "'s own ammo could be read for the " +
                        "carried stack; the pickup is handed back to the game (nothing is merged, nothing is removed).");
                    return true;
                }
                if (!itemIdsMatch)
                {
                    Plugin.LogDiagnostic("stack skipped: slot " + rawInventorySlot + " holds a different gear CRC (existing=" + existing.Instance.pItemData.itemID_gearCRC +
                                         ", incoming=" + item.pItemData.itemID_gearCRC + ").");
                    return true;
                }
            }

            // A one-shot consumable (datablock stack size 1) does not participate in stacking.
            if (kind == StackKind.Consumable)
            {
                // Returns -1 when the datablock cannot be read. Only an exact stack size of 1
                // skips stacking; an unknown size goes on.
                int consumableBlockMax = ReadConsumableBlockMax(existing, hasBackpackItem);
                if (consumableBlockMax == 1)
                {
                    Plugin.LogDiagnostic(
                        "stack skipped: slot " + rawInventorySlot + " holds a one-shot consumable (its datablock stack size is 1), which does " +
                        "not participate in stacking; the pickup is handled by the game unchanged.");
                    return true;
                }
            }

            // Splits the incoming amount into what fits (Absorb) and what stays on the item
            // (Remainder), in multiples of the kind's movable unit.
            OverflowDecision overflow = OverflowPolicy.Decide(storedAmmo, incomingAmmo, capacity, OverflowPolicy.UnitFor(kind));
            // Whether this peer simulates the world pickup.
            bool localPickup = IsLocalPickup(player);
            // The route depends on the overflow result, on locality and on the kind.
            // VanillaExchange and TopUp return from here; any other route goes on to the
            // whole-item merge below.
            OverflowRoute overflowRoute = OverflowRoutingPolicy.Route(overflow, localPickup, kind);
            if (overflowRoute == OverflowRoute.VanillaExchange)
            {
                // The item's own ammo is read again here as the 'before' value of the item copy.
                // VerifyFullHandBack compares it with the value read after the game's exchange.
                return HandFullStackToVanilla(
                    sync, item, inventorySlot, rawInventorySlot, kind, storedAmmo,
                    ReadOwnAmmo(existing, hasBackpackItem), incomingAmmo, capacity);
            }
            if (overflowRoute == OverflowRoute.TopUp)
            {
                return TryTopUp(
                    sync, player, item, backpack, ammoStorage, existing, hasBackpackItem,
                    inventorySlot, rawInventorySlot, kind,
                    ammoType, stackLimit, storedAmmo, storedSource, capacity, incomingAmmo, overflow);
            }

            // Always true at this point, because non-Pickup interactions returned at the first
            // gate.
            bool isPickupInteraction = interaction.type == ePickupItemInteractionType.Pickup;
            StackPlan plan;
            // Fills plan with the merged amount and the capacity. The returned decision tells a
            // full stack, an overflow and a mergeable case apart for PickupGate.
            MergeDecision decision = StackPolicy.Evaluate(
                rawInventorySlot, true, isPickupInteraction, kindEnabled,
                hasBackpackItem, itemIdsMatch, stackLimit, storedAmmo, incomingAmmo, out plan);

            // Refusal recovery is offered only for consumables, and only when the plugin reports
            // it available. Resource packs never get it, so a full pack stack cannot lead to a
            // recoverable refusal through this gate.
            PickupAction action = PickupGate.Decide(
                decision,
                Plugin.RefusalRecoveryAvailable && kind != StackKind.ResourcePack);

            // A refused pickup leaves the world item on the ground unchanged. The two messages
            // tell a stack that is already full apart from one that this item would push over the
            // limit.
            if (action == PickupAction.RefuseKeepItem)
            {
                string kindName = StackPolicy.DescribeKind(kind);
                // Packs are described both in ammo and in uses so that the message matches the
                // configured unit. Consumables are described as an item count.
                string limitDescription = kind == StackKind.ResourcePack
                    ? capacity.ToString("F0") + " ammo = " + stackLimit + " uses of 20 ammo (carried " + storedAmmo.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(storedAmmo).ToString("F2") +
                      " uses, this item brings " + incomingAmmo.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(incomingAmmo).ToString("F2") + " uses; one whole pack = 100 ammo = 5 uses)"
                    : capacity.ToString("F0") + " items";
                string handlerNote = kind == StackKind.ResourcePack
                    ? " The game's own slot<->world exchange is deliberately NOT used for resource packs (since 1.3.0): it moves the world item's whole amount into this pool and can therefore leave the stack above the configured number of uses."
                    : string.Empty;
                string kindWord = kind == StackKind.ResourcePack ? "uses (次数; one use = 20 ammo)" : "consumables";
                if (decision == MergeDecision.BlockStackFull)
                {
                    Plugin.LogThrottled("pickup.ceiling.full", 1f,
                        "pickup not merged: the " + kindName + " stack in slot " + rawInventorySlot +
                        " already holds " + storedAmmo.ToString("F0") + " of the " +
                        "configured " + limitDescription + "; the item stays on the ground, unchanged." + handlerNote +
                        " Recovery: use or drop some of the stack, or raise [ResourcePacks]/[Consumables] MaxStackCount (" + kindWord + ").");
                }
                else
                {
                    // The recovery amount is the overshoot, stored + incoming - capacity. For
                    // example, stored 80, incoming 40 and capacity 100 give 120, so 20 has to be
                    // freed before this item fits.
                    Plugin.LogThrottled("pickup.ceiling.overflow", 1f,
                        "pickup not merged: adding " + incomingAmmo.ToString("F0") +
                        " would put the " + kindName + " stack in slot " + rawInventorySlot + " at " +
                        (storedAmmo + incomingAmmo).ToString("F0") + ", above the configured " +
                        limitDescription + "; the item stays on the ground, " +
                        "unchanged." + handlerNote + " Recovery: free " + (storedAmmo + incomingAmmo - capacity).ToString("F0") + " ammo (" + kindWord + "), or raise the configured limit.");
                }
                // Recorded before the prefix result is returned, so the refusal flow knows which
                // player, sync, slot and item were refused.
                PickupRefusalFlow.Note(player, sync, rawInventorySlot, item.pItemData.itemID_gearCRC);
                return PickupGate.PrefixResult(PickupAction.RefuseKeepItem);
            }
            // Any other action, such as nothing to merge, writes nothing and returns true so the
            // game's pickup runs.
            if (action != PickupAction.Merge)
            {
                Plugin.LogDiagnostic($"stack skipped: nothing to merge (decision={decision}, action={action}, slot={rawInventorySlot}, " +
                                     $"stored={storedAmmo:F0} from {storedSource}, incoming={incomingAmmo:F0}, configuredCapacity={capacity:F0}, " +
                                     $"ammoType={ammoType}).");
                return true;
            }

            // A consumable merge also needs the live ceiling to hold plan.PickupAmmo. If it does
            // not, the pickup is refused with false and nothing has been written yet.
            if (kind == StackKind.Consumable &&
                !ConsumableCapApplied(ammoStorage, plan.PickupAmmo, rawInventorySlot, stackLimit))
            {
                PickupRefusalFlow.Note(player, sync, rawInventorySlot, item.pItemData.itemID_gearCRC);
                return false;
            }

            // The merged amount must be written against the sync's own state. If that cannot be
            // read, nothing is merged and the game continues.
            if (!TryReadAuthorityCustom(sync, out Player.pItemData_Custom customData))
            {
                Plugin.LogThrottled("stack.baseline.unknown", 3f,
                    "stacking skipped: the world item's synchronized custom data (the only authoritative baseline for this write) could not be read, so nothing is merged and no custom data is written - the pickup is handed to the game unchanged.");
                return true;
            }
            // existing.Instance is not null here: the pack branch left unless the slot held a
            // usable item, and the consumable branch returned when the slot was empty.
            return TryApplyPlan(
                sync, ref interaction, writeInteractionCustom, backpack, existing.Instance, player,
                inventorySlot, item.pItemData.itemID_gearCRC, customData, plan);
        }

        // SNet_Player.IsLocal touches engine state; a throw is treated as a remote pickup.
        private static bool IsLocalPickup(SNet_Player player)
        {
            try
            {
                // Reads IsLocal only when a player is given; a null player counts as remote.
                return player != null && player.IsLocal;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("pickup locality could not be read; the pickup is treated as a remote one: " + ex.GetType().Name);
                // Any failure reading locality is treated as a remote pickup, which
                // OverflowRoutingPolicy.Route receives as localPickup = false.
                return false;
            }
        }

        /// <summary>
        /// Writes nothing. It builds one throttled line that explains why a pack pickup goes back
        /// to the game and returns the prefix result for the chosen exit. The log category also
        /// comes from the exit, so each exit is throttled separately.
        /// </summary>
        private static bool HandPackPickupBackToGame(
            Item item,
            int slotRaw,
            int stackLimit,
            float capacity,
            float storedAmmo,
            bool storedReadable,
            float incomingAmmo,
            PackVanillaVerdict verdict,
            PackFallback? fallback,
            PackPickupExit exit)
        {
            uint itemId = item.pItemData.itemID_gearCRC;
            string category = PackPickupRoutingPolicy.Category(exit);
            // An Allow verdict reaches here only with an unusable slot, so that text says nothing
            // can be merged. Any other verdict is described by PackQuotaPolicy together with the
            // fallback reason.
            string verdictText = verdict == PackVanillaVerdict.Allow
                ? "nothing in this slot can be merged into by this plugin"
                : PackQuotaPolicy.Describe(verdict, fallback.GetValueOrDefault());
            // A NaN or infinite amount is not formatted as a number; both amounts then read as
            // unreadable. The carried amount also reads as unreadable when its source was None.
            string storedText = storedReadable && !float.IsNaN(storedAmmo) && !float.IsInfinity(storedAmmo)
                ? storedAmmo.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(storedAmmo).ToString("F2") + " uses"
                : "an amount this build cannot read";
            string incomingText = !float.IsNaN(incomingAmmo) && !float.IsInfinity(incomingAmmo)
                ? incomingAmmo.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(incomingAmmo).ToString("F2") + " uses"
                : "an amount this build cannot read";
            Plugin.LogThrottled(category, 1f,
                "pickup handed back to the game (no carried amount, no pool amount and no item custom data written by StackProMax; " +
                "the raise-only slot ceiling may already have been applied - see the pack ceiling line): slot " + slotRaw + " (item " + itemId + ", exit " + exit + ") - " + verdictText +
                ". The configured resource-pack limit is " + stackLimit + " uses = " + capacity.ToString("F0") + " ammo; the slot holds " + storedText +
                " and this world item brings " + incomingText + ". The world item keeps its amount on the ground and the carried stack is " +
                "untouched; the game's own slot<->world pickup now runs with it, exactly as it does" +
                " without this plugin (whether that adds or replaces is the game's own semantics - this plugin no longer cancels it)." +
                " [ResourcePacks] MaxStackCount only bounds what this plugin MERGES itself.");
            // The true-or-false result depends only on the exit, through PackPickupRoutingPolicy,
            // not on the verdict.
            return PackPickupRoutingPolicy.PrefixResult(exit);
        }

        // A top-up that stopped before anything was written: packs go back to the game, consumables are refused.
        private static bool AbortTopUp(
            StackKind kind, SNet_Player player, LG_PickupItem_Sync sync, int slotRaw, uint itemId)
        {
            // Packs go back to the game through the TopUpNotStarted exit. Consumables are noted
            // for the refusal flow and cancelled with false.
            if (kind == StackKind.ResourcePack)
            {
                return PackPickupRoutingPolicy.PrefixResult(PackPickupExit.TopUpNotStarted);
            }
            PickupRefusalFlow.Note(player, sync, slotRaw, itemId);
            return false;
        }

        /// <summary>
        /// Ends a top-up that failed after it began writing. TopUpFailureRoutingPolicy decides from
        /// three facts: whether the carried amount was written, whether the world amount may have
        /// changed, and whether a rollback was confirmed.
        /// </summary>
        private static bool CloseTopUp(
            StackKind kind, SNet_Player player, LG_PickupItem_Sync sync, int slotRaw, uint itemId,
            bool carriedAmountWriteAttempted, bool worldAmountMayHaveChanged, bool worldRollbackConfirmed)
        {
            TopUpFailureRoute failureRoute = TopUpFailureRoutingPolicy.Decide(
                carriedAmountWriteAttempted, worldAmountMayHaveChanged, worldRollbackConfirmed);
            // Only packs can still go back to the game here, and only when the failure route runs
            // the native pickup.
            if (kind == StackKind.ResourcePack && TopUpFailureRoutingPolicy.RunsNative(failureRoute))
            {
                return PackPickupRoutingPolicy.PrefixResult(PackPickupExit.TopUpNotStarted);
            }
            // Every other case, consumables included, is noted and ends through the
            // TopUpAlreadyApplied exit, so the native pickup cannot grant a second time what this
            // plugin may already have moved.
            PickupRefusalFlow.Note(player, sync, slotRaw, itemId);
            return PackPickupRoutingPolicy.PrefixResult(PackPickupExit.TopUpAlreadyApplied);
        }

        // A clean full-slot pickup is handed to the game's own slot<->world exchange; the record
        // armed here is read back by VerifyFullHandBack.
        private static bool HandFullStackToVanilla(
            LG_PickupItem_Sync sync, Item item, InventorySlot inventorySlot, int slotRaw,
            StackKind kind, float storedAmmo, float itemAmmoBefore, float incomingAmmo, float capacity)
        {
            // The pickup.full line announces that nothing is written on this path. The matching
            // pickup.full.applied line comes from VerifyFullHandBack.
            Plugin.LogThrottled("pickup.full", 1f,
                "pickup.full: the " + StackPolicy.DescribeKind(kind) + " stack in slot " + slotRaw + " (" + inventorySlot +
                ") already holds " + storedAmmo.ToString("F0") + " of the configured " + capacity.ToString("F0") + " and this item brings " +
                incomingAmmo.ToString("F0") + ". StackProMax changes neither " +
                "the carried amount nor the item data (no MasterRemoveItem, no custom-data write, no merge, no refusal) and hands the pickup to the game's own slot<->world exchange; the only write this pickup path may have made is the on-demand slot ceiling (AmmoMaxCap, reported by the pack/consumable ceiling line), which only makes the configured amount holdable and trims nothing. The exchange is read back right after it ran as pickup.full.applied (carried amount before/after from the pool and from the item copy + whether the world item is still in the level).");
            // Keyed by the sync's pointer and the current clock. TryConsume in VerifyFullHandBack
            // accepts it only for the same sync and within the policy's maximum age, so a record
            // left over from another pickup is discarded.
            _pendingFullHandBack = FullHandBackPolicy.Arm(
                sync.Pointer,
                slotRaw, item.pItemData.itemID_gearCRC, kind, storedAmmo, itemAmmoBefore,
                incomingAmmo, capacity, SyncClock());
            // The two kinds use different routing policies for the same hand-back: packs through
            // the CeilingReached exit, consumables through PickupGate's HandBackToGame action.
            return kind == StackKind.ResourcePack
                ? PackPickupRoutingPolicy.PrefixResult(PackPickupExit.CeilingReached)
                : PickupGate.PrefixResult(PickupAction.HandBackToGame);
        }

        /// <summary>
        /// Moves only what fits and leaves the rest on the world item. The order matters: the
        /// stored amount is re-read, the cap gate is checked, the world item's remainder is written
        /// and read back, and only then is absorb granted to the pool. If the grant falls short or
        /// anything throws, the world item is restored and CloseTopUp decides whether the game's
        /// pickup may still run.
        /// </summary>
        private static bool TryTopUp(
            LG_PickupItem_Sync sync,
            SNet_Player player,
            Item item,
            PlayerBackpack backpack,
            PlayerAmmoStorage ammoStorage,
            BackpackItem existing,
            bool hasBackpackItem,
            InventorySlot inventorySlot,
            int slotRaw,
            StackKind kind,
            AmmoType ammoType,
            int stackLimit,
            float storedAmmo,
            AmountSource storedSource,
            float capacity,
            float incomingAmmo,
            OverflowDecision decision)
        {
            uint itemId = item.pItemData.itemID_gearCRC;
            float absorb = decision.Absorb;
            float remainder = decision.Remainder;
            // Room before the top-up; it appears only in the logs. For example, capacity 100 and
            // stored 65 give a room of 35.
            float room = capacity - storedAmmo;

            // A consumable in slot 6 is counted per item while the add path writes the shared pool,
            // so a top-up there could not be read back.
            if (kind == StackKind.Consumable && slotRaw == (int)InventorySlot.InLevelCarry)
            {
                Plugin.LogThrottled("pickup.topup.unsupported", 1f,
                    "pickup.topped up skipped: slot " + slotRaw + " (heavy consumable, item " + itemId +
                    ") is counted per item while the game's own " +
                    "add path writes the shared CurrentConsumable pool, so a top-up there could not be read back for this slot; the pickup is refused and the world item stays on the ground untouched.");
                // Refused before anything is read or written, so the world item stays as it was.
                PickupRefusalFlow.Note(player, sync, slotRaw, itemId);
                return false;
            }

            // The final re-read must agree with the amount the decision was based on.
            AmountSource freshSource;
            // Re-read with the same resolver as the decision. A different source, a non-finite
            // value, or a drift beyond the verification tolerance stops the top-up before any
            // write.
            float freshAmmo = ReadStoredAmount(kind, ammoStorage, existing, hasBackpackItem, slotRaw, out freshSource);
            if (!StoredAmountPolicy.SameSource(storedSource, freshSource) ||
                !float.IsFinite(freshAmmo) ||
                Math.Abs(freshAmmo - storedAmmo) > MergeVerificationPolicy.AmountTolerance)
            {
                // If the slot now reads full, the pickup goes back to the game's exchange by
                // returning true directly. Otherwise AbortTopUp applies the kind's normal exit.
                bool nowAtCapacity = float.IsFinite(freshAmmo) &&
                    freshAmmo >= capacity - OverflowPolicy.Tolerance;
                Plugin.LogThrottled("pickup.topup.source", 1f,
                    "pickup.topped up skipped: slot " + slotRaw + " (item " + itemId + ") cannot be measured " +
                    "consistently - the decision used " + storedAmmo.ToString("F0") + " from " + storedSource +
                    " and the same resolver now reads " + (float.IsFinite(freshAmmo) ? freshAmmo.ToString("F0") : "unreadable") + " from " + freshSource + ". Nothing was written: " +
                    (nowAtCapacity
                        ? "the slot now reads full, so the pickup is handed to the game's own exchange."
                        : kind == StackKind.ResourcePack
                            ? "the world pack is handed to the game's own pickup unchanged."
                            : "the pickup is refused and the world item stays exactly as it is on the ground.") +
                    " (补满放弃：存量来源不可比，未写入任何值)");
                return nowAtCapacity ? true : AbortTopUp(kind, player, sync, slotRaw, itemId);
            }

            // A room smaller than one movable unit gives no absorb. The NaN, infinity and
            // non-positive checks keep the write steps below from running on such a value.
            if (!decision.HasAmountToAbsorb || float.IsNaN(absorb) || float.IsInfinity(absorb) || absorb <= 0f)
            {
                Plugin.LogThrottled("pickup.topup.none", 1f,
                    "pickup.topped up skipped: slot " + slotRaw + " (" + StackPolicy.DescribeKind(kind) + ", item " + itemId + ") has " + room.ToString("F0") + " units of room " +
                    "and one movable unit is " + OverflowPolicy.UnitFor(kind).ToString("F0") + "; nothing can be moved, so this plugin writes nothing and " +
                    "the item stays exactly as it is on the ground" +
                    (kind == StackKind.ResourcePack
                        ? " (the pack pickup is handed back to the game)."
                        : " (the pickup is refused)."));
                return AbortTopUp(kind, player, sync, slotRaw, itemId);
            }

            // The amount the pool must reach after the grant. For example, stored 60 and absorb 20
            // give a target of 80, which the shortfall check below tests against the re-read.
            float target = storedAmmo + absorb;

            // The cap gate: the live ceiling must hold the target; otherwise raise it on demand,
            // re-read, and write nothing if it still cannot.
            float currentCap = AmmoCapGuard.CurrentCap(ammoStorage, ammoType);
            // The first check passes the current cap as both the old and the new ceiling. The
            // raise-only repair runs only when that check is blocked, and a second check then uses
            // the cap read back after the raise.
            CapGateOutcome capGate = OverflowRollbackPolicy.DecideCapGate(target, currentCap, currentCap);
            float capAfterRaise = currentCap;
            if (capGate == CapGateOutcome.Blocked)
            {
                capAfterRaise = RaiseCeilingForTopUp(backpack, ammoStorage, slotRaw, kind, stackLimit);
                capGate = OverflowRollbackPolicy.DecideCapGate(target, currentCap, capAfterRaise);
            }
            // Still blocked after the raise: nothing has been written, so the top-up is aborted
            // with the kind's normal exit.
            if (capGate == CapGateOutcome.Blocked)
            {
                Plugin.LogThrottled("pickup.topup.cap", 1f,
                    "pickup.topup.cap: the live " + StackPolicy.DescribeKind(kind) + " ceiling of slot " + slotRaw + " (item " + itemId + ") is " +
                    currentCap.ToString("F0") + " (re-read " + capAfterRaise.ToString("F0") + " after the raise-only repair) and cannot hold this top-up's target " +
                    target.ToString("F0") + " = carried " + storedAmmo.ToString("F0") + " + absorb " + absorb.ToString("F0") + " (incoming " +
                    incomingAmmo.ToString("F0") + ", kind " + kind + ", configured " +
                    "limit " + stackLimit + "); no amount was written - the world item stays exactly as it is on the ground, and " +
                    (kind == StackKind.ResourcePack
                        ? "the pack pickup is handed back to the game's own pickup."
                        : "the pickup is refused (补满放弃、物品原样留在地上)."));
                return AbortTopUp(kind, player, sync, slotRaw, itemId);
            }

            // A fresh read of the world item's authoritative state immediately before the write.
            if (!TryReadAuthorityCustom(sync, out Player.pItemData_Custom customData))
            {
                Plugin.LogThrottled("pickup.topup.baseline", 3f,
                    "pickup.topped up skipped: slot " + slotRaw + " (item " + itemId + ") - the world item's synchronized custom data could not be read, " +
                    "and the raw pItemData copy is not a legal baseline for a write, so no amount was written - " +
                    (kind == StackKind.ResourcePack
                        ? "the pack pickup is handed back to the game's own pickup."
                        : "the pickup is refused (补满放弃、物品原样留在地上)."));
                return AbortTopUp(kind, player, sync, slotRaw, itemId);
            }
            // The untouched snapshot of the world item. Every rollback below is built from it with
            // WithAmmo, or rebuilt from the same fields, so only the amount differs from what the
            // item held before.
            CustomDataWrite originalWrite = CustomDataWritePolicy.Baseline(
                customData.ammo, customData.byteId, customData.byteState, true);

            // Set to true only just before the pool grant. The catch block uses it to tell a
            // failure before any grant from one during or after it.
            bool carriedAmountWriteAttempted = false;
            // Starts true, so an exception thrown before the publish has reported anything is
            // handled in the catch as a world item that may have changed.
            bool worldItemAmountMaybeChanged = true;
            try
            {
                // The world item is written first; the amount is granted from the pool only after
                // that write is proven to be on the item.
                CustomDataWrite write = CustomDataWritePolicy.WithAmmo(originalWrite, remainder);
                if (!write.Usable)
                {
                    Plugin.LogThrottled("pickup.topup.write", 1f,
                        "pickup.topped up skipped: slot " + slotRaw + " (item " + itemId + ") - the remainder " + remainder.ToString("F0") + " cannot be written against the authoritative baseline (" + originalWrite.Describe() + "), so no amount was written - " +
                        (kind == StackKind.ResourcePack
                            ? "the pack pickup is handed back to the game's own pickup."
                            : "the pickup is refused."));
                    return AbortTopUp(kind, player, sync, slotRaw, itemId);
                }

                Player.pItemData_Custom writtenCustom = ComposeCustomData(customData, write);
                // The out flag reports whether a write was attempted at all. It is false only when
                // the sync is null, and then no rollback write is needed.
                if (!PublishWorldItemAmount(
                        sync, writtenCustom, "topup", out worldItemAmountMaybeChanged))
                {
                    // The original amount counts as restored only if it is written back and the
                    // sync's state then reads exactly customData.ammo. A write that merely
                    // succeeds is not enough.
                    bool rollbackConfirmed = false;
                    if (worldItemAmountMaybeChanged)
                    {
                        // Confirm the original amount by the state sink itself.
                        rollbackConfirmed = PublishWorldItemAmount(sync, customData, "topup.publish.rollback") &&
                            TopUpFailureRoutingPolicy.ConfirmsOriginalAmount(customData.ammo, ReadStateAmmo(sync));
                    }
                    Plugin.LogThrottled("pickup.topup.publish", 1f,
                        "pickup.topped up skipped: slot " + slotRaw + " (item " + itemId + ") - the remainder " + remainder.ToString("F0") +
                        " was not proven to reach the world item's synchronized state" +
                        (worldItemAmountMaybeChanged
                            ? (rollbackConfirmed
                                ? "; the original amount " + customData.ammo.ToString("F0") + " was written back and read back, so the world item is exactly what it was before this top-up. "
                                : "; the original amount could NOT be written back, so the world item may keep the reduced " + remainder.ToString("F0") + " and nothing is handed to the game. ")
                            : "; nothing was written. ") +
                        "The absorb was not run - " +
                        (kind == StackKind.ResourcePack
                            ? "the pack pickup follows the rollback result above (see TopUpFailureRoutingPolicy)."
                            : "the pickup keeps the ordinary refusal and its deferred recovery.") +
                        " (见 pickup.publish 行)");
                    // No grant has been attempted, so the route depends only on whether the world
                    // item may have changed and whether the rollback was confirmed.
                    return CloseTopUp(
                        kind, player, sync, slotRaw, itemId,
                        false, worldItemAmountMaybeChanged, rollbackConfirmed);
                }
                // Set before PickupAmmo so that an exception thrown inside the grant is still
                // treated as a possible grant by the catch block.
                carriedAmountWriteAttempted = true;

                ammoStorage.PickupAmmo(ammoType, absorb);
                AmountSource grantedSource;
                // Read with the same resolver as before. Comparable converts the value when the
                // source has changed since the decision, or marks it as not comparable.
                float grantedRaw = ReadStoredAmount(kind, ammoStorage, existing, hasBackpackItem, slotRaw, out grantedSource);
                bool sourceChanged = !StoredAmountPolicy.SameSource(storedSource, grantedSource);
                float grantedAmmo = StoredAmountPolicy.Comparable(storedSource, grantedSource, grantedRaw);
                // The grant must reach the target within the tolerance. A non-finite re-read also
                // fails this check, so an unmeasurable grant never counts as success.
                if (!(float.IsFinite(grantedAmmo) && grantedAmmo >= target - MergeVerificationPolicy.AmountTolerance))
                {
                    // The grant left the stored amount below the target: restore the world item by the
                    // measured difference and refuse the pickup, so the item stays in the level.
                    bool grantUnreadable = !float.IsFinite(grantedAmmo);
                    // The restore amount comes from the incoming amount, the remainder and the
                    // measured before and after amounts, so the world item gets back what did not
                    // stay in the slot.
                    float rawRestore = OverflowRollbackPolicy.RestoreForRollback(
                        incomingAmmo, remainder, storedAmmo, grantedAmmo);
                    // Used only in the log. For example, stored 60 and granted 70 mean 10 really
                    // moved; an unreadable grant or one that did not rise counts as 0 moved.
                    float measuredMoved = grantUnreadable || grantedAmmo <= storedAmmo ? 0f : grantedAmmo - storedAmmo;
                    bool worldItemRolledBack = false;
                    // A restore that cannot be expressed against the original baseline is not
                    // written. worldItemRolledBack then stays false and the outcome reports the
                    // world side as open.
                    CustomDataWrite rollbackWrite = CustomDataWritePolicy.WithAmmo(originalWrite, rawRestore);
                    if (rollbackWrite.Usable)
                    {
                        worldItemRolledBack = PublishWorldItemAmount(
                            sync, ComposeCustomData(customData, rollbackWrite), "topup.rollback");
                    }
                    else
                    {
                        Plugin.LogWarningAlways("pickup.topped up failed: the shortfall rollback could not be built - report this line: the restore value " + rawRestore.ToString("F0") + " has no writable authoritative baseline (" + originalWrite.Describe() + "), so nothing was written back.");
                    }
                    // Only the world side can fail on this path. The interaction and backpack
                    // sides were never touched, so they are passed as restored.
                    RollbackOutcome rollback = new RollbackOutcome(
                        true, worldItemRolledBack, true);
                    string heldAfterText = grantUnreadable ? "unreadable" : grantedAmmo.ToString("F0");
                    string readBackText = grantUnreadable
                        ? (sourceChanged
                            ? "readBack=source changed (" + storedSource + " -> " + grantedSource + "), so no measurement is subtracted"
                            : "readBack=unreadable")
                        : measuredMoved.ToString("F0") + " really moved and stayed in the slot";
                    string failurePrefix =
                        "pickup.topped up failed: slot " + slotRaw + ", item " + itemId + ", held " + storedAmmo.ToString("F0") + " -> " +
                        heldAfterText +
                        " (target " + target.ToString("F0") + " = " + storedAmmo.ToString("F0") + " + absorbed " + absorb.ToString("F0") + " of " + incomingAmmo.ToString("F0") + ")";
                    if (grantUnreadable)
                    {
                        Plugin.LogWarningAlways(failurePrefix + "; 补满失败、世界物品未被完整还原、只保留此前已写入的 remainder " + remainder.ToString("F0") + " of " + incomingAmmo.ToString("F0") +
                            " - the carried amount could not be measured (" + readBackText + "), so this build does NOT know how much really moved and claims no conservation; rollbackComplete=" + rollback.Complete + " (" + rollback.Describe() + "). The pickup is refused so the item stays on the ground.");
                    }
                    else
                    {
                        Plugin.LogWarningAlways(failurePrefix + "; 补满失败、" +
                            (worldItemRolledBack ? "世界物品已按实测差额写回" : "世界物品的数量未能写回") + " - the world item " +
                            (worldItemRolledBack ? "keeps " + rawRestore.ToString("F0") + " of " + incomingAmmo.ToString("F0") : "amount is UNKNOWN to this build, the rollback write did not reach the authoritative state") + " (" + readBackText + "); rollbackComplete=" + rollback.Complete + " (" + rollback.Describe() + "), nothing was consumed and the pickup is refused so the item stays on the ground" + (rollback.Complete ? "." : " - conservation is NOT established, report this line."));
                    }
                    // The shortfall always ends through the refusal flow and the
                    // TopUpAlreadyApplied exit, so the native pickup does not run on top of a
                    // partial grant.
                    PickupRefusalFlow.Note(player, sync, slotRaw, itemId);
                    return PackPickupRoutingPolicy.PrefixResult(PackPickupExit.TopUpAlreadyApplied);
                }

                string packNote = "";
                if (kind == StackKind.ResourcePack)
                {
                    // The figures come from the decision. For example, with room 35 and a unit of
                    // 20, absorb is 20 and the unused 15 of room stays with the world item.
                    packNote = " (resource pack: room " + room.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(room).ToString("F2") + " uses, rounded DOWN to whole uses of 20 ammo, so absorbed " + absorb.ToString("F0") + " = " + StackPolicy.ResourcePackUses(absorb).ToString("F1") + " uses " +
                               "and the unused " + (room - absorb).ToString("F0") + " ammo of room stays with the item)";
                }

                Plugin.LogInfo($"pickup.topped up: slot {slotRaw}, item {itemId}, held {storedAmmo:F0} -> {grantedAmmo:F0} (absorbed {absorb:F0} of {incomingAmmo:F0}), " +
                               "the world item keeps " + remainder.ToString("F0") + " of " + incomingAmmo.ToString("F0") + packNote + "; interaction re-activated " +
                               "(SetActive(true) is scheduled for the next frame of this player's own Update, which reads IsActive back as pickup.ceiling.reset - amountSource=" + grantedSource + ")");
                // Success takes the same note and exit as a rolled-back shortfall: the stack holds
                // the target, the world item keeps the remainder, and the native pickup stays
                // cancelled.
                PickupRefusalFlow.Note(player, sync, slotRaw, itemId);
                return PackPickupRoutingPolicy.PrefixResult(PackPickupExit.TopUpAlreadyApplied);
            }
            catch (Exception ex)
            {
                // Start from unreadable, so that a read that throws here leaves afterRaw as NaN
                // and no movement is claimed.
                bool afterUnreadable = true;
                float afterRaw = float.NaN;
                AmountSource afterSource = AmountSource.None;
                try
                {
                    afterRaw = ReadStoredAmount(kind, ammoStorage, existing, hasBackpackItem, slotRaw, out afterSource);
                    afterUnreadable = !float.IsFinite(afterRaw);
                }
                catch
                {
                    afterUnreadable = true;
                }
                // A value read from a different source is made comparable, or marked not
                // comparable, before it is used to size the restore.
                float afterAmmo = StoredAmountPolicy.Comparable(storedSource, afterSource, afterRaw);
                float rawRestore = OverflowRollbackPolicy.RestoreForRollback(incomingAmmo, remainder, storedAmmo, afterAmmo);
                string readBackText = float.IsFinite(afterAmmo)
                    ? "slot after the attempt=" + afterAmmo.ToString("F0") + " (moved " + (afterAmmo > storedAmmo ? afterAmmo - storedAmmo : 0f).ToString("F0") + ")"
                    : afterUnreadable
                        ? "readBack=unreadable"
                        : "readBack=source changed (" + storedSource + " -> " + afterSource + ")";
                // Chooses between writing back the exact original snapshot and a measured restore.
                // The choice depends on the kind and on whether the grant was attempted.
                bool restoreOriginal = TopUpFailureRoutingPolicy.RestoreOriginalSnapshot(kind, carriedAmountWriteAttempted);
                float restoreAmount = restoreOriginal ? customData.ammo : rawRestore;
                bool restored = false;
                float restoredState = float.NaN;
                try
                {
                    // The original snapshot is rebuilt from customData's own fields. The measured
                    // restore applies rawRestore to the original baseline.
                    CustomDataWrite restoreWrite = restoreOriginal
                        ? CustomDataWritePolicy.Baseline(customData.ammo, customData.byteId, customData.byteState, true)
                        : CustomDataWritePolicy.WithAmmo(originalWrite, rawRestore);
                    if (restoreWrite.Usable)
                    {
                        restored = PublishWorldItemAmount(sync, ComposeCustomData(customData, restoreWrite), "topup.failure");
                        if (restored)
                        {
                            // Read only after a write that carried, and used only to confirm an
                            // original-snapshot restore.
                            restoredState = ReadStateAmmo(sync);
                        }
                    }
                    else
                    {
                        Plugin.LogWarningAlways("pickup.topped up: the restore value " + restoreAmount.ToString("F0") + " has no writable authoritative baseline (" + originalWrite.Describe() + "), so nothing was written back - report this line.");
                    }
                }
                catch (Exception restoreEx)
                {
                    restored = false;
                    Plugin.LogWarningAlways("pickup.topped up: the restore write threw, so nothing was written back - report this line: " + restoreEx.GetType().Name + ": " + restoreEx.Message);
                }
                bool measured = float.IsFinite(afterAmmo);
                // As in the shortfall path, only the world side is measured. The interaction and
                // backpack sides are passed as restored.
                RollbackOutcome rollback = new RollbackOutcome(true, restored, true);
                // An original-snapshot restore is confirmed only when the state reads back the
                // original amount. A measured restore counts as confirmed only if it was written
                // and no grant had been attempted.
                bool rollbackConfirmed = restoreOriginal
                    ? TopUpFailureRoutingPolicy.ConfirmsOriginalAmount(customData.ammo, restoredState)
                    : restored && !carriedAmountWriteAttempted;
                // Uses the same routing decision as CloseTopUp below, so the message names the
                // route that is actually taken.
                string routeNote = TopUpFailureRoutingPolicy.RunsNative(
                        TopUpFailureRoutingPolicy.Decide(carriedAmountWriteAttempted, worldItemAmountMaybeChanged, rollbackConfirmed))
                    ? " Nothing of this plugin is left in the world item or in the slot, so the game's own pickup runs with the item exactly as it was before this top-up (" + TopUpFailureRoute.HandBackToVanilla + ")."
                    : " The native pickup stays cancelled (" + TopUpFailureRoute.KeepNativeCancelled + ": the plugin may already have moved an amount, or cannot prove the world item is back to its original amount), so nothing is consumed twice.";
                string failure = $"pickup.topped up failed: the partial pickup threw and was caught (slot {slotRaw}, item {itemId}, inventory slot {inventorySlot}, ammoType {ammoType}): " +
                    ex.GetType().Name + ": " + ex.Message;
                string restoredStateText = float.IsFinite(restoredState) ? restoredState.ToString("F0") : "unreadable";
                if (!measured)
                {
                    string worldText = restoreOriginal
                        ? "无法确认已写回原始数量 " + customData.ammo.ToString("F0") + " (readBack=" + restoredStateText + ")"
                        : "世界物品未被完整还原、只保留此前已写入的 remainder " + remainder.ToString("F0") + " of " + incomingAmmo.ToString("F0");
                    Plugin.LogWarningAlways(failure + "; 补满失败、" + worldText + " - the carried amount could not be measured (" + readBackText + "), so this build does NOT know how much really moved and claims no conservation; rollbackComplete=" + rollback.Complete + " (" + rollback.Describe() + ")." + routeNote);
                }
                else
                {
                    string worldText = restoreOriginal
                        ? (restored
                            ? (rollbackConfirmed
                                ? "世界物品已写回原始数量 " + customData.ammo.ToString("F0") + " 并经同一 sink 回读确认"
                                : "世界物品写入了 " + restoreAmount.ToString("F0") + " 但回读未确认为原始数量 (readBack=" + restoredStateText + ")")
                            : "世界物品的数量未能写回")
                        : (restored ? "世界物品已按实测差额写回" : "世界物品的数量未能写回");
                    Plugin.LogWarningAlways(failure + "; 补满失败、" + worldText + " - the world item " +
                        (restored ? "keeps " + restoreAmount.ToString("F0") + " of " + incomingAmmo.ToString("F0") : "amount is UNKNOWN to this build, the restore write did not reach the authoritative state") +
                        " (" + readBackText + "); rollbackComplete=" + rollback.Complete + " (" + rollback.Describe() + ")." +
                        (rollback.Complete ? string.Empty : " Conservation is NOT established, report this line.") + routeNote);
                }
                // Every failure caught here ends through CloseTopUp, which either hands a pack
                // back to the game or keeps the native pickup cancelled.
                return CloseTopUp(kind, player, sync, slotRaw, itemId, carriedAmountWriteAttempted, worldItemAmountMaybeChanged, rollbackConfirmed);
            }
        }

        // One verified amount per class; an unreadable amount is NaN.
        private static float ReadStoredAmount(
            StackKind kind,
            PlayerAmmoStorage storage,
            BackpackItem existing,
            bool hasBackpackItem,
            int slotRaw,
            out AmountSource source)
        {
            // source is reset first, so it reads None if anything below throws.
            source = AmountSource.None;
            try
            {
                if (kind == StackKind.ResourcePack)
                {
                    // Packs use the same reader as the evaluation. An unreadable pack yields NaN
                    // rather than the 0 that ReadPackAmmo returns.
                    PackHeldAmount held = PackHeldAmountReader.Read(storage, existing, hasBackpackItem);
                    source = held.Source;
                    return held.Source == AmountSource.None ? float.NaN : held.Amount;
                }
                // Consumables always read the CurrentConsumable pool, together with the slot's own
                // item ammo, through the same resolver as the evaluation.
                AmountResolution consumable = ConsumableAmountPolicy.Resolve(
                    slotRaw,
                    storage.GetAmmoInPack(AmmoType.CurrentConsumable),
                    ReadOwnAmmo(existing, hasBackpackItem),
                    hasBackpackItem);
                source = consumable.Source;
                return consumable.Source == AmountSource.None ? float.NaN : consumable.Amount;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the stack's amount could not be read back: " + ex.GetType().Name);
                // NaN fails every float.IsFinite check in the callers, so an amount that could not
                // be read is never used as a number.
                return float.NaN;
            }
        }

        // Raise-only ceiling repair for the top-up gate, followed by a re-read of the live cap.
        private static float RaiseCeilingForTopUp(PlayerBackpack backpack, PlayerAmmoStorage storage, int slotRaw, StackKind kind, int stackLimit)
        {
            // A failure in the raise is only logged. The live cap is re-read either way and
            // returned, and the caller's second cap check decides from it.
            try
            {
                if (kind == StackKind.ResourcePack)
                {
                    PackCapGuard.EnsureFor(backpack, stackLimit, "top-up gate");
                }
                else
                {
                    ConsumableCapGuard.EnsureFor(storage, slotRaw, stackLimit, "top-up gate");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the slot ceiling could not be raised for the top-up gate: " + ex.GetType().Name);
            }
            return AmmoCapGuard.CurrentCap(storage, kind == StackKind.ResourcePack ? AmmoType.ResourcePackRel : AmmoType.CurrentConsumable);
        }

        /// <summary>
        /// Performs a whole-item merge. It removes the carried item from the backpack, publishes
        /// the merged amount to the world item, optionally writes it into the interaction and arms
        /// the read-backs, so the native pickup then picks up the world item with the merged
        /// amount. Returns true when the merge was applied and also when the merged amount cannot
        /// be written, which leaves the pickup to the game. Returns false when a step threw, after
        /// undoing the steps already attempted.
        /// </summary>
        private static bool TryApplyPlan(
            LG_PickupItem_Sync sync,
            ref pPickupItemInteraction interaction,
            bool writeInteractionCustom,
            PlayerBackpack backpack,
            Item existingItem,
            SNet_Player player,
            InventorySlot inventorySlot,
            uint itemIdGearCrc,
            Player.pItemData_Custom originalCustomData,
            StackPlan plan)
        {
            CustomDataWrite baseline = CustomDataWritePolicy.Baseline(
                originalCustomData.ammo, originalCustomData.byteId, originalCustomData.byteState, true);
            // The merged amount replaces only the ammo in the authoritative baseline. If WithAmmo
            // marks the result unusable, nothing has been removed or written yet.
            CustomDataWrite mergedWrite = CustomDataWritePolicy.WithAmmo(baseline, plan.PickupAmmo);
            if (!mergedWrite.Usable)
            {
                Plugin.LogThrottled("merge.write.baseline", 1f,
                    "stacking skipped: the merged amount " + plan.PickupAmmo.ToString("F0") + " cannot be written against the authoritative baseline (" + baseline.Describe() + "), so nothing was merged and the pickup is handed to the game.");
                return true;
            }
            Player.pItemData_Custom mergedCustom = ComposeCustomData(originalCustomData, mergedWrite);
            int wieldedSlotBaseline;
            // Read before the carried item is removed, so the wield watch armed later still knows
            // which slot was wielded before the merge.
            bool hasWieldedSlotBaseline = PickupWieldRestoreWatch.TryReadWieldedSlotBaseline(player, out wieldedSlotBaseline);
            bool removeAttempted = false;
            bool publishAttempted = false;
            bool interactionWritten = false;
            try
            {
                // Set before the call so that a throw inside MasterRemoveItem still leads the
                // rollback to check the backpack.
                removeAttempted = true;
                PlayerBackpackManager.MasterRemoveItem(existingItem, player);
                publishAttempted = true;
                // A publish that does not carry the amount is turned into an exception, so the
                // same rollback as any other failure runs.
                if (!PublishWorldItemAmount(sync, mergedCustom, "merge"))
                {
                    throw new InvalidOperationException("the merged amount " + plan.PickupAmmo.ToString("F0") + " did not reach the world item's synchronized state");
                }
                if (writeInteractionCustom)
                {
                    interactionWritten = true;
                    // Only done when the caller asked for it, and the flag is set first, so the
                    // rollback restores the interaction only when it may have been changed.
                    interaction.custom = mergedCustom;
                }
                Plugin.LogDiagnostic($"stack applied: slot={inventorySlot}, pickupAmmo={plan.PickupAmmo}, capacity={plan.Capacity}, " +
                                     $"interactionCustomWritten={writeInteractionCustom}.");
                // Arms the pack read-back for this sync's pointer and the current clock.
                // VerifyApplied consumes it after the pickup; a consumable merge is skipped there.
                _pendingVerification = MergeVerificationPolicy.Arm(
                    sync.Pointer,
                    plan.PickupAmmo, itemIdGearCrc, (int)inventorySlot, SyncClock(), plan.Kind);
                if (plan.Kind == StackKind.Consumable)
                {
                    // A consumable merge is armed separately for the consumable verifier, keyed by
                    // player, slot, amount and item id.
                    ConsumableMergeVerify.Arm(player, (int)inventorySlot, plan.PickupAmmo, itemIdGearCrc);
                }
                PickupWieldRestoreWatch.ArmLocal(sync, player, inventorySlot, itemIdGearCrc, wieldedSlotBaseline, hasWieldedSlotBaseline, "merge applied");
                return true;
            }
            catch (Exception ex)
            {
                bool interactionRestored = true;
                bool worldRestored = true;
                bool backpackRestored = true;
                // Rolls back in reverse order of the steps: interaction, then world item, then
                // backpack. Each step has its own try, so one failed undo does not stop the
                // others, and each records its own success.
                if (interactionWritten)
                {
                    try
                    {
                        interaction.custom = originalCustomData;
                    }
                    catch
                    {
                        interactionRestored = false;
                    }
                }
                if (publishAttempted)
                {
                    try
                    {
                        worldRestored = PublishWorldItemAmount(sync, originalCustomData, "merge.rollback");
                    }
                    catch
                    {
                        worldRestored = false;
                    }
                }
                if (removeAttempted)
                {
                    try
                    {
                        BackpackItem held;
                        // Re-adds the item only when the slot no longer holds the same item id, so
                        // a removal that did not take effect does not lead to the item being added
                        // twice.
                        bool stillHeld = backpack.TryGetBackpackItem(inventorySlot, itemIdGearCrc, out held)
                                         && held != null && held.Instance != null;
                        if (!stillHeld)
                        {
                            PlayerBackpackManager.MasterAddItem(existingItem, player);
                        }
                    }
                    catch
                    {
                        backpackRestored = false;
                    }
                }
                RollbackOutcome rollback = new RollbackOutcome(interactionRestored, worldRestored, backpackRestored);
                string message = "Stack transaction failed; vanilla pickup cancelled and rollbackComplete=" + rollback.Complete + " (" + rollback.Describe() + ")" +
                    (rollback.Complete ? string.Empty : " - a side is still open, report this line") +
                    " (" + ex.GetType().Name + ": " + ex.Message + ").";
                // A complete rollback warns once under a fixed key. An incomplete one is logged
                // every time because a side is still open.
                if (rollback.Complete)
                {
                    Plugin.LogWarningOnce("merge.transaction", message);
                }
                else
                {
                    Plugin.LogWarningAlways(message);
                }
                // false cancels the native pickup whether or not the rollback completed.
                return false;
            }
        }

        /// <summary>
        /// Logs the reading through the pack diagnostics and returns 0 with source None when
        /// nothing could be read. Callers must test source rather than the amount.
        /// </summary>
        private static float ReadPackAmmo(PlayerAmmoStorage storage, BackpackItem existing, bool hasBackpackItem, out AmountSource source)
        {
            PackHeldAmount held = PackHeldAmountReader.Read(storage, existing, hasBackpackItem);
            PackHeldAmountDiagnostics.Note(held, "pickup evaluation");
            source = held.Source;
            if (held.Source != AmountSource.None)
            {
                return held.Amount;
            }
            return 0f;
        }

        /// <summary>
        /// Returns 0 both for an empty slot and for a read that throws, so the value cannot tell
        /// these cases from a real 0.
        /// </summary>
        private static float ReadOwnAmmo(BackpackItem existing, bool hasBackpackItem)
        {
            if (!hasBackpackItem || existing == null || existing.Instance == null)
            {
                return 0f;
            }
            try
            {
                return existing.Instance.GetCustomData().ammo;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the stack's own custom ammo could not be read: " + ex.GetType().Name);
                return 0f;
            }
        }

        /// <summary>
        /// Each reading is NaN when it cannot be read. The payload is read inside a try, and the
        /// state and raw readers handle their own failures, so this method hands the policy
        /// whatever is readable.
        /// </summary>
        private static IncomingAmount ResolveIncomingAmount(LG_PickupItem_Sync sync, pPickupItemInteraction interaction, Item item)
        {
            float interactionAmmo = float.NaN;
            try
            {
                interactionAmmo = interaction.custom.ammo;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the interaction payload's ammo could not be read: " + ex.GetType().Name);
            }
            float stateAmmo = ReadStateAmmo(sync);
            float rawAmmo = ReadRawItemCopyAmmo(item);
            return IncomingAmountPolicy.Resolve(interactionAmmo, stateAmmo, rawAmmo);
        }

        /// <summary>
        /// The sync's own state. It serves both as a source of the incoming amount and as the check
        /// that a publish carried its amount.
        /// </summary>
        private static float ReadStateAmmo(LG_PickupItem_Sync sync)
        {
            if (sync == null)
            {
                return float.NaN;
            }
            try
            {
                return sync.GetCustomData().ammo;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the world item's synchronized custom ammo could not be read: " + ex.GetType().Name);
                return float.NaN;
            }
        }

        /// <summary>
        /// The raw pItemData copy, which the disagreement message treats as the last resort among
        /// the three readings.
        /// </summary>
        private static float ReadRawItemCopyAmmo(Item item)
        {
            if (item == null)
            {
                return float.NaN;
            }
            try
            {
                return item.pItemData.custom.ammo;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the world item's raw custom ammo could not be read: " + ex.GetType().Name);
                return float.NaN;
            }
        }

        /// <summary>
        /// Used only by the publish check, to see whether the item's own accessor agrees with the
        /// synchronized state after a write.
        /// </summary>
        private static float ReadItemReaderAmmo(Item item)
        {
            if (item == null)
            {
                return float.NaN;
            }
            try
            {
                return item.GetCustomData().ammo;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the world item's own custom accessor could not be read: " + ex.GetType().Name);
                return float.NaN;
            }
        }

        // The world item's synchronized custom data is the only legal baseline for a write.
        private static bool TryReadAuthorityCustom(LG_PickupItem_Sync sync, out Player.pItemData_Custom custom)
        {
            // Rejects a NaN, infinite or negative amount. For example, a state reading 0 is
            // accepted, a state reading -1 is not, and the caller then writes nothing.
            custom = default(Player.pItemData_Custom);
            if (sync == null)
            {
                return false;
            }
            try
            {
                Player.pItemData_Custom state = sync.GetCustomData();
                if (!float.IsFinite(state.ammo) || state.ammo < 0f)
                {
                    return false;
                }
                custom = state;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the world item's authoritative custom data could not be read: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Takes every field from the authoritative data and replaces only ammo, byteId and
        /// byteState with the values of the write.
        /// </summary>
        private static Player.pItemData_Custom ComposeCustomData(Player.pItemData_Custom authority, CustomDataWrite write)
        {
            Player.pItemData_Custom composed = authority;
            composed.ammo = write.Ammo;
            composed.byteId = write.ByteId;
            composed.byteState = write.ByteState;
            return composed;
        }

        /// <summary>
        /// For callers that do not need to know whether a write was attempted.
        /// </summary>
        private static bool PublishWorldItemAmount(LG_PickupItem_Sync sync, Player.pItemData_Custom custom, string stage)
        {
            bool writeAttempted;
            return PublishWorldItemAmount(sync, custom, stage, out writeAttempted);
        }

        // Writes the world item through its own entry point (so cached readers are notified), falls
        // back to the synchronized state directly, and reports whether the state carries the amount.
        private static bool PublishWorldItemAmount(LG_PickupItem_Sync sync, Player.pItemData_Custom custom, string stage, out bool writeAttempted)
        {
            // Stays false only when the sync is null, which tells the top-up that the world item
            // cannot have changed.
            writeAttempted = false;
            float expected = custom.ammo;
            if (sync == null)
            {
                Plugin.LogWarningAlways("pickup.publish: this world item has no synchronized pickup component (" + stage + "), so " + expected.ToString("F0") + " was NOT written anywhere - report this line: nothing may be granted for it.");
                return false;
            }
            writeAttempted = true;
            Item worldItem = null;
            try
            {
                worldItem = sync.item;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the world item could not be resolved for its custom-data write: " + ex.GetType().Name);
            }
            bool notified = false;
            string entry = "none";
            if (worldItem != null)
            {
                try
                {
                    ItemInLevel itemInLevel = null;
                    try
                    {
                        // The concrete ItemInLevel entry point is preferred. If the cast fails or
                        // returns null, the virtual Item.SetCustomData is called instead.
                        itemInLevel = worldItem.TryCast<ItemInLevel>();
                    }
                    catch (Exception castEx)
                    {
                        Plugin.LogDiagnostic("the world item's concrete type could not be resolved: " + castEx.GetType().Name);
                    }
                    if (itemInLevel != null)
                    {
                        itemInLevel.SetCustomData(custom, true);
                        entry = "ItemInLevel.SetCustomData";
                    }
                    else
                    {
                        worldItem.SetCustomData(custom, true);
                        entry = "Item.SetCustomData(virtual)";
                    }
                    // Set only when one of the item's entry points returned without throwing.
                    notified = true;
                }
                catch (Exception ex)
                {
                    Plugin.LogWarningOnce("pickup.publish.itempath.throw", "pickup.publish: the world item's own custom-data entry point could not be called (" + stage + "): " + ex.GetType().Name + ": " + ex.Message + " - the synchronized state is written directly instead (what 1.2.8 always did), so the amount stays correct, but the world item's own readers (the marker title) may not be notified and can keep showing the previous number.");
                }
            }
            // The state is written directly only when the item path was not called or did not
            // leave the expected amount in the state. It is then read again.
            float stateAmmo = ReadStateAmmo(sync);
            if (!notified || !CustomDataPublishPolicy.Carries(expected, stateAmmo))
            {
                sync.SetCustomData(custom, true);
                stateAmmo = ReadStateAmmo(sync);
            }
            // The result depends only on the synchronized state carrying the expected amount. A
            // disagreeing item accessor is reported but does not make the publish fail.
            bool carried = CustomDataPublishPolicy.Carries(expected, stateAmmo);
            float readerAmmo = ReadItemReaderAmmo(worldItem);
            CustomDataPublish publish = CustomDataPublishPolicy.Classify(expected, readerAmmo, stateAmmo);
            string stateText = float.IsFinite(stateAmmo) ? stateAmmo.ToString("F0") : "unreadable";
            string readerText = float.IsFinite(readerAmmo) ? readerAmmo.ToString("F0") : "unreadable";
            // Throttled under a single key across all stages, so this line appears rarely and
            // describes only the publish that happened to be logged.
            Plugin.LogThrottled("pickup.publish.entry", 3600f,
                "pickup.publish.entry: " + stage + " wrote " + expected.ToString("F0") + " through " + entry + " (notified=" + notified + ", state=" + stateText + ", reader=" + readerText + ").");
            // The checks are exclusive and ordered by severity. A failed write is always logged; a
            // missing notification and a disagreeing reader warn once; a clean publish is logged
            // only in verbose mode.
            if (!carried)
            {
                Plugin.LogWarningAlways("pickup.publish: the amount " + expected.ToString("F0") + " (" + stage + ") did not reach the world item's synchronized state (state reads " + stateText + ", the item's own accessor reads " + readerText + "; " + CustomDataPublishPolicy.Describe(publish) + "). Report this line with the log - the callers treat this as a failed write, so nothing is granted for it.");
            }
            else if (!notified)
            {
                Plugin.LogWarningOnce("pickup.publish.itempath", "pickup.publish: the amount " + expected.ToString("F0") + " (" + stage + ") reached the synchronized state, but the item's own entry point was not called, so OnCustomDataUpdated was not raised - a world marker that caches the amount can keep showing the previous number until it is rebuilt.");
            }
            else if (!CustomDataPublishPolicy.ItemCopyCarries(publish))
            {
                Plugin.LogWarningOnce("pickup.publish.reader", "pickup.publish: after writing " + expected.ToString("F0") + " (" + stage + ") the item's own accessor reads " + readerText + " while its synchronized state reads " + stateText + " (" + CustomDataPublishPolicy.Describe(publish) + "). The pickup moves the state, so nothing is duplicated or lost, but a reader of the item can keep showing another number - report this line, it means the item's accessor and this sync are not the same state.");
            }
            else if (Plugin.VerboseLoggingEnabled)
            {
                Plugin.LogDiagnostic("pickup.publish[" + stage + "]: expected=" + expected.ToString("F0") + ", reader=" + readerText + ", state=" + stateText + ", notified=" + notified + ", entry=" + entry + ", publish=" + publish + " (" + CustomDataPublishPolicy.Describe(publish) + ").");
            }
            return carried;
        }

        // A consumable merge is only written when the live ceiling can hold the merged amount.
        private static bool ConsumableCapApplied(PlayerAmmoStorage storage, float required, int slot, int stackLimit)
        {
            // Reads the live CurrentConsumable ceiling, and CapHolds compares it with the required
            // merged amount. If the ceiling is too low, nothing is raised here and the caller
            // refuses.
            float cap = AmmoCapGuard.CurrentCap(storage, AmmoType.CurrentConsumable);
            if (ConsumableCeilingPolicy.CapHolds(cap, required))
            {
                return true;
            }
            Plugin.LogThrottled("pickup.cap.unapplied", 1f,
                "pickup not merged: the consumable slot " + slot + " holds at most " + cap.ToString("F0") + " but this merge needs " + required.ToString("F0") + " " +
                "([Consumables] MaxStackCount = " + stackLimit + "). 容量没落实，因此不合并，物品未被消费 - the ceiling could not be applied on " +
                "this peer, so nothing is written and nothing is consumed: the item stays on the ground exactly as it was. The ceiling is refreshed once per second; if this repeats, that backpack's consumable slot cannot be read here (native ceiling unknown - see the consumablecap.native.unknown line).");
            return false;
        }

        /// <summary>
        /// -1 means unknown: no item, no datablock, or a read that threw. The one-shot check skips
        /// only an exact 1.
        /// </summary>
        private static int ReadConsumableBlockMax(BackpackItem existing, bool hasBackpackItem)
        {
            if (!hasBackpackItem || existing == null || existing.Instance == null)
            {
                return -1;
            }
            try
            {
                ItemDataBlock block = existing.Instance.ItemDataBlock;
                return block == null ? -1 : block.ConsumableAmmoMax;
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the held consumable's datablock stack size could not be read: " + ex.GetType().Name);
                return -1;
            }
        }

        private static void LogConsumableSources(PlayerBackpack backpack, int pickupSlot, float chosen, AmountSource source)
        {
            // Diagnostic only; it returns before any read when verbose logging is off.
            if (!Plugin.VerboseLoggingEnabled)
            {
                return;
            }
            try
            {
                float pool = backpack.AmmoStorage.GetAmmoInPack(AmmoType.CurrentConsumable);
                float slot5 = ReadSlotOwnAmmo(backpack, InventorySlot.Consumable);
                float slot6 = ReadSlotOwnAmmo(backpack, InventorySlot.InLevelCarry);
                Plugin.LogDiagnostic($"consumable amount sources: pickupSlot={pickupSlot}, sharedCurrentConsumablePool={pool:F0}, " +
                                     $"slot5Own={slot5:F0}, slot6Own={slot6:F0}, chosen={chosen:F0} from {source}.");
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("consumable amount sources could not be read: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// -1 marks a slot that is empty or cannot be read, so the diagnostic can show it apart
        /// from a real 0.
        /// </summary>
        private static float ReadSlotOwnAmmo(PlayerBackpack backpack, InventorySlot slot)
        {
            BackpackItem item;
            if (!backpack.TryGetBackpackItem(slot, out item) || item == null || item.Instance == null)
            {
                return -1f;
            }
            try
            {
                return item.Instance.GetCustomData().ammo;
            }
            catch
            {
                return -1f;
            }
        }

        /// <summary>
        /// Verbose-only snapshot. Each group of reads has its own try, so one unreadable part still
        /// leaves the rest of the line. Kind and capacity are derived again from the slot and limit
        /// the same way as in Evaluate.
        /// </summary>
        private static void LogMergeSnapshot(string stage, Item item, int slotRaw, PlayerBackpack backpack, BackpackItem existing, bool hasBackpackItem, bool itemIdsMatch, AmmoType ammoType, float storedAmmo, float incomingAmmo, pPickupItemInteraction interaction, int stackLimit)
        {
            if (!Plugin.VerboseLoggingEnabled)
            {
                return;
            }

            string consumableBlockMax = "n/a";
            uint persistentId = 0;
            int dataBlockSlot = -1;
            try
            {
                if (item.ItemDataBlock != null)
                {
                    consumableBlockMax = item.ItemDataBlock.ConsumableAmmoMax.ToString();
                    persistentId = item.ItemDataBlock.persistentID;
                    dataBlockSlot = (int)item.ItemDataBlock.inventorySlot;
                }
            }
            catch (Exception ex)
            {
                consumableBlockMax = "<unreadable: " + ex.GetType().Name + ">";
            }

            string nativeCap = "n/a";
            try
            {
                InventorySlotAmmo nativeSlot = backpack.AmmoStorage.GetInventorySlotAmmo(ammoType);
                if (nativeSlot != null)
                {
                    nativeCap = "AmmoMaxCap=" + AmmoCapGuard.CurrentCap(backpack.AmmoStorage, ammoType).ToString("F0") +
                                ", BulletsMaxCap=" + nativeSlot.BulletsMaxCap +
                                ", AmmoInPack=" + nativeSlot.AmmoInPack.ToString("F0") +
                                ", CostOfBullet=" + nativeSlot.CostOfBullet.ToString("F2");
                }
            }
            catch (Exception ex)
            {
                nativeCap = "<unreadable: " + ex.GetType().Name + ">";
            }

            // -1 marks that the carried item's own ammo was not read, which the log shows next to
            // the pool amount.
            float existingCustomAmmo = -1;
            try
            {
                if (hasBackpackItem && existing != null && existing.Instance != null)
                {
                    existingCustomAmmo = existing.Instance.GetCustomData().ammo;
                }
            }
            catch
            {
                existingCustomAmmo = -1;
            }

            StackKind kind = StackPolicy.KindForSlot(slotRaw);
            float capacity = StackPolicy.CapacityFor(kind, stackLimit);
            string limitDescription = kind == StackKind.ResourcePack
                ? stackLimit + " uses (20 ammo each) = " + capacity.ToString("F0") + " ammo = " + StackPolicy.ResourcePackUses(capacity).ToString("F0") + " uses = " + StackPolicy.ResourcePackPacks(capacity).ToString("F2") + " packs"
                : stackLimit + " items = " + capacity.ToString("F0") + " ammo";
            Plugin.LogDiagnostic($"{stage}: persistentID={persistentId}, itemSlot={(int)item.pItemData.slot}(dataBlockSlot={dataBlockSlot}), " +
                                 $"ConsumableAmmoMax={consumableBlockMax}, ammoType={ammoType}, GetAmmoInPack={storedAmmo:F0}, {nativeCap}, " +
                                 $"existingCustomAmmo={existingCustomAmmo:F0}, incomingCustomAmmo={incomingAmmo:F0}, " +
                                 $"interactionCustomAmmo={interaction.custom.ammo:F0}, interactionType={interaction.type}, " +
                                 $"hasBackpackItem={hasBackpackItem}, itemIdsMatch={itemIdsMatch}, " +
                                 $"configuredLimit={limitDescription} (limit value {stackLimit}).");
        }

        // The merge's own monotonic clock.
        private static float SyncClock()
        {
            // Uses realtimeSinceStartup for the age checks of both pending records. It returns 0
            // if the engine clock cannot be read.
            try
            {
                return UnityEngine.Time.realtimeSinceStartup;
            }
            catch
            {
                return 0f;
            }
        }

        // Read-back of the plugin's own pool write once the vanilla pickup has run on this sync.
        // The record is cleared first, so every exit path leaves nothing armed.
        internal static void VerifyApplied(LG_PickupItem_Sync sync, pPickupItemInteraction interaction)
        {
            // Copied and cleared before any check, so the record is used at most once and a return
            // or throw below never leaves it armed for a later sync.
            MergeExpectation expectation = _pendingVerification;
            _pendingVerification = default(MergeExpectation);
            if (!expectation.Armed || sync == null)
            {
                return;
            }
            try
            {
                MergeExpectation consumed;
                // The record must match this sync's pointer; the default max age bounds how old
                // it may be.
                if (!MergeVerificationPolicy.TryConsume(
                        expectation,
                        sync.Pointer,
                        SyncClock(),
                        MergeVerificationPolicy.DefaultMaxAgeSeconds,
                        out consumed))
                {
                    // Armed is already known true here, so this diagnostic is written for every
                    // rejected record.
                    if (expectation.Armed)
                    {
                        Plugin.LogDiagnostic("pack merge read-back skipped: expected=" + expectation.Expected.ToString("F0") +
                            " slot=" + expectation.Slot + " was armed for a different/older pickup, so it is not applied to this one.");
                    }
                    return;
                }

                // Only resource-pack merges are checked here. A consumable expectation is still
                // consumed and then dropped, because ConsumableMergeVerify holds its own record.
                if (consumed.Kind != StackKind.ResourcePack)
                {
                    // A consumable merge is read back by the consumable verifier.
                    Plugin.LogDiagnostic("pack merge read-back skipped: kind=" + consumed.Kind +
                        ", slot=" + consumed.Slot + ", expected=" + consumed.Expected.ToString("F0") +
                        " (a consumable merge is read back by the consumable verifier, not against the pack slot).");
                    return;
                }
                if (interaction.type != ePickupItemInteractionType.Pickup)
                {
                    return;
                }
                SNet_Player player = null;
                if (!interaction.pPlayer.TryGetPlayer(out player) || player == null)
                {
                    return;
                }
                PlayerBackpack backpack;
                if (!PlayerBackpackManager.TryGetBackpack(player, out backpack) || backpack == null)
                {
                    return;
                }
                PlayerAmmoStorage storage = backpack.AmmoStorage;
                if (storage == null)
                {
                    return;
                }

                // Without the pack slot's ammo entry there is nothing to compare against, so the
                // check ends quietly.
                InventorySlotAmmo resourceSlot = storage.GetInventorySlotAmmo(AmmoType.ResourcePackRel);
                if (resourceSlot == null)
                {
                    return;
                }
                BackpackItem heldForResource;
                // Looks up the pack slot by the merged item id, so a different pack in slot 4 is
                // not read as the merged one.
                bool hasHeldForResource = backpack.TryGetBackpackItem(
                    InventorySlot.ResourcePack, consumed.ItemId, out heldForResource)
                    && heldForResource != null
                    && heldForResource.Instance != null;
                PackHeldAmount heldForVerification = PackHeldAmountReader.Read(
                    storage,
                    heldForResource,
                    hasHeldForResource);
                // NaN when the reader has no source. Decide then cannot match it, and the default
                // case logs that nothing could be verified.
                float actual = heldForVerification.Source == AmountSource.None ? float.NaN : heldForVerification.Amount;
                // -1 marks that no carried pack was found; the log text then says so instead of
                // printing the number.
                float itemCarried = hasHeldForResource ? heldForResource.Instance.GetCustomData().ammo : -1f;
                MergeVerificationOutcome outcome = MergeVerificationPolicy.Decide(consumed, actual);
                string readBack = "expected=" + consumed.Expected.ToString("F0") +
                    ", pool=" + actual.ToString("F0") +
                    ", itemCustomAmmo=" + (hasHeldForResource ? itemCarried.ToString("F0") : "no item in slot 4") +
                    ", itemCarriesExpected=" + MergeVerificationPolicy.ItemCarriesExpected(
                        hasHeldForResource, itemCarried, consumed.Expected) + ", AmmoMaxCap=" + resourceSlot.AmmoMaxCap.ToString("F0") +
                    ", slot=" + consumed.Slot;
                // Verified is logged as a diagnostic. An amount below or above the expectation is
                // always warned, because the slot then disagrees with what the merge wrote.
                switch (outcome)
                {
                    case MergeVerificationOutcome.Verified:
                        Plugin.LogDiagnostic("pack merge verified after the native pickup: " + readBack + ".");
                        break;
                    case MergeVerificationOutcome.PoolBehindExpected:
                        Plugin.LogWarningAlways(
                            "The resource-pack slot holds LESS than this merge wrote - nothing was added by this plugin: " + readBack +
                            ". The merge is what the item and the world carried; this line is the evidence that the slot could not hold it (ceiling not applied on this peer, or another writer clipped it).");
                        break;
                    case MergeVerificationOutcome.PoolAboveExpected:
                        Plugin.LogWarningAlways(
                            "The resource-pack slot holds MORE than this merge wrote - a second writer or a duplicated grant: " + readBack +
                            ". This plugin added nothing here.");
                        break;
                    default:
                        Plugin.LogDiagnostic("pack merge read-back produced no verifiable amount: " + readBack + ".");
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("the merged pack amount could not be read back: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Read-back of a full-stack hand-back: reports what the carried amount and the world item did
        // after the game's own exchange ran. The record is cleared first.
        internal static void VerifyFullHandBack(LG_PickupItem_Sync sync, pPickupItemInteraction interaction)
        {
            // Copied and cleared first, as in VerifyApplied, so the hand-back record is consumed
            // once whatever happens below.
            FullHandBackRecord pending = _pendingFullHandBack;
            _pendingFullHandBack = default(FullHandBackRecord);
            if (!pending.Armed || sync == null)
            {
                return;
            }
            try
            {
                FullHandBackRecord consumed;
                // Same matching as the merge record: the same sync pointer and within
                // FullHandBackPolicy's maximum age.
                if (!FullHandBackPolicy.TryConsume(
                        pending,
                        sync.Pointer,
                        SyncClock(),
                        FullHandBackPolicy.DefaultMaxAgeSeconds,
                        out consumed))
                {
                    Plugin.LogDiagnostic("pickup.full.applied skipped: the hand-back record of slot " + pending.Slot +
                        " (itemId " + pending.ItemId + ") belongs to another or an older pickup, so it is not applied to this one.");
                    return;
                }
                if (interaction.type != ePickupItemInteractionType.Pickup)
                {
                    return;
                }
                SNet_Player player = null;
                if (!interaction.pPlayer.TryGetPlayer(out player) || player == null)
                {
                    return;
                }
                PlayerBackpack backpack;
                if (!PlayerBackpackManager.TryGetBackpack(player, out backpack) || backpack == null)
                {
                    return;
                }
                PlayerAmmoStorage storage = backpack.AmmoStorage;
                if (storage == null)
                {
                    return;
                }
                BackpackItem heldItem;
                // The slot is taken from the record, so the read-back looks at the slot that was
                // full when the pickup was handed back.
                bool hasHeld = backpack.TryGetBackpackItem(
                    (InventorySlot)consumed.Slot, out heldItem)
                    && heldItem != null
                    && heldItem.Instance != null;
                AmountSource heldSource;
                // Read with the same resolver as before the hand-back, so the before and after
                // amounts of the pool are comparable.
                float heldAfter = ReadStoredAmount(consumed.Kind, storage, heldItem, hasHeld, consumed.Slot, out heldSource);
                float itemAmmoAfter = float.NaN;
                if (hasHeld)
                {
                    try
                    {
                        float itemAmmo = heldItem.Instance.GetCustomData().ammo;
                        // A non-finite item ammo is stored as NaN so that it prints as unreadable
                        // and reaches Classify as not measured.
                        itemAmmoAfter = float.IsFinite(itemAmmo)
                            ? itemAmmo
                            : float.NaN;
                    }
                    catch (Exception readEx)
                    {
                        Plugin.LogDiagnostic("the carried item's own ammo could not be read back: " + readEx.GetType().Name);
                    }
                }
                // worldAtLevel stays false unless the sync's state reads PlacedInLevel. An item
                // missing from the sync, or a read that throws, therefore counts as gone.
                bool worldAtLevel = false;
                string worldStatus = "unreadable";
                float worldCustomAmmo = -1f;
                float worldStateAmmo = -1f;
                try
                {
                    Item worldItem = sync.item;
                    if (worldItem != null)
                    {
                        pPickupItemState state = sync.GetCurrentState();
                        worldStatus = state.status.ToString();
                        worldAtLevel = state.status == ePickupItemStatus.PlacedInLevel;
                        worldCustomAmmo = worldItem.pItemData.custom.ammo;
                        worldStateAmmo = state.custom.ammo;
                    }
                    else
                    {
                        worldStatus = "no item on the sync";
                    }
                }
                catch (Exception readEx)
                {
                    worldStatus = "<unreadable: " + readEx.GetType().Name + ">";
                }
                // Classify compares the pool and the item copy before and after, together with
                // whether the world item is still placed. IsLoss picks out the case where the
                // world item is gone while neither carried amount changed.
                FullHandBackOutcome outcome = FullHandBackPolicy.Classify(
                    consumed.HeldBefore, heldAfter, consumed.ItemAmmoBefore, itemAmmoAfter, worldAtLevel);
                string afterText = float.IsFinite(heldAfter) ? heldAfter.ToString("F0") : "unreadable";
                string itemAfterText = float.IsFinite(itemAmmoAfter) ? itemAmmoAfter.ToString("F0") : "unreadable";
                string itemBeforeText = float.IsFinite(consumed.ItemAmmoBefore) ? consumed.ItemAmmoBefore.ToString("F0") : "unreadable";
                string beforeText = float.IsFinite(consumed.HeldBefore) ? consumed.HeldBefore.ToString("F0") : "unreadable";
                // -1 was the 'not read' marker for both world amounts, so any negative or
                // non-finite value prints as n/a.
                string worldCustomText = worldCustomAmmo >= 0f && float.IsFinite(worldCustomAmmo) ? worldCustomAmmo.ToString("F0") : "n/a";
                string worldStateText = worldStateAmmo >= 0f && float.IsFinite(worldStateAmmo) ? worldStateAmmo.ToString("F0") : "n/a";
                Plugin.LogInfo($"pickup.full.applied: slot {consumed.Slot}, itemId {consumed.ItemId}, held {beforeText} -> {afterText} (pool), " +
                    $"itemAmmo {itemBeforeText} -> {itemAfterText} (item copy), worldItem stillInLevel={worldAtLevel} " +
                    $"(status={worldStatus}, worldCustomAmmo={worldCustomText}, worldStateAmmo={worldStateText}), incoming={consumed.IncomingAmmo:F0}, " +
                    $"capacity={consumed.Capacity:F0}, amountSource={heldSource}, outcome={outcome}.");
                // Only a loss is warned about. Every other outcome appears only in the info line
                // above.
                if (FullHandBackPolicy.IsLoss(outcome))
                {
                    Plugin.LogWarningAlways(
                        "pickup.full.applied: 原版没有交换而是消耗了这件物品 - the vanilla pickup consumed the world item (slot " + consumed.Slot +
                        ", itemId " + consumed.ItemId + ") without changing either carried amount (pool " + beforeText + " -> " + afterText +
                        ", item copy " + itemBeforeText + " -> " + itemAfterText + "), and the world item is gone (status=" + worldStatus + "). This plugin wrote nothing for this pickup; the line above is the evidence, and the exchange has to be implemented explicitly if the next session shows it again.");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogDiagnostic("pickup.full.applied: the handed-back pickup could not be read back: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
