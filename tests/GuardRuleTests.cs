using SelroTra.StackProMax;

namespace Tests;

/// <summary>Guard rules: consumption overflow, give share, HUD share, dependency and patch-target checks.</summary>
public class GuardRuleTests
{
    // A pack pool of 200 above its native ceiling 100 spends one use of 20: the game clamps to 100.
    [Theory]
    [InlineData(true, 10, 3, -1, 200f, 20f, 100f, 100f, 100f, true, 180f)]
    [InlineData(false, 10, 3, -1, 200f, 20f, 100f, 100f, 100f, false, 0f)]   // feature off
    [InlineData(true, 10, 5, -1, 200f, 20f, 100f, 100f, 100f, false, 0f)]    // not pack ammo
    [InlineData(true, 10, 3, 0, 200f, 20f, 100f, 100f, 100f, false, 0f)]     // not a consumption
    [InlineData(true, 6, 3, -1, 200f, 20f, 100f, 100f, 100f, false, 0f)]     // native limit
    [InlineData(true, 1000, 3, -1, 200f, 20f, 100f, 100f, 100f, false, 0f)]  // limit out of range
    [InlineData(true, 10, 3, -1, float.NaN, 20f, 100f, 100f, 100f, false, 0f)]
    [InlineData(true, 10, 3, -1, 200f, 0f, 100f, 100f, 100f, false, 0f)]     // no cost
    [InlineData(true, 10, 3, -1, 120f, 20f, 100f, 100f, 100f, false, 0f)]    // result 100 is not above the ceiling
    [InlineData(true, 10, 3, -1, 200f, 20f, 100f, 99f, 100f, false, 0f)]     // the game did not clamp
    [InlineData(true, 10, 3, -1, 200f, 20f, 100f, 100f, 180f, false, 0f)]    // the pool is not at the clamp
    public void ResourcePackOverflow_CorrectsOnlyAClampedConsumptionAboveTheCeiling(bool enabled, int limit, int ammoType,
        int bullets, float before, float cost, float cap, float native, float actual, bool expected, float expectedCorrected)
    {
        bool ok = ResourcePackOverflowPolicy.TryCorrect(enabled, limit, ammoType, bullets, before, cost, cap, native, actual, out float corrected);

        Assert.Equal(expected, ok);
        Assert.Equal(expectedCorrected, corrected);
    }

    // A consumable pool of 9 above its native ceiling 6 spends one item: the game clamps to 6.
    [Theory]
    [InlineData(true, 10, 5, -1, 9f, 1f, 6f, 6f, 6f, true, 8f)]
    [InlineData(false, 10, 5, -1, 9f, 1f, 6f, 6f, 6f, false, 0f)]
    [InlineData(true, 10, 3, -1, 9f, 1f, 6f, 6f, 6f, false, 0f)]
    [InlineData(true, 10, 5, 0, 9f, 1f, 6f, 6f, 6f, false, 0f)]
    [InlineData(true, 0, 5, -1, 9f, 1f, 6f, 6f, 6f, false, 0f)]      // limit below range
    [InlineData(true, 1000, 5, -1, 9f, 1f, 6f, 6f, 6f, false, 0f)]   // limit above range
    [InlineData(true, 6, 5, -1, 9f, 1f, 6f, 6f, 6f, false, 0f)]      // limit not above the ceiling
    [InlineData(true, 10, 5, -1, 9f, float.NaN, 6f, 6f, 6f, false, 0f)]
    [InlineData(true, 10, 5, -1, 7f, 1f, 6f, 6f, 6f, false, 0f)]     // result 6 is not above the ceiling
    [InlineData(true, 10, 5, -1, 9f, 1f, 6f, 5f, 6f, false, 0f)]
    [InlineData(true, 10, 5, -1, 9f, 1f, 6f, 6f, 8f, false, 0f)]
    public void ConsumableOverflow_CorrectsOnlyAClampedConsumptionAboveTheCeiling(bool enabled, int limit, int ammoType,
        int bullets, float before, float cost, float cap, float native, float actual, bool expected, float expectedCorrected)
    {
        bool ok = ConsumableOverflowPolicy.TryCorrect(enabled, limit, ammoType, bullets, before, cost, cap, native, actual, out float corrected);

        Assert.Equal(expected, ok);
        Assert.Equal(expectedCorrected, corrected);
    }

    [Theory]
    [InlineData(0.25f, 101f, 0.2525f)]   // just raised: rescaled to the 100 basis
    [InlineData(0.25f, 100.5f, 0.25f)]   // not raised: unchanged
    [InlineData(-0.1f, 200f, -0.1f)]     // bad share passes through
    [InlineData(3e38f, 200f, 3e38f)]     // result beyond float range keeps the input
    public void NativeRel_RescalesOnlyARaisedCeiling(float observed, float ceiling, float expected)
    {
        Assert.Equal(expected, PackSupplyPolicy.NativeRel(observed, ceiling));
    }

    [Theory]
    [InlineData(4, 200f, 10, 12f, true, 2.4f)]
    [InlineData(5, 200f, 10, 12f, false, 0f)]     // not the pack slot
    [InlineData(4, 100.5f, 10, 12f, false, 0f)]   // ceiling not raised
    [InlineData(4, 200f, 0, 12f, false, 0f)]      // no limit
    [InlineData(4, 200f, 10, 0f, false, 0f)]      // nothing in the pack
    public void ProjectForBody_OnlySlot4WithARaisedCeiling(int slot, float ceiling, int limit, float abs, bool expected, float share)
    {
        bool ok = HudSharePolicy.ProjectForBody(slot, ceiling, limit, abs, out float projected);

        Assert.Equal(expected, ok);
        Assert.Equal(share, projected);
    }

    [Theory]
    [InlineData(4, true, 2.4f)]
    [InlineData(5, false, 0.7f)]
    public void Apply_ReplacesTheRelativeAmountOnlyWhenProjected(int slot, bool expected, float rel)
    {
        float inPackRel = 0.7f;

        bool ok = HudSharePolicy.Apply(slot, 200f, 10, 12f, ref inPackRel, out float projected);

        Assert.Equal(expected, ok);
        Assert.Equal(rel, inPackRel);
        Assert.Equal(rel, projected);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(1, false)]
    [InlineData(3, false)]
    public void DependencyIsCompatible_ExactVersionOnly(int version, bool expected)
    {
        Assert.Equal(expected, DependencyContract.IsCompatible(version));
    }

    [Fact]
    public void DependencyRead_ThrowingReaderReadsAsZero()
    {
        Assert.Equal(2, DependencyContract.ReadReportedApiVersion(() => 2));
        Assert.Equal(0, DependencyContract.ReadReportedApiVersion(() => throw new TypeLoadException("DropItemApi")));
    }

    // Expected: names giverAgent,amountRel and types PlayerAgent,Single.
    [Theory]
    [InlineData("giverAgent,amountRel", "PlayerAgent,Single", "None")]
    [InlineData("", "", "Missing")]
    [InlineData("a,b,c", "X,Y,Z", "ParameterCount")]               // count before type and name
    [InlineData("giver,amount", "PlayerAgent,Int32", "ParameterType")] // type before name
    [InlineData("giverAgent,amount", "PlayerAgent,Single", "ParameterName")]
    public void HarmonyTargetCheck_CountBeforeTypeBeforeName(string names, string types, string expected)
    {
        static string[] Split(string s) => s.Length == 0 ? [] : s.Split(',');

        Assert.Equal(expected, HarmonyTargetPolicy.CheckPackAmount(Split(names), Split(types)).ToString());
    }
}
