/*
 * Tests the pure stacking policies with fixed numbers: merge planning and its decision, capacity
 * for each kind and limit, the mapping from slot to kind, how overflow absorbs whole steps, how
 * overflow is routed, and splitting a held stack. Most of them are theories whose expected enum
 * values are written as names and compared through ToString or Enum.Parse. Slot 4 with limit 6
 * gives a pack capacity of 120, which the Evaluate rows depend on.
 */
using SelroTra.StackProMax;

namespace Tests;

/// <summary>Stacking rules: plan, merge decision, capacity, overflow, routing, split.</summary>
public class StackRuleTests
{
    [Fact]
    public void TryPlan_PickupThatFitsExactly_MergesAndRemovesTheItem()
    {
        // Limit 10 is 200 ammo for packs; 170 + 30 lands exactly on it.
        bool ok = StackPolicy.TryPlan(4, true, true, true, true, true, 10, 170f, 30f, out StackPlan plan);

        Assert.True(ok);
        Assert.Equal(StackKind.ResourcePack, plan.Kind);
        Assert.Equal(200f, plan.Capacity);
        Assert.Equal(200f, plan.PickupAmmo);
        Assert.Equal(0f, plan.OverflowAmmo);
        Assert.True(plan.RemoveExistingItem);
    }

    [Fact]
    public void TryPlan_PickupThatOverflows_FillsToCapacityAndKeepsTheItem()
    {
        // 180 + 30 = 210 exceeds the capacity of 200, so the pickup is filled to 200, the 10 left
        // over is overflow, and the existing item stays.
        bool ok = StackPolicy.TryPlan(4, true, true, true, true, true, 10, 180f, 30f, out StackPlan plan);

        Assert.True(ok);
        Assert.Equal(200f, plan.PickupAmmo);
        Assert.Equal(10f, plan.OverflowAmmo);
        Assert.False(plan.RemoveExistingItem);
    }

    [Theory]
    [InlineData(3, true, true, true, true, true, 6, 0f, 20f)]        // slot without a stack kind
    [InlineData(4, false, true, true, true, true, 6, 0f, 20f)]       // not the host
    [InlineData(4, true, false, true, true, true, 6, 0f, 20f)]       // not a pickup interaction
    [InlineData(4, true, true, false, true, true, 6, 0f, 20f)]       // feature off
    [InlineData(4, true, true, true, false, true, 6, 0f, 20f)]       // nothing carried
    [InlineData(4, true, true, true, true, false, 6, 0f, 20f)]       // other item id
    [InlineData(4, true, true, true, true, true, 6, float.NaN, 20f)] // stored unreadable
    [InlineData(4, true, true, true, true, true, 6, 0f, float.PositiveInfinity)]
    [InlineData(4, true, true, true, true, true, 6, -1f, 20f)]       // stored negative
    [InlineData(4, true, true, true, true, true, 6, 0f, 0f)]         // nothing incoming
    [InlineData(4, true, true, true, true, true, 0, 0f, 20f)]        // limit out of range
    [InlineData(5, true, true, true, true, true, 6, 6f, 1f)]         // stack already full
    [InlineData(4, true, true, true, true, true, 6, 100f, 0.000001f)] // too small to change the sum
    public void TryPlan_RefusesEachPrecondition(int slot, bool host, bool pickup, bool feature, bool hasItem,
        bool idsMatch, int limit, float stored, float incoming)
    {
        // Each row breaks exactly one condition; row 12 is slot 5 with limit 6, so capacity 6 is
        // already reached at a stored count of 6.
        bool ok = StackPolicy.TryPlan(slot, host, pickup, feature, hasItem, idsMatch, limit, stored, incoming, out StackPlan plan);

        // A refused plan is left at its default values, so Kind is None and PickupAmmo is zero.
        Assert.False(ok);
        Assert.Equal(StackKind.None, plan.Kind);
        Assert.Equal(0f, plan.PickupAmmo);
    }

    [Theory]
    [InlineData(false, 0f, 20f, "NotApplicable", 0f)]
    [InlineData(false, 120f, 20f, "NotApplicable", 0f)] // full, but the pickup is not applicable anyway
    [InlineData(true, 120f, 20f, "BlockStackFull", 0f)]
    [InlineData(true, 110f, 20f, "BlockWouldOverflow", 0f)]
    [InlineData(true, 60f, 40f, "Merge", 100f)]
    public void Evaluate_GivesTheDecisionAndOnlyAMergeCarriesThePlan(bool host, float stored, float incoming,
        string expected, float expectedPickup)
    {
        // Capacity is 120 here: 110 + 20 = 130 would overflow, while 60 + 40 = 100 merges, and
        // only that merge row carries a nonzero plan.
        MergeDecision decision = StackPolicy.Evaluate(4, host, true, true, true, true, 6, stored, incoming, out StackPlan plan);

        Assert.Equal(expected, decision.ToString());
        Assert.Equal(expectedPickup, plan.PickupAmmo);
    }

