using SelroTra.StackProMax;

namespace Tests;

/// <summary>Admission rules: quota verdict, incoming amount, config reload, armed records, share source.</summary>
public class AdmissionRuleTests
{
    [Theory]
    [InlineData("UnreadableCarried", 0f, true, 40f, 100f, "RefuseUnreadable")]   // outranks a readable amount
    [InlineData("EmptySlot", 0f, false, 0f, 0f, "RefuseUnreadable")]             // read failed: before capacity
    [InlineData("EmptySlot", -1f, true, 0f, 0f, "RefuseUnreadable")]             // negative stored
    [InlineData("EmptySlot", 0f, true, 0f, float.NaN, "RefuseOverQuota")]        // capacity before amount
    [InlineData("EmptySlot", 200f, true, 0f, 100f, "RefuseAmountUnknown")]       // amount before the sum
    [InlineData("DifferentItem", 80f, true, 40f, 100f, "RefuseOverQuota")]       // sum before carried
    [InlineData("EmptySlot", 40f, true, 40f, 100f, "RefuseWouldLoseCarried")]
    [InlineData("EmptySlot", 0f, true, 100f, 100f, "Allow")]                     // exactly at capacity
    public void Judge_FirstFailingCheckNamesTheVerdict(string fallback, float stored, bool readable, float incoming,
        float capacity, string expected)
    {
        PackVanillaVerdict verdict = PackQuotaPolicy.Judge(Enum.Parse<PackFallback>(fallback), stored, readable, incoming, capacity);

        Assert.Equal(expected, verdict.ToString());
    }

    [Theory]
    [InlineData(20f, 0f, 20f, 0f, "State", true)]                   // zero is readable and state wins
    [InlineData(float.NaN, 10f, 12f, 10f, "State", true)]           // state differs from item copy
    [InlineData(5.00005f, float.NaN, 5f, 5.00005f, "InteractionPayload", false)] // agree within tolerance
    [InlineData(30f, -1f, 40f, 30f, "InteractionPayload", true)]    // payload differs from item copy
    [InlineData(-1f, float.PositiveInfinity, 25f, 25f, "ItemCopy", false)] // unreadable never differs
    [InlineData(float.NaN, -1f, float.NegativeInfinity, float.NaN, "None", false)]
    public void Resolve_TakesStateThenPayloadThenItemCopy(float payload, float state, float itemCopy,
        float expected, string source, bool disagree)
    {
        IncomingAmount amount = IncomingAmountPolicy.Resolve(payload, state, itemCopy);

        Assert.Equal(expected, amount.Amount);
        Assert.Equal(source, amount.Source.ToString());
        Assert.Equal(disagree, amount.SourcesDisagree);
    }

    private const long Now = 100_000_000_000L;

    [Theory]
    [InlineData("a", "a", Now - 50_000_000, Now, false)]   // same hash
    [InlineData("a", "", Now - 50_000_000, Now, false)]    // unusable disk read
    [InlineData(null, "b", 0L, Now, false)]                // unknown write time
    [InlineData("a", "b", Now + 1, Now, false)]            // clock behind the write
    [InlineData("a", "b", Now - 3_999_999, Now, false)]    // still inside 400 ms
    [InlineData("a", "b", Now - 4_000_000, Now, true)]     // quiet for exactly 400 ms
    public void ShouldReload_OnlyAChangedFileQuietForTheDebounce(string? applied, string disk, long written, long now,
        bool expected)
    {
        Assert.Equal(expected, ConfigReloadPolicy.ShouldReload(applied, disk, written, now));
    }

