// Stand-in for the running game session: it builds a level (the local player, a bot teammate and a
// sentry) and performs the game's actions the example host and the tests ask for.
using System.Globalization;
using System.Text;
using GameData;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

public sealed class StandInGame
{
    /// <summary>The stack size of the stackable consumables, and so the native consumable ceiling.</summary>
    public const int ConsumableStackSize = 5;

    /// <summary>What a full share gives a receiver: health, disinfection or sentry ammo.</summary>
    public const float AgentMaximum = 100f;

    public const float DefaultFrameSeconds = 0.05f;

    private static readonly ItemDataBlock[] Blocks =
    {
        new("ammo", 101, InventorySlot.ResourcePack, 0),
        new("health", 102, InventorySlot.ResourcePack, 0),
        new("disinfection", 103, InventorySlot.ResourcePack, 0),
        new("consumable", 201, InventorySlot.Consumable, ConsumableStackSize),
        new("oneshot", 202, InventorySlot.Consumable, 1),
        new("heavy", 301, InventorySlot.InLevelCarry, 3),
        new("oneshot", 302, InventorySlot.InLevelCarry, 1),
    };

    private StandInGame(bool host)
    {
        PlayerBackpackManager.Backpacks.Clear();
        Input.ReleaseAll();
        SNet.IsMaster = host;
        // A new level starts well after anything timed in an earlier one.
        Time.realtimeSinceStartup += 10f;

        Host = new SNet_Player(isLocal: true);
        HostAgent = new LocalPlayerAgent(Host);
        HostAgent.Interaction = new PlayerInteraction(HostAgent);
        HostBackpack = new PlayerBackpack(Host, HostAgent);
        Teammate = new SNet_Player(isLocal: false);
        TeammateAgent = new PlayerAgent(Teammate, locallyOwned: false);
        TeammateBackpack = new PlayerBackpack(Teammate, TeammateAgent);
        PlayerBackpackManager.Backpacks.Add(HostBackpack);
        PlayerBackpackManager.Backpacks.Add(TeammateBackpack);
        PlayerBackpackManager.MasterAddItem(Create(BlockFor(4, "ammo"), 100f), Teammate);
    }

    internal static StandInGame Current { get; private set; } = null!;

    public SNet_Player Host { get; }

    public LocalPlayerAgent HostAgent { get; }

    public PlayerBackpack HostBackpack { get; }

    public SNet_Player Teammate { get; }

    public PlayerAgent TeammateAgent { get; }

    public PlayerBackpack TeammateBackpack { get; }

    public SentryGunInstance Sentry { get; } = new();

    public List<LG_PickupItem_Sync> Level { get; } = new();

    /// <summary>Builds a new level; the local player hosts it unless host is false.</summary>
    public static StandInGame Build(bool host = true) => Current = new StandInGame(host);

    public static ItemDataBlock BlockFor(int slot, string? kind)
    {
        ItemDataBlock[] fitting = Array.FindAll(Blocks, block => (int)block.inventorySlot == slot);
        if (fitting.Length == 0)
            throw new ArgumentException("slot " + slot + " holds no stackable item; use 4, 5 or 6");
        return kind == null
            ? fitting[0]
            : Array.Find(fitting, block => block.name == kind)
              ?? throw new ArgumentException("slot " + slot + " has no kind " + kind + "; use " + string.Join("/", fitting.Select(block => block.name)));
    }

    /// <summary>Puts an item into the local backpack with the amount set as a loaded game would, without the clamp.</summary>
    public Item Carry(int slot, float amount, string? kind = null)
    {
        Item item = Create(BlockFor(slot, kind), amount);
        if (HostBackpack.TryGetBackpackItem(item.pItemData.slot, out BackpackItem? old))
            PlayerBackpackManager.MasterRemoveItem(old.Instance, Host);
        PlayerBackpackManager.MasterAddItem(item, Host);
        if (PlayerAmmoStorage.PoolOf(item.pItemData.slot) is AmmoType pool)
        {
            InventorySlotAmmo slotAmmo = HostBackpack.AmmoStorage.GetInventorySlotAmmo(pool);
            slotAmmo.AmmoInPack = amount;
            HostBackpack.AmmoStorage.UpdateSlotAmmoUI(slotAmmo, 0);
        }

        return item;
    }

    public LG_PickupItem_Sync Place(int slot, float amount, string? kind = null) => Place(Create(BlockFor(slot, kind), amount));

    internal LG_PickupItem_Sync Place(Item item)
    {
        var gameObject = new GameObject();
        var sync = new LG_PickupItem_Sync(item) { gameObject = gameObject };
        sync.Interact = new Interact_Base { gameObject = gameObject };
        item.PickupSync = sync;
        Level.Add(sync);
        return sync;
    }

    /// <summary>The local player, or the teammate, picks up the item placed last that still lies in the level.</summary>
    public void Pickup(bool teammate = false)
    {
        LG_PickupItem_Sync target = Level.LastOrDefault(sync => sync.GetCurrentState().status == ePickupItemStatus.PlacedInLevel)
            ?? throw new InvalidOperationException("nothing lies in the level; place an item first");
        if (!teammate)
        {
            HostAgent.Interaction!.Press(target);
            return;
        }

        var interaction = new pPickupItemInteraction { type = ePickupItemInteractionType.Pickup, custom = target.GetCustomData() };
        interaction.pPlayer.SetPlayer(Teammate);
        target.AttemptInteract(interaction);
    }

    public void Wield(int slot)
    {
        if (!HostBackpack.TryGetBackpackItem((InventorySlot)slot, out BackpackItem? item))
            throw new InvalidOperationException("slot " + slot + " is empty");
        HostAgent.Inventory.SyncWieldItem((ItemEquippable)item.Instance);
    }

