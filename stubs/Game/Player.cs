// Stand-in for the game's player side: ammo pools clamped to their ceiling that redraw the HUD,
// the backpack and its slots, wielding, and the agents that receive pack gifts.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;

namespace Player;

public enum AmmoType : byte
{
    Standard = 0,
    Special = 1,
    Class = 2,
    ResourcePackRel = 3,
    CurrentConsumable = 5,
}

public enum InventorySlot : byte
{
    None = 0,
    ResourcePack = 4,
    Consumable = 5,
    InLevelCarry = 6,
}

public struct pItemData_Custom
{
    public float ammo;
    public byte byteId;
    public byte byteState;
}

public struct pItemData
{
    public InventorySlot slot;
    public uint itemID_gearCRC;
    public pItemData_Custom custom;
}

public sealed class InventorySlotAmmo : Il2CppObjectBase
{
    internal InventorySlotAmmo(InventorySlot slot, float ammoMaxCap, float costOfBullet)
    {
        Slot = slot;
        AmmoMaxCap = ammoMaxCap;
        CostOfBullet = costOfBullet;
        BulletsMaxCap = (int)(ammoMaxCap / costOfBullet);
    }

    internal InventorySlot Slot { get; }

    public float AmmoInPack { get; set; }

    public float AmmoMaxCap { get; set; }

    public int BulletsMaxCap { get; set; }

    public float CostOfBullet { get; }
}

public sealed class PlayerAmmoStorage : Il2CppObjectBase
{
    private readonly Dictionary<AmmoType, InventorySlotAmmo> _slots = new()
    {
        [AmmoType.Standard] = new InventorySlotAmmo(InventorySlot.None, 100f, 1f),
        [AmmoType.Special] = new InventorySlotAmmo(InventorySlot.None, 100f, 1f),
        [AmmoType.Class] = new InventorySlotAmmo(InventorySlot.None, 100f, 1f),
        // One native pack is 100 ammo of five uses.
        [AmmoType.ResourcePackRel] = new InventorySlotAmmo(InventorySlot.ResourcePack, 100f, 20f),
        // The native consumable ceiling is the stackable consumables' data block stack size.
        [AmmoType.CurrentConsumable] = new InventorySlotAmmo(InventorySlot.Consumable, StandInGame.ConsumableStackSize, 1f),
    };

    internal PlayerAmmoStorage(PUI_Inventory hud)
    {
        Hud = hud;
    }

    internal PUI_Inventory Hud { get; }

    public bool NeedsSync { get; set; }

    public InventorySlotAmmo GetInventorySlotAmmo(AmmoType ammoType) => _slots[ammoType];

    public float GetAmmoInPack(AmmoType ammoType) => _slots[ammoType].AmmoInPack;

    public void SetAmmo(AmmoType ammoType, float ammo)
    {
        InventorySlotAmmo slot = _slots[ammoType];
        slot.AmmoInPack = Math.Clamp(ammo, 0f, slot.AmmoMaxCap);
        NeedsSync = true;
        UpdateSlotAmmoUI(slot, 0);
    }

    public void PickupAmmo(AmmoType ammoType, float ammo) => SetAmmo(ammoType, GetAmmoInPack(ammoType) + ammo);

    /// <summary>Adds bulletCount uses (negative to consume) and returns the clamped amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateBulletsInPack(AmmoType ammoType, int bulletCount)
    {
        InventorySlotAmmo slot = _slots[ammoType];
        SetAmmo(ammoType, slot.AmmoInPack + bulletCount * slot.CostOfBullet);
        return slot.AmmoInPack;
    }

    public void UpdateSlotAmmoUI(InventorySlotAmmo slot, int clipAbs)
    {
        if (slot.Slot != InventorySlot.None)
            Hud.SetSlotAmmo(slot.Slot, (int)(slot.AmmoInPack / slot.CostOfBullet), slot.AmmoInPack / slot.AmmoMaxCap);
    }

    internal static AmmoType? PoolOf(InventorySlot slot) => slot switch
    {
        InventorySlot.ResourcePack => AmmoType.ResourcePackRel,
        InventorySlot.Consumable => AmmoType.CurrentConsumable,
        _ => null,
    };
}

public sealed class BackpackItem
{
    internal BackpackItem(Item instance)
    {
        Instance = instance;
    }

    public Item Instance { get; }
}

public sealed class PlayerBackpack : Il2CppObjectBase
{
    internal readonly Dictionary<InventorySlot, BackpackItem> Slots = new();

    internal PlayerBackpack(SNet_Player owner, PlayerAgent agent)
    {
        Owner = owner;
        Agent = agent;
        AmmoStorage = new PlayerAmmoStorage(new PUI_Inventory(owner));
    }

    public SNet_Player Owner { get; }

    internal PlayerAgent Agent { get; }

    public PlayerAmmoStorage AmmoStorage { get; }

    public bool TryGetBackpackItem(InventorySlot slot, [MaybeNullWhen(false)] out BackpackItem item) =>
        Slots.TryGetValue(slot, out item);

