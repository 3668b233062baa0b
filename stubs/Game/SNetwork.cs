// Stand-in for the game's network layer: whether this peer is the host, the players and their agents.
using System.Diagnostics.CodeAnalysis;
using Il2CppInterop.Runtime.InteropTypes;

namespace SNetwork;

public static class SNet
{
    public static bool IsMaster { get; set; } = true;
}

/// <summary>A player's agent as the network layer holds it; cast it to the game's agent type.</summary>
public interface SNet_IPlayerAgent
{
    T? TryCast<T>() where T : Il2CppObjectBase;
}

public sealed class SNet_Player : Il2CppObjectBase
{
    private static ulong _lastLookup;

    public SNet_Player(bool isLocal)
    {
        IsLocal = isLocal;
        Lookup = ++_lastLookup;
    }

    public bool IsLocal { get; }

    public bool HasCharacterSlot => true;

    public ulong Lookup { get; }

    public SNet_IPlayerAgent? m_playerAgent;
}

/// <summary>The player reference a network payload carries.</summary>
public struct pPlayer
{
    private SNet_Player? _player;

    public void SetPlayer(SNet_Player player) => _player = player;

    public bool TryGetPlayer([MaybeNullWhen(false)] out SNet_Player player)
    {
        player = _player;
        return player != null;
    }
}
