// Stand-in for the UnityEngine members the plug-in uses: the realtime clock the host advances,
// the keys the host presses for one frame, and the object, component and behaviour bases.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public static class Time
{
    public static float realtimeSinceStartup { get; set; }
}

public enum KeyCode
{
    None = 0,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}

public static class Input
{
    private static readonly HashSet<KeyCode> Pressed = new();

    public static bool GetKey(KeyCode key) => Pressed.Contains(key);

    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

    /// <summary>Holds the key down until <see cref="ReleaseAll"/>, which the host calls after one frame.</summary>
    public static void Press(KeyCode key) => Pressed.Add(key);

    public static void ReleaseAll() => Pressed.Clear();
}

public class Object : Il2CppObjectBase
{
}

public sealed class GameObject : Object
{
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}