    /// <summary>Runs frames of the local player, each after the clock moved on by seconds.</summary>
    public void Frame(int count = 1, float seconds = DefaultFrameSeconds)
    {
        for (int frame = 0; frame < count; frame++)
        {
            // Unity's Time.realtimeSinceStartup is read-only and advances by itself. The stub lets
            // code set it, so time passes only when this method or the constructor moves it.
            Time.realtimeSinceStartup += seconds;
            HostAgent.Update();
        }
    }

    /// <summary>Holds the key down for one frame.</summary>
    public void Key(KeyCode key)
    {
        // UnityEngine.Input has no Press or ReleaseAll, and its key state comes from the device.
        // The stub keeps pressed keys in a set until ReleaseAll clears it.
        Input.Press(key);
        try
        {
            Frame();
        }
        finally
        {
            Input.ReleaseAll();
        }
    }

    /// <summary>The game uses count uses (slot 4) or items (slot 5) from the local pool.</summary>
    public float Consume(int slot, int count = 1)
    {
        AmmoType pool = PlayerAmmoStorage.PoolOf((InventorySlot)slot)
            ?? throw new ArgumentException("only the pools of slots 4 and 5 are consumed");
        return HostBackpack.AmmoStorage.UpdateBulletsInPack(pool, -count);
    }

    /// <summary>The wielded pack is applied to the teammate or the sentry; "bot" has the teammate apply its pack to the local player.</summary>
    public void Apply(string target)
    {
        if (target == "bot")
        {
            ResourcePackFirstPerson botPack = TeammateBackpack.TryGetBackpackItem(InventorySlot.ResourcePack, out BackpackItem? held)
                ? (ResourcePackFirstPerson)held.Instance
                : throw new InvalidOperationException("the teammate carries no resource pack");
            botPack.ApplyPackBot(TeammateAgent, HostAgent);
            return;
        }

        ResourcePackFirstPerson pack = HostAgent.Inventory.WieldedItem as ResourcePackFirstPerson
            ?? throw new InvalidOperationException("wield a resource pack first (wield 4)");
        pack.Target = target switch
        {
            "teammate" => TeammateAgent,
            "sentry" => Sentry,
            _ => throw new ArgumentException("apply teammate|sentry|bot"),
        };
        pack.ApplyPack();
    }

    public string Show()
    {
        var text = new StringBuilder();
        PlayerAmmoStorage storage = HostBackpack.AmmoStorage;
        text.AppendLine("backpack: " + DescribeSlots(HostBackpack));
        text.AppendLine("pools: pack " + DescribePool(storage, AmmoType.ResourcePackRel) + ", consumable " + DescribePool(storage, AmmoType.CurrentConsumable));
        text.AppendLine("wielded: " + (HostAgent.Inventory.WieldedItem == null ? "nothing" : "slot " + (int)HostAgent.Inventory.WieldedSlot));
        text.AppendLine("pack bar: " + (storage.Hud.Drawn.TryGetValue(InventorySlot.ResourcePack, out var bar)
            ? bar.Uses + " uses, fill " + Format(bar.Fill * 100f) + "% of one pack"
            : "not drawn"));
        text.AppendLine("level: " + (Level.Count == 0 ? "empty" : string.Join("; ", Level.Select((sync, index) =>
            "[" + index + "] " + Describe(sync.item) + " = " + Format(sync.GetCustomData().ammo) + " " + sync.GetCurrentState().status +
            ", interaction active=" + sync.Interact.IsActive))));
        PlayerAmmoStorage teammateStorage = TeammateBackpack.AmmoStorage;
        text.AppendLine("teammate: " + DescribeSlots(TeammateBackpack) + ", pack " + DescribePool(teammateStorage, AmmoType.ResourcePackRel) +
            ", ammo " + Format(teammateStorage.GetAmmoInPack(AmmoType.Standard)) + "/" + Format(teammateStorage.GetAmmoInPack(AmmoType.Special)) + "/" +
            Format(teammateStorage.GetAmmoInPack(AmmoType.Class)) + ", health +" + Format(TeammateAgent.Health) +
            ", disinfection +" + Format(TeammateAgent.Disinfection));
        text.Append("sentry: ammo +" + Format(Sentry.Ammo));
        return text.ToString();
    }

    private static Item Create(ItemDataBlock block, float ammo) =>
        block.inventorySlot == InventorySlot.ResourcePack ? new ResourcePackFirstPerson(block, ammo) : new ItemEquippable(block, ammo);

    /// <summary>A copy of the item's kind with another amount, for a split-off part of a stack.</summary>
    internal static Item CreateLike(Item item, float ammo) => Create(item.ItemDataBlock, ammo);

    private static string DescribeSlots(PlayerBackpack backpack) =>
        backpack.Slots.Count == 0
            ? "empty"
            : string.Join("; ", backpack.Slots.OrderBy(slot => slot.Key).Select(slot =>
                "slot " + (int)slot.Key + " " + Describe(slot.Value.Instance) + " = " + Format(
                    PlayerAmmoStorage.PoolOf(slot.Key) is AmmoType pool
                        ? backpack.AmmoStorage.GetAmmoInPack(pool)
                        : slot.Value.Instance.GetCustomData().ammo)));

    private static string DescribePool(PlayerAmmoStorage storage, AmmoType type)
    {
        InventorySlotAmmo slot = storage.GetInventorySlotAmmo(type);
        return Format(slot.AmmoInPack) + "/" + Format(slot.AmmoMaxCap);
    }

    private static string Describe(Item item) => item.ItemDataBlock.name + " #" + item.pItemData.itemID_gearCRC;

    private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
