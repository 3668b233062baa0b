// Stand-in for the game's local interaction, HUD inventory and sentry: the selection a press acts
// on, the pack bar the HUD draws, and a sentry that takes its share of ammo.
using System.Runtime.CompilerServices;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

public sealed class PlayerInteraction : UnityEngine.Object
{
    internal PlayerInteraction(LocalPlayerAgent owner)
    {
        m_owner = owner;
    }

    public LocalPlayerAgent m_owner;
    public bool m_isSetup = true;
    public IInteractable? m_bestSelectedInteract;
    public GameObject? m_currentInteractionObj;
    public bool m_interactionTimerActive;
    public bool m_promptShown;

    /// <summary>The game's deselection: it clears the best selection only.</summary>
    public void UnSelectCurrentBestInteraction()
    {
        m_bestSelectedInteract = null;
        m_promptShown = false;
    }

    /// <summary>A press on a world item: select it, disable its interaction, attempt the pickup.</summary>
    internal void Press(LG_PickupItem_Sync target)
    {
        m_bestSelectedInteract = target.Interact;
        m_currentInteractionObj = target.gameObject;
        m_promptShown = true;
        target.Interact.SetActive(false);
        var interaction = new pPickupItemInteraction { type = ePickupItemInteractionType.Pickup, custom = target.GetCustomData() };
        interaction.pPlayer.SetPlayer(m_owner.Owner);
        target.AttemptInteract(interaction);
    }
}

public sealed class PUI_Inventory : UnityEngine.Object
{
    internal PUI_Inventory(SNet_Player owner)
    {
        m_owner = owner;
    }

    public SNet_Player m_owner;

    /// <summary>The last uses and bar fill drawn per slot.</summary>
    public Dictionary<InventorySlot, (int Uses, float Fill)> Drawn { get; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlotAmmo(InventorySlot slot, int inPackAbs, float inPackRel) => Drawn[slot] = (inPackAbs, inPackRel);
}

public sealed class SentryGunInstance : MonoBehaviour
{
    public float Ammo { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveAmmoRel(PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel) =>
        Ammo += ammoClassRel * StandInGame.AgentMaximum;
}