    [Theory]
    [InlineData("ResourcePack", 999, 19980f)]
    [InlineData("Consumable", 1, 1f)]
    [InlineData("None", 6, 0f)]
    [InlineData("ResourcePack", 0, 0f)]
    [InlineData("Consumable", 1000, 0f)]
    public void CapacityFor_CountsPackAmmoOrItemsWithinTheLimitRange(string kind, int limit, float expected)
    {
        // For packs, 999 maps to 19980, which is 20 ammo per limit unit; consumables count one
        // item per unit; limits of 0 and 1000 both give zero.
        Assert.Equal(expected, StackPolicy.CapacityFor(Enum.Parse<StackKind>(kind), limit));
    }

    [Theory]
    [InlineData(4, "ResourcePack")]
    [InlineData(5, "Consumable")]
    [InlineData(6, "Consumable")]
    [InlineData(7, "None")]
    public void KindForSlot_MapsThePackAndConsumableSlots(int slot, string expected)
    {
        Assert.Equal(expected, StackPolicy.KindForSlot(slot).ToString());
    }

    [Theory]
    [InlineData(0f, float.NaN, 120f, 20f, "NotApplicable", 0f, 0f)]
    [InlineData(-1f, 20f, 120f, 20f, "NotApplicable", 0f, 0f)]
    [InlineData(119.99995f, 20f, 120f, 20f, "Full", 0f, 0f)]       // within tolerance of the cap
    [InlineData(100f, 20f, 120f, 20f, "Merge", 20f, 0f)]           // exactly the headroom
    [InlineData(50f, 100f, 120f, 20f, "TopUp", 60f, 40f)]          // three whole steps of 20
    [InlineData(105f, 40f, 120f, 20f, "TopUp", 0f, 40f)]           // room 15 < one step
    [InlineData(50.5f, 100f, 120f, 0f, "TopUp", 69f, 31f)]         // bad unit counts as 1
    public void OverflowDecide_AbsorbsOnlyWholeSteps(float stored, float incoming, float capacity, float unit,
        string expected, float absorb, float remainder)
    {
        // Example row: room is 120 − 50 = 70 and three whole steps of 20 fit, so 60 is absorbed
        // and 40 is left; with unit 0, 69.5 of room gives 69 absorbed and 31 left.
        OverflowDecision decision = OverflowPolicy.Decide(stored, incoming, capacity, unit);

        Assert.Equal(expected, decision.Outcome.ToString());
        Assert.Equal(absorb, decision.Absorb);
        Assert.Equal(remainder, decision.Remainder);
    }

    [Theory]
    [InlineData("ResourcePack", "TopUp", true, "TopUp")]
    [InlineData("ResourcePack", "TopUp", false, "HandBackToGame")]
    [InlineData("ResourcePack", "Full", false, "VanillaExchange")]
    [InlineData("ResourcePack", "Merge", true, "HandBackToGame")]
    [InlineData("Consumable", "TopUp", true, "TopUp")]
    [InlineData("Consumable", "TopUp", false, "RefuseKeepItem")]
    [InlineData("Consumable", "Full", true, "VanillaExchange")]
    [InlineData("Consumable", "Full", false, "RefuseKeepItem")]
    [InlineData("Consumable", "Merge", true, "HandBackToGame")]
    public void OverflowRoute_DependsOnKindOutcomeAndLocality(string kind, string outcome, bool local, string expected)
    {
        // The factory arguments only give each outcome a valid decision; routing depends on the
        // outcome, locality and kind alone.
        OverflowDecision decision = outcome switch
        {
            "TopUp" => OverflowDecision.TopUp(20f, 10f, 120f),
            "Full" => OverflowDecision.Full(120f),
            _ => OverflowDecision.Merge(20f, 120f),
        };

        // A Full pack that is not local goes to VanillaExchange, while a Consumable that is not
        // local is refused with its item kept, both for TopUp and for Full.
        OverflowRoute route = OverflowRoutingPolicy.Route(decision, local, Enum.Parse<StackKind>(kind));

        Assert.Equal(expected, route.ToString());
    }

    [Theory]
    [InlineData("ResourcePack", 110f, true, 60f, 50f)]  // 5 whole uses: ceil(2.5) = 3 uses dropped
    [InlineData("ResourcePack", 35f, true, 35f, 0f)]    // single use drops everything
    [InlineData("ResourcePack", 19f, false, 0f, 0f)]    // below one use
    [InlineData("Consumable", 5f, true, 3f, 2f)]        // ceil half
    [InlineData("Consumable", 0.5f, true, 0.5f, 0f)]    // ceil half clamped to what is held
    [InlineData("None", 10f, false, 0f, 0f)]
    public void SplitTryPlan_DropsTheRoundedUpHalf(string kind, float held, bool expectedOk, float drop, float keep)
    {
        // Example: 110 pack ammo holds 5 whole uses of 20, half is 2.5, rounded up to 3 uses, so
        // 60 is dropped and 50 is kept; a failed plan leaves both amounts at zero.
        bool ok = SplitPolicy.TryPlan(Enum.Parse<SplitKind>(kind), held, out SplitPlan plan);

        Assert.Equal(expectedOk, ok);
        Assert.Equal(drop, plan.DropAmmo);
        Assert.Equal(keep, plan.KeepAmmo);
    }
}
