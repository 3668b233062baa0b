/*
 * Classifies where an expected custom-data ammo value showed up after a write, and builds the
 * value set to write. Classify checks the item's own read-back and the synchronized state
 * read-back against the expected amount within 0.0001, and the two predicates split the outcome
 * per side. CustomDataWritePolicy takes its baseline from a readable state and swaps only the
 * ammo; bad input yields the default, unusable write.
 */
using System;
namespace SelroTra.StackProMax;

internal static class CustomDataPublishPolicy
{
    internal const float Tolerance = 0.0001f;

    internal static bool Carries(float expected, float readBack)
    {
        // NaN in either value makes this false, so an unreadable side never counts as carrying it.
        return float.IsFinite(expected) && float.IsFinite(readBack) && Math.Abs(readBack - expected) <= Tolerance;
    }

    internal static CustomDataPublish Classify(float expected, float itemReadBack, float stateReadBack)
    {
        bool item = Carries(expected, itemReadBack);
        bool state = Carries(expected, stateReadBack);
        if (item && state)
        {
            return CustomDataPublish.ItemAndState;
        }

        if (item)
        {
            return CustomDataPublish.ItemOnly;
        }

        if (state)
        {
            return CustomDataPublish.StateOnly;
        }

        return CustomDataPublish.Nothing;
    }

    internal static bool ItemCopyCarries(CustomDataPublish publish)
    {
        return publish == CustomDataPublish.ItemAndState || publish == CustomDataPublish.ItemOnly;
    }

    internal static bool PickupSideCarries(CustomDataPublish publish)
    {
        return publish == CustomDataPublish.ItemAndState || publish == CustomDataPublish.StateOnly;
    }

    internal static string Describe(CustomDataPublish publish)
    {
        // Unlisted values are described by their number.
        return publish switch
        {
            CustomDataPublish.ItemAndState => "both sinks carry it",
            CustomDataPublish.ItemOnly => "only the item's own accessor carries it (the synchronized state did not take it)",
            CustomDataPublish.StateOnly => "only the synchronized state carries it (the item's own accessor did not)",
            CustomDataPublish.Nothing => "neither sink carries it",
            _ => "unknown(" + ((int)publish).ToString() + ")",
        };
    }
}

internal readonly struct CustomDataWrite
{
    internal CustomDataWrite(float ammo, byte byteId, byte byteState, bool usable)
    {
        Ammo = ammo;
        ByteId = byteId;
        ByteState = byteState;
        Usable = usable;
    }

    internal float Ammo { get; }

    internal byte ByteId { get; }

    internal byte ByteState { get; }

    internal bool Usable { get; }

    internal string Describe()
    {
        if (!Usable)
        {
            return "no authoritative baseline";
        }

        return "ammo=" + Ammo.ToString("F0") + ", byteId=" + ByteId.ToString() + ", byteState=" + ByteState.ToString();
    }
}

internal static class CustomDataWritePolicy
{
    internal static CustomDataWrite Baseline(float stateAmmo, byte stateByteId, byte stateByteState, bool stateReadable)
    {
        if (!stateReadable || !float.IsFinite(stateAmmo) || stateAmmo < 0f)
        {
            return default(CustomDataWrite);
        }

        return new CustomDataWrite(stateAmmo, stateByteId, stateByteState, true);
    }

    /// <summary>
    /// An unusable baseline passes through unchanged; an invalid ammo turns a usable baseline into
    /// the default, unusable write.
    /// </summary>
    internal static CustomDataWrite WithAmmo(CustomDataWrite baseline, float ammo)
    {
        if (!baseline.Usable)
        {
            return baseline;
        }

        if (!float.IsFinite(ammo) || ammo < 0f)
        {
            return default(CustomDataWrite);
        }

        return new CustomDataWrite(ammo, baseline.ByteId, baseline.ByteState, true);
    }
}