    public bool TryGetBackpackItem(InventorySlot slot, uint itemId, [MaybeNullWhen(false)] out BackpackItem item)
    {
        if (TryGetBackpackItem(slot, out item) && item.Instance.pItemData.itemID_gearCRC == itemId)
            return true;

        item = null;
        return false;
    }
}

public static class PlayerBackpackManager
{
    internal static readonly List<PlayerBackpack> Backpacks = new();

    public static PlayerBackpack? LocalBackpack => Backpacks.Find(backpack => backpack.Owner.IsLocal);

    public static bool TryGetBackpack(SNet_Player player, [MaybeNullWhen(false)] out PlayerBackpack backpack)
    {
        backpack = Backpacks.Find(candidate => candidate.Owner == player);
        return backpack != null;
    }

    /// <summary>Takes the item out of its slot; a pool slot's amount moves onto the item.</summary>
    public static void MasterRemoveItem(Item item, SNet_Player player)
    {
        if (!TryGetBackpack(player, out PlayerBackpack? backpack) ||
            !backpack.TryGetBackpackItem(item.pItemData.slot, out BackpackItem? held) || held.Instance != item)
            return;

        if (PlayerAmmoStorage.PoolOf(item.pItemData.slot) is AmmoType pool)
        {
            item.pItemData.custom.ammo = backpack.AmmoStorage.GetAmmoInPack(pool);
            backpack.AmmoStorage.SetAmmo(pool, 0f);
        }

        backpack.Slots.Remove(item.pItemData.slot);
        ((ItemEquippable)item).Owner = null;
        PlayerInventoryBase inventory = backpack.Agent.Inventory;
        if (inventory.WieldedItem == item)
            inventory.WieldedItem = null;
    }

    /// <summary>Puts the item into its slot; a pool slot takes the item's amount into its pool.</summary>
    public static void MasterAddItem(Item item, SNet_Player player)
    {
        if (!TryGetBackpack(player, out PlayerBackpack? backpack))
            return;

        backpack.Slots[item.pItemData.slot] = new BackpackItem(item);
        ((ItemEquippable)item).Owner = backpack.Agent;
        if (PlayerAmmoStorage.PoolOf(item.pItemData.slot) is AmmoType pool)
            backpack.AmmoStorage.SetAmmo(pool, item.pItemData.custom.ammo);
    }
}

public sealed class PlayerInventoryBase : Il2CppObjectBase
{
    public ItemEquippable? WieldedItem { get; internal set; }

    public InventorySlot WieldedSlot => WieldedItem == null ? InventorySlot.None : WieldedItem.pItemData.slot;

    /// <summary>An equip the game has queued but not finished.</summary>
    public ItemEquippable? m_nextItemToWield { get; internal set; }

    /// <summary>The wield guard: while false, the game takes nothing in hand.</summary>
    public bool AllowedToWield { get; internal set; } = true;

    public void SyncWieldItem(ItemEquippable item)
    {
        if (!AllowedToWield)
        {
            m_nextItemToWield = item;
            return;
        }

        WieldedItem = item;
        m_nextItemToWield = null;
    }
}

public class PlayerAgent : Agents.Agent, SNet_IPlayerAgent
{
    public PlayerAgent(SNet_Player owner, bool locallyOwned)
    {
        Owner = owner;
        IsLocallyOwned = locallyOwned;
        owner.m_playerAgent = this;
    }

    public SNet_Player Owner { get; }

    public bool IsLocallyOwned { get; }

    public PlayerInventoryBase Inventory { get; } = new();

    public PlayerInteraction? Interaction { get; internal set; }

    public float Health { get; private set; }

    public float Disinfection { get; private set; }

    /// <summary>Each pool takes its share of its own maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveAmmoRel(PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
    {
        PlayerBackpackManager.TryGetBackpack(Owner, out PlayerBackpack? backpack);
        PlayerAmmoStorage storage = backpack!.AmmoStorage;
        storage.PickupAmmo(AmmoType.Standard, ammoStandardRel * storage.GetInventorySlotAmmo(AmmoType.Standard).AmmoMaxCap);
        storage.PickupAmmo(AmmoType.Special, ammoSpecialRel * storage.GetInventorySlotAmmo(AmmoType.Special).AmmoMaxCap);
        storage.PickupAmmo(AmmoType.Class, ammoClassRel * storage.GetInventorySlotAmmo(AmmoType.Class).AmmoMaxCap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveHealth(PlayerAgent giverAgent, float amountRel) => Health += amountRel * StandInGame.AgentMaximum;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDisinfection(PlayerAgent giverAgent, float amountRel) => Disinfection += amountRel * StandInGame.AgentMaximum;
}

public sealed class LocalPlayerAgent : PlayerAgent
{
    public LocalPlayerAgent(SNet_Player owner)
        : base(owner, locallyOwned: true)
    {
    }

    /// <summary>The game's own per-frame update of the local player; it has nothing of its own to do here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}
