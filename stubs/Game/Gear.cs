// Stand-in for the game's wielded resource pack: ApplyPack gives one use of the owner's pack to the
// target at the share CostOfBullet / AmmoMaxCap of the owner's pack slot, then spends that use.
using System.Runtime.CompilerServices;
using Player;

namespace Gear;

public sealed class ResourcePackFirstPerson : ItemEquippable
{
    public ResourcePackFirstPerson(GameData.ItemDataBlock block, float ammo)
        : base(block, ammo)
    {
    }

    /// <summary>A player agent or a sentry; set by the host before the pack is applied.</summary>
    public object? Target { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPack() => Apply(Owner!, Target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPackBot(PlayerAgent ownerAgent, PlayerAgent receiverAgent) => Apply(ownerAgent, receiverAgent);

    private void Apply(PlayerAgent owner, object? target)
    {
        PlayerBackpackManager.TryGetBackpack(owner.Owner, out PlayerBackpack? backpack);
        InventorySlotAmmo pack = backpack!.AmmoStorage.GetInventorySlotAmmo(AmmoType.ResourcePackRel);
        float share = pack.CostOfBullet / pack.AmmoMaxCap;
        switch (ItemDataBlock.name, target)
        {
            case ("health", PlayerAgent receiver):
                receiver.GiveHealth(owner, share);
                break;
            case ("disinfection", PlayerAgent receiver):
                receiver.GiveDisinfection(owner, share);
                break;
            case ("ammo", PlayerAgent receiver):
                receiver.GiveAmmoRel(owner, share, share, share);
                break;
            case ("ammo", SentryGunInstance sentry):
                sentry.GiveAmmoRel(owner, share, share, share);
                break;
            default:
                throw new InvalidOperationException("a " + ItemDataBlock.name + " pack cannot be applied to " + target);
        }

        backpack.AmmoStorage.UpdateBulletsInPack(AmmoType.ResourcePackRel, -1);
    }
}
