using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
namespace SelroTra.StackProMax;

/// <summary>Decides which stack expansions are backed by patches that actually loaded.</summary>
internal static class ExpansionAvailabilityPolicy
{
    /// <summary>
    /// An expansion counts only when refusal recovery and that kind's own ceiling
    /// patch loaded; resource packs additionally need the supply share.
    /// </summary>
    internal static ExpansionAvailability Resolve(bool refusalRecovery, bool supplyShare, bool packCeilingRefresh, bool consumableCeilingRefresh)
    {
        // Resource packs need all three patches, so a failed supply share leaves packs native even
        // when their ceiling patch loaded.
        bool resourcePacks = refusalRecovery && supplyShare && packCeilingRefresh;
        // Consumables do not depend on the supply share, so a missing share patch leaves
        // consumable stacking available.
        bool consumables = refusalRecovery && consumableCeilingRefresh;
        return new ExpansionAvailability(resourcePacks, consumables);
    }
}

internal readonly struct ExpansionAvailability
{
    internal ExpansionAvailability(bool resourcePack, bool consumable)
    {
        ResourcePack = resourcePack;
        Consumable = consumable;
    }

    internal bool ResourcePack { get; }

    internal bool Consumable { get; }

    internal bool Any => ResourcePack || Consumable;

    /// <summary>Whether the given expansion's own patch loaded — what actually governs that kind's enabled effect.</summary>
    internal bool For(StackKind kind)
    {
        // An undefined kind value maps to false, so it never counts as expanded.
        return kind switch
        {
            StackKind.ResourcePack => ResourcePack,
            StackKind.Consumable => Consumable,
            _ => false,
        };
    }
}
