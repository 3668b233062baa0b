/*
 * Chooses the amount a pickup brings in from three readings, preferring the state, then the
 * interaction payload, then the item copy; a reading is usable when finite and not negative. It
 * also flags when two usable readings differ by more than 0.0001 and keeps all three as text for
 * logs.
 */
using System;
namespace SelroTra.StackProMax;

internal readonly struct IncomingAmount
{
    internal IncomingAmount(float amount, IncomingAmountSource source, bool sourcesDisagree, string readings)
    {
        Amount = amount;
        Source = source;
        SourcesDisagree = sourcesDisagree;
        Readings = readings;
    }

    internal float Amount { get; }

    internal IncomingAmountSource Source { get; }

    internal bool SourcesDisagree { get; }

    internal string Readings { get; }

    /// <summary>
    /// Both the default source and the NaN amount of the None case make a result unusable.
    /// </summary>
    internal bool Usable => Source != default(IncomingAmountSource) && float.IsFinite(Amount) && Amount >= 0f;
}

/// <summary>Chooses the incoming pickup amount: state first, then the interaction payload, then the item copy.</summary>
internal static class IncomingAmountPolicy
{
    internal static IncomingAmount Resolve(float interactionPayload, float state, float itemCopy)
    {
        IncomingAmountSource source;
        float amount;
        // Zero is a usable state, so state 0 wins over payload 4.
        if (Usable(state))
        {
            source = IncomingAmountSource.State;
            amount = state;
        }
        else if (Usable(interactionPayload))
        {
            source = IncomingAmountSource.InteractionPayload;
            amount = interactionPayload;
        }
        else if (Usable(itemCopy))
        {
            source = IncomingAmountSource.ItemCopy;
            amount = itemCopy;
        }
        else
        {
            source = IncomingAmountSource.None;
            amount = float.NaN;
        }

        int usableCount = (Usable(state) ? 1 : 0) + (Usable(interactionPayload) ? 1 : 0) + (Usable(itemCopy) ? 1 : 0);
        // State 4, payload 4, item copy NaN gives 4 from State with no disagreement; state 4,
        // payload 5 gives 4 with SourcesDisagree true.
        bool disagree = usableCount > 1
            && (Differs(state, interactionPayload) || Differs(state, itemCopy) || Differs(interactionPayload, itemCopy));
        return new IncomingAmount(amount, source, disagree, "state=" + Format(state) + ", payload=" + Format(interactionPayload) + ", itemCopy=" + Format(itemCopy));
    }

    internal static bool Differs(float left, float right)
    {
        if (!Usable(left) || !Usable(right))
        {
            return false;
        }

        return Math.Abs(left - right) > 0.0001f;
    }

    private static bool Usable(float value)
    {
        return float.IsFinite(value) && value >= 0f;
    }

    private static string Format(float value)
    {
        if (!Usable(value))
        {
            // Unusable values print as "unreadable" instead of NaN or a negative number.
            return "unreadable";
        }

        return value.ToString("F0");
    }
}
