using System.Text.RegularExpressions;
using HarmonyLib;
using LevelGeneration;
using Player;
using SelroTra.DropItemEverywhere;
using SelroTra.StackProMax;
using UnityEngine;

namespace Tests;

/// <summary>One test per job of the plug-in, driven through the stand-in game as the example host drives it.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the logical amount in one of the host's pools: ResourcePackRel stands for slot 4 and
    /// CurrentConsumable for slot 5.
    /// </summary>
    private static float Pool(StandInGame game, AmmoType type) => game.HostBackpack.AmmoStorage.GetAmmoInPack(type);

    /// <summary>
    /// Reads the pool's ceiling. At the default limit of 6, the tests expect 120 for packs (6 uses
    /// of 20) and 6 for consumables; with expansion off they expect the native 100 and 5.
    /// </summary>
    private static float Cap(StandInGame game, AmmoType type) => game.HostBackpack.AmmoStorage.GetInventorySlotAmmo(type).AmmoMaxCap;

    /// <summary>
    /// Reads the amount stored on the held item itself, which is how slots without a pool, such as
    /// slot 6, are checked. An empty slot gives NaN, so an equality check fails rather than
    /// matching 0.
    /// </summary>
    private static float Held(StandInGame game, InventorySlot slot) =>
        game.HostBackpack.TryGetBackpackItem(slot, out BackpackItem? item) ? item.Instance.GetCustomData().ammo : float.NaN;

    /// <summary>
    /// The first pattern rewrites MaxStackCount in every section. The second sets only the first
    /// Enabled line after a [ResourcePacks] or [Consumables] header, because [^\[]*? cannot cross
    /// into the next section. For example, SetLimits(10, false) turns "Enabled = true" under both
    /// headers into "Enabled = false" and every "MaxStackCount = 6" into "MaxStackCount = 10",
    /// leaving [Split] and [Logging] untouched.
    /// </summary>
    private static void SetLimits(int limit, bool enabled)
    {
        TestHost.EditConfig(text => Regex.Replace(
            Regex.Replace(text, @"MaxStackCount = \d+", "MaxStackCount = " + limit),
            @"(\[(ResourcePacks|Consumables)\][^\[]*?)Enabled = \w+", "${1}Enabled = " + (enabled ? "true" : "false")));
    }

    /// <summary>
    /// Writes the default limit back with expansion on, then asks the plug-in to reload, so later
    /// tests start from the defaults.
    /// </summary>
    private static void RestoreLimits()
    {
        SetLimits(StackPolicy.DefaultStackLimit, enabled: true);
        Plugin.TryReloadConfig();
    }

    [Fact]
    public void Load_BindsTheConfigAndInstallsEveryPatch()
    {
        TestHost.NewLevel();

        Assert.Contains("StackProMax 1.3.10 loaded", TestHost.LoadLog);
        // This line holds the default feature summary: both expansions on, limit 6, and split
        // ready on hotkey X.
        Assert.Contains("expansion=True; consumables=True, limit=6, expansion=True; split=True (hotkey X, ready=True)", TestHost.LoadLog);
        string config = File.ReadAllText(TestHost.Plugin.Config.ConfigFilePath);
        // Each section header and default entry must have been written to the config file on disk.
        foreach (string entry in new[] { "[ResourcePacks]", "[Consumables]", "MaxStackCount = 6", "[Split]", "Hotkey = X", "[Logging]", "Verbose = false" })
            Assert.Contains(entry, config);

        // These ten methods are the patch targets, and each one must list the plug-in's Harmony id
        // among its owners.
        var targets = new[]
        {
            AccessTools.Method(typeof(LG_PickupItem_Sync), nameof(LG_PickupItem_Sync.AttemptInteract)),
            AccessTools.Method(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.UpdateBulletsInPack)),
            AccessTools.Method(typeof(LocalPlayerAgent), nameof(LocalPlayerAgent.Update)),
            AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.SetSlotAmmo)),
            AccessTools.Method(typeof(Gear.ResourcePackFirstPerson), nameof(Gear.ResourcePackFirstPerson.ApplyPack)),
            AccessTools.Method(typeof(Gear.ResourcePackFirstPerson), nameof(Gear.ResourcePackFirstPerson.ApplyPackBot)),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveAmmoRel)),
            AccessTools.Method(typeof(SentryGunInstance), nameof(SentryGunInstance.GiveAmmoRel)),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveHealth)),
            AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveDisinfection)),
        };
        foreach (var target in targets)
            Assert.Contains("SelroTra.StackProMax", Harmony.GetPatchInfo(target)!.Owners);
        // The by-ref pickup prefix is in, so the by-value fallback is not.
        Assert.Single(Harmony.GetPatchInfo(targets[0])!.Prefixes);
        // All three features must be active after load, and no patch may have reported a failed
        // install.
        Assert.True(Plugin.ResourcePackExpansionEnabled && Plugin.ConsumableExpansionEnabled && Plugin.RefusalRecoveryAvailable);
        Assert.DoesNotContain("was not installed", TestHost.LoadLog);
    }

    [Fact]
    public void ConfigHotReload_AppliesTheEditedLimitToTheNextHostPickup()
    {
        StandInGame game = TestHost.NewLevel();
        try
        {
            // The edit is made before any item moves. The reload log is then expected after the
            // pickup, and limit 10 gives a ceiling of 200, which holds 100 carried plus 100
            // placed.
            SetLimits(10, enabled: true);
            game.Carry(4, 100);
            game.Place(4, 100);
            game.Pickup();

            Assert.Contains("Config hot-reloaded: resource packs=True/10; consumables=True/10.", TestHost.Log);
            Assert.Equal(200f, Pool(game, AmmoType.ResourcePackRel));
        }
        finally
        {
            RestoreLimits();
        }
    }

    [Fact]
    public void ResourcePackMerge_MovesTheSumIntoTheRaisedSlotAndReadsItBack()
    {
        StandInGame game = TestHost.NewLevel();
        // 60 carried plus 40 placed is 100, which fits under the ceiling of 120. So the world item
        // is marked picked up, its data holds the sum, and no leftover item is added to Level.
        game.Carry(4, 60);
        LG_PickupItem_Sync world = game.Place(4, 40);

        game.Pickup();

        Assert.Equal(100f, Pool(game, AmmoType.ResourcePackRel));
        Assert.Equal(120f, Cap(game, AmmoType.ResourcePackRel));
        Assert.Equal(ePickupItemStatus.PickedUp, world.GetCurrentState().status);
        Assert.Equal(100f, world.GetCustomData().ammo);
        Assert.Single(game.Level);
        Assert.Contains("pack merge verified after the native pickup: expected=100, pool=100", TestHost.Log);
    }

    [Fact]
    public void ConsumableMerge_StacksSlotsFiveAndSixButNotOneShots()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(5, 3);
        game.Place(5, 2);
        game.Pickup();
        game.Frame();
        Assert.Equal(5f, Pool(game, AmmoType.CurrentConsumable));
        Assert.Equal(6f, Cap(game, AmmoType.CurrentConsumable));
        Assert.Contains("consumable merge verified: slot=5, expected=5, actual=5", TestHost.Log);

        game = TestHost.NewLevel();
        // Slot 6 has no pool. The sum of 1 carried and 2 placed, which is 3, is read from the held
        // item, and the log says the merge could not be read back.
        game.Carry(6, 1);
        game.Place(6, 2);
        game.Pickup();
        Assert.Equal(3f, Held(game, InventorySlot.InLevelCarry));
        Assert.Contains("consumable merge not read back: slot=6, expected=3", TestHost.Log);

        game = TestHost.NewLevel();
        // The one-shot kind is left unmerged. Afterwards the pool holds the picked-up 1, and a new
        // world item at the end of Level holds the carried 2.
        game.Carry(5, 2, "oneshot");
        game.Place(5, 1, "oneshot");
        game.Pickup();
        Assert.Equal(1f, Pool(game, AmmoType.CurrentConsumable));
        Assert.Contains("holds a one-shot consumable", TestHost.Log);
        Assert.Equal(2f, game.Level[^1].GetCustomData().ammo);
    }

    [Fact]
    public void TopUp_AbsorbsWholeUsesAndLeavesTheRestOnTheGround()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 90);
        LG_PickupItem_Sync world = game.Place(4, 70);

        game.Pickup();

        // Room is 30 ammo, so one whole use of 20 moves and 50 stay with the world item.
        Assert.Equal(110f, Pool(game, AmmoType.ResourcePackRel));
        Assert.Equal(50f, world.GetCustomData().ammo);
        Assert.Equal(ePickupItemStatus.PlacedInLevel, world.GetCurrentState().status);
        // The log line gives the held amount before and after and how much of the world item was
        // taken: 20 of 70.
        Assert.Contains("pickup.topped up: slot 4, item 101, held 90 -> 110 (absorbed 20 of 70)", TestHost.Log);
    }

    [Fact]
    public void FullStack_IsExchangedLocallyAndRefusedForARemoteConsumable()
    {
        StandInGame game = TestHost.NewLevel();
        // 120 is a full stack at the default ceiling. The local pickup exchanges it: the pool
        // takes the placed 40, and a new world item holds the 120.
        game.Carry(4, 120);
        game.Place(4, 40);
        game.Pickup();
        Assert.Equal(40f, Pool(game, AmmoType.ResourcePackRel));
        Assert.Equal(120f, game.Level[^1].GetCustomData().ammo);
        Assert.Contains("pickup.full.applied: slot 4, itemId 101, held 120 -> 40 (pool)", TestHost.Log);

        game = TestHost.NewLevel();
        // These teammate pickups go through AttemptInteract with the teammate as player. 5 plus 1
        // reaches the cap of 6, so the third pickup is refused and its item stays in the level.
        PlayerAmmoStorage teammateStorage = game.TeammateBackpack.AmmoStorage;
        game.Place(5, 5);
        game.Pickup(teammate: true);
        game.Place(5, 1);
        game.Pickup(teammate: true);
        Assert.Equal(6f, teammateStorage.GetAmmoInPack(AmmoType.CurrentConsumable));
        LG_PickupItem_Sync refused = game.Place(5, 1);
        game.Pickup(teammate: true);
        Assert.Equal(6f, teammateStorage.GetAmmoInPack(AmmoType.CurrentConsumable));
        Assert.Equal(ePickupItemStatus.PlacedInLevel, refused.GetCurrentState().status);
        Assert.Contains("pickup not merged: the consumable stack in slot 5 already holds 6", TestHost.Log);
    }

    [Theory]
    [InlineData(null, 40f, "ammo", "exit EmptySlot")]
    [InlineData(60f, 20f, "health", "exit DifferentItem")]
    [InlineData(60f, 0f, "ammo", "exit AmountUnreadable")]
    public void PackHandBack_LetsTheGamesPickupRunAndLogsTheExit(float? carried, float placed, string kind, string exit)
    {
        StandInGame game = TestHost.NewLevel();
        // A null carried amount leaves slot 4 empty. The other two cases carry a different kind
        // (health against ammo) or place an amount of 0.
        if (carried is float amount)
            game.Carry(4, amount);
        LG_PickupItem_Sync world = game.Place(4, placed, kind);

        game.Pickup();

        // In every case the game's own pickup runs: the world item is taken and the pool ends at
        // exactly the placed amount. For the 0 case, that means the carried 60 is not kept.
        Assert.Equal(ePickupItemStatus.PickedUp, world.GetCurrentState().status);
        Assert.Equal(placed, Pool(game, AmmoType.ResourcePackRel));
        Assert.Contains("pickup handed back to the game", TestHost.Log);
        Assert.Contains(exit, TestHost.Log);
    }

    [Fact]
    public void RefusalRecovery_ClearsTheSelectionAndRevivesTheItemNextFrame()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 100);
        LG_PickupItem_Sync world = game.Place(4, 60);
        // This pickup is refused and leaves the world item's interaction inactive. The frame that
        // follows must clear both selection fields and re-activate it.
        game.Pickup();
        Assert.False(world.Interact.IsActive);

        game.Frame();

        PlayerInteraction interaction = game.HostAgent.Interaction!;
        Assert.Null(interaction.m_bestSelectedInteract);
        Assert.Null(interaction.m_currentInteractionObj);
        Assert.True(world.Interact.IsActive);
        Assert.Contains("pickup refused: the native selection was cleared and read back (ClearedByObjectReset); the item's interaction was re-activated", TestHost.Log);
    }

    [Fact]
    public void ReactivationWatch_RevivesAnItemNothingElseRevived()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 100);
        LG_PickupItem_Sync world = game.Place(4, 60);
        game.Pickup();

        // A second later the refusal's own reset is stale and dropped; the watch revives the item.
        game.Frame(1, 1f);

        Assert.True(world.Interact.IsActive);
        Assert.Contains("deferred reset was dropped (Stale)", TestHost.Log);
        // The waited time is the single 1 s frame run after the refusal.
        Assert.Contains("pickup.reactivated: slot 4, item 101, waited=1.00s", TestHost.Log);
    }

    [Fact]
    public void WieldRestore_WieldsTheMergedStackAgainAfterTheSettleTime()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(5, 3);
        // Slot 5 is wielded before the merge, and the merge leaves the host wielding nothing.
        game.Wield(5);
        game.Place(5, 2);
        game.Pickup();
        Assert.Null(game.HostAgent.Inventory.WieldedItem);

        game.Frame(1, 0.1f);
        Assert.Null(game.HostAgent.Inventory.WieldedItem);
        // The merged stack is not wielded again after 0.1 s but is after 0.25 s in total, so the
        // settle time lies between those two.
        game.Frame(1, 0.15f);

        Assert.True(game.HostBackpack.TryGetBackpackItem(InventorySlot.Consumable, out BackpackItem? held));
        Assert.Same(held.Instance, game.HostAgent.Inventory.WieldedItem);
        Assert.Contains("wield.restore: the merge left slot 5, item 201", TestHost.Log);
    }

    [Fact]
    public void ConsumptionSeam_KeepsTheLogicalAmountAboveTheCeiling()
    {
        StandInGame game = TestHost.NewLevel();
        // 8 is above the native consumable ceiling of 5. Spending one item makes the game clamp
        // the result to 5, and the plug-in corrects it to 8 - 1 = 7.
        game.Carry(5, 8);

        float result = game.Consume(5);

        Assert.Equal(7f, result);
        Assert.Equal(7f, Pool(game, AmmoType.CurrentConsumable));
        Assert.Contains("consumable overflow preserved: before=8.0, native=5.0, corrected=7.0", TestHost.Log);
    }

    [Fact]
    public void PackGifts_UseTheNativeOnePackShare()
    {
        StandInGame game = TestHost.NewLevel();
        // Each gift of a 120 pack gives 20, one native use, whether to the sentry's ammo, the
        // teammate's health or the teammate's disinfection.
        game.Carry(4, 120);
        game.Wield(4);
        game.Frame();
        game.Apply("sentry");
        Assert.Equal(20f, game.Sentry.Ammo, 3);

        game.Carry(4, 120, "health");
        game.Wield(4);
        game.Frame(1, 0.5f);
        game.Apply("teammate");
        Assert.Equal(20f, game.TeammateAgent.Health, 3);

        game.Carry(4, 120, "disinfection");
        game.Wield(4);
        game.Frame(1, 0.5f);
        game.Apply("teammate");
        Assert.Equal(20f, game.TeammateAgent.Disinfection, 3);

        // Outside a pack application the game's own share stays as it was passed.
        game.TeammateAgent.GiveHealth(game.HostAgent, 0.1f);
        // 20 from the health pack plus 0.1 of 100 from this direct call makes 30.
        Assert.Equal(30f, game.TeammateAgent.Health, 3);

        // The teammate's pack of 120 raises its ceiling; its bot application still gives one native pack.
        game.Place(4, 20);
        game.Pickup(teammate: true);
        Assert.Equal(120f, game.TeammateBackpack.AmmoStorage.GetInventorySlotAmmo(AmmoType.ResourcePackRel).AmmoMaxCap);
        game.Apply("bot");
        // The bot's pack gives 20 to each of the host's three ammo pools.
        foreach (AmmoType type in new[] { AmmoType.Standard, AmmoType.Special, AmmoType.Class })
            Assert.Equal(20f, Pool(game, type), 3);
    }

    [Fact]
    public void PackBar_ShowsUsesOverFive()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 100);
        game.Place(4, 20);
        game.Pickup();

        // 100 plus 20 is 120, which is 6 uses of 20 and a fill of 120% of one native pack of 100.
        Assert.Contains("pack bar: 6 uses, fill 120% of one pack", game.Show());
        Assert.Contains("pack bar projected: slot=4, uses=6, limit=6 uses, AmmoMaxCap=120", TestHost.Log);
    }

    [Fact]
    public void SplitHotkey_DropsHalfForTheHostOnly()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 120);
        game.Wield(4);
        // Pressing X for one frame splits the wielded 120 pack: 60 stay in the pool and 60 drop as
        // a new world item.
        game.Key(KeyCode.X);
        Assert.Equal(60f, Pool(game, AmmoType.ResourcePackRel));
        Assert.Equal(60f, game.Level[^1].GetCustomData().ammo);
        Assert.Contains("split applied: slot=ResourcePack, held=120, dropped=60", TestHost.Log);

        game = TestHost.NewLevel(host: false);
        game.Carry(5, 4);
        game.Wield(5);
        game.Key(KeyCode.X);
        Assert.Equal(4f, Pool(game, AmmoType.CurrentConsumable));
        Assert.Contains("Split is host-only", TestHost.Log);

        game = TestHost.NewLevel();
        game.Carry(5, 4);
        game.Wield(5);
        // DropItemApi.ApiVersion is static, so it is set back to 2 in finally. A failed assertion
        // would otherwise leave later tests' split disabled.
        DropItemApi.ApiVersion = 3;
        try
        {
            game.Key(KeyCode.X);
        }
        finally
        {
            DropItemApi.ApiVersion = 2;
        }

        Assert.Equal(4f, Pool(game, AmmoType.CurrentConsumable));
        Assert.Empty(game.Level);
        Assert.Contains("Split is disabled: this build needs DropItemEverywhere 1.0.9 (API v2) but the loaded DropItemEverywhere reports API v3", TestHost.Log);
    }

    [Fact]
    public void CeilingRefresh_FollowsTheConfigEverySecond()
    {
        StandInGame game = TestHost.NewLevel();
        try
        {
            game.Carry(4, 60);
            game.Carry(5, 3);
            game.Frame();
            Assert.Equal(120f, Cap(game, AmmoType.ResourcePackRel));
            Assert.Equal(6f, Cap(game, AmmoType.CurrentConsumable));

            // Turning expansion off is expected to drop the ceilings back to the native 100 and 5
            // without any pickup.
            SetLimits(6, enabled: false);
            // The split tick polls the file every 2 s, and the ceilings follow within a second.
            game.Frame(3, 1.1f);

            Assert.Contains("Config hot-reloaded: resource packs=False/6; consumables=False/6.", TestHost.Log);
            Assert.Equal(100f, Cap(game, AmmoType.ResourcePackRel));
            Assert.Equal(5f, Cap(game, AmmoType.CurrentConsumable));
        }
        finally
        {
            RestoreLimits();
        }
    }

    [Fact]
    public void Client_LeavesThePickupToTheGame()
    {
        // As a client the host's plug-in does not evaluate the pickup. The game's pickup puts the
        // placed 40 in the pool, and the carried 60 ends up as a new world item.
        StandInGame game = TestHost.NewLevel(host: false);
        game.Carry(4, 60);
        LG_PickupItem_Sync world = game.Place(4, 40);

        game.Pickup();

        Assert.Equal(ePickupItemStatus.PickedUp, world.GetCurrentState().status);
        Assert.Equal(40f, Pool(game, AmmoType.ResourcePackRel));
        Assert.Equal(60f, game.Level[^1].GetCustomData().ammo);
        Assert.DoesNotContain("pickup evaluation", TestHost.Log);
    }
}
