namespace SelroTra.StackProMax;

/// <summary>
/// The overflow verdict: the outcome together with how much is absorbed, how much remains and the slot's capacity.
/// </summary>
internal readonly struct OverflowDecision
{
    private OverflowDecision(OverflowOutcome outcome, float absorb, float remainder, float capacity)
    {
        Outcome = outcome;
        Absorb = absorb;
        Remainder = remainder;
        Capacity = capacity;
    }

    /// <summary>The decision for this pickup.</summary>
    internal OverflowOutcome Outcome { get; }

    /// <summary>The part of the incoming stack that fits into the slot.</summary>
    internal float Absorb { get; }

    /// <summary>What is left over after a top-up (0 unless the outcome is <see cref="OverflowOutcome.TopUp"/>).</summary>
    internal float Remainder { get; }

    /// <summary>The slot's capacity for this stack kind.</summary>
    internal float Capacity { get; }

    /// <summary>True when this add merges, tops the slot up, or cannot fit at all.</summary>
    internal bool Applies =>
        Outcome == OverflowOutcome.Merge || Outcome == OverflowOutcome.TopUp || Outcome == OverflowOutcome.Full;

    /// <summary>True when the slot takes a positive partial stack.</summary>
    internal bool HasAmountToAbsorb => Outcome == OverflowOutcome.TopUp && Absorb > 0f;

    internal static OverflowDecision NotApplicable(float capacity) =>
        new OverflowDecision(OverflowOutcome.NotApplicable, 0f, 0f, capacity);

    internal static OverflowDecision Merge(float incoming, float capacity) =>
        new OverflowDecision(OverflowOutcome.Merge, incoming, 0f, capacity);

    internal static OverflowDecision TopUp(float absorb, float remainder, float capacity) =>
        new OverflowDecision(OverflowOutcome.TopUp, absorb, remainder, capacity);

    internal static OverflowDecision Full(float capacity) =>
        new OverflowDecision(OverflowOutcome.Full, 0f, 0f, capacity);

    public override string ToString()
    {
        return Outcome == OverflowOutcome.TopUp
            ? $"TopUp(absorb={Absorb:F0}, remainder={Remainder:F0}, capacity={Capacity:F0})"
            : $"{Outcome}(capacity={Capacity:F0})";
    }
}

/// <summary>
/// Decides how much of a pickup a slot can absorb when stacking would overflow its cap.
/// </summary>
internal static class OverflowPolicy
{
    /// <summary>
    /// Slack for float comparisons against the cap. A stored amount within this of capacity counts
    /// as full.
    /// </summary>
    internal const float Tolerance = 0.0001f;

    /// <summary>
    /// Decides absorption for a pickup moving in single units.
    /// </summary>
    /// <param name="stored">What the slot already holds.</param>
    /// <param name="incoming">What the pickup carries.</param>
    /// <param name="capacity">The slot's capacity for this stack kind.</param>
    internal static OverflowDecision Decide(float stored, float incoming, float capacity)
    {
        return Decide(stored, incoming, capacity, 1f);
    }

    /// <summary>
    /// Decides absorption for a transfer of <paramref name="unit"/>-sized steps: only whole steps are absorbed.
    /// </summary>
    /// <param name="unit">The pickup's granularity; a non-positive or non-finite value is treated as 1.</param>
    internal static OverflowDecision Decide(float stored, float incoming, float capacity, float unit)
    {
        if (!float.IsFinite(stored) || !float.IsFinite(incoming) || !float.IsFinite(capacity))
        {
            return OverflowDecision.NotApplicable(capacity);
        }

        if (stored < 0f || incoming <= 0f || capacity <= 0f)
        {
            return OverflowDecision.NotApplicable(capacity);
        }

        // With the tolerance, a slot at 99.99995 of 100 is Full rather than getting a near-zero
        // top-up.
        if (stored >= capacity - Tolerance)
        {
            // The slot is already at its cap: the add cannot land at all.
            return OverflowDecision.Full(capacity);
        }

        float headroom = capacity - stored;
        // Headroom already exceeds Tolerance here. This check only keeps a non-finite value out.
        if (!float.IsFinite(headroom) || headroom <= 0f)
        {
            return OverflowDecision.NotApplicable(capacity);
        }

        // Incoming equal to the headroom still merges whole, landing exactly at the cap.
        if (incoming <= headroom)
        {
            return OverflowDecision.Merge(incoming, capacity);
        }

        // Overflow: only whole steps move, and a top-up of nothing keeps the whole stack as the remainder.
        float step = float.IsFinite(unit) && unit > 0f ? unit : 1f;
        // Computed in double to keep the step product exact. Example: capacity 120, stored 50,
        // incoming 100, unit 20 gives headroom 70, 3 steps, absorb 60, remainder 40.
        double steps = System.Math.Floor(headroom / step);
        // Written as !(steps > 0) so a NaN also becomes zero steps.
        if (!(steps > 0d))
        {
            steps = 0d;
        }

        double absorbD = steps * step;
        // Keeps the absorbed amount from ever exceeding the pickup itself.
        if (absorbD > incoming)
        {
            absorbD = incoming;
        }

        float absorb = (float)absorbD;
        // Headroom below one step (for example 15 with unit 20) absorbs nothing. The result is a
        // TopUp of 0 with the whole incoming as remainder, for which HasAmountToAbsorb is false.
        if (!float.IsFinite(absorb) || absorb <= 0f)
        {
            return OverflowDecision.TopUp(0f, incoming, capacity);
        }

        float remainder = incoming - absorb;
        if (!float.IsFinite(remainder) || remainder < 0f)
        {
            remainder = 0f;
        }

        return OverflowDecision.TopUp(absorb, remainder, capacity);
    }

    /// <summary>
    /// The granularity a pickup of this kind moves by, for <see cref="Decide(float, float, float, float)"/>: 20 for a
    /// resource pack, 1 for everything else.
    /// </summary>
    internal static float UnitFor(StackKind kind) => kind == StackKind.ResourcePack ? StackPolicy.ResourcePackAmmoPerStack : 1f;
}