    // Records are armed at 10 s with sync 7; maxAge is 0.5 s.
    [Theory]
    [InlineData(true, 7, 10.5f, true)]   // age exactly maxAge
    [InlineData(false, 7, 10.2f, false)] // not armed
    [InlineData(true, 8, 10.2f, false)]  // other sync
    [InlineData(true, 7, 10.6f, false)]  // too old
    [InlineData(true, 7, 9.9f, false)]   // armed after now
    public void MergeVerificationTryConsume_OnlyAFreshArmedRecordOfThisSync(bool armed, int sync, float now, bool expected)
    {
        var expectation = new MergeExpectation(armed, 7, 120f, 1u, 4, 10f, StackKind.ResourcePack);

        bool ok = MergeVerificationPolicy.TryConsume(expectation, sync, now, 0.5f, out MergeExpectation consumed);

        Assert.Equal(expected, ok);
        Assert.Equal(expected ? 120f : 0f, consumed.Expected);
    }

    [Theory]
    [InlineData(true, 7, 10.5f, true)]
    [InlineData(false, 7, 10.2f, false)]
    [InlineData(true, 8, 10.2f, false)]
    [InlineData(true, 7, 10.6f, false)]
    [InlineData(true, 7, 9.9f, false)]
    public void FullHandBackTryConsume_OnlyAFreshArmedRecordOfThisSync(bool armed, int sync, float now, bool expected)
    {
        var record = new FullHandBackRecord(armed, 7, 4, 1u, StackKind.ResourcePack, 120f, 20f, 20f, 120f, 10f);

        bool ok = FullHandBackPolicy.TryConsume(record, sync, now, 0.5f, out FullHandBackRecord consumed);

        Assert.Equal(expected, ok);
        Assert.Equal(expected ? 20f : 0f, consumed.IncomingAmmo);
    }

    // The request is for interaction 11 and owner 22, raised at 10 s.
    [Theory]
    [InlineData(false, 0, 22, 10.2f, "NotArmed")]         // not armed comes before a zero interaction
    [InlineData(true, 0, 22, 10.2f, "Unresolved")]
    [InlineData(true, 12, 23, 10.2f, "WrongInteraction")] // interaction checked before owner
    [InlineData(true, 11, 23, 10.2f, "WrongOwner")]
    [InlineData(true, 11, 22, 10.6f, "Stale")]
    [InlineData(true, 11, 22, 10.5f, "Consumed")]
    public void RefusalTryConsume_NamesTheFirstFailingCheck(bool armed, int interaction, int owner, float now, string expected)
    {
        var pending = new RefusalRequest(armed, 11, 22, 33, 44, 5, 1u, 10f);

        RefusalConsumeOutcome outcome = RefusalPendingPolicy.TryConsume(pending, interaction, owner, now, 0.5f, out RefusalRequest consumed);

        Assert.Equal(expected, outcome.ToString());
        Assert.Equal(expected == "Consumed" ? 11 : 0, (int)consumed.Interaction);
    }

    [Theory]
    [InlineData(true, false, false, true, "Convert")]
    [InlineData(false, true, false, true, "Convert")]
    [InlineData(false, false, true, false, "Convert")] // wield counts only without the scope hook
    [InlineData(false, false, true, true, "Skip")]
    [InlineData(false, false, false, false, "Skip")]
    public void ShareSourceDecide_ConvertsOnlyForTheApplication(bool scope, bool armed, bool wielded, bool installed, string expected)
    {
        Assert.Equal(expected, PackShareSourcePolicy.Decide(scope, armed, wielded, installed).ToString());
    }

    [Theory]
    [InlineData(10.0, 10.0, 0.5, true)]   // age 0
    [InlineData(10.8, 10.2, 0.5, false)]  // age 0.6
    [InlineData(9.9, 10.0, 0.5, false)]   // negative age
    [InlineData(10.0, 10.0, 0.0, false)]  // no window
    [InlineData(double.NaN, 10.0, 0.5, false)]
    public void IsFresh_AgeWithinAPositiveWindow(double now, double armedAt, double window, bool expected)
    {
        Assert.Equal(expected, PackShareSourcePolicy.IsFresh(now, armedAt, window));
    }
}
